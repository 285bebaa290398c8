using System;
using System.Linq;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// DatabaseCookie contains and encapsulates the database identifying information.
    /// </summary>
    /// <remarks>
    /// DatabaseCookie can be used as a signature to uniquely identify the database.
    /// </remarks>
    public sealed class DatabaseCookie : IEquatable<DatabaseCookie>
    {
        #region Class data
        /// <summary>
        /// the name of instance on which the database is located
        /// </summary>
        private readonly string instanceName;

        /// <summary>
        /// the name of the database
        /// </summary>
        private readonly string databaseName;

        /// <summary>
        /// hashcode to optimize comparison
        /// </summary>
        private int hashcode;

        /// <summary>
        /// indicates whether database name is case sensitive or not
        /// </summary>
        private readonly bool caseSensitive = true;

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseCookie(string instanceName, string databaseName, bool caseSensitive)
        {
            // The instance name must be non-empty, but an empty database name is accepted; only
            // null is rejected for it.
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(databaseName, "databaseName");

            this.instanceName = instanceName;
            this.databaseName = databaseName;
            this.caseSensitive = caseSensitive;
            // The hash is computed once here and cached, so it must run after all three fields are
            // assigned.
            GenerateHashcode();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the instance name
        /// </summary>
        public string InstanceName
        {
            get { return instanceName; }
        }
        
        /// <summary>
        /// Gets the database name
        /// </summary>
        public string DatabaseName
        {
            get { return databaseName; }
        }

        /// <summary>
        /// Gets the case sensitivity characteristic
        /// </summary>
        public bool CaseSensitive
        {
            get { return caseSensitive; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <remarks>
        /// This is override of Equals(Object).
        /// </remarks>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // A null argument fails the type test and returns false here.
            if (!(obj is DatabaseCookie))
            {
                return false;
            }
            return this.Equals((DatabaseCookie)obj);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <remarks>
        /// This is override of GetHashCode().
        /// </remarks>
        /// <returns>32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // Returns the value cached at construction or after deserialization rather than
            // recomputing it.
            return hashcode;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <remarks>
        /// This is override of ToString().
        /// </remarks>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format( "DatabaseCookie [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]", this.instanceName, this.databaseName, this.caseSensitive, this.hashcode );
        }

        /// <summary>
        /// Gets the unique name from object's data.
        /// </summary>
        /// <remarks>
        /// You should not base any critical decision on associated string and should only use it
        /// as a pretty print of the object.
        /// The name has only hashcode almost garantees that no two object have the same name.
        /// </remarks>
        public string GetUniqueName()
        {
            // Backslashes in the instance name become underscores, so "SRV\INST" with database
            // "db" gives "SRV_INST_db_" followed by the hash in lowercase hex. The result is only
            // as distinct as the hash, so two different cookies can share a name.
            return string.Format("{0}_{1}_{2:x}",
                instanceName.Replace('\\', '_'), databaseName, hashcode);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The method called by deserializer to do object construction
        /// </summary>
        /// <param name="context">serialization context</param>
        [OnDeserialized]
        void OnDeserializedMethod(StreamingContext context)
        {
            // you need to recalculate hashcode based on new strings after deserialization
            this.GenerateHashcode();
        }

        #endregion

        #region IEquatable<DatabaseCookie> Members

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <remarks>
        /// This is an override of Equals(DatabaseCookie) method.
        /// </remarks>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public bool Equals(DatabaseCookie other)
        {
            if (null != other)
            {
                // Cookies whose case-sensitivity flags differ are never equal, even when the names
                // match exactly; the instance name is always compared ignoring case.
                return ((this.caseSensitive == other.caseSensitive) &&
                        String.Equals(this.instanceName, other.instanceName, StringComparison.CurrentCultureIgnoreCase) &&
                        String.Equals(this.databaseName, other.databaseName,
                            (this.caseSensitive == true) || (other.caseSensitive == true)
                                ? StringComparison.CurrentCulture
                                : StringComparison.CurrentCultureIgnoreCase));
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Pre-calculates and saves the hashcode into a class data member for future use.
        /// </summary>
        /// <remarks>
        /// Hashcode is uniquely generated from instance and database names.
        /// Their combined hashes are used as the new hashcode.
        /// </remarks>
        void GenerateHashcode()
        {
            // The hash lowercases the instance name always and the database name only when the
            // cookie is case-insensitive, matching Equals so that equal cookies hash alike; for
            // example "Sales" and "sales" on a case-insensitive cookie both hash as "sales".
            hashcode = ArgumentHelper.GetHashCode(instanceName != null ? instanceName.ToLower() : string.Empty,
                                      databaseName != null ? (caseSensitive ? databaseName : databaseName.ToLower()) : String.Empty);
        }
    }
}
