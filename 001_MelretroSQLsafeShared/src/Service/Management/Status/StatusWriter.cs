/*
 * Records the lifecycle of backup and restore operations in a SQL Server repository by turning
 * each kind of status object into a stored-procedure call. The public static Write tests the
 * runtime type of a status and forwards it to a private overload, and each overload maps that
 * status's properties to parameters and runs a procedure through SqlServerHelper on the caller's
 * connection and transaction. Several overloads first build an XML fragment of archives, database
 * files or instance database lists with the nested StatusXML writer and pass it as
 * @extended_params; that writer must be disposed before its StringBuilder is read. One overload
 * instead asks a backup agent to start a full backup. The instance members only add a held
 * connection, its ownership and a fixed timeout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    /// <summary>
    /// Writes backup operation statuses to the repository.
    /// </summary>
    public sealed class StatusWriter : IDisposable
    {
        /// <summary>
        /// Repository connection used by the instance Write; it is set once in a constructor and
        /// never replaced.
        /// </summary>
        private readonly SqlConnection connection;
        /// <summary>
        /// When true, Dispose disposes the connection, so the writer owns it; the one-argument
        /// constructor sets this, while the two-argument one lets a caller keep ownership of a
        /// shared connection.
        /// </summary>
        private readonly bool closeConnection;

        /// <summary>
        /// Initializes the <see cref="StatusWriter"/> class with the specified <see cref="SqlConnection"/>.
        /// </summary>
        /// <param name="connection">The connection to the repository.</param>
        public StatusWriter(SqlConnection connection)
        {
            // Null is rejected here, so Connection and the instance Write never work with a null
            // connection.
            ArgumentHelper.AssertNotNull(connection, "connection");

            this.connection = connection;
            // A writer built this way owns the connection and disposes it in Dispose.
            closeConnection = true;
        }

        /// <summary>
        /// Lets the caller choose ownership: pass false when the connection is shared and must stay
        /// usable after this writer is disposed.
        /// </summary>
        public StatusWriter(SqlConnection connection, bool closeConnection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            this.connection = connection;
            this.closeConnection = closeConnection;
        }
 
        /// <summary>
        /// Gets the <see cref="SqlConnection"/> that is the database connection to the SQL Server containing the repository.
        /// </summary>
        public SqlConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Writes the operation status.
        /// </summary>
        /// <param name="status">The operation status to write to the repository.</param>
        public void Write( OperationStatus status, SqlTransaction transaction )
        {
            // Uses the held connection with a fixed query timeout of 120, so callers that need
            // another timeout call the static overload directly.
            Write(status, connection, transaction, 120);
        }

        /// <summary>
        /// Writes the operation status.
        /// </summary>
        /// <param name="status">The operation status to write to the repository.</param>
        /// <param name="connection">The connection to the repository.</param>
        /// <param name="transaction">The transaction to write the operation status to the repository.</param>
        public static void Write( OperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            // The chain takes the first type test that succeeds, so if one status class derived
            // from another listed here, its position in the chain would decide which overload
            // runs. Any other type throws ArgumentException naming the type, and nothing is
            // written.
            ArgumentHelper.AssertNotNull(status, "status");

            if (status is QueueOperationStatus)
                Write((QueueOperationStatus)status, connection, transaction,  queryTimeout);
            else if (status is StartOperationStatus)
                Write((StartOperationStatus)status, connection, transaction,  queryTimeout);
            else if (status is UpdateOperationStatus)
                Write((UpdateOperationStatus)status, connection, transaction,  queryTimeout);
            else if (status is ProgressOperationStatus)
                Write((ProgressOperationStatus)status, connection, transaction,  queryTimeout);
            else if (status is EndOperationStatus)
                Write((EndOperationStatus)status, connection, transaction,  queryTimeout);
            else if (status is DeleteBackupArchivesStatus)
                Write((DeleteBackupArchivesStatus)status, connection, transaction,  queryTimeout);
            else if (status is BackupHistoryStatus)
                Write((BackupHistoryStatus)status, connection, transaction,  queryTimeout);
            else if (status is InstanceDatabaseListStatus)
                Write((InstanceDatabaseListStatus)status, connection, transaction,  queryTimeout);
            else if (status is RepositoryTaskStatus)
                Write((RepositoryTaskStatus)status, connection, transaction,  queryTimeout);
            else if (status is CancelIncompleteStatus)
                Write((CancelIncompleteStatus)status, connection, transaction,  queryTimeout);
            else if (status is RequestBackupPolicyFullBackupStatus)
                Write((RequestBackupPolicyFullBackupStatus)status, connection, transaction,  queryTimeout);
            else
                throw new ArgumentException(string.Format("StatusWriter does not support writing {0}.", status.GetType()));
        }

        /// <summary>
        /// Writes a queued operation through ms_AddQueueStatus. Null instance name, set name, set
        /// description and encryption option name become empty strings; the other strings are sent
        /// as they are.
        /// </summary>
        private static void Write(QueueOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // @pointIn_Time falls back to the current UTC time when there is no config or its
            // PointInTime is unset, the retry settings travel as one BigInt from ToInt64, and an
            // empty availability group database id is sent as DBNull so the column holds null
            // rather than the empty GUID.
            SqlServerHelper.ExecuteNonQueryStoredProc
            (
                connection,
                transaction,
                queryTimeout,
                "ms_AddQueueStatus",
                SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
                SqlServerHelper.NewParameter("@server_os", SqlDbType.NVarChar, 256, status.ServerOS),
                SqlServerHelper.NewParameter("@server_num_cpus", SqlDbType.Int, status.ServerNumCPUs),
                SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, status.InstanceName ?? string.Empty),
                SqlServerHelper.NewParameter("@instance_version", SqlDbType.NVarChar, 256, status.InstanceVersion),
                SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, status.DatabaseName),
                SqlServerHelper.NewParameter("@database_owner", SqlDbType.NVarChar, 128, status.DatabaseOwner),
                SqlServerHelper.NewParameter("@database_sysdb", SqlDbType.Bit, status.IsSystemDatabase()),
                SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
                SqlServerHelper.NewParameter("@backup_type", SqlDbType.Int, status.BackupType),
                SqlServerHelper.NewParameter("@backup_destination_type", SqlDbType.Int, status.BackupDestinationType),
                SqlServerHelper.NewParameter("@backup_version", SqlDbType.TinyInt, status.BackupVersion),
                SqlServerHelper.NewParameter("@backup_set_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
                SqlServerHelper.NewParameter("@backup_set_description", SqlDbType.NVarChar, 1024, status.BackupSetDescription ?? string.Empty),
                SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
                SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
                SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
                SqlServerHelper.NewParameter("@compression_level", SqlDbType.Int, status.CompressionLevelUsed),
                SqlServerHelper.NewParameter("@encryption_type", SqlDbType.Int, status.EncryptionTypeUsed),
                SqlServerHelper.NewParameter("@encryption_option_type", SqlDbType.Int, status.EncryptionOptionTypeUsed),
                SqlServerHelper.NewParameter("@encryption_option_name", SqlDbType.NVarChar, status.EncryptionOptionName ?? string.Empty),
                SqlServerHelper.NewParameter("@storage", SqlDbType.Int, status.Storage),
                SqlServerHelper.NewParameter("@storage_options", SqlDbType.NVarChar, 1024, status.StorageOptions),
                SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, status.CrossbladeEnabled),
                SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
                SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, status.OperationType),
                SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
                SqlServerHelper.NewParameter("@action_datetime", SqlDbType.DateTime, status != null ? status.QueuedTime : status.StartTime),
                SqlServerHelper.NewParameter("@username", SqlDbType.NVarChar, 128, status.OperationUsername),
                SqlServerHelper.NewParameter("@utc_offset", SqlDbType.Int, status.UtcOffset),
                SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
                SqlServerHelper.NewParameter("@suppress_policy", SqlDbType.Bit, status.SuppressPolicyUpdate),
                SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, status.RetrySettings.ToInt64()),
                SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, status.IncludeLogins),
                SqlServerHelper.NewParameter("@report_TLog", SqlDbType.Bit, status.ReportTLog),
                SqlServerHelper.NewParameter("@backup_checksum", SqlDbType.Bit, status.BackupChecksum),
                SqlServerHelper.NewParameter("@file_type", SqlDbType.Bit, status.FileType),
                SqlServerHelper.NewParameter("@pointIn_Time", SqlDbType.DateTime, (status.OperationConfig == null ? DateTime.UtcNow : (status.OperationConfig.PointInTime.HasValue ? status.OperationConfig.PointInTime : DateTime.UtcNow))),
                SqlServerHelper.NewParameter("@group_database_id", SqlDbType.UniqueIdentifier, (status.AvailabilityGroupDatabaseId == Guid.Empty ? DBNull.Value : (object)status.AvailabilityGroupDatabaseId)));
        }

        /// <summary>
        /// Writes the start of an operation through ms_AddStartStatus, together with XML listing
        /// its archive files and database files. Restore operations whose RestoreOperationConfig
        /// has OLROperation set return at once and write nothing.
        /// </summary>
        private static void Write(StartOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            // restoreConfig stays null for non-restore operations or a missing config, so the
            // early return below only applies to a restore flagged OLROperation.
            RestoreOperationConfig restoreConfig = null;
            if (status.OperationType == OperationType.Restore && status.OperationConfig != null)
                restoreConfig = (RestoreOperationConfig)status.OperationConfig;
            if (restoreConfig != null && restoreConfig.OLROperation && status.OperationType == OperationType.Restore)
                return;

            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // Receives the XML built below; it is read only after the using block ends, when
            // StatusXML has closed the root element and the writer.
            StringBuilder extendedParams = new StringBuilder();

            // Scope so that the XML is properly closed before used.
            using (StatusXML xml = new StatusXML(extendedParams))
            {
                // By C# precedence this reads as (tape AND restore AND at least one TSM striped
                // file) OR destination type TSMStriped, so a TSMStriped destination takes this
                // branch whatever the storage or operation type.
                if ((status.Storage == StorageDevice.Tape)
                    && (status.OperationType == OperationType.Restore)
                    && ((status.TsmStripedFiles != null) && (status.TsmStripedFiles.Count > 0)) 
                    || status.BackupDestinationType == BackupDestinationType.TSMStriped)
                {
                    // The list can still be null here when only the TSMStriped test matched; then
                    // this branch adds no archive element.
                    if (status.TsmStripedFiles != null)
                    {
                        // Each TSM file is recorded as the high-level option value, a backslash,
                        // then the file name, with stripes counted from 0; for example high level
                        // A with files x and y gives A\x at stripe 0 and A\y at stripe 1.
                        string tsmHighLevel = status.OperationConfig.StorageConfigOptions[TSMOption.HighLevel].ToString();
                        for (int i = 0; i < status.TsmStripedFiles.Count; i++)
                            xml.AddBackupArchive(tsmHighLevel + "\\" + status.TsmStripedFiles[i], i, false);
                    }
                }
                else
                {
                    // Otherwise the main backup file is stripe 0 and each striped file gets stripe
                    // i counting from 1; with two striped files the stripes are 0, 1 and 2.
                    xml.AddBackupArchive(status.BackupFilename, 0, false);
                    for (int i = 1; i <= status.StripedBackupFiles.Count; i++)
                        xml.AddBackupArchive(status.StripedBackupFiles[i-1], i, false);
                }

                // Mirrored copies are added after whichever branch ran, all at stripe 0 with the
                // mirror flag set to 1.
                foreach (string f in status.MirroredBackupFiles)
                    xml.AddBackupArchive(f, 0, true);

                foreach (DatabaseFile df in status.DatabaseFiles)
                {
                    // Trailing whitespace is cut from the physical path before it is stored; a
                    // null filegroup is written as empty by AddDatabaseFile.
                    xml.AddDatabaseFile(df.LogicalFilegroup, df.LogicalFilename, df.PhysicalFilename.TrimEnd());
                }
            }

            // Only SqlException number 2627 at severity 14 is swallowed below; any other failure,
            // including exceptions from reading the properties that build the parameters,
            // propagates.
            try
            {
                // When a config exists, its instance name replaces the one on the status, and
                // string.Format turns a null name into an empty string; the change is made on the
                // status object, so the caller sees it afterwards.
                status.InstanceName = (status.OperationConfig != null ? string.Format("{0}", status.OperationConfig.InstanceName) : status.InstanceName);
                // A null server name is taken from the config's SqlServerName up to the first
                // backslash, so HOST\INST becomes HOST, and is stored back on the status. The
                // instance name loses leading and trailing commas, and @pointIn_Time prefers the
                // config's PointInTime, then the status's own PointInTime, then StartTime.
                SqlServerHelper.ExecuteNonQueryStoredProc
                (
                    connection,
                    transaction,
                    queryTimeout,
                    "ms_AddStartStatus",
                    SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName ?? (status.ServerName = status.OperationConfig.SqlServerName.Split('\\')[0])),
                    SqlServerHelper.NewParameter("@server_os", SqlDbType.NVarChar, 256, status.ServerOS),
                    SqlServerHelper.NewParameter("@server_num_cpus", SqlDbType.Int, status.ServerNumCPUs),
                    SqlServerHelper.NewParameter("@instance_name", SqlDbType.NVarChar, 128, (status.InstanceName == null ? string.Empty : status.InstanceName.Trim(new[] { ',' }))),
                    SqlServerHelper.NewParameter("@instance_version", SqlDbType.NVarChar, 256, status.InstanceVersion),
                    SqlServerHelper.NewParameter("@database_name", SqlDbType.NVarChar, 128, status.DatabaseName),
                    SqlServerHelper.NewParameter("@database_owner", SqlDbType.NVarChar, 128, status.DatabaseOwner),
                    SqlServerHelper.NewParameter("@database_sysdb", SqlDbType.Bit, status.IsSystemDatabase()),
                    SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
                    SqlServerHelper.NewParameter("@backup_type", SqlDbType.Int, status.BackupType),
                    SqlServerHelper.NewParameter("@backup_destination_type", SqlDbType.Int, status.BackupDestinationType),
                    SqlServerHelper.NewParameter("@backup_version", SqlDbType.TinyInt, status.BackupVersion),
                    SqlServerHelper.NewParameter("@backup_set_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
                    SqlServerHelper.NewParameter("@backup_set_description", SqlDbType.NVarChar, 1024, status.BackupSetDescription ?? string.Empty),
                    SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
                    SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
                    SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
                    SqlServerHelper.NewParameter("@compression_level", SqlDbType.Int, status.CompressionLevelUsed),
                    SqlServerHelper.NewParameter("@encryption_type", SqlDbType.Int, status.EncryptionTypeUsed),
                    SqlServerHelper.NewParameter("@encryption_option_type", SqlDbType.Int, status.EncryptionOptionTypeUsed),
                    SqlServerHelper.NewParameter("@encryption_option_name", SqlDbType.NVarChar, status.EncryptionOptionName ?? string.Empty),
                    SqlServerHelper.NewParameter("@storage", SqlDbType.Int, status.Storage),
                    SqlServerHelper.NewParameter("@storage_options", SqlDbType.NVarChar, 1024, status.StorageOptions),
                    SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, status.CrossbladeEnabled),
                    SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
                    SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, status.OperationType),
                    SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
                    SqlServerHelper.NewParameter("@action_datetime", SqlDbType.DateTime, status is QueueOperationStatus ? ((QueueOperationStatus)status).QueuedTime : status.StartTime),
                    SqlServerHelper.NewParameter("@username", SqlDbType.NVarChar, 128, status.OperationUsername),
                    SqlServerHelper.NewParameter("@utc_offset", SqlDbType.Int, status.UtcOffset),
                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
                    SqlServerHelper.NewParameter("@suppress_policy", SqlDbType.Bit, status.SuppressPolicyUpdate),
                    SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, status.RetrySettings.ToInt64()),
                    SqlServerHelper.NewParameter("@extended_params", SqlDbType.NVarChar, extendedParams.ToString()),
                    SqlServerHelper.NewParameter("@script", SqlDbType.NVarChar, status.Script ?? string.Empty),
                    SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, status.IncludeLogins),
                    SqlServerHelper.NewParameter("@report_TLog", SqlDbType.Bit, status.ReportTLog),
                    SqlServerHelper.NewParameter("@backup_checksum", SqlDbType.Bit, status.BackupChecksum),
                    SqlServerHelper.NewParameter("@file_type", SqlDbType.Int, status.FileType),
                    SqlServerHelper.NewParameter("@pointIn_Time", SqlDbType.DateTime,(status.OperationConfig != null ?  
                                                                                     ( status.OperationConfig.PointInTime.HasValue ? 
                                                                                       status.OperationConfig.PointInTime  
                                                                                       : (status.PointInTime.HasValue? status.PointInTime: status.StartTime)) 
                                                                                     : status.StartTime)),
                    SqlServerHelper.NewParameter("@group_database_id", SqlDbType.UniqueIdentifier, (status.AvailabilityGroupDatabaseId == Guid.Empty ? DBNull.Value : (object)status.AvailabilityGroupDatabaseId))
                );
            }
            catch (SqlException ex)
            {
                //PK Violation. This is possible and can happen relatively often with fast back to back log backups, so it is ignored.
                if (ex.Class != 14 || ex.Number != 2627)
                    throw;
            }
        }

        /// <summary>
        /// Records changed sizes, thread count and database files for an operation already started,
        /// keyed by its action guid and backup set guid, through ms_AddUpdateStatus. Its XML holds
        /// only database file entries, never archives.
        /// </summary>
        private static void Write(UpdateOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            StringBuilder extendedParams = new StringBuilder();

            // Scope so that the XML is properly closed before used.
            using (StatusXML xml = new StatusXML(extendedParams))
            {
                foreach (DatabaseFile df in status.DatabaseFiles)
                {
                    xml.AddDatabaseFile(df.LogicalFilegroup, df.LogicalFilename, df.PhysicalFilename.TrimEnd());
                }
            }

            SqlServerHelper.ExecuteNonQueryStoredProc
            (
                connection,
                transaction,
                queryTimeout,
                "ms_AddUpdateStatus",
                SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
                SqlServerHelper.NewParameter("@backup_set_index", SqlDbType.Int, status.BackupSetIndex),
                SqlServerHelper.NewParameter("@backup_set_size_kb", SqlDbType.BigInt, status.BackupSize),
                SqlServerHelper.NewParameter("@database_size_kb", SqlDbType.BigInt, status.DatabaseSize),
                SqlServerHelper.NewParameter("@thread_count", SqlDbType.TinyInt, status.ThreadCount),
                SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
                SqlServerHelper.NewParameter("@extended_params", SqlDbType.NVarChar, extendedParams.ToString())
            );
        }

        /// <summary>
        /// Sends progress figures for a running operation to ms_UpdateActionProgress; no XML is
        /// built.
        /// </summary>
        private static void Write(ProgressOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // For a VirtualDatabase operation in Standby recovery mode the code sent is forced to
            // Processing, and the assignment also writes Processing into status.StatusCode; every
            // other case sends the status code unchanged.
            SqlServerHelper.ExecuteNonQueryStoredProc
            (
                connection,
                transaction,
                queryTimeout,
                "ms_UpdateActionProgress",
                SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
                SqlServerHelper.NewParameter("@action_status", SqlDbType.TinyInt, (status.OperationType == OperationType.VirtualDatabase ? (status.RecoveryMode == RecoveryMode.Standby ? (status.StatusCode = OperationStatusCode.Processing) : status.StatusCode) : status.StatusCode)),
                SqlServerHelper.NewParameter("@uncompressed_kb", SqlDbType.BigInt, status.UncompressedKB),
                SqlServerHelper.NewParameter("@compressed_kb", SqlDbType.BigInt, status.CompressedKB),
                SqlServerHelper.NewParameter("@uncompressed_percentage", SqlDbType.SmallInt, status.UncompressedPercentage)
            );
        }

        /// <summary>
        /// Writes the end of an operation: logs the status, builds archive XML only when a backup
        /// file name is present, and then calls exactly one of two procedures depending on
        /// VdbUnmountStauts.
        /// </summary>
        private static void Write(EndOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // Logged before any database work, so the entry appears even when the procedure call
            // below fails.
            LogOperationStatus(status);

            // Stays empty when BackupFilename is null or empty; then an empty string goes as
            // @extended_params and mirrored files are not recorded either.
            StringBuilder extendedParams = new StringBuilder();
            if (!string.IsNullOrEmpty(status.BackupFilename))
            {
                using (StatusXML xml = new StatusXML(extendedParams))
                {

                    // The main file is stripe 0; unlike the start status, striped files are not
                    // listed here.
                    xml.AddBackupArchive(status.BackupFilename, 0, false);
                    foreach (string f in status.MirroredBackupFiles)
                        xml.AddBackupArchive(f, 0, true);
                }
            }


            if (status.VdbUnmountStauts == 1)//only set it 1 when we are unmounting
            {
                // This path sends only the database name to mc_UnmountVDBStatus and skips
                // ms_EndAction, so the action's end status, result text and archive XML are not
                // written.
                SqlServerHelper.ExecuteNonQueryStoredProc
                    (
                    connection,
                    transaction,
                    queryTimeout,
                    "mc_UnmountVDBStatus",
                    SqlServerHelper.NewParameter("@databaseName", SqlDbType.NVarChar, status.DatabaseName)
                    );
            }
            else
            {
                // SqlClient treats a parameter size of -1 as nvarchar(max); it is given for the
                // result text and the archive XML, which have no fixed bound.
                SqlServerHelper.ExecuteNonQueryStoredProc
                    (
                        connection,
                        transaction,
                        queryTimeout,
                        "ms_EndAction",
                        SqlServerHelper.NewParameter("@action_guid", SqlDbType.UniqueIdentifier, status.OperationGuid),
                        SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, status.PolicyGuid),
                        SqlServerHelper.NewParameter("@action_status", SqlDbType.Int, status.StatusCode),
                        SqlServerHelper.NewParameter("@suppress_policy", SqlDbType.Bit, status.SuppressPolicyUpdate),
                        SqlServerHelper.NewParameter("@database_notfound", SqlDbType.Bit, status.DatabaseNotFound),
                        SqlServerHelper.NewParameter("@uncompressed_kb", SqlDbType.BigInt, status.UncompressedKB),
                        SqlServerHelper.NewParameter("@compressed_kb", SqlDbType.BigInt, status.CompressedKB),
                        SqlServerHelper.NewParameter("@end_datetime", SqlDbType.DateTime, status.EndTime),
                        SqlServerHelper.NewParameter("@result_text", SqlDbType.NVarChar, -1, status.ResultText ?? string.Empty),
                        SqlServerHelper.NewParameter("@extended_params", SqlDbType.NVarChar, -1, extendedParams.ToString())
                    );
            }
        }

        /// <summary>
        /// Writes a debug line with the backup type, the status as formatted by its ToString and
        /// the policy guid, and catches any exception from that first call so a formatting or
        /// logging failure does not stop the end-status write.
        /// </summary>
        private static void LogOperationStatus(EndOperationStatus status)
        {
            try
            {
                Logger.DebugFormat(DebugFlag.ServiceLevel2, "EndOperationStatus - BackupType:{0}  Status:{1}  PolicyGuid:{2}", status.BackupType, status, status.PolicyGuid);
            }
            catch (Exception ex)
            {
                Logger.Debug(DebugFlag.ServiceLevel2, "LogOperationStatus(EndOperationStatus status) Exception:", ex);
            }
        }

        /// <summary>
        /// Records deleted archive files, each with its deletion time, as one XML list passed to
        /// ms_AddDeleteBackupArchiveStatus; an empty DeletedArchives still sends a root element
        /// with no entries.
        /// </summary>
        private static void Write(DeleteBackupArchivesStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            StringBuilder extendedParams = new StringBuilder();

            // Scope so that the XML is properly closed before used.
            using (StatusXML xml = new StatusXML(extendedParams))
            {
                // The key is the file name and the value the deletion time.
                foreach (KeyValuePair<string, DateTime> tuple in status.DeletedArchives)
                {
                    xml.AddDeletedArchive(tuple.Key, tuple.Value);
                }
            }

            SqlServerHelper.ExecuteNonQueryStoredProc
            (
                connection,
                transaction,
                queryTimeout,
                "ms_AddDeleteBackupArchiveStatus",
                SqlServerHelper.NewParameter("@extended_params", SqlDbType.NVarChar, extendedParams.ToString())
            );
        }

        /// <summary>
        /// Inserts one backup set history row through ms_InsertBackupSetHistory, or only logs a
        /// debug message when the history is incomplete.
        /// </summary>
        private static void Write(BackupHistoryStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // Both start and finish dates must be later than SqlDateTime.MinValue, the smallest
            // value a SQL datetime holds; if either is not, nothing is inserted and no error is
            // raised.
            if ((status.BackupStartDate > System.Data.SqlTypes.SqlDateTime.MinValue) &&
                (status.BackupFinishDate > System.Data.SqlTypes.SqlDateTime.MinValue))
            {
                    // LSNs go as Decimal and the type as Char; the description here is declared
                    // with size 255, smaller than the 1024 used for the operation statuses.
                    SqlServerHelper.ExecuteNonQueryStoredProc
                    (
                        connection,
                        transaction,
                        queryTimeout,
                        "ms_InsertBackupSetHistory",
                        SqlServerHelper.NewParameter("@backup_set_guid", SqlDbType.UniqueIdentifier, status.BackupSetGuid),
                        SqlServerHelper.NewParameter("@backupset_name", SqlDbType.NVarChar, 128, status.BackupSetName ?? string.Empty),
                        SqlServerHelper.NewParameter("@backupset_description", SqlDbType.NVarChar, 255, status.BackupSetDescription ?? string.Empty),
                        SqlServerHelper.NewParameter("@user_name", SqlDbType.NVarChar, 128, status.Username),
                        SqlServerHelper.NewParameter("@software_major_version", SqlDbType.TinyInt, status.SoftwareMajorVersion),
                        SqlServerHelper.NewParameter("@software_minor_version", SqlDbType.TinyInt, status.SoftwareMinorVersion),
                        SqlServerHelper.NewParameter("@utc_offset", SqlDbType.SmallInt, status.UtcOffset),
                        SqlServerHelper.NewParameter("@first_lsn", SqlDbType.Decimal, status.FirstLsn),
                        SqlServerHelper.NewParameter("@last_lsn", SqlDbType.Decimal, status.LastLsn),
                        SqlServerHelper.NewParameter("@checkpoint_lsn", SqlDbType.Decimal, status.CheckpointLsn),
                        SqlServerHelper.NewParameter("@database_backup_lsn", SqlDbType.Decimal, status.DatabaseBackupLsn),
                        SqlServerHelper.NewParameter("@backup_start_date", SqlDbType.DateTime, status.BackupStartDate),
                        SqlServerHelper.NewParameter("@backup_finish_date", SqlDbType.DateTime, status.BackupFinishDate),
                        SqlServerHelper.NewParameter("@type", SqlDbType.Char, status.Type),
                        SqlServerHelper.NewParameter("@storage_identifier", SqlDbType.NVarChar, 128, status.StorageIdentifier)
                    );
            }
            else
            {
                Logger.Debug("Did not write BackupHistoryStatus that contained incomplete information.");
            }
        }

        /// <summary>
        /// Sends the database list of each SQL Server instance on a server as XML to
        /// ms_AddInstanceDatabaseListStatus. When InstanceDatabaseLists is null nothing is written;
        /// an empty dictionary still sends a root with no instances.
        /// </summary>
        private static void Write(InstanceDatabaseListStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            if ((status.InstanceDatabaseLists != null))
            {
                StringBuilder extendedParams = new StringBuilder();
                // Scope so that the XML is properly closed before used.
                using (StatusXML xml = new StatusXML(extendedParams))
                {
                    foreach (KeyValuePair<string, List<string>> instanceDatabaseList in status.InstanceDatabaseLists)
                    {
                        // A null key becomes empty, and MSSQLSERVER in any letter case also
                        // becomes empty, so the default instance is always stored under an empty
                        // name.
                        string instanceName = instanceDatabaseList.Key ?? string.Empty;
                        if ("MSSQLSERVER".Equals(instanceName, StringComparison.InvariantCultureIgnoreCase))
                            instanceName = string.Empty;

                        xml.AddInstanceDatabaseList(instanceName, instanceDatabaseList.Value);
                    }
                }

                // Only the Hours part of the UTC offset is sent, so 5 hours 30 minutes goes as 5
                // and minus 3 hours 30 as minus 3; a missing offset goes as DBNull.
                SqlServerHelper.ExecuteNonQueryStoredProc
                (
                    connection,
                    transaction,
                    queryTimeout,
                    "ms_AddInstanceDatabaseListStatus",
                    SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
                    SqlServerHelper.NewParameter("@server_utc_offset", SqlDbType.Int, status.UtcOffset.HasValue ? (object)status.UtcOffset.Value.Hours : DBNull.Value),
                    SqlServerHelper.NewParameter("@extended_params", SqlDbType.NVarChar, extendedParams.ToString())
                );
            }
        }

        /// <summary>
        /// Leaves the database work to the status object itself, handing it the connection,
        /// transaction and timeout; this writer adds only the null checks.
        /// </summary>
        private static void Write(RepositoryTaskStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            status.PerformTask(connection, transaction, queryTimeout);
        }

        /// <summary>
        /// Cleans up a server's unfinished actions through ms_CleanupServerActions with the given
        /// message; a null or empty server name makes it do nothing.
        /// </summary>
        private static void Write(CancelIncompleteStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            if (!string.IsNullOrEmpty(status.ServerName))
            {
                SqlServerHelper.ExecuteNonQueryStoredProc
                (
                    connection,
                    transaction,
                    queryTimeout,
                    "ms_CleanupServerActions",
                    SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
                    SqlServerHelper.NewParameter("@message", SqlDbType.NVarChar, 1024, status.Message)
                );
            }
        }

        /// <summary>
        /// Handles an agent's request for a full backup under a policy: reads the policy, builds a
        /// full backup config from it and submits that config to the agent on the requesting host.
        /// Failures to reach or submit to the agent are logged, not thrown.
        /// </summary>
        private static void Write(RequestBackupPolicyFullBackupStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            ArgumentHelper.AssertNotNull(status, "status");
            ArgumentHelper.AssertNotNull(connection, "connection");

            // These defaults remain when no policy row is found: enabled stays false, so the
            // request ends in the disabled-policy log below after the not-found message.
            int policyId = 0;
            Guid policyGuid = status.OriginalConfig.PolicyGuid;
            string policyName = string.Empty;
            bool enabled = false;
            // The reader is disposed before policyFullOperation.Load runs on the same connection
            // and transaction, since SqlClient allows only one open reader per connection unless
            // MARS is on. No query timeout is passed on this call.
            using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(
                connection,
                transaction,
                "ms_GetBackupPolicyFullOperation",
                SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid)))
            {
                if (reader.Read())
                {
                    // Only the first row is used, and the direct casts throw InvalidCastException
                    // if policy_id, name or enabled holds DBNull.
                    policyId = (int)reader["policy_id"];
                    policyName = (string)reader["name"];
                    enabled = (bool)reader["enabled"];
                }
                else
                {
                    Logger.DebugFormat("Management Service could not initate a full backup of database \"{0}\" for policy {1}.  Policy information could not be found.",
                        status.OriginalConfig.DatabaseName, policyGuid);
                }
            }

            if (enabled)
            {
                Logger.DebugFormat(DebugFlag.ServiceLevel2, "Processing backup agent request to start full backup of database \"{0}\" on {1} for policy \"{2}\".",
                    status.OriginalConfig.DatabaseName, status.OriginalConfig.SqlServerName, policyName);

                // Loads the policy's full-backup settings by policy id, then the config below is
                // narrowed to the one requested database and marked as agent requested.
                BackupPolicyOperation policyFullOperation = new BackupPolicyOperation(BackupType.Full);
                policyFullOperation.Load(connection, transaction, policyId);

                PolicyInstanceInfo sourceInstance = new PolicyInstanceInfo(status.OriginalConfig.SqlServerName, DatabaseBackupMode.Specific);
                // Case sensitivity counts as on only when the original config has a value and it
                // is true; a missing value means off.
                sourceInstance.IsCaseSensitive = (status.OriginalConfig.SqlServerCaseSensitive.HasValue && status.OriginalConfig.SqlServerCaseSensitive.Value);
                // Integrated security uses the default integrated token; any other model is sent
                // as user authentication with the original username and password.
                sourceInstance.AuthToken = (status.OriginalConfig.SecurityModel == SecurityModel.Integrated) ? SqlServerAuthToken.DefaultIntegrated :
                    new SqlServerAuthToken(status.OriginalConfig.SqlServerUsername,status.OriginalConfig.SqlServerPassword,SecurityModel.User);

                BackupOperationConfig config = policyFullOperation.CreateConfig(sourceInstance, policyGuid, policyName,
                    status.OriginalConfig.InternalFipsEncryptionRequired);
                config.DatabaseName = status.OriginalConfig.DatabaseName;
                config.AgentRequestedBackup = true;

                // The agent is located by the requesting host name; a null result is logged and
                // the request dropped without an exception.
                IBackupRemotable agent = BackupServiceHelper.GetBackupRemotableObject(status.OriginalConfig.HostName);
                if (agent != null)
                {
                    try
                    {
                        // Submitted as a batch of one; any exception from submission is caught and
                        // only its message logged.
                        var configs = new List<OperationConfig>();
                        configs.Add(config);
                        agent.SubmitOperationBatch(configs);
                        Logger.DebugFormat("Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" was successfully processed.  A full backup command was sent to {3}.",
                            status.OriginalConfig.DatabaseName, status.OriginalConfig.SqlServerName, policyName, status.OriginalConfig.HostName);
                    }
                    catch(Exception ex)
                    {
                        Logger.DebugFormat("Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  An error occurred while trying to send the operation to the backup agent: {3}",
                            status.OriginalConfig.DatabaseName, status.OriginalConfig.SqlServerName, policyName, ex.Message);
                    }
                }
                else
                {
                    Logger.DebugFormat("Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  The backup agent on {3} could not be contacted.",
                        status.OriginalConfig.DatabaseName, status.OriginalConfig.SqlServerName, policyName, status.OriginalConfig.HostName);
                }
            }
            else
            {
                Logger.DebugFormat(DebugFlag.ServiceLevel2, "Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  The policy is disabled or not configured to perform full backups.",
                    status.OriginalConfig.DatabaseName, status.OriginalConfig.SqlServerName, policyName);
            }
        }
        /// <summary>
        /// Disposes the <see cref="StatusWriter"/>.
        /// </summary>
        public void Dispose()
        {
            // Disposes the connection only when this writer owns it; a writer made with
            // closeConnection false leaves it open for its owner.
            if (connection != null && closeConnection)
                connection.Dispose();
        }

        /// <summary>
        /// Writes XML elements, blobs, and attributes to a <see cref="StringBuilder"/>.
        /// </summary>
        private sealed class StatusXML : IDisposable
        {
            /// <summary>
            /// Buffer shared with the caller; the XML in it is complete only after Complete runs.
            /// </summary>
            private readonly StringBuilder text;
            private readonly XmlWriter writer;

            /// <summary>
            /// Opens the root element s at once, so every Add method writes children of it and
            /// Complete must close it. The settings keep the XML declaration.
            /// </summary>
            public StatusXML(StringBuilder text)
            {
                this.text = text;

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = false;
                settings.Encoding = Encoding.Unicode;
                settings.NewLineChars = string.Empty;
                this.writer = XmlWriter.Create(this.text, settings);

                // Initialize the XML writer
                writer.WriteStartElement("s");
            }

            public void AddDeletedArchive(string filename, DateTime deleted)
            {
                writer.WriteStartElement("a");
                WriteXmlElementText("f", filename);
                // Each deleted archive is an a element with f for the file name and d for the time
                // in the sortable s format, year-month-day, T, hours:minutes:seconds, with no time
                // zone.
                WriteXmlElementText("d", deleted.ToString("s"));
                writer.WriteEndElement();
            }

            /// <summary>
            /// An archive is an a element with f for the file name, s for the stripe number and m
            /// set to 1 for a mirror copy, 0 otherwise; deleted archives share the element name a
            /// but carry f and d instead.
            /// </summary>
            public void AddBackupArchive(string filename, int stripe, bool mirror)
            {
                writer.WriteStartElement("a");
                WriteXmlElementText("f", filename);
                WriteXmlElementText("s", stripe.ToString());
                WriteXmlElementText("m", mirror ? "1" : "0");
                writer.WriteEndElement();
            }

            /// <summary>
            /// A database file is a d element with g for filegroup, l for logical name and p for
            /// physical name; a null filegroup becomes an empty g element.
            /// </summary>
            public void AddDatabaseFile(string filegroup, string logicalName, string physicalName)
            {
                writer.WriteStartElement("d");
                WriteXmlElementText("g", filegroup ?? string.Empty);
                WriteXmlElementText("l", logicalName);
                WriteXmlElementText("p", physicalName);
                writer.WriteEndElement();
            }

            /// <summary>
            /// Writes an i element whose n attribute is the instance name, with a d child per
            /// database: x is 1 for a system database, g holds the group database id when one is
            /// encoded in the name, and the text is the bare name.
            /// </summary>
            public void AddInstanceDatabaseList(string instanceName, IList<string> databases)
            {
                writer.WriteStartElement("i");
                writer.WriteAttributeString("n", instanceName);
                foreach (string db in databases)
                {
                    string database = db;
                    bool isSystemDatabase = false;
                    Guid groupId = Guid.Empty;

                    // A name may carry ##GDID followed by a 36-character GUID; the GUID is parsed
                    // from the characters after the six-character marker and the name is cut
                    // before the marker. Fewer than 36 characters after it, or text that is not a
                    // GUID, makes this throw.
                    if (db.Contains("##GDID"))
                    {
                        groupId = new Guid(db.Substring(db.IndexOf("##GDID") + 6, 36));
                        database = db.Substring(0, db.IndexOf("##GDID"));
                    }
                    // The GUID marker is removed first, so a name can carry both markers. An
                    // eight-character ##ISDIST suffix is cut and marks the database as system, so
                    // Db1##ISDIST is written as Db1 with x set to 1; otherwise the name is matched
                    // against SharedConstants.SqlServerSystemDatabases.
                    if (database.EndsWith("##ISDIST"))
                    {
                        database = database.Substring(0, database.Length - 8);
                        isSystemDatabase = true;
                    }
                    else if (ArgumentHelper.AnyMatch(database, SharedConstants.SqlServerSystemDatabases))
                        isSystemDatabase = true;

                    writer.WriteStartElement("d");
                    writer.WriteAttributeString("x", isSystemDatabase ? "1" : "0");

                    // The g attribute appears only when a group id was parsed.
                    if (groupId != Guid.Empty)
                        writer.WriteAttributeString("g", groupId.ToString());
                    
                    // An empty name leaves the d element with attributes but no text.
                    if (!string.IsNullOrEmpty(database))
                    {
                        if (Char.IsWhiteSpace(database[0]) || Char.IsWhiteSpace(database[database.Length - 1]))
                            writer.WriteCData(database);
                        else
                            writer.WriteString(database);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            /// <summary>
            /// Writes a child element with text; null or empty text gives an empty element, and
            /// text starting or ending with whitespace goes in a CDATA section so that edge
            /// whitespace is kept as is, the same rule used for database names.
            /// </summary>
            private void WriteXmlElementText(string name, string s)
            {
                writer.WriteStartElement(name);
                if (!string.IsNullOrEmpty(s))
                {
                    if (Char.IsWhiteSpace(s[0]) || Char.IsWhiteSpace(s[s.Length - 1]))
                        writer.WriteCData(s);
                    else
                        writer.WriteString(s);
                }
                writer.WriteEndElement();
            }

            /// <summary>
            /// Closes the root s element and then the writer, which flushes the XML into the
            /// StringBuilder; no Add method can be used afterwards.
            /// </summary>
            public void Complete()
            {
                writer.WriteEndElement();
                writer.Close();
            }

            /// <summary>
            /// Explicit implementation so the using blocks in the Write overloads finish the XML
            /// before the StringBuilder is read.
            /// </summary>
            void IDisposable.Dispose()
            {
                Complete();
            }
        }
    }
}
