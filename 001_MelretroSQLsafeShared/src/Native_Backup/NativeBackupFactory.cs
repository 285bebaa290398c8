/*
 * Picks the native creator object for a backup or restore from the config's destination type. Each
 * method passes the whole config to the creator's constructor and returns it behind an interface.
 * Backup and restore routing differ only for Cloud. TSMStriped and any type not listed throw
 * NotSupportedException, so a caller never gets null back.
 */
namespace Melretro.SQLsafe.Shared.Native_Backup
{
    using Melretro.SQLsafe.Shared.Enums;
    using Melretro.SQLsafe.Shared.Service.Backup;
    using System;

    /// <summary>
    /// Factory to return backup / restore creator based on RestoreOperationConfig/BackupOperationConfig
    /// DestinationType
    /// </summary>
    public static class NativeBackupFactory
    {
        /// <summary>
        /// returns backup creator based on config
        /// </summary>
        public static IBackupCreator GetBackupCreator(BackupOperationConfig config)
        {
            // For Cloud, the returned AWS creator has already run InitServer in its constructor,
            // so CreateBackup can be called next.
            switch (config.BackupDestinationType)
            {
                // All four file system destination kinds share one creator class.
                case BackupDestinationType.FilesystemSingle:
                case BackupDestinationType.FilesystemStriped:
                case BackupDestinationType.FilesystemMirrored:
                case BackupDestinationType.FilesystemDataDomain:
                    return new FileSystemNativeBackupCreator(config);
                case BackupDestinationType.AzureBlob:
                    return new AzureBackupCreator(config);
                case BackupDestinationType.Cloud:
                    return new AWSNativeBackupCreator(config);
                // TSMStriped falls through to the default and throws like any unlisted type.
                case BackupDestinationType.TSMStriped:
                default:
                    throw new NotSupportedException(string.Format("Type {0} is not supported for native operations", config.BackupDestinationType));
            }
        }

        /// <summary>
        /// returns restore creator based on restore  config
        /// </summary>
        public static IRestoreCreator GetRestoreCreator(RestoreOperationConfig location)
        {
            switch (location.BackupDestinationType)
            {
                case BackupDestinationType.FilesystemSingle:
                case BackupDestinationType.FilesystemStriped:
                case BackupDestinationType.FilesystemMirrored:
                case BackupDestinationType.FilesystemDataDomain:
                // Cloud restores go to the file system restore creator, while Cloud backups use
                // the AWS creator.
                case BackupDestinationType.Cloud: 
                    return new FileSystemNativeRestoreCreator(location);
                case BackupDestinationType.AzureBlob:
                    return new AzureRestoreCreator(location);
                case BackupDestinationType.TSMStriped:
                default:
                    throw new NotSupportedException(string.Format("Type {0} is not supported for native operations", location.BackupDestinationType));
            }
        }
    }
}
