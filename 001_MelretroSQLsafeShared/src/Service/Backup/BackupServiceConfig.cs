using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Melretro.SQLsafe.Shared.Licensing;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Configuration settings for the Backup Service.
    /// </summary>
    [Serializable]
    public sealed class BackupServiceConfig : ServiceConfig
    {
        private Guid guid;
        [OptionalField]
        private bool isFreeEdition;

        private string managementServer;
        private bool debug;
        private int sqlQueryTimeout;
        private int vdiConfigurationTimeout;
        private int defaultVdiTransferBlockSize;
        private int defaultVdiNumberOfBuffers;
        private int defaultVdiMaxTransferSize;
        private int maxNumberConcurrentOperations;
        private int backupCacheSize;
        [OptionalField]
        private int backupCacheCount; // forcing to a specific value, nullifying the nwe and old values

        [OptionalField]
        private int restoreCacheSize; // forcing to a specific value, nullifying the nwe and old values
        [OptionalField]
        private int restoreCacheCount; // forcing to a specific value, nullifying the nwe and old values
        private int writeBlockSize;
        private bool asyncFlushCache;
        private bool sendStatus;
        private int progressStatusInterval;
        private ThreadPriority engineThreadPriority;

        [OptionalField]
        private bool fileReadNoCache;
        [OptionalField]
        private bool fileWriteNoCache;
        [OptionalField]
        private string[] crossbladeExclude;
        [OptionalField]
        private int tsmBlockSize;

        [OptionalField]
        private SQLsafeProductType productType;
        [OptionalField]
        private bool limitUnderThreadedCompression;
        [OptionalField]
        private int pageCleanupMask;

        [OptionalField]
        private DebugFlag debugFlag;
        [OptionalField]
        private ByteSize logfileSizeLimit;
        [OptionalField]
        private int logfileRecycleLimit;

        private string defaultDatabaseFileLocation;
        private string defaultVDBFileLocation;

        /// <summary>
        /// Constructs a configuration initialized to the default settings.
        /// </summary>
        public BackupServiceConfig()
        {
            // Each new configuration gets a distinct ID. Only the copy constructor and
            // OnDeserialized assign it again.
            guid = Guid.NewGuid();
            debug = false;
            debugFlag = DebugFlag.Disabled;
            isFreeEdition = false;
            productType = SQLsafeProductType.Unknown;
            managementServer = @"localhost";
            StatusCacheDir = @"StatusCache\BackupService\";
            sqlQueryTimeout = 120;
            vdiConfigurationTimeout = 30;
            defaultVdiTransferBlockSize = 0x10000;
            defaultVdiNumberOfBuffers = 0;
            defaultVdiMaxTransferSize = 0x100000;
            maxNumberConcurrentOperations = 3;
            backupCacheSize = 0x200000;
            // This must come after backupCacheSize is assigned, so the write block starts at the
            // same 2 MB. Later changes to BackupCacheSize do not update writeBlockSize.
            writeBlockSize = backupCacheSize;
            //Cache settings are fixed
            backupCacheCount = 9;
            restoreCacheSize = 0x200000;
            restoreCacheCount = 2;
            asyncFlushCache = true;
            sendStatus = SharedConstants.SendStatusInitial;
            progressStatusInterval = 5;
            engineThreadPriority = ThreadPriority.Normal;
            fileReadNoCache = true;
            fileWriteNoCache = true;
            crossbladeExclude = new string[0];
            tsmBlockSize = 512;
            pageCleanupMask = 0;
            logfileRecycleLimit = 6;
            logfileSizeLimit = new ByteSize(32 * 1024 * 1024);
            // The registry is read once, at construction. The DefaultVDBFileLocation getter checks
            // it again whenever the field is empty.
            defaultVDBFileLocation = String.IsNullOrEmpty(RegistrySettings.DefaultVDBFileLocation) ? @"C:\Program Files\MELRETRO\SQLsafe\VDBMetadata" : RegistrySettings.DefaultVDBFileLocation;
        }

        /// <summary>
        /// A copy always gets its own new guid and never shares the original's instance ID.
        /// isFreeEdition is derived again from productType rather than copied.
        /// </summary>
        private BackupServiceConfig(BackupServiceConfig original)
        {
            // This runs before the field copies below, so every field assigned afterwards takes
            // its value from original.
            original.CopyTo(this);
            guid = Guid.NewGuid();
            debug = original.debug;
            debugFlag = original.debugFlag;
            asyncFlushCache = original.asyncFlushCache;
            backupCacheSize = original.backupCacheSize;
            backupCacheCount = original.backupCacheCount;
            writeBlockSize = original.writeBlockSize;
            restoreCacheSize = original.restoreCacheSize;
            restoreCacheCount = original.restoreCacheCount;
            defaultVdiMaxTransferSize = original.defaultVdiMaxTransferSize;
            defaultVdiNumberOfBuffers = original.defaultVdiNumberOfBuffers;
            defaultVdiTransferBlockSize = original.defaultVdiTransferBlockSize;
            engineThreadPriority = original.engineThreadPriority;
            productType = original.productType;
            isFreeEdition = original.productType == SQLsafeProductType.Lite; //leave here for backwards compatibility
            managementServer = original.managementServer;
            maxNumberConcurrentOperations = original.maxNumberConcurrentOperations;
            progressStatusInterval = original.progressStatusInterval;
            sendStatus = original.sendStatus;
            sqlQueryTimeout = original.sqlQueryTimeout;
            vdiConfigurationTimeout = original.vdiConfigurationTimeout;
            fileReadNoCache = original.fileReadNoCache;
            fileWriteNoCache = original.fileWriteNoCache;
            // The clone lets the copy's exclusion array change without touching the original's.
            // original.crossbladeExclude must not be null here. The constructor, the setter and
            // OnDeserialized keep it non-null.
            crossbladeExclude = (string[])original.crossbladeExclude.Clone();
            tsmBlockSize = original.tsmBlockSize;
            limitUnderThreadedCompression = original.limitUnderThreadedCompression;
            pageCleanupMask = original.pageCleanupMask;
            logfileSizeLimit = original.logfileSizeLimit;
            logfileRecycleLimit = original.logfileRecycleLimit;
            defaultVDBFileLocation = original.defaultVDBFileLocation;
            defaultDatabaseFileLocation = original.defaultDatabaseFileLocation;
        }

        /// <summary>
        /// Unique instance ID of the backup service.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return guid;
            }
        }

        /// <summary>
        /// Retrieves the product type (edition) that is active for the service.
        /// </summary>
        public SQLsafeProductType ProductType
        {
            get { return productType; }
            // Free is refused even though it is a valid enum member. isFreeEdition tracks the
            // type, so saved data keeps the flag that OnDeserialized falls back on when
            // productType is Unknown.
            internal set
            {
                ArgumentHelper.AssertEnumMember(value);
                if (value == SQLsafeProductType.Free)
                {
                    throw new ArgumentException("Free product type cannot be set.");
                }
                productType = value;
                isFreeEdition = productType == SQLsafeProductType.Lite; //set here for backwards compatibility
            }
        }

        /// <summary>
        /// Name of the SQLsafe Management Server to which status is to be sent.
        /// </summary>
        public string ManagementServer
        {
            // The setter stores null or empty as given, and only this getter substitutes
            // localhost. ToString prints the raw field.
            get { return string.IsNullOrEmpty(managementServer)
                ? @"localhost"
                : managementServer;
            }
            set
            {
                managementServer = value;
            }
        }

        /// <summary>
        /// The value from the registry database key DefaultDatabaseFileLocation from DatabaseBackup or DatabaseRestore. If that value is empty or null, returns C:\Backup
        /// </summary>
        public string DefaultDatabaseFileLocation
        {
            // An empty or null stored value reads back as C:\Backup.
            get { return string.IsNullOrEmpty(defaultDatabaseFileLocation)
                ? @"C:\Backup"
                : defaultDatabaseFileLocation;
            }
            set { defaultDatabaseFileLocation = value; }
        }

        public string DefaultVDBFileLocation
        {
            get
            {
                // Lookup order is the stored field, then the registry, then the fixed install
                // path. At each step an empty string counts as unset.
                if (! string.IsNullOrEmpty(defaultVDBFileLocation))
                {
                    return defaultVDBFileLocation;
                }
                if (!String.IsNullOrEmpty(RegistrySettings.DefaultVDBFileLocation))
                {
                    return RegistrySettings.DefaultVDBFileLocation;
                }
                return @"C:\Program Files\MELRETRO\SQLsafe\VDBMetadata";
            }
            set { defaultVDBFileLocation = value; }
        }

        public DebugFlag DebugFlag
        {
            get { return debugFlag; }
            // The legacy debug boolean is kept in step with the flag. Any value above Disabled
            // counts as on, so after this setter the two fields cannot disagree.
            set
            {
                debugFlag = value;
                debug = debugFlag > DebugFlag.Disabled;
            }
        }

        /// <summary>
        /// Timeout value (in seconds) to use when executing SQL queries.
        /// </summary>
        public int SqlQueryTimeout
        {
            get { return sqlQueryTimeout; }
            set { sqlQueryTimeout = value; }
        }

        /// <summary>
        /// VDI Config Timeout (in seconds)
        /// </summary>
        public int VdiConfigurationTimeout
        {
            get { return vdiConfigurationTimeout; }
            set { vdiConfigurationTimeout = value; }
        }

        /// <summary>
        /// Default size of transfer blocks between VDI and VDD
        /// </summary>
        public int DefaultVdiTransferBlockSize
        {
            get { return defaultVdiTransferBlockSize; }
            set { defaultVdiTransferBlockSize = value; }
        }

        /// <summary>
        /// Default number of VDI buffers to use for data transfer
        /// </summary>
        public int DefaultVdiNumberOfBuffers
        {
            get { return defaultVdiNumberOfBuffers; }
            set { defaultVdiNumberOfBuffers = value; }
        }

        /// <summary>
        /// Default maximum size of individual data transfer from backup to the VDI device
        /// </summary>
        public int DefaultVdiMaxTransferSize
        {
            get { return defaultVdiMaxTransferSize; }
            set { defaultVdiMaxTransferSize = value; }
        }

        /// <summary>
        /// Maximum number of concurrent backup/restore operations that the service can perform.
        /// </summary>
        public int MaxNumberConcurrentOperations
        {
            get { return maxNumberConcurrentOperations; }
            set { maxNumberConcurrentOperations = value; }
        }

        /// <summary>
        /// Size of the buffers (in bytes) that the backup thread uses to read data.
        /// </summary>
        public int BackupCacheSize
        {
            get { return backupCacheSize; }
            set { backupCacheSize = value; }
        }

        /// <summary>
        /// Number of the buffers that the backup thread uses to read data.
        /// </summary>
        public int BackupCacheCount
        {
            get { return backupCacheCount; }
            set { backupCacheCount = value; }
        }

        public int BackupCacheOverlaps
        {
            // Half the buffer count, rounded down: 9 buffers give 4 overlaps and 2 give 1. For the
            // non-negative counts that CheckAndCorrect allows, this equals integer division by 2.
            get { return (int)Math.Floor(backupCacheCount / 2.0f); }
        }

        /// <summary>
        /// Size of the buffers (in bytes) that the restore thread uses to read data.
        /// </summary>
        public int RestoreCacheSize
        {
            get { return restoreCacheSize; }
            set { restoreCacheSize = value; }
        }

        /// <summary>
        /// Number of buffers that the restore thread uses to read data.
        /// </summary>
        public int RestoreCacheCount
        {
            get { return restoreCacheCount; }
            set { restoreCacheCount = value; }
        }

        /// <summary>
        /// Determines whether or not a backup status message will be sent to the SQL safe Management Service when progress is made by a backup operation.
        /// </summary>
        public bool SendStatus
        {
            get { return sendStatus; }
            set { sendStatus = value; }
        }

        /// <summary>
        /// Time between backup progress status update messages sent to the Management service (in seconds)
        /// </summary>
        public int ProgressStatusInterval
        {
            get { return progressStatusInterval; }
            set { progressStatusInterval = value; }
        }

        /// <summary>
        /// The thread priority to use when running backup or restore operations for the native SQL Server VDI thread.
        /// </summary>
        public ThreadPriority EngineThreadPriority
        {
            get { return engineThreadPriority; }
            set { engineThreadPriority = value; }
        }

        /// <summary>
        /// File types that the Crossblade Backup and Restore engine will not compress
        /// </summary>
        public string[] CrossBladeExclude
        {
            get { return crossbladeExclude; }
            // Null is stored as an empty array, so callers can enumerate the result without a null
            // check.
            set { crossbladeExclude = value ?? new string[0]; }
        }

        /// <summary>
        /// The block size for writitng data to TSM
        /// </summary>
        public int TsmBlockSize
        {
            get { return tsmBlockSize; }
            set { tsmBlockSize = value; }
        }

        /// <summary>
        /// Set to true to limit the number of compression threads to block size/512, false to use over 4096 as supported
        /// </summary>
        public bool LimitUnderThreadedCompression
        {
            get { return limitUnderThreadedCompression; }
            set { limitUnderThreadedCompression = value; }
        }

        /// <summary>
        /// 0 for backup-and-restore behavior.  7 for offline-defragmentation.
        /// Setting this value to 7 results in aggressively cleaning up unused 
        /// space while performing SQLsafe native backups.
        /// </summary>
        public int PageCleanupMask
        {
            get { return pageCleanupMask; }
            set { pageCleanupMask = value; }
        }

        /// <summary>
        /// Maximum size of each debug log file.
        /// </summary>
        public ByteSize LogFileSizeLimit
        {
            get { return logfileSizeLimit; }
            set { logfileSizeLimit = value; }
        }

        /// <summary>
        /// Number of old log files to preserve.  Cannot be negative.
        /// </summary>
        public int LogFileRecycleLimit
        {
            get { return logfileRecycleLimit; }
            set { logfileRecycleLimit = value; }
        }

        /// <summary>
        /// Creates a copy of this configuration.
        /// </summary>
        /// <returns>Copy of this configuration.</returns>
        public BackupServiceConfig Copy()
        {
            return new BackupServiceConfig(this);
        }

        /// <summary>
        /// Checks all settings for valid values, substituting acceptable default settings for any that are invalid.
        /// </summary>
        internal void CheckAndCorrect()
        {
            //Validate the specified engine thread priority setting and use default if outside expected range.
            if (engineThreadPriority == ThreadPriority.AboveNormal || engineThreadPriority == ThreadPriority.Highest)
            {
                // Only the two priorities above Normal are rejected. Normal, BelowNormal and
                // Lowest pass unchanged.
                Logger.Debug(String.Format("Invalid engine thread priority.  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.", ThreadPriority.Normal));
                engineThreadPriority = ThreadPriority.Normal;
            }

            //Validate the specified VDI transfer block size setting and use default if outside expected range.
            if (defaultVdiTransferBlockSize < 512 ||
                defaultVdiTransferBlockSize > 65536)
            {
                Logger.Debug(String.Format("VDI transfer block size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.", 512, 65536, 65536));
                // An out-of-range size falls back to the upper limit, 65,536, which matches the
                // constructor's 0x10000.
                defaultVdiTransferBlockSize = 65536;
            }

            //Validate the specified number of VDI buffers setting and use default if outside expected range.
            if (defaultVdiNumberOfBuffers < 0 ||
                defaultVdiNumberOfBuffers > 256)
            {
                Logger.Debug(String.Format("VDI number of buffers must be between {0} and {1}; using default value {2}.", 0, 256, 0));
                // Zero is both inside the range and the default, as in the constructor.
                defaultVdiNumberOfBuffers = 0;
            }

            //Validate the specified maximum transfer size setting and use default if outside expected range.
            if (defaultVdiMaxTransferSize < 65536 ||
                defaultVdiMaxTransferSize > 4194304)
            {
                Logger.Debug(String.Format("VDI max transfer size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.", 65536, 4194304, 1048576));
                // The default of 1,048,576 matches the constructor's 0x100000.
                defaultVdiMaxTransferSize = 1048576;
            }

            //Validate the specified max number of concurrent operations setting and use default if outside expected range.
            if (maxNumberConcurrentOperations < 1)
            {
                Logger.Debug(String.Format("Maximum number of concurrent operations must be equal to or greater than 1; using default value {0}.", 3));
                // Zero or negative falls back to 3, the constructor default.
                maxNumberConcurrentOperations = 3;
            }

            //Validate the specified backup cache size and number
            {
                const int alignment = 4096;
                if (backupCacheSize < 65536 || backupCacheSize > 16777216)
                {
                    Logger.DebugFormat("Invalid backup cache size.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        65536, 16777216, 2097152);
                    backupCacheSize = 2097152;
                }
                else if ((backupCacheSize%alignment) != 0)
                {
                    // Rounds up to the next multiple of 4096. For example, 100,000 / 4096 = 24
                    // full blocks, plus 1 gives 25 * 4096 = 102,400. Both range limits are
                    // multiples of 4096, so the rounded value stays within 65,536..16,777,216.
                    int roundedUp = ((backupCacheSize / alignment) + 1) * alignment;
                    Logger.DebugFormat("Invalid backup cache size.  The BackupCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.",
                        alignment, backupCacheSize, roundedUp);
                    backupCacheSize = roundedUp;
                }

                // Backup needs at least 2 buffers, while restore accepts 1. A count out of range
                // goes back to the constructor default of 9.
                if (backupCacheCount < 2 || backupCacheCount > 64)
                {
                    Logger.DebugFormat("Invalid backup cache count.  The BackupCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        2, 64, 9);
                    backupCacheCount = 9;
                }
            }

            //Validate the specified restore cache size and number.
            {
                const int alignment = 4096;
                if (restoreCacheSize < 65536 || restoreCacheSize > 16777216)
                {
                    Logger.DebugFormat("Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        65536, 16777216, 2097152);
                    restoreCacheSize = 2097152;
                }
                else if ((restoreCacheSize % alignment) != 0)
                {
                    // Same rounding as the backup cache, e.g. 70,000 becomes 73,728.
                    int roundedUp = ((restoreCacheSize / alignment) + 1) * alignment;
                    Logger.DebugFormat("Invalid restore cache size.  The RestoreCacheParams registry setting must specify a value that is evenly divisible by {0:#,0} bytes; specified value {1:#,0} bytes will be rounded up to {2:#,0} bytes.",
                        alignment, restoreCacheSize, roundedUp);
                    restoreCacheSize = roundedUp;
                }

                if (restoreCacheCount < 1 || restoreCacheCount > 64)
                {
                    Logger.DebugFormat("Invalid restore cache count.  The RestoreCacheParams registry setting must specify a value between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.",
                        1, 64, 2);
                    restoreCacheCount = 2;
                }
            }

            // Compared as a long byte count. Anything under 1 MB, zero included, becomes 32 MB.
            if ((long)logfileSizeLimit < 1048576) // 1 MB
            {
                Logger.DebugFormat("Debug log file size must be larger than {0}; using default size {1}.", 1048576, 32*1024*1024);
                logfileSizeLimit = new ByteSize(32 * 1024 * 1024);
            }
            // Zero is allowed and means no old files are kept. ToString then prints "None" for the
            // size limit.
            if (logfileRecycleLimit < 0 || logfileRecycleLimit > 99)
            {
                Logger.DebugFormat("Debug log file count must be between {0} and {1}; using default count {2}.", 0, 99, 6);
                logfileRecycleLimit = 6;
            }
        }

        /// <summary>
        /// Outputs a string representation of the configuration.
        /// </summary>
        /// <returns>String representation of the configuration.</returns>
        public override string ToString()
        {
            using (var writer = new StringWriter())
            {
                var separatorMajor = new string('*', 80);
                var separatorMinor = new string('-', 80);

                writer.WriteLine(separatorMajor);
                writer.WriteLine("\tBackup Service Configuration Summary");
                writer.WriteLine(separatorMinor);

                writer.WriteLine("\tSQL Safe Edition ..................... {0}", productType);

                writer.WriteLine("\tDebug Log ........................... {0}", (debugFlag).ToString());
                writer.Write("\tDebug Log Size Limit ................ ");
                if (logfileRecycleLimit > 0)
                {
                    // The total counts the current file as well. With the defaults, 6 recycled
                    // plus 1 current is 7 files, and at 32 MB each that is 224 MB.
                    writer.WriteLine("{0} files up to {1} each ({2} total)", logfileRecycleLimit+1, logfileSizeLimit, new ByteSize((long)logfileSizeLimit*(logfileRecycleLimit+1)));
                }
                else
                {
                    writer.WriteLine("None");
                }
                writer.WriteLine("\tDebug Log Location .................. {0}", Path.Combine(RegistrySettings.SharedPath, "Log"));

                writer.WriteLine(separatorMinor);

                writer.WriteLine("\tManagement Server Computer .......... {0}", managementServer);
                writer.WriteLine("\tSend Status to Management Service ... {0}", sendStatus ? "Yes" : "No");
                writer.WriteLine("\tProgress Status Update Interval ..... {0} seconds", progressStatusInterval);

                writer.WriteLine(separatorMinor);

                writer.WriteLine("\tVDI Configuration Timeout ........... {0} seconds", vdiConfigurationTimeout);
                writer.WriteLine("\tVDI Transfer Block Size ............. {0:#,0} bytes", defaultVdiTransferBlockSize);
                writer.WriteLine("\tVDI Number of Buffers ............... {0}", defaultVdiNumberOfBuffers);
                writer.WriteLine("\tVDI Max Transfer Size ............... {0:#,0} bytes", defaultVdiMaxTransferSize);

                writer.WriteLine(separatorMinor);

                writer.WriteLine("\tSQL Server Query Timeout ............ {0} seconds", sqlQueryTimeout);
                writer.WriteLine("\tMaximum Concurrent Operations ....... {0} operations", maxNumberConcurrentOperations);
                writer.WriteLine("\tRead Cache .......................... {0:#,0} bytes ({1})", restoreCacheSize,
                                 restoreCacheCount);
                writer.WriteLine("\tWrite Cache ......................... {0:#,0} bytes ({1}, {2})", backupCacheSize, backupCacheCount, BackupCacheOverlaps);
                writer.WriteLine("\tEngine Thread Priority .............. {0}", engineThreadPriority);
                // A registry value of zero or less is shown as Disabled.
                int value = RegistrySettings.BackupService.DefaultThreads;
                writer.WriteLine("\tDefault Threads Setting Override .... {0}", value > 0 ? value.ToString() : "Disabled");

                writer.WriteLine(separatorMinor);

                // The non-trusted port is always the trusted port plus one. The same rule applies
                // to the management port below.
                writer.WriteLine("\tBackup Agent TCP Port ............... {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.BackupServerTcpPort, ServicePorts.Instance.BackupServerTcpPort + 1);
                writer.WriteLine("\tManagement Service TCP Port ......... {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.ManagementServerTcpPort, ServicePorts.Instance.ManagementServerTcpPort + 1);

                writer.WriteLine(separatorMajor);

                return writer.ToString();
            }
        }

        /// <summary>
        /// Runs after the formatter has filled the fields. Data saved before the [OptionalField]
        /// members existed leaves them null, zero or false, and they are mapped to usable values
        /// here.
        /// </summary>
        [OnDeserialized]
        void OnDeserializedMethod(StreamingContext context)
        {
            // An empty guid means none was saved, so the loaded instance gets a fresh ID instead
            // of keeping Guid.Empty.
            if (guid == Guid.Empty)
            {
                guid = Guid.NewGuid();
            }
            // force these values, so during upgrade we ignore the saved "new" values.  Setting to the previously hard coded values of these settings
            backupCacheCount = 9;
            // This runs on every load, not only on upgrade. Whatever was saved, a loaded object
            // holds backup count 9, restore count 2 and restore size 2,097,152 bytes until a
            // setter changes them. backupCacheSize keeps its saved value.
            restoreCacheCount = 2;
            restoreCacheSize = 2097152;

            // The copy constructor's Clone and readers of CrossBladeExclude rely on this array
            // never being null.
            if (crossbladeExclude == null)
            {
                crossbladeExclude = new string[0];
            }
            // Zero is treated as "not saved", so an explicitly saved zero also becomes 512.
            if (tsmBlockSize == 0)
            {
                tsmBlockSize = 512;
            }

            // Data that predates productType carried only the isFreeEdition flag. This is the only
            // path shown that produces Free, because the ProductType setter rejects it. A saved
            // type other than Unknown wins over the flag.
            if (productType == SQLsafeProductType.Unknown && isFreeEdition)
            {
                productType = SQLsafeProductType.Free;
            }

            // Data that predates debugFlag held only the boolean. A true value with no flag
            // becomes ServiceLevel1, so debug logging stays on after loading.
            if (debug && debugFlag == DebugFlag.Disabled)
            {
                debugFlag = DebugFlag.ServiceLevel1;
            }
        }
    }
}
