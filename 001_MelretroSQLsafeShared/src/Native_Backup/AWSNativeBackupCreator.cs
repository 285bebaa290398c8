namespace Melretro.SQLsafe.Shared.Native_Backup
{
    using Microsoft.SqlServer.Management.Smo;
    using Melretro.SQLsafe.Shared.Service.Backup;
    using System.Linq;

    /// <summary>
    /// Logic descrived for AWS backups
    /// </summary>
    public class AWSNativeBackupCreator : NativeBackupRestoreCreatorBase, IBackupCreator, System.IDisposable
    {
        /// <summary>
        /// Backup config
        /// </summary>
        protected BackupOperationConfig Config;
        /// <summary>
        /// creator constructor
        /// </summary>
        public AWSNativeBackupCreator()
        {
        }
        /// <summary>
        /// creator constructor
        /// </summary>
        public AWSNativeBackupCreator(BackupOperationConfig config)
        {
            // Config must be set before the server is started, and CreateBackup reads it later
            // without a null check.
            Config = config;
            InitServer(config);
        }

        public PercentCompleteEventHandler BackupPercentComplete { get; set; }

        public Microsoft.SqlServer.Management.Common.ServerMessageEventHandler MessageEventHandler { get; set; }

        /// <summary>
        /// Create backup
        /// </summary>
        public virtual void CreateBackup()
        {
            // File names are filled in before the Backup object is built, so the Files converter
            // reads the filled list.
            if (!Config.DatabaseFiles.Any())
            {
                Config.DatabaseFiles.AddRange(UpdateDataFileList(Config.DatabaseName));
            }
            var backup = CreateBackupFromConfig(Config);
            backup.PercentComplete += BackupPercentComplete;
            backup.Information += MessageEventHandler;

            // The script is produced only so it can be logged. It has to be built before SqlBackup
            // runs.
            var sqlQuery = backup.Script(TargetServer);

            // This handler is added after the script is built, so it receives only messages from
            // the backup run itself.
            backup.Information += BackupOnInformation;
            Logger.Debug(string.Format("Backup will run with next query {0}", sqlQuery));
            backup.SqlBackup(TargetServer);
        }

        /// <summary>
        /// this method was added for debugging
        /// and in the future can be replaced by logging
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverMessageEventArgs"></param>
        private void BackupOnInformation(object sender, Microsoft.SqlServer.Management.Common.ServerMessageEventArgs serverMessageEventArgs)
        {
        }

        protected virtual void Dispose(bool clearAll)
        {
            if (TargetServer != null)
            {
                // Disconnects whatever the clearAll value. A creator built with the parameterless
                // constructor may have no TargetServer.
                TargetServer.ConnectionContext.Disconnect();
            }
        }
        public virtual void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Create Backup object from config
        /// </summary>
        public Microsoft.SqlServer.Management.Smo.Backup CreateBackupFromConfig(BackupOperationConfig config)
        {
            var backup = new Microsoft.SqlServer.Management.Smo.Backup();
            var backupConverter = GetDefultBackupConverter();
            backupConverter.Run(config, backup);
            return backup;
        }
        /// <summary>
        /// Default backup converter
        /// </summary>
        protected BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> GetDefultBackupConverter()
        {
            // Converters run in this order, so a later one overwrites what an earlier one set.
            // Diff must follow ActionType to turn a full action into a differential one. Options
            // must run after Overwrite and MirroredLocations, so with InitBackupArchive false it
            // sets Initialize and FormatMedia back to false.
            var backupExecutor= DbName
                .AddToPipe(ActionType)
                .AddToPipe(Compression)
                .AddToPipe(MaxTransferSize)
                .AddToPipe(Log)
                .AddToPipe(Description)
                .AddToPipe(SingleFileLocation)
                .AddToPipe(StrippedFileLocation)
                .AddToPipe(Encryption)
                .AddToPipe(Name)
                .AddToPipe(Files)
                .AddToPipe(Diff)
                .AddToPipe(Overwrite)
                .AddToPipe(MirroredLocations)
                .AddToPipe(Options);
            return backupExecutor;
        }
        /// <summary>
        /// Specifies the maximum unit of transfer between SQL Server and the 
        /// backup media. Possible values are multiples of 65536 bytes (64 KB) ranging up to 4194304 bytes (4 MB).
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> MaxTransferSize { get { return CreateConverter(cf => cf.IsTDEEnabled, (cf, bk) => bk.MaxTransferSize = cf.VdiMaxTransferSize); } }
        /// <summary>
        /// Specifies which database to copy the backup from. If DatabaseName is not 
        /// set and the Database property has been set for the backup object, DatabaseName is set to the 
        /// value of the Database property. DatabaseName must be set before calling the SqlBackup method.
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> DbName { get { return CreateConverter(cf => true, (cf, bk) => bk.Database = cf.DatabaseName); } }
        /// <summary>
        /// Check is backup is AWS or not
        /// </summary>
        protected virtual bool IsAws(OperationConfig config)
        {
            // Always true, so SingleFileLocation always adds a file device for this creator.
            // Subclasses may narrow this.
            return true;
        }
        /// <summary>
        /// SqlBackup jobs will only write to a single file if this property is set to a String.
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> SingleFileLocation
        {
            get
            {
                var folder = RegistrySettings.BackupService.BackupServiceConfig.DefaultDatabaseFileLocation == null ? 
                    @"C:\Backup\" : RegistrySettings.BackupService.BackupServiceConfig.DefaultDatabaseFileLocation + @"\";
                // The folder is read when the property is read, not when the backup runs. With no
                // registry value the file goes to C:\Backup\ plus BackupFilename, and otherwise to
                // the configured folder plus a backslash and the file name.
                return CreateConverter(IsAws, (cf, bk) => (bk.Devices).Add(new BackupDeviceItem(folder + cf.BackupFilename, DeviceType.File)));
            }
        }
        /// <summary>
        /// Adds the specified backup file to a collection of physical files for the backup device. 
        /// Configures the backup job to write to multiple files. After writing the first file, 
        /// the server serially writes the next file and then the next file in the collection, 
        /// repeating until it finishes the backup.
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> StrippedFileLocation
        {
            get
            {
                // Runs only for local file system configs that have at least one non-empty striped
                // path, and only non-empty entries become devices.
                return CreateConverter(cf => IsLocalFileSystem(cf) && cf.StripedBackupFiles.Any(a=>!string.IsNullOrEmpty(a))
                    , (cf, bk) => (bk.Devices).AddRange(cf.StripedBackupFiles.Where(a => !string.IsNullOrEmpty(a)).Select(a => new BackupDeviceItem(a, DeviceType.File))));
            }
        }

        /// <summary>
        /// Backup set name
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Name
        {
            get
            {
                return CreateConverter(cf => !string.IsNullOrEmpty(cf.BackupSetName), (cf, b) => b.BackupSetName = cf.BackupSetName);
            }
        }
        /// <summary>
        /// Backup set discr
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Description
        {
            get
            {
                return CreateConverter(cf => !string.IsNullOrEmpty(cf.BackupSetDescription), (cf, b) => b.BackupSetDescription = cf.BackupSetDescription);
            }
        }
        /// <summary>
        /// Backup simple action type
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> ActionType
        {
            get
            {
                return CreateConverter(cf => cf.BackupType == BackupType.Full, (cf, bk) => bk.Action = BackupActionType.Database);
            }
        }
        /// <summary>
        /// Backup as log
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Log
        {
            get
            {
                return CreateConverter(cf => cf.BackupType == BackupType.Log, (cf, b) =>
                    {
                        b.Action = BackupActionType.Log;
                        // BackupLogNoTruncate true keeps the log intact after backup, and false
                        // truncates it.
                        b.LogTruncation = cf.BackupLogNoTruncate ? BackupTruncateLogType.NoTruncate : BackupTruncateLogType.Truncate;
                    });
            }
        }
        /// <summary>
        /// Backup Files
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Files
        {
            get
            {
                return CreateConverter(cf => cf.BackupType == BackupType.File, (cf, b) =>
                {
                    b.Action = BackupActionType.Files;
                    // Holds only logical file names. An empty DatabaseFiles list gives a file
                    // backup with no files named.
                    b.DatabaseFiles.AddRange(cf.DatabaseFiles.Select(a=>a.LogicalFilename).ToArray());
                });
            }
        }
        /// <summary>
        /// addes one mirrored file
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> MirroredLocations
        {
            get
            {
                return CreateConverter(
                    cf => IsLocalFileSystem(cf) && cf.MirrorBackupFiles.Any(a => !string.IsNullOrEmpty(a)),
                    (cf, bk) =>
                    {
                        var backupDeviceList = new BackupDeviceList();
                        // Only the first non-empty mirror entry is used.
                        var firstFile = cf.MirrorBackupFiles.First(a => !string.IsNullOrEmpty(a));
                        backupDeviceList.Add(new BackupDeviceItem(firstFile, DeviceType.File));
                        bk.Mirrors = new[]{backupDeviceList};
                        // Mirrored media must be formatted. Options, which runs later, sets
                        // FormatMedia and Initialize back to InitBackupArchive.
                        bk.FormatMedia = true;
                        bk.Initialize = true;
                        bk.SkipTapeHeader = true;
                    }
                    );
            }
        }
        /// <summary>
        /// adds compression
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Compression
        {
            get
            {
                // Any level other than None just turns compression on, and the level itself is not
                // passed to SMO.
                return CreateConverter(cf => cf.CompressionLevel != CompressionLevel.None, (cf, bk) => bk.CompressionOption = BackupCompressionOptions.On);
            }
        }
        /// <summary>
        /// Backup as Diff
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Diff
        {
            get
            {
                return CreateConverter(cf => cf.BackupType == BackupType.Differential, (cf, b) =>
                {
                    b.Action = BackupActionType.Database;
                    b.Incremental = true;
                });
            }
        }
        /// <summary>
        /// Backup Options
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Options
        {
            get
            {
                return CreateConverter(cf => true, (cf, bk) =>
                    {
                        bk.Checksum = cf.SqlChecksum;
                        bk.ContinueAfterError = cf.SqlContinueAfterError;
                        bk.CopyOnly = cf.SqlCopyOnlyBackup;
                        bk.Initialize = cf.InitBackupArchive;
                        bk.FormatMedia = cf.InitBackupArchive;
                    });
            }
        }
        /// <summary>
        /// Overwrite backup archive flag
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Overwrite
        {
            get
            {
                return CreateConverter(
                    cf => cf.InitBackupArchive, 
                    (cf, bk) =>
                    {
                        bk.Initialize = cf.InitBackupArchive;
                        bk.FormatMedia = cf.InitBackupArchive;
                        bk.SkipTapeHeader = cf.InitBackupArchive;
                    });
            }
        }
        /// <summary>
        /// Workaround for RW-filegroup backups
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> ReadWrite
        {
            get
            {
                // This converter is not in the default pipe, so it never runs unless a subclass
                // adds it.
                return CreateConverter(cf => cf.SqlReadWriteFilegroups, (cf, bk) => bk.Action = BackupActionType.Files);
            }
        }
        /// <summary>
        /// Encryption prop mapping
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> Encryption
        {
            get
            {
                // Matches when encryption is requested, but sets nothing on the backup.
                return CreateConverter(cf => cf.EncryptionOptionType != EncryptionOptionType.None, (cf, bk) =>
                    {
                    });
            }
        }

        /// <summary>
        /// creates backuo converter based on predicate and one actions
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> CreateConverter(System.Func<BackupOperationConfig,bool> predicate, System.Action<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup> updater)
        {
            return new BackupConverter<BackupOperationConfig, Microsoft.SqlServer.Management.Smo.Backup>(predicate, updater);
        }
    }
}
