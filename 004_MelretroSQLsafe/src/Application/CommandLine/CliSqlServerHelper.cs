/*
 * Opens one connection in the constructor to check that the server is supported and to record
 * facts about the instance and, if asked, a named database: whether it exists, whether it is
 * accessible, whether it uses simple recovery, the version text, case sensitivity and the server
 * name. Later file and filegroup lookups decide whether to proceed from those recorded flags and
 * reuse the stored connection info. TrySetDatabaseOptions reads filename and filegroup options
 * from the command line and resolves each into config.DatabaseFiles, returning any failure through
 * an out parameter. TryDropDatabase builds its own separate connection.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// All fields are readonly and set once in the constructor, so the flags describe the server as
    /// it was at construction and do not change if the database is later created, dropped or
    /// switched to another recovery mode.
    /// </summary>
    internal sealed class CliSqlServerHelper
    {
        readonly SqlServerConnectionInfo connectionInfo;
        readonly bool instanceIsCaseSensitive;
        readonly string instanceVersionString;
        readonly bool databaseIsSimpleMode;
        readonly bool databaseIsAccessible;
        readonly bool databaseExists;
        readonly OperationType operationType;
        readonly string instanceCanonicalName;

        internal CliSqlServerHelper(OperationConfig config, bool connectToDatabase)
        {
            // Validated before any connection opens, so an operation that needs a database fails
            // at once when no database name was given.
            if (connectToDatabase && string.IsNullOrEmpty(config.DatabaseName))
            {
                throw new ArgumentException(Resources.Error_InvalidConfiguration, "config");
            }

            operationType = config.OperationType;

            // The database name starts empty and is set only once the database is known to exist,
            // so later lookups never target a missing database.
            connectionInfo = new SqlServerConnectionInfo(config.SqlServerName, string.Empty);
            connectionInfo.Pooled = false;
            connectionInfo.SecurityModel = config.SecurityModel;
            // A null username or password is stored as an empty string.
            connectionInfo.SqlUsername = config.SqlServerUsername ?? string.Empty;
            connectionInfo.SqlPassword = config.SqlServerPassword ?? string.Empty;

            using (var connection = SqlServerHelper.OpenConnection(connectionInfo))
            {
                string unsupportedSqlServerMessage;
                if (!SqlServerHelper.IsSqlServerSupported(connection, out unsupportedSqlServerMessage))
                {
                    SQLsafeException.Throw(unsupportedSqlServerMessage);
                }
                
                if (connectToDatabase)
                {
                    databaseExists = SqlServerHelper.DatabaseExists(connection, config.DatabaseName);
                    databaseIsAccessible = SqlServerHelper.IsDatabaseAccessible(connection, config.DatabaseName);
                    // Recovery mode is queried only for an existing database; a missing one counts
                    // as not simple, so that check never blocks it.
                    databaseIsSimpleMode = databaseExists
                        ? SqlServerHelper.IsDatabaseInSimpleRecoveryMode(connection, config.DatabaseName)
                        : false;
                    if (databaseExists)
                    {
                        connectionInfo.DatabaseName = config.DatabaseName;
                    }
                }

                SqlServerVersion version;
                if (SqlServerVersion.TryRead(connection, out version))
                {
                    // For example, Major 15, Minor 0, Build 2000, Revision 5 and service level RTM
                    // give "15.0.2000.5 RTM".
                    instanceVersionString = string.Format("{0} {1}", new Version(version.Major, version.Minor, version.Build, version.Revision), version.ServiceLevel);
                }
                else
                {
                    instanceVersionString = Resources.Info_UnknownVersion;
                }
                instanceIsCaseSensitive = SqlServerHelper.IsSqlServerCaseSensitive(connection);
                instanceCanonicalName = SqlServerHelper.GetSqlServerName(connection);
            }
        }

        /// <summary>
        /// Requires an existing, non-simple-recovery database. An empty result becomes an error
        /// naming the filegroup, so callers never receive an empty list.
        /// </summary>
        internal List<DatabaseFile> GetDatabaseFilesFromFilegroup(string fileGroupName)
        {
            ArgumentHelper.AssertNotNull(fileGroupName, "fileGroupName");

            if (!databaseExists)
            {
                throw new InvalidOperationException(Resources.Exception_CannotConnectToDatabase);
            }

            if (databaseIsSimpleMode)
            {
                throw new InvalidOperationException(Resources.Exception_CannotPerformFileBackupRestoreOnSimpleMode);
            }

            var files = SqlServerHelper.GetDatabaseFilesFromFileGroup(connectionInfo, connectionInfo.DatabaseName, fileGroupName);
            
            if (files.Count == 0)
            {
                throw new InvalidOperationException(string.Format(Resources.Exception_CouldNotFindDatabaseFilegroup_1, fileGroupName));
            }

            // Shrinks the list's capacity to its count before it is returned.
            files.TrimExcess();

            return files;
        }

        /// <summary>
        /// Checks run in order: a missing database yields a placeholder data file holding only the
        /// logical name; simple recovery throws; restore, verify or details on an inaccessible
        /// database also yield a placeholder; otherwise the file must be found on the server or an
        /// error names it.
        /// </summary>
        internal DatabaseFile GetDatabaseFileFromLogicalFilename(string logicalFilename)
        {
            ArgumentHelper.AssertNotNullOrEmpty(logicalFilename, "logicalFilename");

            if (!databaseExists)
            {
                // If the database doesn't exist, just return a new database file to create on the server.
                return new DatabaseFile(null, logicalFilename, null, DatabaseFileType.Data);
            }

            if (databaseIsSimpleMode)
            {
                throw new InvalidOperationException(Resources.Exception_CannotPerformFileBackupRestoreOnSimpleMode);
            }

            // Other operation types on an inaccessible database skip this branch and fall through
            // to the server lookup.
            if (operationType == OperationType.Restore ||
                operationType == OperationType.Verify ||
                operationType == OperationType.Details)
            {
                if (!databaseIsAccessible)
                {
                    // In restore situations we don't need the full database file info, just return something as long as the database is in restoring mode.
                    return new DatabaseFile(null, logicalFilename, null, DatabaseFileType.Data);
                }
            }

            var databaseFile = SqlServerHelper.GetDatabaseFileFromLogicalFilename(connectionInfo, connectionInfo.DatabaseName, logicalFilename);            
            if (databaseFile == null)
            {
                throw new InvalidOperationException(string.Format(Resources.Exception_CouldNotFindDatabaseFilename_1, logicalFilename));
            }

            return databaseFile;
        }

        internal List<string> GetDatabaseList(Dictionary<string, bool> distributionDatabases)
        {
            return SqlServerHelper.EnumerateDatabases(connectionInfo, distributionDatabases);
        }

        internal bool IsCaseSensitive
        {
            get { return instanceIsCaseSensitive; }
        }

        internal string VersionString
        {
            get { return instanceVersionString; }
        }

        internal bool TrySetDatabaseOptions(OperationConfig config, CommandLineArgumentCollection args, out Exception exception)
        {
            var version = string.Empty;
            return TrySetDatabaseOptions(config, args, out exception, out version);
        }

        /// <summary>
        /// All filenames are resolved before any filegroups. Each file is added to config as soon
        /// as it resolves, so after a failure config keeps the entries added before it. Duplicates
        /// are not filtered out, and versionString is always returned empty.
        /// </summary>
        internal bool TrySetDatabaseOptions(OperationConfig config, CommandLineArgumentCollection args, out Exception exception, out string versionString)
        {
            var filenames = new List<string>();
            var filegroups = new List<string>();
            versionString = string.Empty;

            args.ProcessAll(CliOption.DatabaseFilename, arg => filenames.AddRange(arg.Values));
            args.ProcessAll(CliOption.DatabaseFileGroup, arg => filegroups.AddRange(arg.Values));

            // When neither option is present, nothing is added and the method still reports
            // success.
            if (filenames.Count > 0 || filegroups.Count > 0)
            {
                try
                {
                    foreach (var logicalFilename in filenames)
                    {
                        config.DatabaseFiles.Add(GetDatabaseFileFromLogicalFilename(logicalFilename));
                    }

                    foreach (var logicalFilegroup in filegroups)
                    {
                        config.DatabaseFiles.AddRange(GetDatabaseFilesFromFilegroup(logicalFilegroup));
                    }
                }
                catch (Exception unexpected)
                {
                    exception = unexpected;
                    return false;
                }
            }
            exception = null;
            return true;
        }

        /// <summary>
        /// Ignores the cached connection info and opens a fresh connection. Any exception,
        /// including a failed connect, is returned through exception with false.
        /// </summary>
        internal bool TryDropDatabase(OperationConfig config, out Exception exception)
        {
            try
            {
                // This local shadows the field. With a username it connects to master using those
                // credentials; otherwise it uses integrated authentication.
                var connectionInfo = !string.IsNullOrEmpty(config.SqlServerUsername)
                    ? new SqlServerConnectionInfo(config.SqlServerName, "master", config.SqlServerUsername, config.SqlServerPassword)
                    : new SqlServerConnectionInfo(config.SqlServerName, SqlServerAuthToken.DefaultIntegrated);

                using (var connection = SqlServerHelper.OpenConnection(connectionInfo))
                {
                    SqlServerHelper.DropDatabase(connection, config.DatabaseName);
                    exception = null;
                    return true;
                }
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
    }
}
