/*
 * Checks an incoming backup, restore or cleanup operation against its target SQL Server before it
 * runs. Validate impersonates the remote user and opens a connection through ConnectionManager. It
 * then checks the server version, builds a DatabaseCheckInfo snapshot from one or two queries, and
 * copies the server's own instance name, database spelling, case sensitivity and
 * availability-group id into the engine and operation configs. For backups it decides whether to
 * skip, recording the reasons in messages, and if not skipped checks permissions and measures the
 * database size. The version must reach engineConfig before CheckForSkippedOperation reads it.
 * DisconnectUsersFromDatabase is a separate helper that kills sessions holding locks on a
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Backup.ADO
{
    /// <summary>
    /// Provides instance and database validation functionality for
    /// incoming XMLSaveOperationConfiguration objects.
    /// </summary>
    internal static class InstanceDatabaseValidation
    {
        /// <summary>
        /// Validate the OperationConfig instance to verify instance name and database name are valid
        /// and that the user may perform the desired operation.  Perform any case adjustments as needed.
        /// </summary>
        /// <param name="engineConfig">The engine operation config the OP for doing communication.</param>
        /// <param name="operationConfig">The operationConfig to be validated.</param>
        /// <param name="messages">A place to put debug messages regarding the validation operation (why an operation will be skipped).</param>
        internal static void Validate(EngineOperationConfig engineConfig, OperationConfig operationConfig, IList<string> messages)
        {
            // Declared outside the try so the finally block can undo impersonation even when the
            // connection or any check throws; UndoImpersonation receives it by ref.
            WindowsImpersonationContext impersonationContext = null;
            try
            {
                //Impersonate the remote user to register properly in SQL logs, and for any SP writing to a UNC
                impersonationContext = AuthenticationHelper.ImpersonateRemoteUser();

                // Logs the Windows identity of the current thread principal for integrated
                // security, otherwise the configured SQL login name.
                Logger.DebugFormat("{0} operation will connect to SQL Server {1} via {2} authentication as user {3}",
                                operationConfig.OperationType,
                                operationConfig.SqlServerName,
                                ((operationConfig.SecurityModel == SecurityModel.Integrated) ? "Windows" : "SQL Server"),
                                ((operationConfig.SecurityModel == SecurityModel.Integrated) ? Thread.CurrentPrincipal.Identity.Name : operationConfig.SqlServerUsername));

                // No database name is passed, so the connection starts in the login's default
                // database; database-specific queries switch context themselves. The using block
                // disposes the connection on every exit path, including the early return for
                // skipped backups.
                using (SqlConnection dbConn = ConnectionManager.OpenDBConnection(
                        operationConfig.SqlServerName,
                        operationConfig.SecurityModel,
                        operationConfig.SqlServerUsername,
                        operationConfig.SqlServerPassword))
                {
                    // make sure OS/SQL Server combination is valid.  As a side-effect, this returns information
                    // about the SQL Server version
                    SqlServerVersion version;
                    String message;
                    // Throws if the version cannot be read; a false result here means only that
                    // the version/OS combination is unsupported.
                    bool isSupported = InstanceDatabaseValidation.IsValidSqlServerOSCombo(dbConn, operationConfig.SqlServerName, out version, out message);
                    if (!isSupported)
                    {
                        // Only an empty message is replaced with the generic text; a null or
                        // non-empty message goes to the exception unchanged.
                        if ((message != null) && (message.Length == 0))
                        {
                            message = "This is an unsupported SQL Server/OS combination; aborting operation";
                        }
                        throw new SQLsafeException(message);
                    }
                    // Must be stored before CheckForSkippedOperation runs, because that method
                    // compares engineConfig.SqlServerVersionMajor against Sql2005.
                    engineConfig.SqlServerVersion = version;
                    // The major number is cast directly, so the enum's underlying values have to
                    // line up with the server's major version numbers.
                    engineConfig.SqlServerVersionMajor = (SqlServerVersionMajor)version.Major;

                    Logger.DebugFormat("Successfully connected to SQL Server {0}, version {1}.{2}.{3}.{4} ({5})",
                                    operationConfig.SqlServerName,
                                    version.Major, version.Minor, version.Build, version.Revision, version.Processor);

                    // get information about database
                    DatabaseCheckInfo info = new DatabaseCheckInfo(dbConn, operationConfig.DatabaseName);

                    // adjust case of instance name in two cases:  if the user does not specify it, or if the DB server is case-insensitive
                    engineConfig.SqlServerNameCanonical = info.ActualInstanceName;
                    // Taken from the category bit the query aliases as IsDistribution; false when
                    // the database was not found.
                    engineConfig.IsDistributionDatabase = info.IsDistribution;

                    // if the database does not exist, or the user has not been granted permission on it, throw an exception if
                    // performing a backup operation
                    if ((operationConfig.OperationType == OperationType.Backup) && (info.ActualDatabaseName == null))
                    {
                        // ActualDatabaseName is null when has_dbaccess reported the name as
                        // unknown, so the user-supplied name is reported together with the
                        // canonical instance name. Restores reach this point without throwing,
                        // because they may target a database that does not exist yet.
                        throw new DatabaseNotFoundException(engineConfig.SqlServerNameCanonical, operationConfig.DatabaseName);
                    }
                    // Case sensitivity is recorded in both configs, even when the database itself
                    // was not found.
                    engineConfig.IsInstanceCaseSensitive = info.ServerIsCaseSensitive;
                    operationConfig.SqlServerCaseSensitive = info.ServerIsCaseSensitive;

                    // adjust case of database name if it is not specified correctly
                    if (info.ActualDatabaseName != null)
                    {
                        // Replaces the user's spelling with the server's, for example "sales"
                        // becomes "Sales" on a case-insensitive server; the size query below and
                        // later steps see the corrected name.
                        operationConfig.DatabaseName = info.ActualDatabaseName;
                    }
                    // Guid.Empty unless the server is major version 11 or later and the database
                    // has a local replica-state row. Later branches treat a non-empty value as an
                    // availability replica.
                    operationConfig.AvailabilityGroupDatabaseId = info.AvailabilityGroupDatabaseId;

                    // Backup-specific checks
                    if (operationConfig.OperationType == OperationType.Backup)
                    {
                        // first set skip operation field; if true return immediately
                        engineConfig.SkipBackupOperation = InstanceDatabaseValidation.CheckForSkippedOperation(dbConn, engineConfig, messages, ((BackupOperationConfig)operationConfig), info);
                        // A skipped backup returns before the permission check, the size
                        // calculation and the encryption adjustment; the using and finally blocks
                        // still close the connection and undo impersonation.
                        if (engineConfig.SkipBackupOperation)
                        {
                            return;
                        }
                    }

                    // make sure user has required permissions
                    if (!InstanceDatabaseValidation.CanPerformOperation(dbConn, engineConfig, info))
                    {
                        // Reached only when CanPerformOperation found no role, ownership or
                        // explicit grant that allows the operation type.
                        SQLsafeException.Throw("User {0} is not privileged to perform this operation on this database.", engineConfig.OperationUsername);
                    }

                    // for backups, calculate the space required and disable cleanup if the db is encrypted
                    if (operationConfig.OperationType == OperationType.Backup)
                    {
                        // The availability-group flag selects which catalog the size is read from;
                        // see GetDatabaseSizeKB.
                        engineConfig.DatabaseSizeKB = InstanceDatabaseValidation.GetDatabaseSizeKB(dbConn, operationConfig.DatabaseName, operationConfig.AvailabilityGroupDatabaseId != Guid.Empty);
                    }
                    // Runs for every operation type that gets this far, not only backups, whenever
                    // the encryption state is 2 or higher.
                    if (info.IsEncrypted)
                    {
                        operationConfig.PageCleanupEnabled = false;
                    }
                }
            }
            finally
            {
                // Runs on success, on the early return and on any exception.
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
            }
        }

        /// <summary>
        /// Checks the OS and SQL Server version for supported combinations.
        /// </summary>
        /// <param name="sqlServerVersion">The version of SQL Server for this instance.</param>
        /// <param name="message">A message specifying a reason for the operation being skipped.</param>
        /// <returns>A boolean representing whether the specified combination is supported or not.</returns>
        private static bool IsValidSqlServerOSCombo(SqlConnection dbConn, string completeServerInstanceName, out SqlServerVersion sqlServerVersion, out string message)
        {
            // Checked before any query so a null name fails fast with the parameter name.
            if (completeServerInstanceName == null)
            {
                throw new ArgumentNullException("completeServerInstanceName");
            }

            // An unreadable version is treated as an error rather than as unsupported, so callers
            // never see false for this case.
            if (!SqlServerVersion.TryRead(dbConn, out sqlServerVersion))
            {
                throw new SQLsafeException("Could not retrieve version from SQL Server");
            }

            // The support rule lives in SqlServerHelper; this method only logs its reason when the
            // combination is rejected.
            bool isValidCombo = SqlServerHelper.IsSqlServerSupported(sqlServerVersion, out message);
            if (!isValidCombo)
            {
                Logger.Debug(message);
            }
            return isValidCombo;
        }

        /// <summary>
        /// Checks for conditions requested for the skip operation.
        /// </summary>
        /// <param name="dbConn">The db connection.</param>
        /// <param name="messages">The messages.</param>
        /// <param name="backupConfig">The backup config.</param>
        /// <param name="checkInfo">The db information.</param>
        /// <returns>
        /// A boolean representing whether the operation should be skipped or not.
        /// </returns>
        private static bool CheckForSkippedOperation(SqlConnection dbConn, EngineOperationConfig engineConfig, IList<string> messages, BackupOperationConfig backupConfig, DatabaseCheckInfo checkInfo)
        {
            // Defensive guard: Validate only calls this for backups, so the exception signals a
            // misuse by a caller.
            OperationConfig operationConfig = engineConfig.OperationConfig;
            if (operationConfig.OperationType != OperationType.Backup)
            {
                throw new SQLsafeException("BUG: CheckForSkippedOperation: should only do this for backup operations!");
            }


            // Checked before the SkipOperationConditions test, so a policy backup (non-empty
            // PolicyGuid) on a replica that is not preferred is skipped regardless of the
            // configured conditions. Status reporting is turned off for that skip.
            // IsPreferredReplica is queried even when PolicyGuid is empty, because it is evaluated
            // first.
            if (!Shared.SqlServerHelper.IsPreferredReplica(dbConn, operationConfig.DatabaseName) && operationConfig.PolicyGuid != Guid.Empty)
            {
                operationConfig.SendStatus = false;
                messages.Add(String.Format("The database {0} is not the preferred replica.", operationConfig.DatabaseName));
                return true;
            }

            // With no skip conditions configured, none of the checks below run and the backup
            // proceeds.
            if (backupConfig.SkipOperationConditions == SkipOperationConditionsEnum.None)
            {
                Logger.Debug("No operation conditions will cause this operation to be skipped");
                return false;
            }

            // An inaccessible database is skipped only when it is not in an availability group; an
            // unreadable availability-group database falls through to the later checks.
            if ((!checkInfo.Available) && (backupConfig.AvailabilityGroupDatabaseId == Guid.Empty))
            {
                Logger.Debug("Database is not accessible; backup operation will be skipped");
                messages.Add(String.Format("The database {0} is not accessible.", operationConfig.DatabaseName));
                return true;
            }


            // Log backups need a non-simple recovery model; SimpleMode comes from the recovery
            // property, or from IsTruncLog on servers older than major version 8.
            if ((operationConfig.BackupType == BackupType.Log) && checkInfo.SimpleMode)
            {
                Logger.Debug("Database is in simple mode and transaction log backup was requested; backup operation will be skipped");
                messages.Add(String.Format("The database {0} has a recovery model of Simple so transaction log backups on this database are not supported by SQL Server.", operationConfig.DatabaseName));
                return true;
            }

            // Snapshot is set whenever source_database_id was non-null, and is false on servers
            // older than major version 9, where that column is always NULL.
            if (checkInfo.Snapshot)
            {
                Logger.DebugFormat("The database {0} is a database snapshot and cannot be backed up.", operationConfig.DatabaseName);
                messages.Add(String.Format("The database {0} is a database snapshot and cannot be backed up.", operationConfig.DatabaseName));
                return true;
            }

            // Statuses are tested in a fixed order and the first match returns, so at most one
            // status message is added per call.
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.DboUseOnly, messages))
            {
                return true;
            }
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.AutoClose, messages))
            {
                return true;
            }
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.SingleUser, messages))
            {
                return true;
            }
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.Suspect, messages))
            {
                return true;
            }
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.Offline, messages))
            {
                return true;
            }
            if (CheckDatabaseForBadStatus(checkInfo.Status, operationConfig.DatabaseName, DatabaseStatus.EmergencyMode, messages))
            {
                return true;
            }

            // On servers older than SQL 2005, checksum options only add a warning and the backup
            // continues. Copy-only and read-write filegroup backups are skipped.
            if (((int)engineConfig.SqlServerVersionMajor < (int)SqlServerVersionMajor.Sql2005))
            {
                if (backupConfig.SqlChecksum || backupConfig.SqlContinueAfterError)
                {
                    Logger.Debug("Checksum error management options are not supported by the target SQL Server instance.");
                    messages.Add("Checksum error management options are not supported by the target SQL Server instance.");
                }

                if (backupConfig.SqlCopyOnlyBackup)
                {
                    Logger.Debug("Copy-only backups are not supported by the target SQL Server instance.");
                    messages.Add("Copy-only backups are not supported by the target SQL Server instance.");
                    return true;
                }

                if (backupConfig.SqlReadWriteFilegroups)
                {
                    Logger.Debug("Read-write partial backups are not supported by the target SQL Server instance.");
                    messages.Add("Read-write partial backups are not supported by the target SQL Server instance.");
                    return true;
                }
            }

            // The name comparison ignores case, so "Master" or "MASTER" also triggers this skip
            // for differential and log backups; full backups of master pass.
            if ((operationConfig.DatabaseName.Equals("master", StringComparison.OrdinalIgnoreCase)) &&
                ((operationConfig.BackupType == BackupType.Differential) || (operationConfig.BackupType == BackupType.Log)))
            {
                string skipMessage = String.Format(
                    "{0} backups of master database are not supported by SQL Server.",
                    operationConfig.BackupType);
                Logger.Debug(skipMessage);
                messages.Add(skipMessage);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The status is a flag set, and the check needs every bit of badStatus to be present. A
        /// status holding Offline plus other flags matches the Offline check. A match logs the
        /// state and appends one message.
        /// </summary>
        private static bool CheckDatabaseForBadStatus(DatabaseStatus databaseStatus, string databaseName, DatabaseStatus badStatus, IList<string> messages)
        {
            if ((databaseStatus & badStatus) == badStatus)
            {
                string message = String.Format("The database {0} is in the {1} state.", databaseName, badStatus);
                Logger.Debug(message);
                messages.Add(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the account/login specified in EngineOperationConfig has the required persmissions for
        /// the specified operation.
        /// </summary>
        /// <returns>True if the operation can be performed, False otherwise.</returns>
        private static bool CanPerformOperation(SqlConnection dbConn, EngineOperationConfig engineConfig, DatabaseCheckInfo checkInfo)
        {
            // Decides from the DatabaseCheckInfo snapshot first and runs an extra permission query
            // only as a last resort for backups.
            OperationConfig operationConfig = engineConfig.OperationConfig;

            // Cleanup operations need no database permission and are always allowed.
            if (operationConfig.OperationType == OperationType.CleanupOld)
            {
                return true;
            }

            if (operationConfig.OperationType == OperationType.Backup)
            {
                // Backup checks run from cheapest to most expensive: owning login, db_owner,
                // db_backupoperator, availability replica, and finally an explicit grant query.
                if (checkInfo.IsDboLogin(engineConfig.OperationUsername))
                {
                    Logger.Debug("User is the dbo; able to perform operation.");
                    return true;
                }
                if (checkInfo.IsDbOwner)
                {
                    Logger.Debug("User is a member of the db_owner role; able to perform operation.");
                    return true;
                }
                if (checkInfo.IsBackupOperator)
                {
                    Logger.Debug("User is database backup operator; able to perform backup operation");
                    return true;
                }
                // Any availability-group database is allowed here, before the sysprotects query,
                // so explicit grants are never checked for it.
                if (operationConfig.AvailabilityGroupDatabaseId != Guid.Empty)
                {
                    return true; // If can read availability replica, assume we have backup permission
                }
                // Queries the database's own protection table for a grant that matches the backup
                // type; see HasBackupPermission.
                if (HasBackupPermission(dbConn, operationConfig.BackupType, checkInfo.ActualDatabaseName, engineConfig.OperationUsername))
                {
                    return true;
                }
            }
            else if ((operationConfig.OperationType == OperationType.Restore) ||
                (operationConfig.OperationType == OperationType.InstantRestore) ||
                (operationConfig.OperationType == OperationType.VirtualDatabase))
            {
                // For a database that is missing or inaccessible, the restore creates a new
                // database, so only the dbcreator server role decides the outcome.
                if (!checkInfo.Available)
                {
                    if (checkInfo.IsDbCreator)
                    {
                        Logger.Debug("User has DBCreator server role; able to restore to a new database.");
                        return true;
                    }
                    else
                    {
                        Logger.Debug("User does not have DBCreator server role; not able to restore to a new database.");
                        return false;
                    }
                }

                // Ownership can only grant access when the database was found under a real name.
                if (checkInfo.ActualDatabaseName != null)
                {
                    if (checkInfo.IsDboLogin(engineConfig.OperationUsername))
                    {
                        Logger.Debug("User is the dbo; able to perform operation.");
                        return true;
                    }

                    // Informational only; a null owner never allows or denies the operation by
                    // itself.
                    if (checkInfo.DatabaseOwner == null)
                    {
                        Logger.DebugFormat("Creator of database {0} is no longer a valid user (sysdatabases.sid does not map to a user).  This message does not necessarily indicate a problem; it is for information purposes only.", checkInfo.ActualDatabaseName);
                    }
                }

                // dbcreator allows overwriting an existing database with any restore type.
                if (checkInfo.IsDbCreator)
                {
                    Logger.Debug("User has DBCreator server role; able to overwrite database for restore");
                    return true;
                }

                // db_owner membership is enough for non-full restores only; a full restore without
                // dbo or dbcreator falls through to denial.
                if ((operationConfig.BackupType != BackupType.Full) && (checkInfo.IsDbOwner))
                {
                    Logger.Debug("User is a member of the db_owner role; able to perform operation.");
                    return true;
                }
            }
            // Also reached by any operation type not handled above, which is therefore denied.
            Logger.Debug("User does not have permission to perform operation on database");
            return false;
        }
        /// <summary>
        /// Values matched against the action column of sysprotects in HasBackupPermission.
        /// </summary>
        private enum DatabasePermission
        {
            BackupDatabase = 228,
            BackupLog = 235
        }


        // in the future, if checking for additional permissions, it would be better to just return a list of permissions
        // do this in quick_state (?), and use that list to validate each operation.  This would just have one SQL call
        // to determine the permissions for each database
        private static bool HasBackupPermission(SqlConnection dbConn, BackupType backupType, string databaseName, string operationUsername)
        {
            // All action values are read into this list first, so the reader is closed before they
            // are evaluated.
            List<int> perm_ints = new List<int>();
            using (SqlCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                // PrependUse puts the query in the target database's context, so sysprotects and
                // sysusers are that database's tables; only rows granted to the named user are
                // returned.
                cmd.CommandText = SqlServerHelper.PrependUse(databaseName, "SELECT CAST(prmssn.action AS int) FROM dbo.sysprotects AS prmssn WITH (NOLOCK) INNER JOIN sysusers AS grantee_principal WITH (NOLOCK) ON grantee_principal.uid = prmssn.uid WHERE (grantee_principal.name=@OPERATION_USERNAME)");
                // A null username is sent as DBNull so the parameter still has a value when the
                // command runs.
                cmd.Parameters.AddWithValue("@OPERATION_USERNAME", (object)operationUsername ?? DBNull.Value);
                cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        //results
                        perm_ints.Add(rdr.GetInt32(0));
                    }
                }
            }
            // Log backups need the BackupLog action, and all other backup types need
            // BackupDatabase. For example, a differential backup with only action 235 granted
            // returns false.
            foreach (int perm in perm_ints)
            {
                if ((backupType != BackupType.Log) && (perm == ((int)DatabasePermission.BackupDatabase)))
                {
                    Logger.Debug("User has BackupDatabase permission on database; able to perform backup operation");
                    return true;
                }
                else if ((backupType == BackupType.Log) && (perm == ((int)DatabasePermission.BackupLog)))
                {
                    Logger.Debug("User has BackupLog permission on database; able to perform backup operation");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the total file size in kilobytes. sysfiles and sys.master_files report size in 8
        /// KB pages, so 1280 pages gives 10240 KB. The NUMERIC cast keeps the sum from overflowing
        /// an int on large databases.
        /// </summary>
        private static Int64 GetDatabaseSizeKB(SqlConnection dbConn, string databaseName, bool isAvailabilityReplica)
        {
            using (SqlCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                if (!isAvailabilityReplica)
                {
                    // sysfiles is per database, so the command is prefixed with a switch into the
                    // target database.
                    cmd.CommandText = SqlServerHelper.PrependUse(databaseName, "SELECT SUM(CAST(size AS NUMERIC(30,0)))*8 from sysfiles");
                }
                else
                {
                    // For availability replicas, the master-level catalog is filtered by db_id
                    // instead of switching into the database; the name is escaped because it is
                    // embedded in a quoted literal.
                    cmd.CommandText = String.Format("select SUM(CAST(size AS NUMERIC(30,0)))*8 from sys.master_files where database_id = db_id('{0}')", SqlServerHelper.EscapeQuotes(databaseName));
                }
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Kills every session that holds matching locks on the named database. It runs on the
        /// caller's connection, which is not closed here.
        /// </summary>
        internal static void DisconnectUsersFromDatabase(SqlConnection dbConn, string databaseName)
        {
            List<int> spids = new List<int>();

            using (SqlCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.Text;
                // Lists each session id once, restricted to the lock resource type and the
                // session-id range written in the filter.
                cmd.CommandText = String.Format("SELECT DISTINCT req_spid FROM master.dbo.syslockinfo WITH (NOLOCK) WHERE rsc_type = 2 AND rsc_dbid = db_id('{0}') AND req_spid > 50", SqlServerHelper.EscapeQuotes(databaseName));
                cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        //results
                        spids.Add(rdr.GetInt32(0));
                    }
                }
            }
            // Session ids are collected before any KILL is sent, because the reader has to be
            // closed before the same connection can run another command.
            foreach (int spid in spids)
            {
                using (SqlCommand cmd = dbConn.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    // Invariant culture keeps the session number free of culture-specific
                    // formatting in the KILL statement.
                    cmd.CommandText = string.Format(CultureInfo.InvariantCulture, "KILL {0}", spid);
                    cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Read-only snapshot of the server and database facts that validation needs, filled
        /// entirely by the constructor. If the first query returns no row, every field keeps its
        /// default: false, null, Guid.Empty or a zero status.
        /// </summary>
        private class DatabaseCheckInfo
        {
            public readonly bool Available;
            public readonly DatabaseStatus Status;
            public readonly bool SimpleMode;
            public readonly bool Snapshot;
            public readonly bool ServerIsCaseSensitive;
            public readonly string ActualDatabaseName;
            public readonly string DatabaseOwner;
            public readonly bool IsDbOwner;
            public readonly bool IsBackupOperator;
            public readonly bool IsDbCreator;
            public readonly string ActualInstanceName;
            public readonly bool IsDistribution;
            public readonly bool IsEncrypted;
            public readonly Guid AvailabilityGroupDatabaseId;

            /// <summary>
            /// Builds one query whose columns depend on the server major version. A second query
            /// reads role membership, but only when the database is accessible.
            /// </summary>
            public DatabaseCheckInfo(SqlConnection dbConn, string databaseName)
            {
                // weird logic needed to account for quoting of database name on multiple levels of query
                // to avoid the case of a DB name having a quote in it
                string escapedDatabaseName = SqlServerHelper.EscapeQuotes(databaseName);

                // we use the database name to avoid a master.dbo.sysdatabases:3623 Failed to continue execution because the database is in the suspect mode.
                // which apparently results from ANSI_WARNINGS = OFF servers, where searching could match on a suspect database
                Version version = new Version(dbConn.ServerVersion);

                // Columns stay in the same positions for every version; unsupported features are
                // filled with NULL so the ordinal reads below work unchanged.
                StringBuilder szSQLQuery = new StringBuilder(4096);

                szSQLQuery.Append("SELECT TOP 1 ");
                // Compares 'a' with 'A' under the current database's collation; a 1 means the
                // comparison is case-sensitive.
                szSQLQuery.Append("CAST(CASE WHEN 'a' <> 'A' THEN 1 ELSE 0 END AS BIT), ");         // casesensitive?
                szSQLQuery.Append("db.name AS real_database_name, ");                               // use this name over the user-specified for UNC path contents
                // Column 2 is NULL when the name does not match a database; that NULL selects the
                // not-found branch when the row is read.
                szSQLQuery.AppendFormat("CAST(has_dbaccess(N'{0}') AS BIT), ", escapedDatabaseName);
                // From major version 8 this returns the recovery model as text, read as a string;
                // older servers return the IsTruncLog flag, read as an integer.
                szSQLQuery.AppendFormat(version.Major >= 8 ? "DATABASEPROPERTYEX(N'{0}', 'Recovery'), " : "DATABASEPROPERTY('{0}', 'IsTruncLog'), ", escapedDatabaseName);
                // source_database_id is non-null only for database snapshots; servers older than
                // major version 9 get a constant NULL.
                szSQLQuery.Append(version.Major >= 9 ? "db2.source_database_id, " : "NULL, ");      // Snapshot
                szSQLQuery.Append("db.status, ");
                szSQLQuery.Append("suser_sname(db.sid), ");
                szSQLQuery.Append("CAST(is_srvrolemember('dbcreator') AS BIT), ");
                if (version.Major >= 8)
                {
                    // Running SQL2000 or later, which supports SERVERPROPERTY, which may be useful in a failover scenario
                    szSQLQuery.Append("SERVERPROPERTY('servername') AS real_instance_name, ");
                }
                else
                {
                    // Must be SQL 7.0 (6.5 is unsupported); do this to preserve the order of columns (must be the same for SQL 7.0 as for SQL 2000 for this SQL string
                    szSQLQuery.Append("NULL AS real_instance_name, ");
                }
                // Takes the bit the alias names as the distribution flag from the category mask.
                szSQLQuery.Append("CAST(db.category & 16 as BIT) as IsDistribution, ");  // whether distribution DB or not
                // Joined from the encryption-keys view on major version 10 and later; NULL when
                // there is no key row.
                szSQLQuery.Append(version.Major >= 10 ? "de.encryption_state, " : "NULL, ");             // encryption_state: is it encrypted with TDE
                // The availability-group database id comes from the replica-state view on major
                // version 11 and later.
                szSQLQuery.Append(version.Major >= 11 ? "dha.group_database_id " : "NULL ");             // availability_group_database_id

                // Later joins use db2, so they are added only for versions that also add the
                // sys.databases join.
                szSQLQuery.Append("FROM master.dbo.sysdatabases db WITH (NOLOCK)");
                if (version.Major >= 9)
                {
                    szSQLQuery.AppendFormat("JOIN master.sys.databases db2 WITH (NOLOCK) ON db2.name = db.name ");
                }
                if (version.Major >= 10)
                {
                    szSQLQuery.AppendFormat("LEFT OUTER JOIN master.sys.dm_database_encryption_keys de WITH (NOLOCK) ON db2.database_id = de.database_id ");
                }
                if (version.Major >= 11)
                {
                    szSQLQuery.AppendFormat("LEFT OUTER JOIN master.sys.dm_hadr_database_replica_states dha WITH (NOLOCK) ON db2.database_id = dha.database_id ");
                }
                // Matches the exact name, or, when has_dbaccess reports the name as unknown, any
                // row. TOP 1 then still returns a row, from which case sensitivity, dbcreator and
                // instance name are read.
                szSQLQuery.AppendFormat("WHERE (db.name = @DATABASE_NAME OR (has_dbaccess(N'{0}') IS NULL AND 1 = 1)) ", escapedDatabaseName);
                // if we're on a availability replica and can't do dirty reads, this could return two rows, where one row is
                // not local, and we could pull the wrong db state.
                if (version.Major >= 11)
                {
                    // Keeps only the local replica row, or rows with no replica state, so TOP 1
                    // does not pick another replica's state.
                    szSQLQuery.AppendFormat("AND (dha.is_local IS NULL OR dha.is_local = 1) ");
                }
                using (SqlCommand cmd = new SqlCommand(szSQLQuery.ToString(), dbConn))
                {
                    cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                    // The equality test uses the parameter, while has_dbaccess needs the escaped
                    // literal because it is built into the text.
                    cmd.Parameters.AddWithValue("@DATABASE_NAME", databaseName);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            // A non-null has_dbaccess result means the database exists, so the
                            // full row is read.
                            if (!rdr.IsDBNull(2))
                            {
                                ServerIsCaseSensitive = rdr.GetBoolean(0);
                                ActualDatabaseName = !rdr.IsDBNull(1) ? rdr.GetString(1) : null;
                                Available = !rdr.IsDBNull(2) ? rdr.GetBoolean(2) : false;
                                // IsTruncLog equal to 1 counts as simple. Newer servers trim and
                                // lowercase the text, so "SIMPLE " also matches.
                                if (version.Major < 8)
                                    SimpleMode = !rdr.IsDBNull(3) ? (rdr.GetInt32(3) == 1) : false;
                                else
                                    SimpleMode = !rdr.IsDBNull(3) ? (rdr.GetString(3).Trim().ToLower().Equals("simple")) : false;
                                Snapshot = !rdr.IsDBNull(4);
                                // The unboxing cast needs the column's runtime type to match the
                                // enum's underlying type.
                                Status = !rdr.IsDBNull(5) ? (DatabaseStatus)rdr.GetValue(5) : DatabaseStatus.DATABASE_UNKNOWN;
                                DatabaseOwner = !rdr.IsDBNull(6) ? rdr.GetString(6) : null;
                                IsDbCreator = !rdr.IsDBNull(7) ? rdr.GetBoolean(7) : false;
                                // Falls back to the connection's data source when the server name
                                // column is NULL, as it always is before major version 8.
                                ActualInstanceName = !rdr.IsDBNull(8) ? rdr.GetString(8) : dbConn.DataSource;
                                IsDistribution = !rdr.IsDBNull(9) ? rdr.GetBoolean(9) : false;
                                // An encryption state of 2 or more counts as encrypted; lower
                                // values and NULL count as not encrypted.
                                IsEncrypted = !rdr.IsDBNull(10) ? rdr.GetInt32(10) >= 2 : false;
                                // Guid.Empty marks a database outside any availability group,
                                // which the later permission and size branches rely on.
                                AvailabilityGroupDatabaseId = !rdr.IsDBNull(11) ? rdr.GetGuid(11) : Guid.Empty;
                            }
                            else
                            {
                                // we've got a case sensitive server, so database doesn't exist
                                ServerIsCaseSensitive = rdr.GetBoolean(0);
                                // Only case sensitivity, dbcreator membership and instance name
                                // are taken from the unmatched row; every database-specific fact
                                // is cleared.
                                ActualDatabaseName = null;
                                Available = false;
                                SimpleMode = false;
                                Snapshot = false;
                                Status = DatabaseStatus.DATABASE_UNKNOWN;
                                DatabaseOwner = null;
                                IsDbCreator = !rdr.IsDBNull(7) ? rdr.GetBoolean(7) : false;
                                ActualInstanceName = !rdr.IsDBNull(8) ? rdr.GetString(8) : dbConn.DataSource;
                                IsDistribution = false;
                                IsEncrypted = false;
                                AvailabilityGroupDatabaseId = Guid.Empty;
                            }
                        }
                    }
                }

                // The role query runs only when has_dbaccess reported access, because it switches
                // into the database first.
                if (this.Available)
                {
                    // database is available and we know it exists
                    szSQLQuery.Length = 0;
                    // Closing brackets are doubled for quoting, so a]b becomes [a]]b]. The USE
                    // changes the connection's database for the rest of the session, and later
                    // commands on dbConn run there.
                    szSQLQuery.Append(@"USE [" + databaseName.Replace("]", "]]") + "]; ");
                    szSQLQuery.Append("SELECT ");
                    // Both role checks are evaluated for the connected login inside the target
                    // database.
                    szSQLQuery.Append("CAST(is_member(N'db_owner') AS BIT), ");
                    szSQLQuery.Append("CAST(is_member(N'db_backupoperator') AS BIT)");
                    using (SqlCommand cmd = new SqlCommand(szSQLQuery.ToString(), dbConn))
                    {
                        cmd.CommandTimeout = SqlServerHelper.DefaultCommandTimout;
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                this.IsDbOwner = !rdr.IsDBNull(0) ? rdr.GetBoolean(0) : false;
                                this.IsBackupOperator = !rdr.IsDBNull(1) ? rdr.GetBoolean(1) : false;
                            }
                        }
                    }
                }
                else
                {
                    // An inaccessible or missing database grants no database roles.
                    this.IsDbOwner = false;
                    this.IsBackupOperator = false;
                }
            }

            /// <summary>
            /// True only when the database exists, its owner login resolves, and the name matches
            /// the owner.
            /// </summary>
            public bool IsDboLogin(string username)
            {
                if (this.ActualDatabaseName == null)
                {
                    return false;
                }
                else
                {
                    if (this.DatabaseOwner == null)
                    {
                        // Informational only; an unresolved owner makes this check false without
                        // blocking the other permission paths.
                        Logger.Debug(String.Format("Creator of database {0} is no longer a valid user (sysdatabases.sid does not map to a user).  This message does not necessarily indicate a problem; it is for information purposes only.", this.ActualDatabaseName));
                        return false;
                    }
                    // The comparison ignores case, so "Corp\Admin" and "corp\admin" match the same
                    // owner.
                    return (String.Compare(username, this.DatabaseOwner, true) == 0);
                }
            }
        }
    }
}
