/*
 * Describes one database inside a policy: its name, membership, recovery-model flags, ID and UTC
 * offset, plus a system-database flag computed on demand. IsSystemDatabase stores its first
 * answer, so either that first call or an earlier SetIsSystemDatabase fixes the result for the
 * object's lifetime.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class PolicyDatabaseInfo
    {
        #region members
        private bool? isSystemDatabase;
        /// <summary>
        /// Stays -1 until assigned; PolicyInstanceInfo.UpdateDatabase finds entries by this value.
        /// </summary>
        private int id = -1;
        /// <summary>
        /// Static and shared by every instance; reassigning it only affects objects whose flag has
        /// not yet been computed or set.
        /// </summary>
        public static SystemDatabasePredicate SystemDatabaseCheck = (i, d) => ArgumentHelper.AnyMatch(d, SharedConstants.SqlServerSystemDatabases);
        private readonly string name;
        private PolicyMembershipType membership;
        private int utcOffset;
        #endregion

        #region constructor

        public PolicyDatabaseInfo(string name)
            : this(name, PolicyMembershipType.Included)
        {
        }

        public PolicyDatabaseInfo(string name, PolicyMembershipType membership)
        {
            this.name = name;
            this.membership = membership;
        }
        #endregion

        #region properties
        public bool? IsRecoveryModeSimple { get; set; }
        public bool? IsRecoveryModeFull { get; set; }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
        }

        public PolicyMembershipType PolicyMembership
        {
            get { return membership; }
            set { membership = value; }
        }

        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        #endregion

        #region methods
        public PolicyDatabaseInfo Clone()
        {
            return null;
        }

        /// <summary>
        /// Presets the cached flag, so IsSystemDatabase will not call the delegate for this object.
        /// </summary>
        public void SetIsSystemDatabase(bool value)
        {
            isSystemDatabase = value;
        }

        public bool IsSystemDatabase(string parentInstanceName)
        {
            if(!isSystemDatabase.HasValue)
            {
                if(null != SystemDatabaseCheck)
                {
                    isSystemDatabase = SystemDatabaseCheck(parentInstanceName, name);
                }
                else
                {
                    // Used only when the delegate is null; == is ordinal and case-sensitive, so
                    // "Master" does not match.
                    isSystemDatabase = name == "master" || name == "model" ||
                                       name == "msdb" ||
                                       name == "tempdb";
                }
            }

            return isSystemDatabase.Value;
        }
        #endregion
    }
}
