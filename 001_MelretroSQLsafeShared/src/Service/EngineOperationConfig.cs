using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// The engine's view of one backup or restore operation: the operation's configuration, the
    /// service configuration it runs under, and what the engine learns while preparing and running
    /// it (server version and names, device and transfer sizes, backup set details).
    /// </summary>
    [Serializable]
    public sealed class EngineOperationConfig
    {
        private readonly OperationConfig operationConfig;
        private readonly BackupServiceConfig serviceConfig;
        private readonly List<string> retryMessages = new List<string>();

        private Guid operationGuid;
        private Guid restoreGuid;
        private DateTime startTime;
        private DateTime endTime;

        private SqlServerVersion sqlServerVersion;
        private SqlServerVersionMajor sqlServerVersionMajor;
        private SqlServerVersionMajor sourceSqlServerVersionMajor;
        private bool isInstanceCaseSensitive;
        private bool isDistributionDatabase;
        private string hostNameCanonical;
        private string instanceNameCanonical;

        private bool skipBackupOperation;
        private bool isDependentOperation;
        private bool useFilter;
        private bool multipleVirtualDevicesSingleBackupArchive;
        private int numberOfWorkerThreads;
        private int numberOfVirtualDevices;
        private int vdiTransferBlockSize;
        private int vdiMaxTransferSize;
        private int bytesPerSector;
        private long databaseSizeKB;
        private long backupSizeKB;
        private Guid backupSetGuid;
        private int backupSetIndex;
        private Version backupSetAssemblyVersion;
        private CompressionLevel compressionLevel;
        private EncryptionType encryptionType;
        private EncryptionOptionType encryptionOptionType;
        private string encryptionOptionName;
        private int vdbunmountStatus;

        /// <summary>
        /// Creates the engine configuration of an operation. The backup set, device, transfer,
        /// compression and encryption values start from the operation's configuration; a null
        /// service configuration is replaced with a default one.
        /// </summary>
        public EngineOperationConfig(OperationConfig operationConfig, BackupServiceConfig serviceConfig)
        {
            ArgumentHelper.AssertNotNull(operationConfig, "operationConfig");

            this.operationConfig = operationConfig;
            this.serviceConfig = serviceConfig ?? new BackupServiceConfig();
            // Start and end begin equal, so the elapsed time is zero until EndTime is set.
            startTime = endTime = DateTime.Now;
            operationGuid = operationConfig.OperationConfigGuid;

            backupSetIndex = 1;
            CommonRestoreOperationConfig restoreConfig = operationConfig as CommonRestoreOperationConfig;
            if (restoreConfig != null)
            {
                backupSetIndex = restoreConfig.BackupSetIndex;
                backupSetGuid = restoreConfig.BackupSetGuid;
            }

            IVirtualDeviceConfig deviceConfig = operationConfig as IVirtualDeviceConfig;
            if (deviceConfig != null)
            {
                numberOfVirtualDevices = deviceConfig.NumberOfVirtualDevices;
            }

            BackupOperationConfig backupConfig = operationConfig as BackupOperationConfig;
            if (backupConfig != null)
            {
                compressionLevel = backupConfig.CompressionLevel;
                vdiTransferBlockSize = backupConfig.VdiTransferBlockSize;
                vdiMaxTransferSize = backupConfig.VdiMaxTransferSize;
            }

            encryptionType = operationConfig.EncryptionType;
            encryptionOptionType = operationConfig.EncryptionOptionType;
            encryptionOptionName = operationConfig.EncryptionOptionName;
        }

        #region Configurations

        public OperationConfig OperationConfig
        {
            get { return operationConfig; }
        }

        public BackupServiceConfig ServiceConfig
        {
            get { return serviceConfig; }
        }

        /// <summary>
        /// Gets the command line that runs this operation, for its status.
        /// </summary>
        public string CliScript
        {
            get { return operationConfig.GetScript(); }
        }

        #endregion

        #region Identity and times

        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }

        /// <summary>
        /// Gets or sets the ID of the restore (mount) operation this engine operation serves.
        /// </summary>
        public Guid RestoreGuid
        {
            get { return restoreGuid; }
            set { restoreGuid = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        /// <summary>
        /// An explicit SQL user takes priority; otherwise the identity of the current thread is
        /// reported.
        /// </summary>
        public string OperationUsername
        {
            get
            {
                if (operationConfig.SqlServerUsername != null)
                    return operationConfig.SqlServerUsername;

                return Thread.CurrentPrincipal.Identity.Name;
            }
        }

        /// <summary>
        /// Gets or sets whether this operation runs as part of another one, so that it does not
        /// update its policy.
        /// </summary>
        public bool IsDependentOperation
        {
            get { return isDependentOperation; }
            set { isDependentOperation = value; }
        }

        #endregion

        #region SQL Server

        public SqlServerVersion SqlServerVersion
        {
            get { return sqlServerVersion; }
            set { sqlServerVersion = value; }
        }

        public SqlServerVersionMajor SqlServerVersionMajor
        {
            get { return sqlServerVersionMajor; }
            set { sqlServerVersionMajor = value; }
        }

        /// <summary>
        /// Gets or sets the major version of the SQL Server the backup set was taken on.
        /// </summary>
        public SqlServerVersionMajor SourceSqlServerVersionMajor
        {
            get { return sourceSqlServerVersionMajor; }
            set { sourceSqlServerVersionMajor = value; }
        }

        public bool IsInstanceCaseSensitive
        {
            get { return isInstanceCaseSensitive; }
            set { isInstanceCaseSensitive = value; }
        }

        public bool IsDistributionDatabase
        {
            get { return isDistributionDatabase; }
            set { isDistributionDatabase = value; }
        }

        public string HostNameCanonical
        {
            get { return hostNameCanonical; }
            set { hostNameCanonical = value; }
        }

        public string InstanceNameCanonical
        {
            get { return instanceNameCanonical; }
            // Stored upper-cased so comparisons of canonical names do not depend on case.
            set { instanceNameCanonical = value == null ? null : value.ToUpper(); }
        }

        public string SqlServerNameCanonical
        {
            get
            {
                // Falls back to the operation's HostName when no canonical host is set. Gives
                // "HOST" for a default instance and "HOST\INSTANCE" for a named one, always
                // upper-case.
                return (instanceNameCanonical == null) ?
                    (hostNameCanonical ?? operationConfig.HostName).ToUpper() :
                    (hostNameCanonical ?? operationConfig.HostName).ToUpper() + "\\" + instanceNameCanonical.ToUpper();
            }
            set
            {
                ArgumentHelper.AssertNotNullOrEmpty(value, "SqlServerNameCanonical");
                hostNameCanonical = SqlServerHelper.GetHostName(value);
                string instanceName = SqlServerHelper.GetInstanceName(value);
                // An empty instance name is stored as null so that the getter treats it as a
                // default instance.
                instanceNameCanonical = string.IsNullOrEmpty(instanceName) ? null : instanceName;
            }
        }

        #endregion

        #region Devices and transfer

        /// <summary>
        /// Gets or sets whether the backup is skipped, as the operation's skip conditions decided.
        /// </summary>
        public bool SkipBackupOperation
        {
            get { return skipBackupOperation; }
            set { skipBackupOperation = value; }
        }

        /// <summary>
        /// Gets or sets whether the filter subsystem moves the data.
        /// </summary>
        public bool UseFilter
        {
            get { return useFilter; }
            set { useFilter = value; }
        }

        public bool MultipleVirtualDevicesSingleBackupArchive
        {
            get { return multipleVirtualDevicesSingleBackupArchive; }
            set { multipleVirtualDevicesSingleBackupArchive = value; }
        }

        public int NumberOfWorkerThreads
        {
            get { return numberOfWorkerThreads; }
            set { numberOfWorkerThreads = value; }
        }

        public int NumberOfVirtualDevices
        {
            get { return numberOfVirtualDevices; }
            set { numberOfVirtualDevices = value; }
        }

        public int VdiTransferBlockSize
        {
            get { return vdiTransferBlockSize; }
            set { vdiTransferBlockSize = value; }
        }

        public int VdiMaxTransferSize
        {
            get { return vdiMaxTransferSize; }
            set { vdiMaxTransferSize = value; }
        }

        /// <summary>
        /// Gets or sets the sector size the backup archive is padded to; 0 for none.
        /// </summary>
        public int BytesPerSector
        {
            get { return bytesPerSector; }
            set { bytesPerSector = value; }
        }

        /// <summary>
        /// Gets or sets whether the backup set was written by SQL Server's native backup.
        /// </summary>
        public bool IsNativeOperation { get; set; }

        /// <summary>
        /// Gets the messages of IO operations that were retried.
        /// </summary>
        public List<string> RetryMessages
        {
            get { return retryMessages; }
        }

        #endregion

        #region Backup set

        public long DatabaseSizeKB
        {
            get { return databaseSizeKB; }
            set { databaseSizeKB = value; }
        }

        public long BackupSizeKB
        {
            get { return backupSizeKB; }
            set { backupSizeKB = value; }
        }

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        /// <summary>
        /// Gets or sets the SQL safe version that wrote the backup archive.
        /// </summary>
        public Version BackupSetAssemblyVersion
        {
            get { return backupSetAssemblyVersion; }
            set { backupSetAssemblyVersion = value; }
        }

        public CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
            set { compressionLevel = value; }
        }

        public EncryptionType EncryptionType
        {
            get { return encryptionType; }
            set { encryptionType = value; }
        }

        public EncryptionOptionType EncryptionOptionType
        {
            get { return encryptionOptionType; }
            set { encryptionOptionType = value; }
        }

        public string EncryptionOptionName
        {
            get { return encryptionOptionName; }
            set { encryptionOptionName = value; }
        }

        /// <summary>
        /// Gets or sets the status with which a virtual database was unmounted, for the end status.
        /// </summary>
        public int VdbunmountStatus
        {
            get { return vdbunmountStatus; }
            set { vdbunmountStatus = value; }
        }

        #endregion
    }
}
