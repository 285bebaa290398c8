/*
 * Builds the status objects that describe an engine operation at each stage, from queueing through
 * progress reports to the end result and follow-up records. Create picks the status class by
 * OperationStatusType and copies the relevant fields from an EngineOperationConfig and its
 * OperationConfig. Queue and Start share PopulateQueueOrStartStatus, which fills the large common
 * set of server, database, backup, storage and encryption details. Physical memory is read once
 * into a static field and reused for every queue or start status, and times are converted to UTC
 * before they are stored.
 */
using System.Collections.Generic;
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public static class OperationStatusFactory
    {
        /// <summary>
        /// Read once at type initialization, so every status built during the process reports the
        /// same value.
        /// </summary>
        private static long serverMemoryAmount = (long)SystemMetrics.Current.OperatingSystem.MemPhysicalTotal;

        /// <summary>
        /// Throws SQLsafeException on a null config or an unknown status type; every other branch
        /// returns a new status object. Most branches read opConfig without a null check, so they
        /// require engineConfig.OperationConfig to be set.
        /// </summary>
        public static OperationStatus Create(OperationStatusType statusType, EngineOperationConfig engineConfig)
        {
            if (engineConfig == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }

            OperationConfig opConfig = engineConfig.OperationConfig;

            switch (statusType)
            {
                case OperationStatusType.Queue:
                    QueueOperationStatus queueStatus = new QueueOperationStatus();
                    // Queue and Start share the same population and differ only in the timestamp.
                    // A queued status records the current UTC time, while a started one uses the
                    // config's start time.
                    PopulateQueueOrStartStatus(queueStatus, engineConfig);
                    queueStatus.QueuedTime = System.DateTime.UtcNow;
                    return queueStatus;
                case OperationStatusType.Start:
                    StartOperationStatus startStatus = new StartOperationStatus();
                    PopulateQueueOrStartStatus(startStatus, engineConfig);
                    startStatus.StartTime = engineConfig.StartTime.ToUniversalTime();
                    return startStatus;
                case OperationStatusType.Update:
                	UpdateOperationStatus updateStatus = new UpdateOperationStatus();
                	updateStatus.BackupSetGuid = engineConfig.BackupSetGuid;
                	updateStatus.BackupSetIndex = engineConfig.BackupSetIndex;
                	updateStatus.DatabaseSize = engineConfig.DatabaseSizeKB;
                	updateStatus.BackupSize = engineConfig.BackupSizeKB;
                	// Worker threads win when positive; otherwise the virtual device count is
                	// reported. For example, 0 worker threads and 4 devices give a thread count of
                	// 4.
                	updateStatus.ThreadCount = engineConfig.NumberOfWorkerThreads > 0 ? engineConfig.NumberOfWorkerThreads : engineConfig.NumberOfVirtualDevices;
                	updateStatus.OperationGuid = engineConfig.OperationGuid;
                	updateStatus.DatabaseFiles.AddRange(opConfig.DatabaseFiles);
                	return updateStatus;
                // Both progress types build the same object and differ only in status code. This
                // branch falls back to RecoveryMode.None when the operation config is null.
                case OperationStatusType.Progress: 
                case OperationStatusType.Progress2:
                    ProgressOperationStatus progressStatus = new ProgressOperationStatus(engineConfig.ServiceConfig.ProgressStatusInterval);
                    progressStatus.StatusCode = statusType == OperationStatusType.Progress2 ? OperationStatusCode.Processing2 : OperationStatusCode.Processing;
                    progressStatus.OperationGuid = engineConfig.OperationGuid;
                    progressStatus.RecoveryMode = engineConfig.OperationConfig != null ? engineConfig.OperationConfig.RecoveryMode : RecoveryMode.None;
                    return progressStatus;
                case OperationStatusType.End:
                    EndOperationStatus endStatus = new EndOperationStatus();
                    // The end status carries the server, instance, database, operation and policy
                    // details plus UTC start and end times. ResultText starts empty, and
                    // SuppressPolicyUpdate is set for dependent operations.
                    endStatus.ServerName = engineConfig.HostNameCanonical;
                    endStatus.InstanceName = engineConfig.InstanceNameCanonical;
                    endStatus.DatabaseName = opConfig.DatabaseName;
                    endStatus.BackupType = opConfig.BackupType;
                    endStatus.OperationType = opConfig.OperationType;
                    endStatus.UtcOffset = TimeHelper.GetUtcOffsetHours();
                    endStatus.OperationGuid = engineConfig.OperationGuid;
                    endStatus.StartTime = engineConfig.StartTime.ToUniversalTime();
                    endStatus.VdbUnmountStauts = engineConfig.VdbunmountStatus;
                    endStatus.EndTime = engineConfig.EndTime.ToUniversalTime();
                    endStatus.PolicyGuid = opConfig.PolicyGuid;
                    endStatus.SuppressPolicyUpdate = engineConfig.IsDependentOperation;
                    endStatus.ResultText = string.Empty;
                    if (opConfig is BackupOperationConfig)
                    {
                        BackupOperationConfig backupConfig = opConfig as BackupOperationConfig;
                        // Mirrored files and the backup filename are added at the end only when a
                        // temporary backup filename was in use; otherwise BackupFilename stays
                        // unset on the end status.
                        if (backupConfig.UseTempBackupFilename)
                        {
                            endStatus.MirroredBackupFiles.AddRange(backupConfig.MirrorBackupFiles);

                            if (opConfig.StorageType == StorageDevice.Disk ||
                                opConfig.StorageType == StorageDevice.Cloud ||
                                opConfig.StorageType == StorageDevice.Azure)
                            {
                                endStatus.BackupFilename = backupConfig.BackupFilename;
                            }
                            else if (opConfig.StorageType == StorageDevice.Tape)
                            {
                                // Tape names are the TSM high-level and low-level options joined
                                // by a backslash, so 'HL' and 'LL' give 'HL\LL'. The casts require
                                // both option values to be strings.
                                endStatus.BackupFilename = (string)opConfig.StorageConfigOptions[Tape.TSM.TSMOption.HighLevel] + "\\" +
                                    (string)opConfig.StorageConfigOptions[Tape.TSM.TSMOption.LowLevel];
                            }
                        }
                    }
                    return endStatus;
                case OperationStatusType.DeleteBackupArchives:
                    // Deleted archives exist only on backup configs, so any other operation type
                    // is refused before the cast below.
                    if (opConfig.OperationType != OperationType.Backup)
                    {
                        throw new SQLsafeException("Cannot create DeleteBackupArchiveStatus from non-backup operation!");
                    }
                    DeleteBackupArchivesStatus delBackStatus = new DeleteBackupArchivesStatus();
                    foreach (KeyValuePair<string, DateTime> fileInfo in ((BackupOperationConfig)opConfig).DeletedArchives)
                    {
                        // Copies each deleted archive name with its timestamp into the status.
                        delBackStatus.DeletedArchives.Add(fileInfo.Key, fileInfo.Value);
                    }
                    return delBackStatus;
                case OperationStatusType.BackupHistory:
                    BackupHistoryStatus backHistStatus = new BackupHistoryStatus();
                    backHistStatus.BackupSetGuid = engineConfig.BackupSetGuid;
                    return backHistStatus;
                case OperationStatusType.InstanceDatabaseList:
                    // These status types need nothing from the operation config. The instance list
                    // is tagged with the local machine name and UTC offset.
                    InstanceDatabaseListStatus instDbListStatus = new InstanceDatabaseListStatus(Environment.MachineName, SystemMetrics.Current.GetUtcOffset());
                    return instDbListStatus;
                case OperationStatusType.SimpleProgress:
                    SimpleProgressOperationStatus simpleProg = new SimpleProgressOperationStatus(engineConfig.OperationGuid);
                    return simpleProg;
                case OperationStatusType.CancelIncomplete:
                    // Records an operation whose result could not be determined after a service
                    // shutdown, tagged with the local machine name.
                    CancelIncompleteStatus cancelIncomp = new CancelIncompleteStatus(Environment.MachineName, 
                        "The SQL Safe Backup Service has shutdown since this operation was started.  SQL Safe could not determine the result of the operation, so it has been marked cancelled.");
                    return cancelIncomp;
                default:
                    throw new SQLsafeException("Invalid backup status type");
            }
        }

        /// <summary>
        /// Fills the fields shared by queue and start statuses. The parameter accepts a
        /// QueueOperationStatus because that type derives from StartOperationStatus, and the
        /// is-check below tells the two apart. Fields that need a database connection get
        /// placeholder values here.
        /// </summary>
        private static void PopulateQueueOrStartStatus(StartOperationStatus startStatus, EngineOperationConfig engineConfig)
        {
            OperationConfig opConfig = engineConfig.OperationConfig;
            startStatus.ServerName = engineConfig.HostNameCanonical;
            startStatus.ServerOS = Environment.OSVersion.ToString();
            startStatus.ServerNumCPUs = Environment.ProcessorCount;
            startStatus.ServerMemoryAmount = serverMemoryAmount;
            startStatus.InstanceName = engineConfig.InstanceNameCanonical;
            startStatus.InstanceSecurityMode = opConfig.SecurityModel;
            startStatus.InstanceState = Melretro.SQLsafe.Shared.Service.Backup.InstanceState.Starting; // actually unknown
            startStatus.InstanceVersion = string.Empty; // unknown, will set after connecting
            // For object-level recovery, the database name comes from OlrDbName and only when
            // OLROperation is set; otherwise DatabaseName is left unchanged.
            if (opConfig.OperationType == OperationType.ObjectLevelRecovery)
            {
                if (((RestoreOperationConfig)opConfig).OLROperation)
                {
                    startStatus.DatabaseName = ((RestoreOperationConfig)opConfig).OlrDbName;
                }
            }
            else
            {
                startStatus.DatabaseName = opConfig.DatabaseName;
            }
            startStatus.DatabaseSize = engineConfig.DatabaseSizeKB;
            startStatus.IsDistributionDatabase = engineConfig.IsDistributionDatabase;
            startStatus.BackupSize = engineConfig.BackupSizeKB;
            startStatus.BackupVersion = 112;
            startStatus.ThreadCount = engineConfig.NumberOfWorkerThreads > 0 ? engineConfig.NumberOfWorkerThreads : engineConfig.NumberOfVirtualDevices;
            startStatus.DatabaseOwner = string.Empty; // will set after connecting
            startStatus.DatabaseState = Melretro.SQLsafe.Shared.Service.Backup.DatabaseState.OnLine;

            // File-type backups skip the database file list.
            if (opConfig.BackupType != BackupType.File)
            {
                startStatus.DatabaseFiles.AddRange(opConfig.DatabaseFiles);
            }
            // A queued operation has no backup location yet. The storage-dependent filename, TSM
            // stripes, extra stripes, mirrors and CLI script are filled only for a start status.
            if (startStatus is QueueOperationStatus)
            {
                startStatus.BackupFilename = null; // empty, backup not set yet
            }
            else
            {
                // Storage types other than disk, cloud, Azure and tape leave BackupFilename
                // unchanged.
                if (opConfig.StorageType == StorageDevice.Disk ||
                    opConfig.StorageType == StorageDevice.Cloud ||
                    opConfig.StorageType == StorageDevice.Azure)
                {
                    startStatus.BackupFilename = opConfig.BackupFilename;
                }
                else if (opConfig.StorageType == StorageDevice.Tape)
                {
                    startStatus.BackupFilename = (string)opConfig.StorageConfigOptions[Tape.TSM.TSMOption.HighLevel] + "\\" +
                        (string)opConfig.StorageConfigOptions[Tape.TSM.TSMOption.LowLevel];
                }
                foreach (string tsmlow in opConfig.TsmStripedLowLevels)
                {
                    startStatus.TsmStripedFiles.Add(tsmlow);
                }
                foreach (string stripe in opConfig.StripedBackupFiles)
                {
                    startStatus.StripedBackupFiles.Add(stripe);
                }
                // For instant restore, each additional media set contributes its main filename
                // followed by its own stripes, appended after the primary stripes. For example,
                // primary stripes A and B plus one extra set X with stripe Y give A, B, X, Y.
                if (opConfig is InstantRestoreOperationConfig)
                {
                    foreach (IMediaSetInfo info in ((InstantRestoreOperationConfig)opConfig).AdditionalMediaSets)
                    {
                        startStatus.StripedBackupFiles.Add(info.BackupFilename);
                        foreach (string stripe in info.StripedBackupFiles)
                        {
                            startStatus.StripedBackupFiles.Add(stripe);
                        }
                    }

                }

                if (opConfig is BackupOperationConfig)
                {
                    startStatus.MirroredBackupFiles.AddRange(((BackupOperationConfig)opConfig).MirrorBackupFiles);
                }
                // The script is trimmed before it is stored and logged at debug level; a null or
                // empty script leaves Script unset.
                if (!String.IsNullOrEmpty(engineConfig.CliScript))
                {
                    startStatus.Script = engineConfig.CliScript.Trim();
                    Logger.DebugFormat("CLI script for operation: {0}", startStatus.Script);
                }

            }
            startStatus.BackupSetGuid = engineConfig.BackupSetGuid;
            startStatus.BackupType = opConfig.BackupType;
            startStatus.BackupDestinationType = opConfig.BackupDestinationType;
            // Backup set name and description exist only on backup configs; other operations
            // report empty strings.
            startStatus.BackupSetName = (opConfig is BackupOperationConfig)
                ? ((BackupOperationConfig)opConfig).BackupSetName
                : string.Empty;
            startStatus.BackupSetDescription = (opConfig is BackupOperationConfig)
                ? ((BackupOperationConfig)opConfig).BackupSetDescription
                : string.Empty;
            startStatus.BackupSetIndex = engineConfig.BackupSetIndex;
            startStatus.OperationGuid = engineConfig.OperationGuid; // the identifier for the status
            startStatus.CompressionLevelUsed = engineConfig.CompressionLevel;
            startStatus.EncryptionTypeUsed = engineConfig.EncryptionType;
            startStatus.EncryptionOptionName = engineConfig.EncryptionOptionName;
            startStatus.EncryptionOptionTypeUsed = engineConfig.EncryptionOptionType;
            startStatus.Storage = opConfig.StorageType;
            startStatus.StorageOptions = opConfig.StorageConfigOptionsString;
            // Virtual database operations are reported under their own type, overriding the
            // config's OperationType.
            startStatus.OperationType = opConfig.IsVirtualDatabaseOperation
                ? OperationType.VirtualDatabase
                : opConfig.OperationType;
            startStatus.OperationUsername = engineConfig.OperationUsername;
            startStatus.OperationConfig = engineConfig.OperationConfig;
            startStatus.UtcOffset = TimeHelper.GetUtcOffsetHours();
            startStatus.CrossbladeEnabled = opConfig.CrossBladeEnabled;
            startStatus.PolicyGuid = opConfig.PolicyGuid;
            startStatus.SuppressPolicyUpdate = engineConfig.IsDependentOperation;
            startStatus.RetrySettings = opConfig.IoRetrySettings;
            startStatus.IncludeLogins = opConfig.IncludeLogins ;
            startStatus.ReportTLog = opConfig.ReportTLog;
            startStatus.BackupChecksum = opConfig.SqlChecksum;
            startStatus.AvailabilityGroupDatabaseId = opConfig.AvailabilityGroupDatabaseId;
            startStatus.FileType = opConfig.BackupFileType;
            startStatus.PointInTime = opConfig.PointInTime;
        }
    }
}
