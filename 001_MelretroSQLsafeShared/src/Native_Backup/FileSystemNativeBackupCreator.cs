/*
 * Turns a BackupOperationConfig into an SMO Backup and runs it against the target server. Each
 * aspect of the backup, such as database, action type, devices, compression and options, is one
 * converter that pairs a predicate on the config with an updater on the Backup.
 * GetDefultBackupConverter chains them in a fixed order. CreateBackupFromConfig runs that chain on
 * a fresh Backup, and CreateBackup then attaches the event handlers and executes the result.
 * Subclasses override single converter properties to change one aspect, as the Azure creator does
 * for the destination device.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public class FileSystemNativeBackupCreator : NativeBackupRestoreCreatorBase, IBackupCreator
    {
        /// <summary>
        /// Set only by the config constructor; the parameterless constructor leaves it null and
        /// skips InitServer, so CreateBackup needs the other constructor.
        /// </summary>
        protected BackupOperationConfig Config;

        public FileSystemNativeBackupCreator()
        {
        }

        public FileSystemNativeBackupCreator(BackupOperationConfig config)
        {
            Config = config;
            InitServer(config);
        }

        /// <summary>
        /// Both handlers are attached with += in CreateBackup; adding a null delegate leaves the
        /// event unchanged, so leaving them unset is allowed.
        /// </summary>
        public PercentCompleteEventHandler BackupPercentComplete { get; set; }
        public ServerMessageEventHandler MessageEventHandler { get; set; }

        public virtual void CreateBackup()
        {
            // File list is filled only when the config has none; this runs before the converters,
            // so a file backup built from an empty list gets the filled list on this run.
            if(!Config.DatabaseFiles.Any())  Config.DatabaseFiles.AddRange(UpdateDataFileList(Config.DatabaseName));
            Backup bp = CreateBackupFromConfig(Config);
            bp.PercentComplete += BackupPercentComplete;
            bp.Information += MessageEventHandler;
            // The T-SQL script is generated before execution and is used only for the debug log
            // entry below.
            string script = bp.Script(TargetServer);

            bp.Information += BackupOnInformation;

            Logger.Debug($"Backup will run with next query {script}");
            // SqlBackup runs the backup on the target server, raising the attached progress and
            // message events while it runs.
            bp.SqlBackup(TargetServer);
            
        }

        void BackupOnInformation(object sender, ServerMessageEventArgs serverMessageEventArgs)
        {
        }


        /// <summary>
        /// Disconnects the target server's connection when one was set up.
        /// </summary>
        protected virtual void Dispose(bool clearAll)
        {
            if (TargetServer != null)
            {
                TargetServer.ConnectionContext.Disconnect();
            }
        }

        public virtual void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Each call builds a new Backup and a new converter chain, so nothing is carried over
        /// between calls.
        /// </summary>
        public Backup CreateBackupFromConfig(BackupOperationConfig config)
        {

            Backup bp = new Backup();
            BackupConverter<BackupOperationConfig, Backup> converter = GetDefultBackupConverter();
            converter.Run(config, bp);
            return bp;
        }

        protected BackupConverter<BackupOperationConfig, Backup> GetDefultBackupConverter()
        {

            
            // Converters run in this order, so later ones overwrite earlier ones: Options sets
            // Initialize and FormatMedia after MirroredLocations does, so with InitBackupArchive
            // false a mirrored backup ends with both false.
            BackupConverter<BackupOperationConfig, Backup> converter = DbName
                .AddToPipe(this.ActionType)
                .AddToPipe(this.Compression)
                .AddToPipe(this.MaxTransferSize)
                .AddToPipe(this.Log)
                .AddToPipe(this.Description)
                .AddToPipe(this.SingleFileLocation)
                .AddToPipe(this.StrippedFileLocation)
                .AddToPipe(this.Encryption)
                .AddToPipe(this.Name)
                .AddToPipe(this.Files)
                .AddToPipe(this.Diff)
                .AddToPipe(this.Overwrite)
                .AddToPipe(this.MirroredLocations)
                .AddToPipe(this.Options);
                
            return converter;
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> MaxTransferSize
        {
            get
            {
                
                    
                // Only TDE-enabled databases get a transfer size, taken from the VDI setting;
                // otherwise the Backup keeps its own default.
                return this.CreateConverter(cf => cf.IsTDEEnabled,
                                                (cf, bk) =>
                                                {
                                                    bk.MaxTransferSize = cf.VdiMaxTransferSize;

                                                });
                

            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> DbName {
            get
            {                

                return CreateConverter(cf => true, (cf, bk) => bk.Database = cf.DatabaseName);
                

            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> SingleFileLocation {
            get
            {
                // If the striped converter also applies, both add devices. For example,
                // BackupFilename "a.bak" with stripes ["b.bak", ""] yields the devices a.bak and
                // b.bak.
                return CreateConverter(IsLocalFileSystem, (cf, bk) => bk.Devices.Add(new BackupDeviceItem(cf.BackupFilename, DeviceType.File)));
            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> StrippedFileLocation
        {
            get
            {
                // Blank entries only block the predicate when every entry is blank; if one name is
                // set, only the non-blank entries are turned into devices.
                return CreateConverter(
                    cf => IsLocalFileSystem(cf) && cf.StripedBackupFiles.Any(a => !string.IsNullOrEmpty(a)),
                    (cf, bk) => bk.Devices.AddRange(cf.StripedBackupFiles.Where(a => !string.IsNullOrEmpty(a)).Select(a => new BackupDeviceItem(a, DeviceType.File))));
            }
        }


        protected virtual BackupConverter<BackupOperationConfig, Backup> Name { get
        {              
            return CreateConverter(cf => !string.IsNullOrEmpty(cf.BackupSetName),
                    (cf, b) => b.BackupSetName = cf.BackupSetName);

        } }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Description
        {
            get
            {
                
                return CreateConverter(cf => !string.IsNullOrEmpty(cf.BackupSetDescription),
                        (cf, b) => b.BackupSetDescription = cf.BackupSetDescription);

            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> ActionType
        {
            get
            {
                    
                // The predicates in ActionType, Log, Files and Diff each test a different
                // BackupType, so at most one of them sets Action.
                return CreateConverter(cf => cf.BackupType == BackupType.Full,
                    (cf, bk) =>
                    {
                        bk.Action = BackupActionType.Database;                        
                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Log
        {
            get
            {                    
                return CreateConverter(cf => cf.BackupType == BackupType.Log,
                    (cf, b) =>
                    {
                        b.Action = BackupActionType.Log;
                        // BackupLogNoTruncate true gives NoTruncate; false gives Truncate.
                        b.LogTruncation = cf.BackupLogNoTruncate ? BackupTruncateLogType.NoTruncate : BackupTruncateLogType.Truncate;

                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Files
        {
            get
            {                
                return CreateConverter(cf => cf.BackupType == BackupType.File,
                    (cf, b) =>
                    {
                        b.Action = BackupActionType.Files;
                        // Logical names come from Config.DatabaseFiles, which CreateBackup fills
                        // from the server when it was empty.
                        b.DatabaseFiles.AddRange(cf.DatabaseFiles.Select(a => a.LogicalFilename).ToArray());
                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> MirroredLocations
        {
            get
            {                    
                // Blank mirror entries are ignored; for example, ["", "m1", "m2"] passes the
                // predicate and uses m1.
                return CreateConverter(cf => IsLocalFileSystem(cf) && cf.MirrorBackupFiles.Any(a => !string.IsNullOrEmpty(a)),
                    (cf, bk) =>
                    {
                        BackupDeviceList descs = new BackupDeviceList();
                        // Only the first non-blank mirror path is used.
                        var af = cf.MirrorBackupFiles.First(a => !string.IsNullOrEmpty(a));
                        descs.Add(new BackupDeviceItem(af, DeviceType.File));
                        // Mirrors gets one device list holding that single device.
                        bk.Mirrors = new[] { descs };
                        bk.FormatMedia = true;
                        bk.Initialize = true;
                        // Options runs after this step and resets Initialize and FormatMedia, but
                        // it does not touch SkipTapeHeader, so SkipTapeHeader stays true even when
                        // InitBackupArchive is false.
                        bk.SkipTapeHeader = true;
                    });

            }
        }        

        protected virtual BackupConverter<BackupOperationConfig, Backup> Compression
        {
            get
            {                  
                // Any level other than None only switches compression on; the specific level is
                // not passed to the Backup.
                return CreateConverter(cf => cf.CompressionLevel != CompressionLevel.None,
                        (cf, bk) => bk.CompressionOption = BackupCompressionOptions.On);

            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Diff
        {
            get
            {                
                return CreateConverter(a => a.BackupType == BackupType.Differential,
                    (a, b) =>
                    {
                        // A differential is a database action marked incremental, so Action is set
                        // together with Incremental.
                        b.Incremental = true;
                        b.Action = BackupActionType.Database;
                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Options
        {
            get
            {                
                // Always applies and runs last, so its Initialize and FormatMedia values replace
                // those set by Overwrite or MirroredLocations.
                return CreateConverter(config => true,
                    (cf, bk) =>
                    {
                        bk.Checksum = cf.SqlChecksum;
                        bk.ContinueAfterError = cf.SqlContinueAfterError;
                        bk.CopyOnly = cf.SqlCopyOnlyBackup;
                        bk.Initialize = cf.InitBackupArchive;
                        bk.FormatMedia = cf.InitBackupArchive;                        
                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Overwrite
        {
            get
            {                
                // Runs only when InitBackupArchive is true, so all three flags are set to true.
                // With the flag false, this step leaves them as they are.
                return CreateConverter(cf => cf.InitBackupArchive,
                    (cf, bk) =>
                    {
                        bk.Initialize = cf.InitBackupArchive;
                        bk.FormatMedia = cf.InitBackupArchive;
                        bk.SkipTapeHeader = cf.InitBackupArchive;
                    });


            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> ReadWrite
        {
            get
            {                
                return CreateConverter(cf => cf.SqlReadWriteFilegroups, (cf, bk) => bk.Action = BackupActionType.Files);
            }
        }

        protected virtual BackupConverter<BackupOperationConfig, Backup> Encryption
        {
            get
            {                
                return CreateConverter(cf => cf.EncryptionOptionType != EncryptionOptionType.None,
                    (cf, bk) =>
                    {
                    });
            }
        }

        /// <summary>
        /// All converter properties build through this virtual factory, and each property read
        /// returns a new converter instance.
        /// </summary>
        protected virtual BackupConverter<BackupOperationConfig, Backup> CreateConverter(
            Func<BackupOperationConfig, bool> predicate,
            Action<BackupOperationConfig, Backup> updater)
        {
            return new BackupConverter<BackupOperationConfig, Backup>(predicate, updater);
        }
    }
}
