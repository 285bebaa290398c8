using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// Represents a collection of license tokens used for combining existing licenses and building license collections.
    /// </summary>
    [Serializable]
    public sealed class SqlSafeLicenseTokenCollection : List<SqlSafeLicenseToken>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlSafeLicenseTokenCollection"/> class.
        /// </summary>
        public SqlSafeLicenseTokenCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlSafeLicenseTokenCollection"/> class and populates it with the given keys.
        /// </summary>
        /// <param name="keys">The license keys to be processed.</param>
        /// <param name="instanceName">Name of the instance to use for validation purposes. Only required for non-permanent, non-Enterprise licenses.</param>
        public SqlSafeLicenseTokenCollection(IEnumerable<string> keys, string instanceName)
        {
            // A null key list gives an empty collection instead of an exception.
            if (keys == null)
            {
                return;
            }

            foreach (string key in keys)
            {
                // GetToken throws on any key that fails to load, so one bad key aborts the whole
                // constructor.
                Add(SqlSafeLicenseToken.GetToken(key, instanceName));
            }
        }        
        
        /// <summary>
        /// Gets a value indicating whether any of the licenses are permanent.
        /// </summary>
        /// <value><see langword="true"/> if any license is permanent; otherwise, <see langword="false"/>.</value>
        public bool IsPermanent
        {
            get
            {
                // An empty collection reports false.
                return TrueForAny(t => t.IsPermanent);
            }
        }

        /// <summary>
        /// Gets a value indicating whether any of the licenses are trial licenses.
        /// </summary>
        /// <value><see langword="true"/> if any license is trial; otherwise, <see langword="false"/>.</value>
        public bool IsTrial
        {
            get
            {
                // Any trial token makes the whole set count as trial.
                return TrueForAny(t => t.IsTrial);
            }
        }

        /// <summary>
        /// Gets a value indicating whether all licenses are valid.
        /// </summary>
        /// <value><see langword="true"/> if all licenses are valid; otherwise, <see langword="false"/>.</value>
        public bool IsValid
        {
            get
            {
                // TrueForAll returns true on an empty list, so an empty collection counts as
                // valid.
                return TrueForAll(t => t.IsValid);
            }
        }

        /// <summary>
        /// Gets a value indicating whether any of the licenses are unlimited.
        /// </summary>
        /// <value><see langword="true"/> if any license is unlimited; otherwise, <see langword="false"/>.</value>
        public bool IsUnlimited
        {
            get
            {
                return TrueForAny(t => t.IsUnlimited);
            }
        }

        /// <summary>
        /// Gets a value indicating whether any of the licenses are expired.
        /// </summary>
        /// <value><see langword="true"/> if any license is expired; otherwise, <see langword="false"/>.</value>
        public bool IsExpired
        {
            get
            {
                // Any expired token marks the whole set expired; Free tokens never count as
                // expired.
                return TrueForAny(t => t.IsExpired);
            }
        }

        /// <summary>
        /// Gets the number of days to expiration of the license(s).
        /// </summary>
        /// <value>The number of days to expiration.</value>
        public int DaysToExpiration
        {
            get
            {
                if (Count <= 0)
                {
                    // An empty collection reports zero days, not an error.
                    return 0;
                }

                // Takes only the first token; this matches the others only when validation has
                // forced equal expiry dates.
                return this[0].DaysToExpiration;
            }
        }

        /// <summary>
        /// Gets the licensed limit (i.e. for number of SQL Server instances)
        /// </summary>
        public int Limit1
        {
            get
            {
                // The Unlimited sentinel takes precedence and is not added to the other tokens'
                // limits.
                if(IsUnlimited)
                {
                    return BBS.License.BBSLic.Unlimited;
                }
                int limit1 = 0;

                ForEach(delegate(SqlSafeLicenseToken t)
                {
                    // Limits add up across keys; for example, keys for 5 and 10 give 15. Overflow
                    // is not checked.
                    limit1 += t.Limit1;
                });

                return limit1;
            }
        }
        
        /// <summary>
        /// Gets the expiration date of the license(s).
        /// </summary>
        /// <value>The expiration date.</value>
        public DateTime ExpirationDate
        {
            get
            {
                // Stays at MinValue when the collection is empty.
                DateTime dt = DateTime.MinValue;

                ForEach(delegate(SqlSafeLicenseToken t)
                        {
                            // Keeps the latest expiry; for example, March and June keys give June.
                            dt = dt > t.ExpirationDate ? dt : t.ExpirationDate;                            
                        });

                return dt;
            }
        }

        #region Forwarder methods for .NET 3.0

        /// <summary>
        /// Determines whether the <see cref="SqlSafeLicenseTokenCollection"/> contains elements that match the conditions defined by the specified predicate.
        /// </summary>
        /// <param name="match">The <see cref="Predicate{T}"/> delegate that defines the conditions of the elements to search for.</param>
        /// <returns><see langword="true"/> if any of the elements in the collection match the conditions defined by the specified predicate; otherwise, <see langword="false"/>.</returns>
        public bool TrueForAny(Predicate<SqlSafeLicenseToken> match)
        {
            // Stops at the first match; an empty collection gives false.
            foreach (SqlSafeLicenseToken l in this)
            {
                if (match(l))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
