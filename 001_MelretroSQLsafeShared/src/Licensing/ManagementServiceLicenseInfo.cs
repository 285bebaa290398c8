using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// Represents an object describing information about what SQL Servers are
    /// licensed, where they are licensed, and what the licensing is capable of doing.
    /// </summary>
    [Serializable]
    public class ManagementServiceLicenseInfo
    {
        /// <summary>
        /// Fields are read directly by the copy constructor and AvailableLicenses, so they bypass
        /// the lazy token logic in LicenseTokens.
        /// </summary>
        private InstanceLicenseInfoCollection _instances;
        private List<string> _licenseKeys;
        private SqlSafeLicenseTokenCollection _licenseTokens;
        private string _repositoryInstance;
        private bool? autoLicenseBackupOperations;

        /// <summary>
        /// List of instances licensed to be managed.
        /// </summary>
        public InstanceLicenseInfoCollection Instances
        {
            get { return _instances; }
            set { _instances = value; }
        }



        /// <summary>
        /// List of encrypted license keys.
        /// </summary>
        public List<string> LicenseKeys
        {
            get { return _licenseKeys; }
            // Assigning new keys clears the cached tokens, so the next read of LicenseTokens
            // rebuilds them from the new keys instead of returning tokens for the old keys.
            set { _licenseKeys = value; _licenseTokens = null; }
        }

        /// <summary>
        /// List of loaded license tokens.
        /// </summary>
        public SqlSafeLicenseTokenCollection LicenseTokens
        {
            get
            {
                // Tokens are built lazily. If construction throws, the exception is swallowed and
                // null is returned. Because the field stays null, every later read tries to build
                // them again.
                try
                {
                    if (_licenseTokens == null)
                        _licenseTokens = new SqlSafeLicenseTokenCollection(LicenseKeys, RepositoryInstance);
                }
                catch (Exception)
                {
                    // not found
                }
                return _licenseTokens;
            }
            set { _licenseTokens = value; }
        }

        /// <summary>
        /// The SQL Server instance currently hosting the management service information.
        /// </summary>
        public string RepositoryInstance
        {
            get { return _repositoryInstance; }
            set { _repositoryInstance = value; }
        }

        /// <summary>
        /// Gets or sets whether licensing should be automatically applied to instances performing backup operations.
        /// </summary>
        public bool? AutoLicenseBackupOperations
        {
            get { return autoLicenseBackupOperations; }
            set { autoLicenseBackupOperations = value; }
        }

        /// <summary>
        /// Gets an integer specifying the number of instances that can be added to SQLsafe.  Can return an integer not
        /// representative of reality, if the number is greater than integer.Max, use LicenseToken.IsUnlimited token instead
        /// </summary>
        public int AvailableLicenses
        {
            get
            {
                int limit;
                // With no tokens nothing is available. An unlimited license returns Int32.MaxValue
                // without subtracting licensed instances.
                if (LicenseTokens == null)
                    return 0;
                else if (LicenseTokens.IsUnlimited)
                    return Int32.MaxValue;
                else
                    limit = LicenseTokens.Limit1;

                // Each licensed instance uses one license, and the result is not clamped at zero.
                // For example, Limit1 of 5 with 7 licensed instances returns -2.
                if (_instances != null)
                {
                    foreach (InstanceLicenseInfo instance in _instances)
                    {
                        if (instance.Licensed)
                            limit--;
                    }
                }

                return limit;
            }
        }

        /// <summary>
        /// Initializes a new empty instance of the <see cref="ManagementServiceLicenseInfo"/> class.
        /// </summary>
        public ManagementServiceLicenseInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementServiceLicenseInfo"/> class.
        /// </summary>
        /// <param name="key">The license key to use.</param>
        /// <param name="repositoryInstance">The repository instance to use.</param>
        public ManagementServiceLicenseInfo(string key, string repositoryInstance)
        {
            // Unlike the LicenseTokens getter, this constructor builds the tokens eagerly, so a
            // failure here propagates to the caller.
            _licenseKeys = new List<string>();
            _licenseKeys.Add(key);
            _repositoryInstance = repositoryInstance;
            autoLicenseBackupOperations = null;
            _licenseTokens = new SqlSafeLicenseTokenCollection(LicenseKeys, RepositoryInstance);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementServiceLicenseInfo"/> class.
        /// </summary>
        /// <param name="info">The license info to copy.</param>
        public ManagementServiceLicenseInfo(ManagementServiceLicenseInfo info)
        {
            _repositoryInstance = info.RepositoryInstance;
            autoLicenseBackupOperations = info.autoLicenseBackupOperations;
            // Each instance entry is copied, so changes to the copy do not affect the source. A
            // null source collection becomes an empty collection, not null.
            _instances = new InstanceLicenseInfoCollection(info.Instances);
            if (info.LicenseKeys != null) _licenseKeys = new List<string>(info.LicenseKeys);
            // New tokens are built from the source's keys and repository instead of sharing the
            // source's token object. Reading info.LicenseTokens here may itself trigger lazy
            // construction on the source.
            if (info.LicenseTokens != null) _licenseTokens = new SqlSafeLicenseTokenCollection(info.LicenseKeys, info.RepositoryInstance);
        }

        /// <summary>
        /// Gets whether this instance contains any license keys.
        /// </summary>
        public bool Exists
        {
            get { return (LicenseKeys == null) ? false : LicenseKeys.Count > 0; }
        }

        /// <summary>
        /// Returns true if the specified SQL Server name matches a licensed SQL Server.
        /// </summary>
        /// <param name="sqlServerName"></param>
        /// <returns></returns>
        public bool IsInstanceLicensed(string sqlServerName)
        {
            InstanceLicenseInfo instance = GetInstanceLicenseInfo(sqlServerName);
            return instance != null && instance.Licensed;
        }

        /// <summary>
        /// Gets whether the specified information object is equal to this instance's information.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool AreLicenseKeysEqual(ManagementServiceLicenseInfo info)
        {
            if (info == null) return false;
            // Two null key lists count as equal; null compared with a non-null list does not.
            if (info.LicenseKeys == null) return (null == LicenseKeys);
            if (LicenseKeys == null) return false;
            // The comparison ignores order: equal counts plus containment checked in both
            // directions.
            if (LicenseKeys.Count != info.LicenseKeys.Count) return false;

            foreach (string key in info.LicenseKeys)
            {
                if (!LicenseKeys.Contains(key)) return false;
            }

            foreach (string key in LicenseKeys)
            {
                if (!info.LicenseKeys.Contains(key)) return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the instance license info corresponding to a licensed instance.
        /// </summary>
        /// <param name="sqlServerName"></param>
        public InstanceLicenseInfo GetInstanceLicenseInfo(string sqlServerName)
        {
            if (_instances != null)
            {
                // Matching goes from most to least specific, all case-insensitive: exact name,
                // then the stored name without its ",port" suffix, then both names without the
                // port. For "HOST\INST,1433", the last step compares "HOST\INST" with "HOST\INST".
                InstanceLicenseInfo inst = _instances.Find(i => 0 == string.Compare(i.InstanceName, sqlServerName, true));

                if (inst == null)
                {
                    inst = _instances.Find(i => 0 == string.Compare(i.InstanceName.Split(',')[0], sqlServerName, true));
                }

                if (inst == null)
                {
                    inst = _instances.Find(i => 0 == string.Compare(i.InstanceName.Split(',')[0], sqlServerName.Split(',')[0], true));
                }

                // The last fallback compares stored names with the host part only, e.g. "HOST" for
                // "HOST\INST". It also runs when an entry was found but is unlicensed. In that
                // case a missing host-level entry makes the result null.
                sqlServerName = sqlServerName.Split('\\')[0];
                if (inst == null || !inst.Licensed)
                {
                    inst = _instances.Find(i => 0 == string.Compare(i.InstanceName, sqlServerName, true));
                }

                return inst;
            }


            return null;
        }

        /// <summary>
        /// Gets the instance license token of the provided sql server instance
        /// </summary>
        /// <param name="sqlServerName">sql server instance name</param>
        public SqlSafeLicenseToken GetInstanceLicenseToken(string sqlServerName)
        {
            // The backup-agent license is generated from this whole license info and then decoded
            // as a token for the one named instance.
            string encryptedLicense = LicenseHelper.GenerateBackupAgentLicense(sqlServerName, this);
            return SqlSafeLicenseToken.GetToken(encryptedLicense, sqlServerName);
        }

        /// <summary>
        /// Returns whether the licensing will expire soon.
        /// </summary>
        /// <returns></returns>
        public bool IsLicenseAboutToExpire()
        {
            // Negative day counts (already expired) also fall under these thresholds. Trials are
            // flagged under 7 days, other licenses under 30.
            bool isTrial = LicenseTokens.IsTrial;
            int daysToExpiration = LicenseTokens.DaysToExpiration;


            // consider a license to be about to expire if it's already expired, or the license is due to expire shortly
            return (isTrial && daysToExpiration < 7) ||
                   (!isTrial && daysToExpiration < 30);
        }
    }
}
