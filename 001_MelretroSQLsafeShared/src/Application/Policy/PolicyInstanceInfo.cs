/*
 * Holds one SQL Server instance's name parts, backup mode and the databases in a policy, keeping
 * each database's membership in line with the mode. The database list is re-sorted by name after
 * each insertion through AddDatabase, UpdateDatabase or UpdateDatabases, and outside code sees it
 * only through a read-only view. Changing BackupMode re-sets every membership through
 * InitializeDatabasesForMode, while DatabaseValidForMode filters the name queries and may consult
 * each database's cached system-database check using SqlServerName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class PolicyInstanceInfo
    {
        #region members
        /// <summary>
        /// Name order follows the current culture, so the sort order of the database list can
        /// differ with the thread's culture.
        /// </summary>
        private static readonly IComparer<string> databaseNameComparer = StringComparer.CurrentCulture;

        /// <summary>
        /// A null entry sorts before a non-null one; otherwise names are compared with the culture
        /// comparer above.
        /// </summary>
        private static readonly Comparison<PolicyDatabaseInfo> databaseComparer =
            ((x, y) => x != null ? (y != null ? databaseNameComparer.Compare(x.Name, y.Name) : 1) : -1);
        
        private int id;
        private PolicyEditState editState;
        private SqlServerAuthToken authToken;
        private DatabaseBackupMode backupMode;
        private readonly string instanceName;
        private readonly string serverName;
        /// <summary>
        /// Modified only through this class's methods; the Databases property hands out a read-only
        /// wrapper.
        /// </summary>
        private readonly List<PolicyDatabaseInfo> databases;

        private bool licenseRequired = true;
        private bool isCaseSensitive;
        #endregion

        #region constructor
        public PolicyInstanceInfo(string sqlservername, DatabaseBackupMode backupMode)
        {
            if(string.IsNullOrEmpty(sqlservername))
            {
                throw new ApplicationException("PolicyWizardModelInstanceInfo: sqlservername cannot be null or empty!");
            }

            // A name like host\inst splits into server host and instance inst; without a backslash
            // the instance is empty, and text after a second backslash is dropped. A comma suffix
            // such as host,1433 stays in serverName.
            string[] servername = sqlservername.Split('\\');
            instanceName = servername.Length > 1 ? servername[1] : string.Empty;
            serverName = servername[0];
            databases = new List<PolicyDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }

        public PolicyInstanceInfo(string serverName, string instanceName, DatabaseBackupMode backupMode)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                throw new ApplicationException("PolicyWizardModelInstanceInfo: serverName cannot be null or empty!");
            }

            // A null instance is stored as empty, matching the other constructor.
            this.instanceName = instanceName ?? string.Empty;            
            this.serverName = serverName;
            databases = new List<PolicyDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }
        #endregion

        #region properties
        /// <summary>
        /// This instance requires a license
        /// </summary>
        public bool LicenseRequired
        {
            get { return licenseRequired; }
            set { licenseRequired = value; }
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public PolicyEditState EditState
        {
            get { return editState; }
            set { editState = value; }
        }

        public string SqlServerVersion { get; set; }

        public string BackupAgentCurrentVersion { get; set; }

        public SqlServerAuthToken AuthToken
        {
            get { return authToken; }
            set { authToken = value; }
        }

        public DatabaseBackupMode BackupMode
        {
            get { return backupMode; }
            set
            {
                // Setting the same mode returns early, so memberships are reset only on an actual
                // change.
                if (backupMode == value)
                    return;

                backupMode = value;
                InitializeDatabasesForMode();
            }
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public string ServerName
        {
            // Drops everything from the first comma on, e.g. a port suffix.
            get { return serverName.Split(',')[0]; }
        }

        public string SqlServerName
        {
            get
            {
                int port;
                // A numeric instance name is treated as a port: server S with instance 1433 gives
                // S,1433, instance inst gives S\inst, an empty instance gives S. The full
                // serverName, comma part included, is used here.
                return serverName + (string.IsNullOrEmpty(instanceName) ? string.Empty : !int.TryParse(instanceName, out port) ? "\\" + instanceName : "," + instanceName);
            }
        }

        public IList<PolicyDatabaseInfo> Databases
        {
            // The wrapper blocks adding and removing, but its items are the live entries, so
            // setting a membership through them changes this instance.
            get { return databases.AsReadOnly(); }
        }

        public bool IsCaseSensitive
        {
            get { return isCaseSensitive; }
            set { isCaseSensitive = value; }
        } 
        #endregion

        #region methods
        /// <summary>
        /// Returns only entries with that membership that the current mode accepts, in list order.
        /// </summary>
        public List<string> GetDatabaseNames(PolicyMembershipType membership)
        {
            List<string> names = new List<string>();

            for (int i = 0; i < databases.Count; ++i)
            {
                if (databases[i].PolicyMembership == membership && DatabaseValidForMode(databases[i]))
                {
                    names.Add(databases[i].Name);
                }
            }
            return names;
        }

        public List<string> GetDatabaseNames(PolicyMembershipType membership, bool includeWithSimpleRecoveryModel, bool includeWithFullRecoveyMode)
        {
            List<string> names = new List<string>();

            foreach (PolicyDatabaseInfo database in databases)
            {
                // && binds tighter than ?:, so a database is dropped only when the include
                // argument is false and its recovery flag is known true; a null flag always
                // passes.
                bool isNotSimpleRecoveryMode = (includeWithSimpleRecoveryModel == false) && database.IsRecoveryModeSimple != null ? !database.IsRecoveryModeSimple.Value : true;
                bool isNotFullRecoveryMode = (includeWithFullRecoveyMode == false) && database.IsRecoveryModeFull != null ? !database.IsRecoveryModeFull.Value : true; 

                if(isNotSimpleRecoveryMode)
                    if(isNotFullRecoveryMode)
                        if (database.PolicyMembership == membership && DatabaseValidForMode(database))
                            names.Add(database.Name);
            }

            return names;
        }

        public string GetDatabaseNamesString(PolicyMembershipType membership)
        {
            List<string> names = GetDatabaseNames(membership);

            StringBuilder sb = new StringBuilder();
            // Joins with ", " and then trims the final separator, e.g. a and b give "a, b"; no
            // names give an empty string.
            names.ForEach(n => sb.Append(n + ", "));

            if (sb.Length == 0) return string.Empty;

            return sb.ToString().Substring(0, sb.Length - 2);
        }

        /// <summary>
        /// Adds a database to the instance's databases list.
        /// </summary>
        /// <param name="databaseInfo">Database to add</param>
        public void AddDatabase(PolicyDatabaseInfo databaseInfo)
        {
            // Names are matched with ordinal, case-sensitive ==, so Sales and sales become
            // separate entries.
            PolicyDatabaseInfo item = databases.Find(dbInfo => dbInfo.Name == databaseInfo.Name);

            if (item == null)
            {
                databases.Add(databaseInfo);
                databases.Sort(databaseComparer);
            }
            else
            {
                // An existing entry keeps its object and takes over ID, membership and recovery
                // flags; its UtcOffset and system-database flag stay as they were.
                item.ID = databaseInfo.ID;
                item.PolicyMembership = databaseInfo.PolicyMembership;
                item.IsRecoveryModeSimple = databaseInfo.IsRecoveryModeSimple;
                item.IsRecoveryModeFull = databaseInfo.IsRecoveryModeFull;
            }
        }

        public void AddDatabasesRange(IEnumerable<PolicyDatabaseInfo> databaseInfoCollection)
        {
            foreach (PolicyDatabaseInfo dbInfo in databaseInfoCollection)
            {
                AddDatabase(dbInfo);
            }
        }

        public void UpdateDatabase(int dbid, PolicyMembershipType membership)
        {
            // An empty name means an unknown ID creates nothing.
            UpdateDatabase(dbid, string.Empty, membership);
        }

        public void UpdateDatabase(int dbId, string name, PolicyMembershipType membership)
        {
            // When several entries share an ID, such as the default -1, the first in name order is
            // updated.
            PolicyDatabaseInfo dbInfo = databases.Find(dbi => dbi.ID == dbId);

            if (dbInfo != null)
            {
                dbInfo.PolicyMembership = membership;
            }
            else if (!string.IsNullOrEmpty(name))
            {
                dbInfo = new PolicyDatabaseInfo(name, membership);
                dbInfo.ID = dbId;
                databases.Add(dbInfo);

                databases.Sort(databaseComparer);
            }
        }

        public void UpdateDatabases(IEnumerable<string> names, PolicyMembershipType membership)
        {
            foreach (string name in names)
            {
                PolicyDatabaseInfo dbInfo = databases.Find(dbi => dbi.Name == name);

                if (dbInfo == null)
                {
                    dbInfo = new PolicyDatabaseInfo(name, membership);
                    databases.Add(dbInfo);
                    databases.Sort(databaseComparer);
                }
                else
                {
                    dbInfo.PolicyMembership = membership;
                }

                // Membership is forced to Excluded when the mode rejects the database, e.g. a
                // system database in User mode.
                if (!DatabaseValidForMode(dbInfo))
                {
                    dbInfo.PolicyMembership = PolicyMembershipType.Excluded;
                }
            }
        }

        /// <summary>
        /// Databases are rebuilt as new objects with name, membership, ID and recovery flags, so
        /// edits to the clone's databases don't reach this instance; AddDatabase re-sorts them.
        /// </summary>
        public PolicyInstanceInfo Clone()
        {
            PolicyInstanceInfo clone = new PolicyInstanceInfo(this.ServerName, instanceName, backupMode);
            clone.ID = id;
            clone.editState = editState;
            clone.SqlServerVersion = this.SqlServerVersion;
            clone.BackupAgentCurrentVersion = BackupAgentCurrentVersion;

            for (int i = 0; i < databases.Count; ++i)
            {
                PolicyDatabaseInfo dbInfo = new PolicyDatabaseInfo(databases[i].Name, databases[i].PolicyMembership);
                dbInfo.ID = databases[i].ID;
                dbInfo.IsRecoveryModeSimple = databases[i].IsRecoveryModeSimple;
                dbInfo.IsRecoveryModeFull = databases[i].IsRecoveryModeFull;

                clone.AddDatabase(dbInfo);
            }

            return clone;
        }

        public void SyncWith(PolicyInstanceInfo other)
        {
            // Assigns the field rather than BackupMode, so InitializeDatabasesForMode does not
            // reset the copied memberships. The fresh copies carry no IDs, so each keeps -1.
            backupMode = other.BackupMode;
            databases.Clear();

            foreach (PolicyDatabaseInfo otherDatabase in other.Databases)
            {
                PolicyDatabaseInfo database = new PolicyDatabaseInfo(otherDatabase.Name, otherDatabase.PolicyMembership);
                database.IsRecoveryModeSimple = otherDatabase.IsRecoveryModeSimple;
                database.IsRecoveryModeFull = otherDatabase.IsRecoveryModeFull;
                databases.Add(database);
            }
        }

        private bool DatabaseValidForMode(PolicyDatabaseInfo database)
        {
            // All and Specific accept every database, User rejects and System accepts only those
            // IsSystemDatabase reports for this instance, and any other value rejects.
            switch (backupMode)
            {
                case DatabaseBackupMode.All:
                    return true;
                case DatabaseBackupMode.User:
                    if (database.IsSystemDatabase(SqlServerName))
                        return false;
                    return true;
                case DatabaseBackupMode.System:
                    if (database.IsSystemDatabase(SqlServerName))
                        return true;
                    return false;
                case DatabaseBackupMode.Specific:
                    return true;

                default: // Should not happend
                    return false;
            }
        }

        private void InitializeDatabasesForMode()
        {
            // In Specific mode every database becomes Excluded; in the other modes accepted ones
            // become Included and the rest Excluded.
            foreach (PolicyDatabaseInfo databaseInfo in databases)
            {
                if (DatabaseValidForMode(databaseInfo) && backupMode != DatabaseBackupMode.Specific)
                {
                    databaseInfo.PolicyMembership = PolicyMembershipType.Included;
                }
                else
                {
                    databaseInfo.PolicyMembership = PolicyMembershipType.Excluded;
                }
            }
        } 
        #endregion
    }
}
