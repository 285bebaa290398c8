/*
 * Validates and fills in the settings of a backup or restore operation before the engine runs it,
 * changing the config objects in place so that later steps see the adjusted values.
 * ValidateOperationConfigCommon first sizes worker threads, virtual devices and VDI buffers along
 * one of two paths chosen by UseFilter. It then checks names, credentials, transfer sizes and
 * other fields, throwing SQLsafeException on the first bad value and replacing out-of-range tuning
 * values with defaults. ValidateInstantRestoreOperationConfig runs those common checks first and
 * then adds restore-only checks, using CheckEncryptionPassword and ReadLogins to read
 * extended-info blocks from the headers of the operation's backup archives.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Service.Backup.File;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Service.Backup.Operations
{
    #region OperationHelper

    internal static class OperationHelper
    {
        /// <summary>
        /// Holds the minimum-thread formula and the thread cap that are used in the UseFilter
        /// branch of ValidateOperationConfigCommon.
        /// </summary>
        private static class MagicBlackBox
        {
            public static int GetMinWorkerThreadCount(int vdiCount)
            {
                // Worked examples: vdiCount 1 gives (64/64 + 1) * 1 + 64/64 = 3, and vdiCount 2
                // gives (63/64 + 1) * 2 + 63/64 = 4.953125, which rounds to 5; the subtraction is
                // integer arithmetic before the float division.
                int up = (int)Math.Round((double)(((((64 - (vdiCount - 1)) / 64f) + 1f) * vdiCount) + (1f * ((64 - (vdiCount - 1)) / 64f))), MidpointRounding.AwayFromZero);
                return up;
            }

            /// <summary>
            /// Upper limit for worker threads in the UseFilter branch, applied only when the thread
            /// count is also above the computed minimum; it is a mutable static field, not a
            /// constant.
            /// </summary>
            public static int Max32BitWorkerThreadCount = 16;
        }

        internal static void ValidateOperationConfigCommon(EngineOperationConfig engineConfig)
        {
            OperationConfig config = engineConfig.OperationConfig;

            // Here we are overriding the send status based on the backup service setting.
            // we need this so the GUI will know whether to show the NA values at the coordinator level
            if (!engineConfig.ServiceConfig.SendStatus)
                config.SendStatus = false;

            // Counts the main backup file plus each striped file, so two stripes give 3, and a
            // null stripe list leaves 1.
            int vdiCount = 1;
            if (config.StripedBackupFiles != null)
                vdiCount = vdiCount + config.StripedBackupFiles.Count;

            // If we're coming in with 1 VDI we need to turn-off multiple vdi single archive
            // the configured defaults are just that, defaults...they don't necesarily have to
            // be used e.g. we need only have 1 in to virtual device out.  This helps
            // when sqlverify backups are saying num readers were 2 when we use all 2 threads but only 1 vdi.
            bool use64bit = engineConfig.MultipleVirtualDevicesSingleBackupArchive;

            // determine whether to use the new "magic black box".
            engineConfig.UseFilter = RegistrySettings.BackupService.UseFilterSubsystem && ((config.OperationType == OperationType.Backup) || (!use64bit));

            // UseFilter is true only when the registry enables the filter subsystem and the
            // operation is a backup or MultipleVirtualDevicesSingleBackupArchive is off; it picks
            // which of the two sizing schemes below runs.
            if (engineConfig.UseFilter)
                {
                    // Use the new "magic black box"!!!
                    int MIN_NUM_THREADS = MagicBlackBox.GetMinWorkerThreadCount(vdiCount);

                    // Only a thread count at or below the minimum is adjusted; a larger configured
                    // count is kept as is and is never capped.
                    if (engineConfig.NumberOfWorkerThreads <= MIN_NUM_THREADS)
                    {
                        // With no virtual device count configured, threads come from the registry
                        // default if positive, otherwise from the larger of the recommended device
                        // count and the minimum.
                        if (engineConfig.NumberOfVirtualDevices < 1)
                        {
                            int defaultThreads = RegistrySettings.BackupService.DefaultThreads;

                            if (defaultThreads > 0)
                            {
                                engineConfig.NumberOfWorkerThreads = defaultThreads;
                            }
                            else
                            {
                                // Example: recommended count 2 with minimum 3 gives 3 threads.
                                engineConfig.NumberOfWorkerThreads = Math.Max(SQLsafeOptimizer.GetRecommendedVDIDeviceCount(), MIN_NUM_THREADS);
                            }
                        }
                        else
                        {
                            // A thread count of 0 takes the configured device count; any other
                            // count at or below the minimum is kept.
                            engineConfig.NumberOfWorkerThreads = engineConfig.NumberOfWorkerThreads == 0 ? engineConfig.NumberOfVirtualDevices : engineConfig.NumberOfWorkerThreads;
                        }

                        /* fogbugz 24375 */
                        if ((engineConfig.NumberOfWorkerThreads > MagicBlackBox.Max32BitWorkerThreadCount) && (engineConfig.NumberOfWorkerThreads > MIN_NUM_THREADS))
                        {
                            // Example: a registry default of 20 with minimum 3 is cut to 16; when
                            // the minimum itself exceeds 16 (many stripes) the cap does not apply.
                            Logger.DebugFormat("32-bit compression thread adjustment: Too many threads specified.  Automatically adjusting thread setting from {0} to {1}.", engineConfig.NumberOfWorkerThreads, MagicBlackBox.Max32BitWorkerThreadCount);
                            engineConfig.NumberOfWorkerThreads = MagicBlackBox.Max32BitWorkerThreadCount;
                        }
                    }

                    // Number of VDIs = number of operation config files (!!!)
                    // Fog bug 24375
                    engineConfig.NumberOfVirtualDevices = vdiCount;

                    // The device count has just been forced to vdiCount; buffers are derived only
                    // when the server version is known and VdiNumberOfBuffers is 0, a check that
                    // runs before the -1 default further down.
                    if (engineConfig.SqlServerVersion != null)
                    {
                        if (config.VdiNumberOfBuffers == 0)
                        {
                            // Example: 4 threads give 4*3+2 = 14 buffers on an x86 processor and
                            // 4*6+2 = 26 otherwise.
                            if (engineConfig.SqlServerVersion.Processor.EndsWith("86"))
                            {
                                // magic blackbox formula for x86 number of buffers = threads x 3 + 2
                                config.VdiNumberOfBuffers = engineConfig.NumberOfWorkerThreads*3 + 2;
                            }
                            else
                            {
                                // magic blackbox formula for x64 number of buffers = threads x 6 + 2
                                config.VdiNumberOfBuffers = engineConfig.NumberOfWorkerThreads*6 + 2;
                            }
                        }
                    }
                }
            else
                {
                    // In the case of the old subsystem worker threads need to be whacked for 64-bit
                    // to become effective.  Ultimately NumberOfWorkerThreads just needs to go away.
                    // For now will leave it for backwards compatibility, but for restores there is
                    // no tunable like for backups...just admin must use same number of VDIs that
                    // was used/configured for backup.

                    if (vdiCount > 1)
                    {
                        // With stripes, the device count follows the number of files; with a
                        // single file the configured count is kept for the checks below.
                        engineConfig.NumberOfVirtualDevices = vdiCount;
                    }

                    if (config.OperationType == OperationType.Backup)
                    {
                        // Only backups auto-configure the device count, and only when it falls
                        // outside 1 to 64.
                        if ((engineConfig.NumberOfVirtualDevices < 1) ||
                             engineConfig.NumberOfVirtualDevices > 64)
                        {
                            // When stripes exist the count already equals vdiCount and is kept
                            // even above 64; the message is still logged.
                            if (vdiCount == 1)
                            {
                                int defaultThreads = RegistrySettings.BackupService.DefaultThreads;

                                if (defaultThreads > 0)
                                {
                                    engineConfig.NumberOfVirtualDevices = defaultThreads;
                                }
                                else
                                {
                                    engineConfig.NumberOfVirtualDevices = SQLsafeOptimizer.GetRecommendedVDIDeviceCount();
                                }
                            }

                            Logger.DebugFormat("Auto-configured VDI device count; {0} devices will be used.", engineConfig.NumberOfVirtualDevices);
                        }
                    }

                    // This scheme sizes by devices alone, so threads are zeroed.
                    engineConfig.NumberOfWorkerThreads = 0;
                    // Single-archive mode is turned on only when several devices write into one
                    // file, e.g. 4 devices and no stripes; with stripes it is turned off.
                    engineConfig.MultipleVirtualDevicesSingleBackupArchive = (engineConfig.NumberOfVirtualDevices > 1) && vdiCount == 1 ;
                }

            // Log truncate-only backups skip the file name checks below.
            if (!((config is BackupOperationConfig) && ((BackupOperationConfig)config).BackupLogTruncateOnly))
            {
                if (config.StorageType == StorageDevice.Disk)
                {
                    if (string.IsNullOrEmpty(config.BackupFilename))
                        throw new SQLsafeException(string.Format("{0} cannot be null or empty.", "BackupFilename"));

                    // The null check in the loop condition makes a null stripe list run no
                    // iterations; an empty entry throws with its index, e.g.
                    // "StripeBackupFile[1]".
                    for (int i = 0; config.StripedBackupFiles != null && i < config.StripedBackupFiles.Count; i++)
                    {
                        if (string.IsNullOrEmpty(config.StripedBackupFiles[i]))
                        {
                            throw new SQLsafeException(string.Format("{0} cannot be null or empty.", "StripeBackupFile[" + i + "]"));
                        }
                    }
                }
            }

            // username & password sanity check
            if (config.SecurityModel == SecurityModel.Integrated)
            {
                // Under Integrated security any non-null username or password is rejected,
                // including an empty string.
                if (config.SqlServerUsername != null)
                    throw new SQLsafeException("Username is invalid, or the User (SQL) security model was not specified.");

                if (config.SqlServerPassword != null)
                    throw new SQLsafeException("Password is invalid, or the User (SQL) security model was not specified.");
            }
            else if (config.SecurityModel == SecurityModel.User)
            {
                // Under User security the username must be non-empty, while the password only has
                // to be non-null, so an empty password passes.
                if ((config.SqlServerUsername == null) ||
                     config.SqlServerUsername.Length == 0)
                    throw new SQLsafeException("Username is invalid, or the User (SQL) security model was not specified.");

                if (config.SqlServerPassword == null)
                    throw new SQLsafeException("Password is invalid, or the User (SQL) security model was not specified.");
            }

            // make sure Database is valid
            if ((config.DatabaseName == null) || (config.DatabaseName.Length == 0))
                throw new SQLsafeException("Database name is invalid");

            // specify at least one database file to backup when backup type equals file
            if ((config.BackupType == BackupType.File) && (config.OperationType != OperationType.Restore))
            {
                // File backups need at least one database file unless this is a restore policy
                // operation; restores skip this check.
                if ((config.DatabaseFiles.Count == 0) && !config.IsRestorePolicyOperation) //Backup operations must define at least one database file.
                    throw new SQLsafeException("At least one database file must be specified when BackupType is File");
            }

            // make sure VDI transfer block size isn't zero
            if (engineConfig.VdiTransferBlockSize == 0)
            {
                // A zero block size takes the service default, which still goes through the range
                // check below.
                engineConfig.VdiTransferBlockSize = engineConfig.ServiceConfig.DefaultVdiTransferBlockSize;
            }

            // validate valid VDI block transfer size values
            if (engineConfig.VdiTransferBlockSize < 512 || engineConfig.VdiTransferBlockSize > 65536)
            {
                Logger.Warn(string.Format("VDI transfer block size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.", 512, 65536, 65536));
                // Example: 1024 is kept, while 256 or 131072 is replaced by 65536.
                engineConfig.VdiTransferBlockSize = 65536;
            }

            // make sure VDI max transfer size isn't zero
            if (engineConfig.VdiMaxTransferSize == 0)
            {
                // A zero max transfer size takes the service default, which is then range-checked
                // like any other value.
                engineConfig.VdiMaxTransferSize = engineConfig.ServiceConfig.DefaultVdiMaxTransferSize;
            }

            // validate valid VDI max transfer size values
            if (engineConfig.VdiMaxTransferSize < 65536 || engineConfig.VdiMaxTransferSize > 4194304)
            {
                Logger.Warn(string.Format("VDI max transfer size must be between {0:#,0} bytes and {1:#,0} bytes; using default value {2:#,0} bytes.", 65536, 4194304, 1048576));
                // Example: 8,388,608 or 32,768 is replaced by 1,048,576, which differs from the
                // upper bound used in the block size check.
                engineConfig.VdiMaxTransferSize = 1048576;
            }

            // determine VDI number of buffers if not set
            if (config.VdiNumberOfBuffers == -1)
            {
                // -1 means use the service default; 0 is left as it is.
                config.VdiNumberOfBuffers = engineConfig.ServiceConfig.DefaultVdiNumberOfBuffers;
            }

            // fix bug where user is specifying more VDIs than buffers
            if (config.VdiNumberOfBuffers > 0 && config.VdiNumberOfBuffers < engineConfig.NumberOfVirtualDevices)
            {
                // Example: 2 buffers with 4 virtual devices become 4; a value of 0 is left
                // untouched.
                Logger.DebugFormat("[!] Number of VDI buffers must be equal to or greater than the number of virtual devices; resetting number of VDI buffers to {0}", engineConfig.NumberOfVirtualDevices);
                config.VdiNumberOfBuffers = engineConfig.NumberOfVirtualDevices;
            }

            // validate encryption
            if (config.IsEncryptedBackup)
            {
                if (config.EncryptionPrivateKey == null || config.EncryptionPrivateKey.Length == 0)
                {
                    // The same missing-key condition gets a creation message for backups and a
                    // restore message for every other operation type.
                    throw new SQLsafeException(config.OperationType == OperationType.Backup
                                                     ? "This backup set could not be created because an encryption password was not provided."
                                                     : "This backup set is encrypted.  To restore this backup set, specify the password used to encrypt it.");
                }
            }

            // Ensure we have a valid compression level
            if (!Enum.IsDefined(typeof(CompressionLevel), engineConfig.CompressionLevel))
            {
                // Enum.IsDefined rejects numeric values that have no named CompressionLevel
                // member, such as an arbitrary cast integer.
                throw new SQLsafeException("Invalid compression level");
            }

            if (config.HostName == null)
                throw new SQLsafeException("Backup server must not be null");

            // validate the undo file
            if (config.RecoveryMode == RecoveryMode.Standby)
            {
                if (config.UndoFilename == null || config.UndoFilename.Length == 0)
                {
                    throw new SQLsafeException("Undo file must be specified for standby recovery mode");
                }
            }

            if (engineConfig.BackupSetIndex < 1)
            {
                throw new SQLsafeException("The backup set index must be equal to or greater than 1.");
            }

            // Null, AboveNormal and Highest are replaced by the service's priority; Normal,
            // BelowNormal and Lowest are kept.
            if (config.EngineThreadPriority == null ||
                config.EngineThreadPriority == System.Threading.ThreadPriority.AboveNormal ||
                config.EngineThreadPriority == System.Threading.ThreadPriority.Highest)
                config.EngineThreadPriority = engineConfig.ServiceConfig.EngineThreadPriority;
        }

        internal static void ValidateInstantRestoreOperationConfig(IOperation operation, EngineOperationConfig engineConfig, InstantRestoreOperationConfig restoreConfig)
        {
            // Runs the common checks first so that the defaults and adjusted counts are in place
            // before the restore-specific checks.
            ValidateOperationConfigCommon(engineConfig);

            // Source database must just be an older version or the same version

            if (engineConfig.SourceSqlServerVersionMajor > engineConfig.SqlServerVersionMajor)
            {
                // Restoring is allowed only onto the same or a newer major server version.
                throw new SQLsafeException(string.Format("Cannot restore a backup set from {0} to {1}.",
                    BackupServiceHelper.GetSQLServerProductName(engineConfig.SourceSqlServerVersionMajor),
                    BackupServiceHelper.GetSQLServerProductName(engineConfig.SqlServerVersionMajor)));
            }

            SystemMetrics metrics = SystemMetrics.Current;
            // Operating system versions below 5.1 are rejected.
            if (metrics.OperatingSystem.Version < new Version(5, 1))
            {
                throw new SQLsafeException("Instant Restore is not supported on Windows 2000, Windows XP prior to SP2, or Windows 2003 prior to SP1.");
            }

            if (engineConfig.SourceSqlServerVersionMajor == SqlServerVersionMajor.Sql7)
            {
                // Replication is never kept when the source server is SQL 7.
                restoreConfig.KeepReplication = false;
            }

            if (restoreConfig.StorageType == StorageDevice.Disk)
            {
                if (restoreConfig.BackupFilename == null || restoreConfig.BackupFilename.Length == 0)
                {
                    throw new SQLsafeException("Backup filename is invalid");
                }
            }

            // determine undo filename
            if (!string.IsNullOrEmpty(restoreConfig.UndoFilename))
            {
                // Expands macros in the undo file name using the current local time and fixed
                // values of 1 for the two numeric arguments.
                restoreConfig.UndoFilename = FilenameMacro.Apply(
                    restoreConfig.UndoFilename,
                    DateTime.Now,
                    1, 1,
                    restoreConfig.DatabaseName,
                    restoreConfig.SqlServerName,
                    restoreConfig.BackupType,
                    restoreConfig.PolicyGuid);
            }


            // double-check encryption password

            if (!CheckEncryptionPassword(operation, restoreConfig))
            {
                // CheckEncryptionPassword runs here even when no key was supplied; for encrypted
                // archives an empty key counts as wrong.
                throw new SQLsafeException("The encryption password is not correct.  To restore this backup set, the specified password must match the password used to encrypt it.");
            }

            if (restoreConfig.IncludeLogins)
                ReadLogins(operation, restoreConfig);

            //If this is a RestorePolicy operation, throw an exception if the backuptype is not full.
            if (restoreConfig.IsRestorePolicyOperation)
            {
                // Log, File and Differential types are refused, so any other backup type passes.
                if ((restoreConfig.BackupType == BackupType.Log) ||
                     restoreConfig.BackupType == BackupType.File ||
                     restoreConfig.BackupType == BackupType.Differential)
                {
                    throw new SQLsafeException("Only full backups can be specified for Restore Policy operations.");
                }
            }

            // Try to make sure that all database data directories exist (mostly for DR where server may not be set up yet);
            // failures to create them are ignored here.
            try
            {
                // The try wraps the whole loop, so the first directory that cannot be created ends
                // the loop for the remaining files; the exception is discarded and validation
                // continues.
                foreach (DatabaseFile dbFile in restoreConfig.DatabaseFiles)
                {
                    string directoryForFile = Path.GetDirectoryName(dbFile.PhysicalFilename);

                    // Path.GetDirectoryName returns null for a root path, and such files are
                    // skipped.
                    if (directoryForFile != null)
                        if (!Directory.Exists(directoryForFile))
                        {
                            Directory.CreateDirectory(directoryForFile);
                        }
                }
            }
            catch (Exception)
            {
            }

            // When replacing an existing database, files that the server has but the restore does
            // not list are added so that they take part in the restore.
            if (restoreConfig.RestoreReplace && operation.BackupArchives != null && operation.BackupArchives.Length > 0)
            {
                SqlServerConnectionInfo ci = new SqlServerConnectionInfo(restoreConfig.SqlServerName, "master");

                if (SqlServerHelper.DatabaseExists(ci, restoreConfig.DatabaseName))
                {
                    // On versions newer than SQL 2000 the accessibility query is skipped and the
                    // existing database is always examined.
                    if (engineConfig.SqlServerVersionMajor > SqlServerVersionMajor.Sql2000 ||
                        SqlServerHelper.IsDatabaseAccessible(ci, restoreConfig.DatabaseName))
                    {
                        List<DatabaseFile> existingDatabaseFiles = SqlServerHelper.GetDatabaseFiles(ci, restoreConfig.DatabaseName);
                        List<DatabaseFile> restoreDatabaseFiles = new List<DatabaseFile>();
                        List<DatabaseFile> missingDatabaseFiles = new List<DatabaseFile>();

                        // Collects every database file listed by the primary and additional media
                        // sets.
                        foreach (IMediaSetInfo mediaSet in restoreConfig.GetAllMediaSets())
                        {
                            ListHelper.AddRange<DatabaseFile>(restoreDatabaseFiles, mediaSet.DatabaseFiles);
                        }

                        foreach (DatabaseFile dbFile in existingDatabaseFiles)
                        {
                            // Logical names are compared case-insensitively with the current
                            // culture; a server file not named in any media set is counted as
                            // missing.
                            if (!ListHelper.Exists<DatabaseFile>(restoreDatabaseFiles, delegate(DatabaseFile dbf) { return dbf != null && dbf.LogicalFilename.Equals(dbFile.LogicalFilename, StringComparison.CurrentCultureIgnoreCase); }))
                            {
                                missingDatabaseFiles.Add(dbFile);
                            }
                        }

                        foreach (DatabaseFile dbFile in missingDatabaseFiles)
                        {
                            foreach (IMediaSetInfo mediaSet in restoreConfig.GetAllMediaSets())
                            {
                                foreach (BackupArchiveFile archive in operation.BackupArchives)
                                {
                                    // Media sets are matched to archives by file name, ignoring
                                    // case.
                                    if (string.Compare(mediaSet.BackupFilename, archive.Filename, true) == 0)
                                    {
                                        ArrayList archiveFiles = archive.BackupSetHeader.DatabaseFiles;
                                        if (ListHelper.Exists<DatabaseFile>(archiveFiles.Cast<DatabaseFile>(), delegate(DatabaseFile dbf) { return dbf != null && dbf.LogicalFilename.Equals(dbFile.LogicalFilename, StringComparison.CurrentCultureIgnoreCase); }))
                                        {
                                            // Setting the move target to the current physical path
                                            // restores the file in place. Example: a server data
                                            // file absent from the config but present in the
                                            // archive header is added with its existing path.
                                            dbFile.MovePhysicalFilename = dbFile.PhysicalFilename;
                                            mediaSet.DatabaseFiles.Add(dbFile);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false as soon as one encrypted archive's stored block does not decrypt to its
        /// backup set GUID. Archives that are unencrypted or have no such block are not checked, so
        /// no archives at all gives true.
        /// </summary>
        internal static bool CheckEncryptionPassword(IOperation operation, OperationConfig operationConfig)
        {
            bool passwordOk = true;

            if (operation.BackupArchives != null && operation.BackupArchives.Length > 0)
            {
                foreach (BackupArchiveFile archive in operation.BackupArchives)
                {
                    BackupSetHeader header = archive.BackupSetHeader;

                    if (header.EncryptionTypeUsed != EncryptionType.None)
                    {
                        // Takes the first extended-info block of the crypt type from the header.
                        SQLSAFE_CRYPT_HACK_INFO crypthack = (SQLSAFE_CRYPT_HACK_INFO)
                            ListHelper.Find<ISQL_INFO>(header.ExtendedInfo, delegate(ISQL_INFO i)
                              {
                                  return i.Header.Type == (uint)SQLSAFE_BLOCK_TYPE.CRYPT_HACK_INFO;
                              });

                        if (crypthack != null && crypthack.Data != null)
                        {
                            IMediaSetInfo info = null;

                            if (operationConfig is InstantRestoreOperationConfig)
                            {
                                List<IMediaSetInfo> mediaSets = ((InstantRestoreOperationConfig)operationConfig).AdditionalMediaSets;
                                // For instant restores, an additional media set is chosen if its
                                // file name matches the archive ignoring case, or if its stripe
                                // list contains the archive's name.
                                info = mediaSets.Find(delegate(IMediaSetInfo i) { return String.Compare(i.BackupFilename, archive.Filename, true) == 0 || i.StripedBackupFiles.Contains(archive.Filename); });
                            }

                            // Without a matching additional media set, the operation's own key is
                            // used.
                            string password = info == null ? operationConfig.EncryptionPrivateKey : info.EncryptionPrivateKey;
                            if (!string.IsNullOrEmpty(password))
                            {
                                // The block is decrypted with the candidate password, and the
                                // result must be exactly 16 bytes.
                                byte[] theGuid = EncryptionHelper.Crypt(crypthack.Data, password, false);

                                if (theGuid != null && theGuid.Length == 16)
                                {
                                    Guid g = new Guid(theGuid);
                                    // A password is correct only when those 16 bytes form the
                                    // header's backup set GUID.
                                    if (!g.Equals(header.BackupSetGuid))
                                    {
                                        passwordOk = false;
                                    }
                                }
                                else
                                {
                                    passwordOk = false;
                                }
                            }
                            else
                            {
                                // An empty or null password fails the check for any encrypted
                                // archive that has a crypt block.
                                passwordOk = false;
                            }

                            if (!passwordOk)
                            {
                                break;
                            }
                        }
                    }

                }
            }

            return passwordOk;
        }

        /// <summary>
        /// Reads the login block from the first archive only and appends each login to
        /// operationConfig.Logins without clearing it. The method returns true in every case, even
        /// when no archives or no block exist.
        /// </summary>
        internal static bool ReadLogins(IOperation operation, OperationConfig operationConfig)
        {
            if (operation.BackupArchives != null && operation.BackupArchives.Length > 0)
            {
                //Logins are only included in the first media set of a backup.
                BackupSetHeader header = operation.BackupArchives[0].BackupSetHeader;
                SQLSAFE_LOGIN_INFO sl = (SQLSAFE_LOGIN_INFO)
                    ListHelper.Find<ISQL_INFO>(header.ExtendedInfo, delegate(ISQL_INFO i)
                      {
                          return i.Header.Type == (uint)SQLSAFE_BLOCK_TYPE.LOGIN_INFO;
                      });
                if (sl != null && sl.Data != null && sl.Data.Length > 0)
                {
                    using (MemoryStream ms = new MemoryStream(sl.Data))
                    {
                        using (BinaryReader br = new BinaryReader(ms))
                        {
                            // Layout: a 32-bit login count, then for each login three
                            // UInt16-length UTF-16 strings, two UInt16-length byte arrays, one
                            // option byte and an Int32-length UTF-16 role string.
                            uint loginCount = br.ReadUInt32();
                            for (int i = 0; i < loginCount; i++)
                            {
                                // Lengths are byte counts, not character counts, so the name "sa"
                                // is stored as length 4 followed by 4 bytes.
                                ushort strLength = br.ReadUInt16();
                                string name = Encoding.Unicode.GetString(br.ReadBytes(strLength));
                                LoginInfo li = new LoginInfo(name);

                                strLength = br.ReadUInt16();
                                li.DatabaseUser = Encoding.Unicode.GetString(br.ReadBytes(strLength));

                                strLength = br.ReadUInt16();
                                li.Language = Encoding.Unicode.GetString(br.ReadBytes(strLength));

                                strLength = br.ReadUInt16();
                                // Hash and SID are kept as raw bytes with no decoding.
                                li.Hash = br.ReadBytes(strLength);

                                strLength = br.ReadUInt16();
                                li.Sid = br.ReadBytes(strLength);

                                li.Options = br.ReadByte();

                                // The role string uses a 32-bit length, unlike the 16-bit lengths
                                // of the earlier fields.
                                int warnLength = br.ReadInt32();
                                li.roleString = Encoding.Unicode.GetString(br.ReadBytes(warnLength));

                                operationConfig.Logins.Add(li);
                            }


                        }
                    }
                }
            }
            return true;
        }


    }


    #endregion
}
