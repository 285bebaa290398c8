using System;
using System.Reflection;
using Melretro.SQLsafe.Shared.Licensing;
using IP=System.Net;
using System.Net.Sockets;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Global constants that are used throughout SQL Safe.
    /// </summary>
    public static class SharedConstants
    {
        #region Remoting Setup

        // Remoting well-known service names.
        /// <summary>
        /// Name of the SQL Safe Command Line Interface product.
        /// </summary>
        public const string SQLsafeCmdName = "SQLsafeCmd";

        /// <summary>
        /// Remoting well-known service name for the backup server.
        /// </summary>
        public const string BackupServerRemotingName = "SQLsafeBackupServer";

        /// <summary>
        /// Remoting well-known service name for the backup client.
        /// </summary>
        internal const string BackupClientRemotingName = "SQLsafeBackupClient";

        /// <summary>
        /// Remoting well-known service name for the management server.
        /// </summary>
        public const string ManagementServerRemotingName = "SQLsafeManagementServer";

        /// <summary>
        /// Remoting well-known service name for the management client.
        /// </summary>
        internal const string ManagementClientRemotingName = "SQLsafeManagementClient";

        /// <summary>
        /// Remoting well-known service name for the filter client.
        /// </summary>
        internal const string FilterClientRemotingName = "SQLsafeFilterClient";

        /// <summary>
        /// Remoting well-known service name for the backup remotable object.
        /// </summary>
        public const string BackupRemotableWellKnownName = "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable";

        /// <summary>
        /// Remoting well-known service name for the backup remotable object.
        /// </summary>
        public const string BackupRemotableWellKnownNameOpen = "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable+Open";

        /// <summary>
        /// Remoting well-known service name for backup service manager remote singleton.
        /// </summary>
        public const string BackupServiceManagerWellKnownName = "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager";

        /// <summary>
        /// Remoting well-known service name for backup service manager remote singleton.
        /// </summary>
        public const string BackupServiceManagerWellKnownNameOpen = "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager+Open";

        /// <summary>
        /// Remoting well-known service name for the status receiver remotable object.
        /// </summary>
        public const string StatusReceiverWellKnownName = "Melretro.SQLsafe.Shared.Service.Management.Status.IStatusReceiver";

        /// <summary>
        /// Remoting well-known service name for the status receiver remotable object.
        /// </summary>
        public const string StatusReceiverWellKnownNameOpen = "Melretro.SQLsafe.Shared.Service.Management.Status.IStatusReceiver+Open";

        /// <summary>
        /// Remoting well-known service name for management service manager remote singleton.
        /// </summary>
        public const string ManagementServiceManagerWellKnownName = "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager";

        /// <summary>
        /// Remoting well-known service name for management service manager remote singleton.
        /// </summary>
        public const string ManagementServiceManagerWellKnownNameOpen = "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager+Open";

        /// <summary>
        /// Remoting well-known service name for the license manager remotable object.
        /// </summary>
        public const string LicenseManagerWellKnownName = "LicenseManager";

        /// <summary>
        /// Remoting well-known service name for the license manager remotable object.
        /// </summary>
        public const string LicenseManagerWellKnownNameOpen = "LicenseManager+Open";

        /// <summary>
        /// Remoting well-known service name for the filter service remoting.
        /// </summary>
        public const string FilterRemotingWellKnownName = "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting";

        /// <summary>
        /// Remoting well-known service name for the filter service remoting objects.
        /// </summary>
        public const string FilterRemotingWellKnownNameOpen = "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting+Open";

        #endregion

        #region System-Wide Settings

        /// <summary>
        /// The TCP port used by the management server.
        /// </summary>
        public const int ManagementServerTcpPortDefault = 5162;

        /// <summary>
        /// The TCP port used by the backup server.
        /// </summary>
        public const int BackupServerTcpPortDefault = 5164;

        /// <summary>
        /// Minimum allowed value for TCP ports.
        /// </summary>
        internal const int TcpPortMinimum = 1024;

        /// <summary>
        /// Maximum allowed value for TCP ports.
        /// </summary>
        internal const int TcpPortMaximum = 49151;


        /// <summary>
        /// Default name of the command to execute before and after a backup.
        /// </summary>
        public const string DefaultPrePostCommand = @"C:\Users\Desktop\mbs.cmd";

        /// <summary>
        /// Whether to send status on startup.
        /// </summary>
        public static bool SendStatusInitial
        {
            // This is evaluated on every read, not cached, so a change to the registry product
            // type shows up on the next access.
            get
            {
                try
                {
                    // Only the Lite product type turns off the initial status send; every other
                    // product type sends it.
                    return (RegistrySettings.BackupService.ProductType == SQLsafeProductType.Lite ? false : true);                                        
                }
                catch (Exception)
                {
                    // If the registry lookup throws for any reason, the status is still sent,
                    // which is the same result as a non-Lite product.
                    return true;
                }
            }
        }

        /// <summary>
        /// Default path where backup set is located.
        /// </summary>
        public const string DefaultBackupLocation = @"C:\Backup";

        /// <summary>
        /// Default path where VDB backup set is located.
        /// </summary>
        public const string DefaultVDBBackupLocation = @"C:\Program Files\MELRETRO\SQLsafe\VDBMetadata";

        /// <summary>
        /// Default TSM high-level qualifier.
        /// </summary>
        public const string DefaultBackupTsmHighLevel = "Backup";

        /// <summary>
        /// Default TSM low-level qualifier.
        /// </summary>
        public const string DefaultBackupTsmLowLevel = "%instance%_%database%_%backuptype%_%timestamp%.safe";

        /// <summary>
        /// Default TSM configuration file.
        /// </summary>
        public const string DefaultBackupTsmConfig = @"c:\program files\tivoli\tsm\baclient\dsm.opt";

        /// <summary>
        /// Default backup set name encoding.
        /// </summary>
        public const string DefaultBackupSetName = "%backuptype% backup of %database%";

        /// <summary>
        /// Product name for backup service tracing and error logging.
        /// </summary>
        internal const string ProductNameBackupService = "SQLsafe Backup Agent";

        /// <summary>
        /// Default version of the backup service.
        /// </summary>
        public const string DefaultBackupAgentVersion = "0.0.0.0";

        /// <summary>
        /// Default of log file size limit.
        /// </summary>
        public const int LogfileSizeLimitInitial = 32 * (1 << 20);           // 32 MB

        /// <summary>
        /// Minimum for log file size limit.
        /// </summary>
        public const int LogfileSizeLimitMinimum = 1 * (1 << 20);            // 1 MB

        /// <summary>
        /// Default for log file recycle limit.
        /// </summary>
        public const int LogfileRecycleLimitInitial = 6;

        /// <summary>
        /// Minimum for log file recycle limit.
        /// </summary>
        public const int LogfileRecycleLimitMinimum = 0;

        /// <summary>
        /// Maximum for log file recycle limit.
        /// </summary>
        public const int LogfileRecycleLimitMaximum = 99;

        /// <summary>
        /// Initial value for whether to flush the prevalence system after each command.
        /// </summary>
        public const bool PrevalenceFlushAfterCommandInitial = false;

        /// <summary>
        /// Registry hive for backup service; does not include HKLM\SOFTWARE\Melretro\SQLsafe\ portion.
        /// </summary>
        public const string RegistryHiveBackupService = "Backup Agent";

        /// <summary>
        /// Status cache directory name for the backup service.
        /// </summary>
        public const string StatusCacheDirNameBackupService = @"StatusCache\BackupService\";

        /// <summary>
        /// Default SQL-safe policy location if nothing sere is specified.
        /// </summary>
        public const string DefaultSQLSafePolicyLocation = @"C:\PolicyData";

        /// <summary>
        /// Default value for SQL-safe policy text if nothing sere is specified.
        /// </summary>
        public const string DefaultSQLSafePolicyText = @"<InstallPath>\PolicyData";

        #endregion

        #region Backup Engine Settings

        /// <summary>
        /// Default VDI configuration timeout in seconds.
        /// </summary>
        public const int VdiConfigurationTimeoutDefault = 30;

        /// <summary>
        /// VDI get command timeout in milliseconds.
        /// </summary>
        public const int VdiGetCommandTimeout = 30000;

        /// <summary>
        /// Minimum size of VDI transfer block, in bytes.
        /// </summary>
        public const int VdiTransferBlockSizeMinimum = 512;

        /// <summary>
        /// Maximum size of VDI transfer block, in bytes.
        /// </summary>
        public const int VdiTransferBlockSizeMaximum = 64 * (1 << 10);

        /// <summary>
        /// Initial value of VDI transfer block size, in bytes.
        /// </summary>
        public const int VdiTransferBlockSizeInitial = 64 * (1 << 10);

        /// <summary>
        /// Minimum value of VDI max transfer size.
        /// </summary>
        public const int VdiMaxTransferSizeMinimum = 64 * (1 << 10);            // 64 KB

        /// <summary>
        /// Maximum value of VDI max transfer size.
        /// </summary>
        public const int VdiMaxTransferSizeMaximum = 4 * (1 << 20);             // 4 MB

        /// <summary>
        /// Initial value of VDI max transfer size.
        /// </summary>
        public const int VdiMaxTransferSizeInitial = 1 * (1 << 20);             // 1 MB

        /// <summary>
        /// Minimum number of VDI buffers (0 = default).
        /// </summary>
        public const int VdiNumberOfBuffersMinimum = 0;

        /// <summary>
        /// Maximum number of VDI buffers (0 = default).
        /// </summary>
        public const int VdiNumberOfBuffersMaximum = 256;

        /// <summary>
        /// Initial value number of VDI buffers (0 = default).
        /// </summary>
        public const int VdiNumberOfBuffersInitial = 0;

        /// <summary>
        /// Initial value for maximum number of concurrent operations.
        /// </summary>
        public const int MaxNumberConcurrentOperationsInitial = 3;

        /// <summary>
        /// Initial value of backup cache block size, in bytes.
        /// </summary>
        public const int BackupCacheSizeInitial = 2 * (1 << 20);       // 2 MB

        /// <summary>
        /// Minimum value of backup cache block size, in bytes.
        /// </summary>
        public const int BackupCacheSizeMinimum = 64 * (1 << 10);      // 64 kB

        /// <summary>
        /// Maximum value of backup cache block size, in bytes.
        /// </summary>
        public const int BackupCacheSizeMaximum = 16 * (1 << 20);      // 16 MB

        /// <summary>
        /// Initial value of backup cache count.
        /// </summary>
        public const int BackupCacheCountInitial = 9;

        /// <summary>
        /// Minimum value of backup cache count.
        /// </summary>
        public const int BackupCacheCountMinimum = 2;

        /// <summary>
        /// Maximum value of backup cache count.
        /// </summary>
        public const int BackupCacheCountMaximum = 64;

        /// <summary>
        /// Initial value of restore cache block size, in bytes.
        /// </summary>
        public const int RestoreCacheSizeInitial = 2 * (1 << 20);       // 2 MB

        /// <summary>
        /// Minimum value of restore cache block size, in bytes.
        /// </summary>
        public const int RestoreCacheSizeMinimum = 64 * (1 << 10);      // 64 kB

        /// <summary>
        /// Maximum value of restore cache block size, in bytes.
        /// </summary>
        public const int RestoreCacheSizeMaximum = 16 * (1 << 20);      // 16 MB

        /// <summary>
        /// Initial value of restore cache count.
        /// </summary>
        public const int RestoreCacheCountInitial = 2;

        /// <summary>
        /// Minimum value of restore cache count.
        /// </summary>
        public const int RestoreCacheCountMinimum = 1;

        /// <summary>
        /// Maximum value of restore cache count.
        /// </summary>
        public const int RestoreCacheCountMaximum = 64;

        /// <summary>
        /// Whether to flush cache asynchronously.
        /// </summary>
        public const bool AsyncFlushCacheInitial = true;

        /// <summary>
        /// Default minimum physical drive sector size, in bytes.
        /// </summary>
        public const int SAFE_SECTOR_SIZE_BYTES = 4096;

        /// <summary>
        /// Minimum interval, in seconds, between sending progress status notifications.
        /// </summary>
        public const int ProgressStatusIntervalDefault = 5;

        /// <summary>
        /// Warning that the engine thread priority setting is invalid.
        /// </summary>
        public const string Warning_InvalidEngineThreadPriority =
            @"Invalid engine thread priority.  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.";

        /// <summary>
        /// Warning that the specified VDI transfer block size is invalid.
        /// </summary>
        public const string Warning_InvalidVDITransferBlockSize =
            @"VDI transfer block size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified VDI number of buffers is invalid.
        /// </summary>
        public const string Warning_InvalidVDINumberOfBuffers =
            @"VDI number of buffers must be between {0} and {1}; using default value {2}.";

        /// <summary>
        /// Warning that the specified VDI max transfer size is invalid.
        /// </summary>
        public const string Warning_InvalidVDIMaxTransferSize =
            @"VDI max transfer size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        /// <summary>
        /// Wearning that maximum number of concurrent operations is invalid.
        /// </summary>
        public const string Warning_InvalidMaxNumberConcurrentOperations =
            @"Maximum number of concurrent operations must be equal to or greater than 1; using default value {0}.";

        /// <summary>
        /// Warning that the specified block size for backup cache is invalid.
        /// </summary>
        public const string Warning_InvalidBackupCacheSize =
            @"Invalid backup cache size.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified block size for backup cache must be evenly divisible
        /// by some fixed 4 KB multiple.
        /// </summary>
        public const string Warning_InvalidBackupCacheSizeMisaligned =
            @"Invalid backup cache size.  The BackupCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified count for backup cache is invalid.
        /// </summary>
        public const string Warning_InvalidBackupCacheCount =
            @"Invalid backup cache count.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified block size for restore cache is invalid.
        /// </summary>
        public const string Warning_InvalidRestoreCacheSize =
            @"Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified block size for restore cache must be evenly divisable
        /// by some fixed 4 KB multiple.
        /// </summary>
        public const string Warning_InvalidRestoreCacheSizeMisaligned =
            @"Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.";

        /// <summary>
        /// Warning that the specified count for restore cache is invalid.
        /// </summary>
        public const string Warning_InvalidRestoreCacheCount =
            @"Invalid restore cache count.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.";

        #endregion

        #region Management Service Settings

        /// <summary>
        /// Maximum-allowable number of active hydrations.
        /// </summary>
        public const int MaxActiveHydrations = 1000;

        /// <summary>
        /// Number of asynchronous driver threads.
        /// </summary>
        public const int NumAsyncDriverThreads = 1;

        /// <summary>
        /// In case of Native storage This is the number of decompressed/unindexed 2K blocks to cache in RAM. 12 works best.
        /// in case of Cloud storage This is the number of decompressed 1M blobs to cache in RAM. 12 works best
        /// </summary>
        public const int DecompressedCacheSize = 12;

        /// <summary>
        /// Active IO limit at one time tracked by the driver.
        /// </summary>
        public const int ActiveIOTrackedByDriver = 20;

        /// <summary>
        /// Number of live IO threads running in parallel.
        /// </summary>
        public const int NumLiveIOThreads = 0;

        /// <summary>
        /// Sparse logfile will be created but if we select this then non sperse logfile will be created.
        /// </summary>
        public const int NonSparseLogFile = 0;


        #endregion

        #region Management Service Configuration

        /// <summary>
        /// Status cache directory name for the management service.
        /// </summary>
        internal const string StatusCacheDirNameManagementService = @"StatusCache\ManagementService\";

        /// <summary>
        /// Warning that the management service TCP port is invalid.
        /// </summary>
        internal const string Warning_InvalidManagementServiceTcpPort =
            @"Management service TCP port must be between {0} and {1}; using default port {2}.";

        /// <summary>
        /// Internal name of the SQL Safe Management Service.
        /// </summary>
        public const string ManagementServiceName = "SQLsafe Management Service";

        /// <summary>
        /// Display name of the SQL Safe Management Service in the service control manager.
        /// </summary>
        public const string ManagementServiceDispalyName = "SQL Safe Management Service";

        /// <summary>
        /// Brief description of the SQL Safe Management Service.
        /// </summary>
        public const string ManagementServiceDescription =
            @"Writes status information from SQL Safe Backup Agents into the SQL Safe Backup repository database. This service is also responsible for sending alert notifications.";

        #endregion

        #region Backup Service Configuration

        /// <summary>
        /// Internal name of the SQL Safe Backup Service.
        /// </summary>
       
        public const string BackupServiceName = "SQLsafe Backup Service";
        #endregion

        #region Filter Service Configuration
        /// <summary>
        /// Filter MetaData subfolder name
        /// </summary>
        public const string FilterMetaDataSubFolder = @"FilterMetaData";

        /// <summary>
        /// VDB MetaData subfolder name
        /// </summary>
        public const string VDBMetaDataSubFolder = @"VDBMetadata";

        /// <summary>
        /// Internal name of the SQLSafe OLR Service.
        /// </summary> 

        public const string SQLsafeOLRServiceName = "SQLSafeOLRService";
        /// <summary>
        /// File name for the trace log the OLR service writes; the static constructor copies it
        /// into FilterXBladeTraceFile when the entry assembly is an OLR or SQLvdb program.
        /// </summary>
        public const string SQLsafeOLRXBladeTraceFile = "SQLsafeOLRService_XBlade.log";

        /// <summary>
        /// Name of the SQL Safe OLR driver.
        /// </summary>
        public const string SQLsafeOLRDriverName = "SQLsafeOLRDriver";

        /// <summary>
        /// Remoting well-known service name for the SQL Safe OLR service.
        /// </summary>
        public const string SQLsafeOLRRemotingName = "SQLsafeOLRServer";

        /// <summary>
        /// Internal name of the SQLSafe Filter Service.
        /// </summary>
        public const string SQLsafeFilterServiceName = "SQLsafe Filter Service";
        /// <summary>
        /// File name for the trace log the filter service writes; it becomes FilterXBladeTraceFile
        /// for every other entry assembly.
        /// </summary>
        public const string SQLsafeFilterXBladeTraceFile = "SQLsafeFilterService_XBlade.log";
        /// <summary>
        /// Trace log file name for SQLVDBCmd; the static constructor does not use it.
        /// </summary>
        public const string SQLVDBCmdXBladeTraceFile = "SQLVDBCmd_XBlade.log";



        /// <summary>
        /// Name of the SQL Safe Filter driver.
        /// </summary>
        public const string SQLsafeFilterDriverName = "SQLsafeFilterDriver";

        /// <summary>Remoting well-known service name for the SQL Safe Filter service.</summary>
        public const string SQLsafeFilterRemotingName = "SQLsafeFilterServer";
        #endregion

        #region SMO Data Provider Configuration

        /// <summary>
        /// Maximum number of times to retry getting a specific database (required by the
        /// default SMO implementation).
        /// </summary>
        internal const int MaxSQLDMOGetDatabaseRetries = 10;

        /// <summary>
        /// Maximum number of times to retry getting an instance of SQLServerClass object.
        /// </summary>
        internal const int MaxGetSQLServerClassRetries = 10;

        #endregion

        #region SQL Agent Constants

        /// <summary>
        /// Number of additional times to try a job step, after the initial failure.
        /// </summary>
        public const int JobStepRetryAttempts = 0;

        /// <summary>
        /// Amount of time, in minutes, to wait between repeated attempts of a job step.
        /// </summary>
        public const int JobStepRetryInterval = 1;

        #endregion

        #region Version Constants

        /// <summary>
        /// The build number for SQL 7.0 SP3.
        /// </summary>
        public const int VersionBuild_SQL70SP3 = 961;

        /// <summary>
        /// Build number of SQL Server 2000 sp3.
        /// </summary>
        public const int VersionBuild_SQL2000SP3 = 760;

        /// <summary>
        /// String portion of the VERBOSEVERSION server property for MSDE 7.0.
        /// </summary>
        internal const string VersionString_MSDE70 = "MSDE";

        #endregion

        #region SQL Server Constants

        /// <summary>
        /// Prefix of all SQL Server internal full-text catalog names.
        /// </summary>
        public const string FullTextCatalogNamePrefix = "sysft_";

        #endregion

        #region Encryption

        /// <summary>
        /// Minimum password length.
        /// </summary>
        public const int EncryptionPasswordMinSize = 8;

        /// <summary>
        /// Maximum password length.
        /// </summary>
        public const int EncryptionPasswordMaxSize = 24;

        /// <summary>Arbitrary string to verify FIPS is on.</summary>
        public const string FipsCheckString = "MpQNpbBojr";

        #endregion

        #region Backup Archive Sizes

        /// <summary>
        /// Size of the archive header, in bytes.
        /// </summary>
        public const int BackupArchiveHeaderSize = 32768;     // EP_BACKUP_HEADER_PADDED_LEN

        /// <summary>
        /// Size of the file stream buffer that is used when reading and writing backup files.
        /// </summary>
        public const int BackupArchiveFileStreamBufferSize = 65536;

        #endregion

        #region Other Constants

        /// <summary>Minimum OS version that can support FIPS (Windows XP or Windows 2003).</summary>
        public static readonly Version MinWindowsVersionFips = new Version(5, 1);
        
        /// <summary>
        /// Time to sleep between attempts to do something or have a condition met.
        /// </summary>
        public const int GeneralRetrySleepTime = 1000;
               
        /// <summary>
        /// Character used ot delimit storage options. Changing this requires a mass change in many pieces of code.
        /// </summary>
        internal const char StorageOptionsDelimiter = '|';

        /// <summary>
        /// Character used to seperate low levels in TSM. Changing this requires a mass change in many pieces of code.
        /// </summary>
        internal const char LowLevelsSeperator = ',';

        #endregion

        /// <summary>
        /// Name of the main thread of the current process (e.g. the SQLsafe command line
        /// application, the SQLsafeCmd job step agent, or the backup service executable)
        /// when a status is reported.
        /// </summary>
        public const string ThreadNameMain = "main";

        /// <summary>
        /// Copyright statement used as page headers in HTML/XML reports.
        /// </summary>
        public const string Copyright = "Copyright (c) 2004-2020 Melretro, Inc., All Rights Reserved.";

        /// <summary>
        /// Maximum number of statuses that can accompany a repository create operation.
        /// </summary>
        public const int MaxNumberStatusesInBatch = 100;
        
        /// <summary>
        /// Maximum number of alerts that can accompany a repository create operation.
        /// </summary>
        public const int MaxNumberAlertsInBatch = 10;

        /// <summary>
        /// Default SQL query timeout, in seconds.
        /// </summary>
        public const int SqlQueryTimeoutDefault = 120;
        
        #region Management Service Status and Queue Settings

        /// <summary>
        /// Interval, in seconds, between check to determine whether the status-file queue needs to be written to the backup repository.
        /// </summary>
        public const int StatusQueueSnapshotInterval = 15;  // Max failover time is 12 seconds for SQL

        #endregion

        #region Backup Service Settings

        /// <summary>
        /// Default number of virtual devices to use with SQLSafe.
        /// </summary>
        public const int NumberOfVirtualDevicesDefault = 0;

        /// <summary>
        /// ADO Connection packet size, in bytes, for the backup service.
        /// </summary>
        public const int AdoConnectionPacketSizeBackupService = 1024;

        /// <summary>
        /// ADO Connection packet size, in bytes, for the SMO repository.
        /// </summary>
        public const int AdoConnectionPacketSizeSmo = 1024;

        /// <summary>
        /// ADO Connection packet size, in bytes, for the management service.
        /// </summary>
        public const int AdoConnectionPacketSizeManagementService = 4096;

        /// <summary>
        /// ADO Connection packet size, in bytes, for the management console.
        /// </summary>
        public const int AdoConnectionPacketSizeManagementConsole = 4096;

        #endregion

        #region Status Strings

        /// <summary>
        /// Message used for incomplete backups stuck in the repository when the management service restarts.
        /// </summary>
        public const string CancelIncompleteStatus_Message =
            @"The SQL Safe Backup Service has shutdown since this operation was started.  SQL Safe could not determine the result of the operation, so it has been marked cancelled.";
        
        #endregion
        
        #region Backup Command Line Constants
        /// <summary>
        /// Delete archive pattern separator.
        /// </summary>
        public const string DeleteArchivePatternSeparator = "_";

        /// <summary>
        /// Represent the character that used to replace any invalid character in the filename.
        /// </summary>
        public const char InvalidFilenameCharReplacementChar = ' ';
        #endregion

        #region Timestamp Patterns

        /// <summary>
        /// Timestamp format for archive timestamps.  Do not change without going back through the code and changing them.
        /// </summary>
        public const string ArchiveTimestampPattern = "yyyyMMddHHmm";

        #endregion

        #region Status File Cache Paths

        /// <summary>
        /// Directory containing the status files.
        /// </summary>
        public const string StatusCacheDirName = "StatusCache";

        #endregion

        #region Registry Keys, Subkeys

        /// <summary>
        /// Root hive for SQL Safe.
        /// </summary>
        public const string RegistryHiveMelretro = "Melretro";

        /// <summary>
        /// Hive for SQL Safe Server Backup/Recovery.
        /// </summary>
        public const string RegistryHiveSQLsafe = "SQLsafe";

        #endregion

        #region Registry Keys (Subkeys and Values)

        /// <summary>
        /// Registry value for whether to flush the prevalence system after each command.
        /// </summary>
        public const string RegistryKeyFlushAfterCommand = "FlushAfterCommand";

        /// <summary>
        /// SQL client toolset registry value containing the Client SDK path.  This does not apply to SQL Server 7.0.
        /// This is a value key, not a subkey.
        /// </summary>
        public const string RegistryKeySqlPath = "SQLPath";

        /// <summary>
        /// Registry subkey containing the installation data for all SQL Server instances.
        /// </summary>
        public const string RegistryKeySqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// Registry subkey containing the installation data for SQL Server 7.0 instances.
        /// </summary>
        public const string RegistryKeySqlServer70 = @"SOFTWARE\Microsoft\Microsoft SQL Server 7.0";

        /// <summary>
        /// Subkey containing the list of installed instances;
        /// </summary>
        public const string RegistryKeySqlServerInstalledInstancesSubkey = "InstalledInstances";

        /// <summary>
        /// Legacy instance name that (on SQL Server 2005 and later) references the default instance.
        /// </summary>
        /// <remarks>
        /// This instance name is used as both the legacy SQL Server 2000 default instance name
        /// and the name of SQL Server 2005 and later default instances.
        /// </remarks>
        public const string DefaultSqlServerInstanceNameInstalledInstances = "MSSQLSERVER";

        /// <summary>
        /// Registry key used to enable debug logging of SQLDMO dynamically generated SQL commands.
        /// </summary>
        /// <remarks>
        /// This is a value key, not a subkey.  Access is restricted.
        /// </remarks>
        internal const string RegistryKeyDebugLog = "Debug";

        /// <summary>
        /// Arbitrary string value that might be in the backup service registry key.
        /// </summary>
        internal const string RegistryKeyFreeEdition = "FreeEdition";

        /// <summary>
        /// Registry key containing SQL client toolset data for SQL Server 2008.
        /// </summary>
        public const string RegistryKeySql2008ClientSetup =
            @"SOFTWARE\Microsoft\Microsoft SQL Server\100\Tools\ClientSetup";

        /// <summary>
        /// Registry key containing SQL client toolset data for SQL Server 2005.
        /// </summary>
        public const string RegistryKeySql2005ClientSetup =
            @"SOFTWARE\Microsoft\Microsoft SQL Server\90\Tools\ClientSetup";

        /// <summary>
        /// Registry key containing SQL client toolset data for SQL Server 2000.
        /// </summary>
        public const string RegistryKeySql2000ClientSetup =
            @"SOFTWARE\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup";

        /// <summary>
        /// Registry key containing SQL client toolset data for 32-bit SQL Server 2000 on 64-bit OS.  Not supported.
        /// </summary>
        public const string RegistryKeySql2000x86ClientSetup =
            @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup";

        /// <summary>
        /// Registry key containing SQL client toolset data for SQL Server 7.0.
        /// </summary>
        public const string RegistryKeySql70ClientSetup = @"SOFTWARE\Microsoft\MSSQLServer\Setup";
        #endregion

        #region Logging

        /// <summary>
        /// Specifies the pattern for each log line that is put into a file.
        /// </summary>
        internal const string LoggerFileLogPattern =
            @"%date{yyyy-MM-dd HH:mm:ss.ff} %-40thread \t|%-1.1level| %message%newline";

        /// <summary>
        /// Specifies the pattern for each log line that is put onto the command line, e.g. an info message or help.
        /// </summary>
        internal const string LoggerConsoleLogPattern = "%message\n";

        /// <summary>
        /// Name of the subfolder containing logs for each SQL Safe component.
        /// </summary>
        public const string LoggerSubFolder = "Log";

        #endregion

        #region License Status Messages

        /// <summary>
        /// Message used to notify that an trial license will expire.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_TrialLicenseWillExpire =
            @"The SQL Safe {0} Backup Agent for the SQL server instance {1} has a trial license that will expire in {2} days on {3}.";

        /// <summary>
        /// Message used to notify that a production license will expire.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_ProductionLicenseWillExpire =
            @"The SQL Safe {0} Backup Agent for the SQL server instance {1} has a production license that will expire in {2} days on {3}.";

        /// <summary>
        /// Message used to notify that this instance does not have a license.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_NotLicensed =
            @"The SQL Safe {0} Backup Agent for the SQL server instance {1} is not licensed.  Please license the instance or contact MELRETRO for a valid license.";

        /// <summary>
        /// Message used to notify that the user's trial license has expired.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_TrialLicenseHasExpired =
            @"The trial license for the SQL Safe {0} Backup Agent for the SQL server instance {1} has expired.  Please contact MELRETRO for a valid license.";

        /// <summary>
        /// Message used to notify the user how to install a license
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_InfoHowToAddLicenseCLI =
            @"Licenses can be added via the SQL Safe command line interface.  Type ""SQLsafeCmd help license"" in a command window for more information.";

        /// <summary>
        /// Message used to notify that the user's production license has expired.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_ProductionLicenseHasExpired =
            @"The production license for the SQL Safe {0} Backup Agent for the SQL server instance {1} has expired.  Please contact MELRETRO for a valid license.";

        /// <summary>
        /// Message used to notify that the production license does not expire.
        /// </summary>
        /// <remarks>
        /// Currently not localized.
        /// </remarks>
        public const string Info_ProductionLicenseNeverExpire =
            @"The SQL Safe {0} Backup Agent for the SQL server instance {1} has a non-expiring license.";
        #endregion

        #region Exceptions

        /// <summary>
        /// A null object was encountered (in some function, or as a property).
        /// </summary>
        public const string Exception_NullObject = @"Null object was passed to method.";

        /// <summary>
        /// This backup service installation already has a backup service installed.
        /// </summary>
        public const string Exception_BackupServiceInstalled =
            @"Backup agent is already installed on server";

        /// <summary>
        /// OLR is no longer supported
        /// </summary>
        public const string Exception_OlrNotSupported =
            "SQL Safe Object-level Recovery is no longer supported.  It has been superceeded by SQL virtual database.";

        /// <summary>
        /// Attempt to access a non-existant backup set.
        /// </summary>
        public const string Exception_InvalidBackupSet =
            "Backup set index is invalid.  There are {0} backup sets in this archive.";

        /// <summary>
        /// SQL Server version number larger than or equal to 7.
        /// </summary>
        public const string Exception_InvalidSqlServerVersion = "This is an unsupported SQL Server version";

        /// <summary>
        /// SQL Server version number larger than or equal to 7.
        /// </summary>
        public const string Exception_InvalidSqlServerVersionWithVersion =
            "SQL Server version {0} is unsupported";

        /// <summary>
        /// The status cache was attempting to process a backup status with an 
        /// unknown backup status type.
        /// </summary>
        internal const string Exception_InvalidBackupStatusType = "Invalid backup status type";

        /// <summary>
        /// SQL Server 7.0 does not have a correct service pack.
        /// </summary>
        public const string Exception_SqlServer7ServicePackTooLow =
            "SQL Server 7.0 service pack must be at least {0} or greater";

        /// <summary>
        /// SQL Server 2000 does not have a correct service pack on Windows Server 2003.
        /// </summary>
        public const string Exception_Win2003SqlServer2kServicePackTooLow =
            "For Windows Server 2003, SQL Server 2000 service pack must be at least {0} or greater";

        /// <summary>
        /// The SQL version number could not be determined, i.e. to determine whether it is >= 7 or < 7.
        /// </summary>
        internal const string Exception_CannotParseSQLServerVersion =
            "Cannot parse SQL Server version string";

        /// <summary>
        /// A directory does not exist, and cannot be created.
        /// </summary>
        public const string Exception_DirectoryDoesNotExist =
            @"Directory {0} does not exist and cannot be created. {1}";

        /// <summary>
        /// The management service responded, but the SQL repository is not available.
        /// </summary>
        public const string Exception_ManagementServiceContactedRepositoryNotAvailable =
            @"Management Service contacted, but the SQL Safe repository is not available or connection cannot be made.";

        /// <summary>
        /// Message shown when the management service is reachable but refuses new statuses.
        /// </summary>
        public const string Exception_ManagementServiceFull =
            @"Management Service contacted, but is not excepting more statuses at this time.";

        /// <summary>
        /// Error when trying to impersonate the ODBC user.
        /// </summary>
        public const string Exception_CouldNotImpersonateUser =
            @"Could not impersonate user {0}; confirm that the service user account has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).";

       
        /// <summary>
        /// Error when try to do operation without user name password.
        /// </summary>
        public const string Exception_AccountMustBeSpecified =
            @"A valid Windows username and password must be provided.";

        /// <summary>
        /// Message that gets sent back to the console if the backup server says an instance is not an SMO instance.
        /// </summary>
        internal const string Exception_SMO_CannotConnectToInstance =
            @"Cannot connect to SQL Server instance {0}.";

        /// <summary>
        /// SQL 7.0 is not a supported.
        /// </summary>
        internal const string Exception_SMO_SQL7NotSupported =
            @"This SQL Server version (7.0) is not supported.";

        /// <summary>
        /// Warning that the backup agent TCP port is invalid.
        /// </summary>
        internal const string Warning_InvalidBackupAgentTcpPort =
            @"Backup agent TCP port must be between {0} and {1}; using default port {2}.";

        /// <summary>
        /// CLI tries to parse log file size,that was not right format.
        /// </summary>
        internal const string Warning_InvalidLogfileSizeLimitMB = @"Debug log file size must be larger than {0}; using default size {1}.";

        /// <summary>
        /// CLI trie to get log file recycale limit, that was not right format.
        /// </summary>
        internal const string Warning_InvalidLogfileRecycleLimit = @"Debug log file count must be between {0} and {1}; using default count {2}.";

        /// <summary>
        /// The header of the backup archive itself cannot be read.  
        /// </summary>
        public const string Exception_InvalidBackupArchiveHeader =
            @"The header for the backup archive cannot be read.  The file may not be a valid backup archive.";

        /// <summary>
        /// Error when user do not mention downloading location at the time of getting metadata from cloud tsm file location.
        /// </summary>
        public const string Exception_SpecifyDownloadLocation = @"The ""Download File from Cloud"" option should be checked and a suitable ""Temporary Download Location"" should be entered.";

        /// <summary>
        /// Error when verify operation fails.
        /// </summary>
        public const string Exception_VerifyFailed = "Verify failed - Safe was not able to verify the backup using the cloud memory stream process.  \r\n" +
            "Safe needs to download the file in order to perform the verify operation." +
            "To resolve, perform the following steps on the agent machine:\r\n" +
            "1. Backup the registry.\r\n" +
            "2. Add a new string key to " + "HKEY_LOCAL_MACHINE\\SOFTWARE\\Melretro\\SQLsafe\\Backup Agent called TempLocationForVerify." +
            "\r\n3. The value for this key should be a local or network location that has enough space for the verify operation to temporarily " +
            "store the file. The file will be removed after the verify operation is complete.";



        /// <summary>
        /// When the file selected is a TSM archive this option is pertinent to selecting a
        /// proper combination of files.
        /// </summary>
        public const string Exception_GetBackupSetMetadata_InvalidCombinationOfFiles =
            @"Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.";

        /// <summary>
        /// There was an error when checking the path.
        /// </summary>
        internal const string Exception_GetDiskFreeSpace = @"Failed checking path {0} because of: {1}";

        /// <summary>
        /// Cannot read the backup archive header, and we don't know why.
        /// </summary>
        public const string Exception_CannotReadBackupArchiveHeader =
            @"The backup archive header cannot be read.  This backup archive is corrupted.";

        /// <summary>
        /// Same message as Exception_CannotReadBackupArchiveHeader, but with a caller-supplied
        /// reason substituted for {0}.
        /// </summary>
        public const string Exception_CannotReadBackupArchiveHeaderWithReason =
            @"The backup archive header cannot be read.  {0}";

        /// <summary>
        /// Cannot read the backup set header.
        /// </summary>
        public const string Exception_CannotReadBackupSetHeader = "The backup set header cannot be read.";

        /// <summary>
        /// Repository schema version number is invalid.
        /// </summary>
        public const string Exception_InvalidRepositoryVersion = "Invalid repository database version";

        /// <summary>
        /// Repository schema version number is invalid.
        /// </summary>
        public const string Exception_InvalidRepositoryVersionNewer =
            "The repository database is for a more recent version of SQL Safe.";

        /// <summary>
        /// Backup service loaded configuration value generated an exception, so defaults were assumed.
        /// </summary>
        internal const string Exception_BackupServiceConfig_UsingDefaultValues =
            @"Exception when initializing backup service configuration values; using default values.";

        /// <summary>
        /// Management service loaded configuration value generated an exception, so defaults were assumed.
        /// </summary>
        internal const string Exception_ManagementServiceConfig_UsingDefaultValues =
            @"Exception when initializing management service configuration values; using default values.";

        /// <summary>
        /// Filter service loaded configuration value generated an exception, so defaults were assumed.
        /// </summary>
        internal const string Exception_FilterServiceConfig_UsingDefaultValues =
            @"Exception when initializing filter service configuration values; using default values.";

        /// <summary>
        /// Status queue could not be initialized.
        /// </summary>
        internal const string Exception_CouldNotInitializeStatusQueue =
            @"Could not initialize status queue because of: {0}; deleting status cache directory {1} and trying again";

        /// <summary>
        /// Lite license was probably issued after the Ananke release, or the Ananke license code libraries are not present.
        /// </summary>
        public const string Exception_LiteLicenseCannotBeProcessed =
            @"SQL Safe Lite license cannot be processed because necessary components are not present.";

        /// <summary>
        /// User entered a license that is no good.
        /// </summary>
        public const string Exception_LicenseIsInvalid = @"License is invalid or expired.";

        /// <summary>
        /// User entered a license that is no good.
        /// </summary>
        public const string Exception_LicensePermanentTrial = @"License is a permanent trial license, which is not valid.";

        /// <summary>Remote server shared UNC path (e.g. "\\server").</summary>
        internal const string Exception_RemoteServerNullOrEmpty = @"Remote server is null or empty";

        /// <summary>Version of archive is newer than the core code.</summary>
        internal const string Exception_BackupArchive_FromTheFuture =
            @"The backup archive cannot be read because its format is newer than this version of SQL Safe supports.";

        /// <summary>
        /// Azure is not supported in versions before 8.3.
        /// </summary>
        public const string Exception_BackupAgentVersionMismatchForAzure = @"The installed version of Backup Agent on the target SQL Server is {0}. Operations to Windows Azure Blob Storage is supported in SQL Safe Backup Agent 8.3 onwards.";

        /// <summary>
        /// TSM striped is not supported in versions before 8.3.
        /// </summary>
        public const string Exception_BackupAgentVersionMismatchForTSMStriped = @"The installed version of Backup Agent on the target SQL Server is {0}. " +
            "Operations to TSM striped files is supported in SQL Safe Backup Agent 8.3 onwards.";

        /// <summary>
        /// specified backup agent is not present in the list of backup agents.
        /// </summary>
        public const string Exception_BackupAgentDownOrNotInstalled = "The selected SQL server backup agent is either down or not installed.";

        /// <summary>
        /// Users can not access few options from console, these options are only supported from Dashboard.
        /// </summary>
        
        public const string Info_OperationLocationNotSupportedFromConsole = @"{0} storage type is only supported in the MELRETRO Dashboard.";

        /// <summary>
        /// Users can not run some backup types from console, these backup types are only supported from Dashboard.
        /// </summary>
        public static readonly string InfoOperationBackupTypeNotSupportedFromConsole = @"{0} backup is only supported in the MELRETRO Dashboard.";


        #endregion


        #region Repository Constants

        /// <summary>
        /// Repository value for the connected state.
        /// </summary>
        public const int Repository_PhoneHomeConnected = 10000;

        /// <summary>
        /// Repository value for the not-connected state.
        /// </summary>
        public const int Repository_PhoneHomeNotConnected = 10000;

        /// <summary>
        /// Maximum length of an instance name stored in the repository; longer values need trimming
        /// or rejecting before they are written.
        /// </summary>
        internal const int Repository_InstanceNameMaxLength = 255;

        /// <summary>
        /// Maximum length of a database name in the repository; 128 matches the SQL Server sysname
        /// length.
        /// </summary>
        internal const int Repository_DatabaseNameMaxLength = 128;

        /// <summary>
        /// Maximum length of a user name stored in the repository; this is also 128 characters.
        /// </summary>
        internal const int Repository_UsernameMaxLength = 128;

        /// <summary>
        /// Maximum size of the backup filename accepted by the Repository.
        /// Backup targets are either on the local machine (file path) or AWS (AWS URL) or Azure (Azure URL) or 
        /// TSM (email=adminName|serverAddr=address|serverPort=2342|compression=default|name=AgentNode|passwd=password).
        /// TSM has the largest name size that amounts to 1038. 
        /// Tho Max file path in Windows is 260, it is been increased with considering UNC and other limitations. 
        /// The increased number is rounded to 1024 which is greater than all other format that can be used.
        /// </summary>
        internal const int Repository_BackupFilenameMaxLength = 1024;

        /// <summary>
        /// Maximum length of the result text stored in the repository.
        /// </summary>
        internal const int Repository_ResultTextMaxLength = 4196;

        /// <summary>
        /// BackupSetName limit at database.
        /// </summary>
        internal const int Repository_BackupSetNameMaxLength = 128;

        /// <summary>
        /// BackupSetDescription limit at database.
        /// </summary>
        internal const int Repository_BackupSetDescriptionMaxLength = 1024;
        #endregion

        #region Repository Grooming
        /// <summary>
        /// Setting name for the time of day grooming starts; the value is stored as text.
        /// </summary>
        public const string RepositoryGrooming_Start_Name = "groom_start";

        /// <summary>
        /// The default start is a four-digit text value, so it is a string and not a number.
        /// </summary>
        public const string RepositoryGrooming_Start_Default = "0000";

        /// <summary>
        /// Setting name for how long a grooming run may last.
        /// </summary>
        public const string RepositoryGrooming_Duration_Name = "groom_duration";

        /// <summary>
        /// Default grooming duration, stored as text.
        /// </summary>
        public const string RepositoryGrooming_Duration_Default = "240";

        /// <summary>
        /// Setting name for the grooming count limit.
        /// </summary>
        public const string RepositoryGrooming_Number_Name = "groom_number";

        /// <summary>
        /// Default grooming count, stored as text.
        /// </summary>
        public const string RepositoryGrooming_Number_Default = "1000";

        /// <summary>
        /// This value in the groom_number setting marks grooming as disabled, so it must never be
        /// used as a real count.
        /// </summary>
        public const string RepositoryGrooming_Number_Disabled = "-1";

        /// <summary>
        /// Setting name for how long full backup history is kept.
        /// </summary>
        public const string RepositoryGrooming_Retain_Full = "groom_retain_fullbackup";

        /// <summary>
        /// Setting name for how long differential backup history is kept.
        /// </summary>
        public const string RepositoryGrooming_Retain_Diff = "groom_retain_differentialbackup";

        /// <summary>
        /// Setting name for how long transaction log backup history is kept.
        /// </summary>
        public const string RepositoryGrooming_Retain_Log = "groom_retain_tlogbackup";

        /// <summary>
        /// Setting name for how long file backup history is kept.
        /// </summary>
        public const string RepositoryGrooming_Retain_File = "groom_retain_filebackup";

        /// <summary>
        /// Setting name for how long restore history is kept.
        /// </summary>
        public const string RepositoryGrooming_Retain_Restore = "groom_retain_restorebackup";

        /// <summary>
        /// Default retention, used for each of the five groom_retain settings above; it is stored
        /// as text.
        /// </summary>
        public const string RepositoryGrooming_Retain_Default = "30";

        /// <summary>
        /// Setting name that records whether grooming has been configured.
        /// </summary>
        public const string RepositoryGrooming_IsSet_Name = "groom_isset";

        /// <summary>
        /// Setting name that records the machine tied to grooming.
        /// </summary>
        public const string RepositoryGrooming_Machine_Name = "groom_machine";
        #endregion

        #region Reposiotry Maintenance

        /// <summary>
        /// Whether repository maintenance is being run currently.
        /// </summary>
        public const string RepositoryMaintenance_IsMaintenanceRunning_Name = "repository_maint_running";

        /// <summary>
        /// Setting to allow cross-machine viewing of maintenance level.
        /// </summary>
        public const string RepositoryMaintenance_MaintenanceLevel_Name = "repository_maint_level";

        /// <summary>
        /// Minimum number of seconds a heartbeat's settings are spanned.
        /// </summary>
        public const int RepositoryMaintenance_Heartbeat_Lifespan = 60;
        #endregion

        #region License Code

        /// <summary>
        /// Separator between license keys; in the registry, they are separated by ampersands ('&amp;').
        /// </summary>
        internal const string PreAnankeLicense_Separator = "&";

        /// <summary>
        /// Separator between a product name and its expiration.  The length of the
        /// license key equal th License code seprator. This seperater is too small 
        /// to guarantee that DES and AES decription leaves the same string.
        /// This reduces the small chance that the seperator gets corrupted by encription.
        /// </summary>
        internal const string PreAnankeLicense_ProductSeparator = ".";

        /// <summary>
        /// Error message when a license string cannot be processed.
        /// </summary>
        internal const string Exception_PreAnankeLicense_ParseErrorServer =
            "Error parsing license string for server.";

        /// <summary>
        /// Error message when the license string cannot be processed because the product cannot be determined.
        /// </summary>
        internal const string Exception_PreAnankeLicense_ParseErrorProduct =
            "Error parsing license string for product.";

        /// <summary>
        /// Error message when the license string cannot be processed because the key cannot be determined.
        /// </summary>
        internal const string Exception_PreAnankeLicense_ParseErrorKey =
            "Error parsing license key.";

        /// <summary>
        /// Product name for legacy SQLsafe Backup / Recovery
        /// </summary>.
        public const string PreAnankeLicense_ProductName = "SQLsafe";

        /// <summary>
        /// Product name for legacy SQLsafe Backup / Recovery Enterprise
        /// </summary>.
        public const string PreAnankeLicense_ProductName_Enterprise = "SQLsafe_Enterprise";

        /// <summary>
        /// Maximum expiration of a production license is 014 days.
        /// </summary>
        internal const int ProductExpirationDaysLimit = 14;

        /// <summary>
        /// Failed to add license key.
        /// </summary>
        public const string Exception_UpdateRegistryLicenseKey =
            @"Failed to update backup agent on {0} with license key {1}.  Reason: {2}";

        /// <summary>
        /// Successfully added license key.
        /// </summary>
        public const string Info_UpdateRegistryLicenseKey =
            @"License key for {0} successfully added.";

        /// <summary>
        /// Successfully activated trial.
        /// </summary>
        public const string Info_EnableTrialMode =
            @"Enterprise trial successfully enabled.";

        /// <summary>
        /// Enterprise trial is for lite only.
        /// </summary>
        public const string Info_NotSQLsafeLite =
            @"Enterprise trial is only available for SQL Safe Lite.";

        /// <summary>
        /// Trial has already been created.
        /// </summary>
        public const string Info_TrialAlreadyCreated =
            @"Enterprise trial has already been activated for this instance.";

        /// <summary>
        /// User entered a license that is no good, but not expired (e.g. wrong machine).
        /// </summary>
        public const string Exception_InvalidLicenseNotExpired = @"License is invalid.";
        #endregion

        #region TSM
        /// <summary>
        /// High-level qualifier to use for browsing when the user does not specify one.  All
        /// directories from the point where the command is issued until ANS1754E is reported.
        /// </summary>
        public const string TsmDefaultHighLevelForBrowse = @"*";

        /// <summary>
        /// Low-level qualifier to user for browsing when the user does not specify one.  All
        /// files in the specified high-level qualifier directory.
        /// </summary>
        public const string TsmDefaultLowLevelForBrowse = @"*";

        /// <summary>
        /// TSM configuration file location.
        /// </summary>
        public const string TsmDefaultConfigFile = @"c:\program files\tivoli\tsm\baclient\dsm.opt";

        /// <summary>
        /// All TSM backup objects must have BLOCKSIZE=512.
        /// </summary>
        public const int TsmBlockSize = 512;
        #endregion

        #region SQL Constants

        /// <summary>
        /// Index for the EP_BACKUP_CACHE_BUFFER_COUNT data element.
        /// </summary>
        public const int EP_BACKUP_CACHE_BUFFER_COUNT = 0;

        /// <summary>
        /// Index for the EP_BACKUP_CACHE_BUFFER_OVERLAPS data element.
        /// </summary>
        public const int EP_BACKUP_CACHE_BUFFER_OVERLAPS = 1;

        /// <summary>
        /// Name for the SQLCMD command type.
        /// </summary>
        public const string SQL_CMD = "SQLCMD";

        /// <summary>
        /// Name for the T-SQL command type.
        /// </summary>
        public const string T_SQL = "TSQL";
        #endregion

        /// <summary>
        /// Label text for the service account.
        /// </summary>
        public const string ServiceAccount = "service account";
        /// <summary>
        /// Label text for SQL Server Agent.
        /// </summary>
        public const string SqlServerAgent = "SQL Server Agent";
        /// <summary>
        /// This matches ProductNameBackupService; change both together if the product name changes.
        /// </summary>
        public const string SqlBackupAgent = "SQLsafe Backup Agent";

        #region Cloud archive header sizes
        /// <summary>
        /// Number of bytes fetched for the archive header from cloud storage, 100 KB. It is larger
        /// than BackupArchiveHeaderSize (32,768 bytes), so one fetch covers the whole padded
        /// header.
        /// </summary>
        public const int archiveHeaderSizeToFetch = 102400;
        #endregion

        #region Native archive header sizes
        /// <summary>
        /// Number of bytes fetched for a backup set header from native storage. This equals
        /// SAFE_SECTOR_SIZE_BYTES, so the read is one 4 KB sector.
        /// </summary>
        public const int backupSetHeaderSizeToFetch = 4096;
        #endregion

        /// <summary>
        /// System databases list of SQL Server queries from sys.databases.
        /// </summary>
        public static readonly string[] SqlServerSystemDatabases = { "master", "model", "msdb", "tempdb" };

        /// <summary>
        /// Name of SQLSafe OLR assembly
        /// </summary>
        public static string FilterServiceName { get; private set; }

        /// <summary>
        /// Display Name of SQLSafe OLR service
        /// </summary>
        public static string FilterServiceDisplayName { get; private set; }

        /// <summary>
        /// XBlade Trace File Name
        /// </summary>
        public static string FilterXBladeTraceFile { get; private set; }

        /// <summary>
        /// Name of SQLSafe OLR Driver
        /// </summary>
        public static string FilterDriverName { get; private set; }

        /// <summary>
        /// Name of SQLSafe OLR Server Name
        /// </summary>
        public static string FilterServerRemotingName { get; private set; }                

        /// <summary>
        /// static constructor - initialize the FilterServiceName
        /// </summary>
        static SharedConstants()
        {
            // The entry assembly is used instead of the executing one, so every program that loads
            // this library picks its own service names. GetEntryAssembly can return null, for
            // example when the code is called from unmanaged code.
            Assembly currentAssembly = Assembly.GetEntryAssembly();
            // A null entry assembly gives an empty name, which falls through to the filter service
            // values below.
            string Name = currentAssembly != null ? currentAssembly.GetName().Name : string.Empty;

            // The match is a case-insensitive prefix test, so "SQLsafeOLRService" or
            // "sqlsafeolr.exe" both select the OLR names.
            if (!string.IsNullOrEmpty(Name) && ((Name.StartsWith("SQLSafeOLR", StringComparison.CurrentCultureIgnoreCase))))
            {
                // Every Filter* property must be set in each branch. Any property left unset stays
                // null for the life of the process, because a static constructor runs only once.
                FilterServiceName = SQLsafeOLRServiceName;
                FilterServiceDisplayName = "SQL Safe OLR Service";
                FilterXBladeTraceFile = SQLsafeOLRXBladeTraceFile;
                FilterDriverName = SQLsafeOLRDriverName;
                FilterServerRemotingName = SQLsafeOLRRemotingName;
            }else if(!string.IsNullOrEmpty(Name) && ((Name.StartsWith("SQLvdb", StringComparison.CurrentCultureIgnoreCase))))
            {
                FilterServiceName = SQLsafeOLRServiceName;
                FilterServiceDisplayName = "SQL Safe OLR Service";
                FilterXBladeTraceFile = SQLsafeOLRXBladeTraceFile;
                FilterDriverName = SQLsafeOLRDriverName;
                FilterServerRemotingName = SQLsafeOLRRemotingName;
            }
            else
            {
                // This is the default for every other program and for an empty or missing entry
                // assembly name.
                FilterServiceName = SQLsafeFilterServiceName;
                FilterServiceDisplayName = "SQL Safe Filter Service";
                FilterXBladeTraceFile = SQLsafeFilterXBladeTraceFile;
                FilterDriverName = SQLsafeFilterDriverName;
                FilterServerRemotingName = SQLsafeFilterRemotingName;
            }
        }

        /// <summary>
        /// get the host name for the specified ipaddress
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static string GetHostName(string ipAddress)
        {
            // Only SocketException is caught. An invalid or null address still throws to the
            // caller, because Dns.GetHostEntry raises ArgumentException or ArgumentNullException
            // for those.
            try
            {
                // GetHostEntry takes a host name as well as an IP address string, so a name passed
                // here is resolved too and then shortened.
                IP.IPHostEntry entry = System.Net.Dns.GetHostEntry(ipAddress);
                if (entry != null)
                {
                    string[] hostParts = null;
                    // A fully qualified name is cut down to its first label. For example,
                    // "db01.corp.example.com" becomes "db01", and a name with no dot is returned
                    // unchanged.
                    if (entry.HostName.Contains("."))
                    {
                        hostParts = entry.HostName.Split('.');
                        return hostParts[0];
                    }
                    return entry.HostName;
                }
            }
            catch (SocketException)
            {
            }
            // The method returns null when name resolution fails with a SocketException, so
            // callers must check for null.
            return null;
        }    
    }
}
