/*
 * Represents one virtual database that is built from backup files and mounted on a SQL Server
 * instance through the filter service. The constructor fills it from a saved mount configuration
 * and, unless a file set is passed in, reads backup headers to group the data sets into backup
 * file sets. Editing methods merge, remove or prune those file sets against a point in time, whose
 * state comes from ParsePITString or the PointInTime properties. CreateConfig turns the combined
 * state into an instant restore configuration, which Create sends to the mount service. Remove
 * unmounts the database, and CleanForRecreate prepares the object for another Create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

using Core.Service;
using Core.Exceptions;
using Core.SQL;


namespace Core.BackupInfo
{
    /// <summary>
    /// A virtual database mounted from a set of backup files.
    /// </summary>
    [Serializable]
    public class VirtualDatabase : ICloneable
    {
        #region Private Members

        /// <summary>
        /// Only this field and _windowsPassword are set through the constructor's config; the
        /// password field holds the QuickEncrypt form, never plain text.
        /// </summary>
        private string _windowsUsername;
        private string _windowsPassword;
        /// <summary>
        /// Set either from the mount config's error or through SetExceptionOnCreation; only the
        /// message of a config error is kept.
        /// </summary>
        private Exception _exceptionOnCreation;
        private bool _isCreated;
        private bool _createCancelled;
        private int _dbid;
        private PointInTimeType _pointInTimeType;
        private Guid _key = Guid.Empty;
        private string _sqlInstance = string.Empty;
        private string _name = string.Empty;
        private string _description = string.Empty;
        private MountedDatabaseStatusCode _status = MountedDatabaseStatusCode.Unknown;
        private DateTime _pointInTimeDate = DateTime.MinValue;
        /// <summary>
        /// Lower bound from an AFTER clause; DateTime.MinValue means no AFTER clause was parsed,
        /// and CreateConfig then leaves RestoreStopMarkAfterDate unset.
        /// </summary>
        private DateTime _pointInTimeAfter = DateTime.MinValue;
        private SqlLSN _pointInTimeLSN = SqlLSN.Null;
        /// <summary>
        /// The date actually restored to when no explicit date was chosen;
        /// RemoveUnusedBackups(ranges, DateTime) fills it and GetPITDisplayString falls back to it.
        /// </summary>
        private DateTime _pointInTimeDefaultDate = DateTime.MinValue;
        private BackupFileSetCollection _fileSetCollection = new BackupFileSetCollection();
        /// <summary>
        /// Holds DatabaseFile items, the relocation targets from the mount config; CreateConfig
        /// adds them before any backup file, so they take precedence by logical name.
        /// </summary>
        private System.Collections.ArrayList _moveFiles = new System.Collections.ArrayList();

        #endregion

        public VirtualDatabase()
        {
        }

        /// <summary>
        /// Writes _sqlInstance directly, so the AdjustInstanceName step in the SqlInstance setter
        /// is not applied here.
        /// </summary>
        public VirtualDatabase(MountOperationConfig config, BackupFileSetCollection fileSet)
        {
            _key = config.OperationGuid;
            _sqlInstance = config.InstanceName;
            _name = config.DatabaseName;
            _description = config.Description;
            _windowsUsername = config.WindowsUsername;
            // Goes through the property so the plain password from the config is encrypted before
            // it is stored.
            WindowsPassword = config.WindowsPassword;
            if (config.MountException != null)
            {
                _exceptionOnCreation = new CreateFailedException(config.MountException.Message);
            }
            _dbid = config.SqlServerDatabaseId;
            _status = (MountedDatabaseStatusCode)config.MountStatusCode;
            // Only an Online status counts as created; every other status code leaves the flag
            // false.
            _isCreated = (_status == MountedDatabaseStatusCode.Online);

            // build the information
            foreach (string s in config.WithKeywords)        
                ParsePITString(s);

            // Every media set adds its database files, so a file listed in several sets appears
            // several times; CreateConfig later dedupes by logical name.
            foreach (var set in config.MediaSets)
                _moveFiles.AddRange(set.DatabaseFiles);

            // Failures reading headers are swallowed below, leaving _fileSetCollection as the
            // empty collection set by its initializer.
            try
            {
                if(fileSet != null)
                {
                    _fileSetCollection = fileSet;
                }
                else
                {
                    IBackupRemotable config1 = ServiceInterface.Configuration;

                    DataSetInfoCollection backupSets = new DataSetInfoCollection();
                    foreach (IMediaSetInfo mediaSet in config.MediaSets)
                    {
                        List<string> files = new List<string>(mediaSet.AllBackupFiles);
                        // Impersonation is requested exactly when a Windows user name is present;
                        // the decrypted password is passed along with it.
                        IList<BackupSetHeaderWithArchive> headers = config1.GetBackupSetMetadata(files, false, !string.IsNullOrEmpty(_windowsUsername), _windowsUsername, WindowsPassword);
                        foreach (var file in files)
                        {
                            // A header matches when it has this media set's backup set index and
                            // the same archive file name, compared case-insensitively with the
                            // current culture; files without a matching header are skipped.
                            BackupSetHeaderWithArchive header = ListHelper.Find<BackupSetHeaderWithArchive>(headers, h => h.SetHeader.BackupSetIndex == mediaSet.BackupSetIndex && file.Equals(h.BackupArchiveFilename, StringComparison.CurrentCultureIgnoreCase));
                            if (header != null)
                            {
                                var backupSet = new DataSetInfo(header);
                                backupSets.Add(backupSet);
                            }
                        }
                    }

                    // build the backup file sets
                    IList<DataSetInfoCollection> sets = backupSets.GetBackupSets();
                    // Data sets read from different media sets that belong to one striped backup
                    // are merged here rather than added twice.
                    AddBackupFileSets(sets);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error reading backup headers:", ex);
                // don't worry; it'll get handled later (default restore configuration is to restore up to last good backup data set)
            }
        }

        #region Public Members

        /// <summary>
        /// For example, instance "SRV\INST" and name "Sales" give "SRV\INST.Sales"; with an empty
        /// name only the instance is returned.
        /// </summary>
        public override string ToString()
        {
            return !string.IsNullOrEmpty(_name) ? 
                _sqlInstance + "." + _name :
                _sqlInstance;
        }

        public object Clone()
        {
            // MemberwiseClone copies fields shallowly, so the clone shares the _moveFiles list
            // with this instance; only the LSN and the file set collection are copied below.
            VirtualDatabase vdb = (VirtualDatabase)MemberwiseClone();
            if (null != _pointInTimeLSN)
            {
                vdb._pointInTimeLSN = new SqlLSN(_pointInTimeLSN);
            }
            vdb._fileSetCollection = (BackupFileSetCollection)_fileSetCollection.Clone();

            return vdb;
        }

        /// <summary>
        /// Clears the mount identity and outcome but keeps name, instance, credentials, file sets
        /// and point-in-time settings, so the same definition can be passed to Create again.
        /// </summary>
        public void CleanForRecreate()
        {
            _key = Guid.Empty;
            _exceptionOnCreation = null;
            _isCreated = false;
            _createCancelled = false;
            _dbid = 0;
            _status = MountedDatabaseStatusCode.Unknown;
        }

        /// <summary>
        /// Resets the chosen point in time through the properties; _pointInTimeAfter is not touched
        /// here.
        /// </summary>
        public void InitForEdit()
        {
            PointInTimeDate = DateTime.MinValue;
            PointInTimeLSN = SqlLSN.Null;
            PointInTimeType = PointInTimeType.Unknown;
            PointInTimeDefaultDate = DateTime.MinValue;
        }

        #region Public Virtual Database Properties

        public string SqlInstance
        {
            get
            {
                return _sqlInstance;
            }
            set
            {
                _sqlInstance = SQLHelper.AdjustInstanceName(value);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        public MountedDatabaseStatusCode Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                // Setting Online marks the database created, but other statuses never clear
                // _isCreated; Remove and CleanForRecreate do that.
                switch (_status)
                {
                    case MountedDatabaseStatusCode.Online:
                        _isCreated = true;
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        public string WindowsUsername
        {
            get
            {
                return _windowsUsername;
            }
            set
            {
                _windowsUsername = value;
            }
        }

        public string WindowsPassword
        {
            get
            {
                // Decrypts on every read; callers get the plain password, while serialization and
                // cloning keep only the encrypted field.
                return EncryptionHelper.QuickDecrypt(_windowsPassword);
            }
            set
            {
                _windowsPassword = EncryptionHelper.QuickEncrypt(value);
            }
        }

        /// <summary>
        /// Exposes the stored form without conversion, so a value assigned here must already be
        /// QuickEncrypt output.
        /// </summary>
        public string WindowsPasswordEncrypted
        {
            get
            {
                return _windowsPassword;
            }
            set
            {
                _windowsPassword = value;
            }
        }

        public PointInTimeType PointInTimeType
        {
            get
            {
                return _pointInTimeType;
            }
            set
            {
                _pointInTimeType = value;
            }
        }

        public DateTime PointInTimeDate
        {
            get
            {
                return _pointInTimeDate;
            }
            set
            {
                _pointInTimeDate = value;
            }
        }

        public DateTime PointInTimeDefaultDate
        {
            get
            {
                return _pointInTimeDefaultDate;
            }
            set
            {
                _pointInTimeDefaultDate = value;
            }
        }

        public SqlLSN PointInTimeLSN
        {
            get
            {
                return _pointInTimeLSN;
            }
            set
            {
                _pointInTimeLSN = value;
            }
        }

        public Guid Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }

        public BackupFileSetCollection FileSets
        {
            get
            {
                return _fileSetCollection;
            }
            set
            {
                _fileSetCollection = value;
            }
        }

        public System.Collections.ArrayList MoveFiles
        {
            get
            {
                return _moveFiles;
            }
            set
            {
                _moveFiles = value;
            }
        }

        public bool IsCreated
        {
            get { return _isCreated; }
            set { _isCreated = value; }
        }

        public int DBID
        {
            get { return _dbid; }
            set { _dbid = value; }
        }

        public bool CreateCancelled
        {
            get { return _createCancelled; }
            set { _createCancelled = value; }
        }

        public bool UpdateRepository()
        {
            IBackupRemotable backup = ServiceInterface.Configuration;

            if (null == backup)
                throw new ApplicationException("Configuration object interface not found!");

            return false;
        }



        #region Create and Retrieve

        /// <summary>
        /// Builds the instant restore request: target names and credentials, relocated database
        /// files, the point-in-time clause, then the media sets taken from _fileSetCollection in
        /// order. The first file set is treated as the primary restore source, so the collection is
        /// expected to hold at least one set.
        /// </summary>
        private InstantRestoreOperationConfig CreateConfig(string metadataFolder)
        {
            InstantRestoreOperationConfig config =
                new InstantRestoreOperationConfig(true);

            // get the directory the metadata is held until editing is complete
            metadataFolder = Path.Combine(metadataFolder, FilenameMacro.ReplaceInvalidCharacters(_sqlInstance));
            // The per-instance folder is created on demand because relocated database files are
            // given paths inside it below.
            if(!Directory.Exists(metadataFolder))
            {
                Directory.CreateDirectory(metadataFolder);
            }

            // New VDB stuff we have to set differently
            config.DatabaseName = _name;
            config.HostName = SqlServerHelper.GetHostName(_sqlInstance);
            config.InstanceName = SqlServerHelper.GetInstanceName(_sqlInstance);
            config.WindowsUsername = _windowsUsername;
            config.WindowsPassword = WindowsPassword;
            config.VdbDescription = _description;

            // Then plow through the various 'withs' and what not
            foreach(DatabaseFile file in _moveFiles)
            {
                config.DatabaseFiles.Add(file);
            }

            // set point in time
            switch (_pointInTimeType)
            {
                case PointInTimeType.StopAtDate:
                    config.RestoreStopAt = _pointInTimeDate;
                    break;
                case PointInTimeType.StopAtMark:
                    config.RestoreStopAtMark = string.Format("lsn:{0}", _pointInTimeLSN.ToString());
                    break;
                case PointInTimeType.StopBeforeMark:
                    config.RestoreStopBeforeMark = string.Format("lsn:{0}", _pointInTimeLSN.ToString());
                    break;
            }

            if(_pointInTimeAfter != DateTime.MinValue)
            {
                config.RestoreStopMarkAfterDate = _pointInTimeAfter;
            }

            // In the first file set, data set 0 supplies the main backup file, the set's password
            // and its backup set index, and each further data set is added as a striped file of
            // that media set.
            for (int i = 0; i < _fileSetCollection[0].DataSets.Count; i++)
            {
                if (i == 0)
                {
                    ((OperationConfig)config).BackupFilename = _fileSetCollection[0].DataSets[i].File;
                    ((OperationConfig)config).EncryptionPrivateKey = _fileSetCollection[0].Password;
                    config.BackupSetIndex = _fileSetCollection[0].DataSet;

                    // Only database files of data set 0 are considered, and only when no entry
                    // with the same logical name exists yet, so files from _moveFiles keep their
                    // own target paths.
                    foreach (DatabaseFile dbFile in _fileSetCollection[0].DataSets[i].DatabaseFiles)
                    {
                        if (((OperationConfig)config).DatabaseFiles.Find(
                            delegate(DatabaseFile item)
                            {
                                return (item.LogicalFilename == dbFile.LogicalFilename);
                            }) == null)
                        {
                            // The file keeps its physical file name but moves into the metadata
                            // folder, e.g. "...\Sales.mdf" becomes metadataFolder\Sales.mdf; the
                            // DatabaseFile object from the file set is changed in place and added
                            // to the config.
                            dbFile.MovePhysicalFilename = Path.Combine(metadataFolder, Path.GetFileName(dbFile.PhysicalFilename));
                            ((OperationConfig)config).DatabaseFiles.Add(dbFile);
                        }
                    }
                }
                else
                {
                    ((OperationConfig)config).StripedBackupFiles.Add(_fileSetCollection[0].DataSets[i].File);
                }
            }


            // Every file set after the first becomes an additional media set: data set 0 is its
            // main file and data sets 1 and up are its striped files.
            for (int i = 1; i < _fileSetCollection.Count; i++)
            {
                List<string> stripedFiles = new List<string>();
                if (_fileSetCollection[i].DataSets.Count > 1)
                {
                    for (int j = 1; j < _fileSetCollection[i].DataSets.Count; j++)
                    {
                        stripedFiles.Add(_fileSetCollection[i].DataSets[j].File);
                    }
                }

                // New logical files found in later sets are added to the main config list with the
                // same relocation rule, because each additional MediaSetInfo below is given an
                // empty database file list.
                foreach (DatabaseFile dbFile in _fileSetCollection[i].DataSets[0].DatabaseFiles)
                {
                    if (((OperationConfig)config).DatabaseFiles.Find(
                        delegate(DatabaseFile item)
                        {
                            return (item.LogicalFilename == dbFile.LogicalFilename);
                        }) == null)
                    {
                        dbFile.MovePhysicalFilename = Path.Combine(metadataFolder, Path.GetFileName(dbFile.PhysicalFilename));
                        ((OperationConfig)config).DatabaseFiles.Add(dbFile);
                    }
                }

                // The file set's BackupType is lowered by one before the cast, so the two backup
                // type enums are aligned with an offset of one.
                config.AdditionalMediaSets.Add(new MediaSetInfo(
                    _fileSetCollection[i].DataSet,
                    _fileSetCollection[i].DataSets[0].File,
                    stripedFiles, new List<DatabaseFile>(),
                    ((Melretro.SQLsafe.Shared.Service.Backup.BackupType)(_fileSetCollection[i].BackupType - 1)),
                    _fileSetCollection[i].Password, 0));

            }

            // update the db file names to the requested database name
            DatabaseFilenameTransformer transformer = new DatabaseFilenameTransformer(config.DatabaseName);
            // Runs after every media set is in place so the database file names of all of them
            // follow config.DatabaseName.
            foreach (var set in config.GetAllMediaSets())
            {
                transformer.Transform(set.DatabaseFiles);
            }

            return config;
        }

        public string GetStatusDescription()
        {
            return GetStatusDescription(_status);
        }

        /// <summary>
        /// The description is the enum member's name, with no translation.
        /// </summary>
        public static string GetStatusDescription(MountedDatabaseStatusCode status)
        {
            return status.ToString();
        }

        public void SetExceptionOnCreation(Exception ex)
        {
            _exceptionOnCreation = ex;
        }

        public Exception GetExceptionOnCreation()
        {
            return _exceptionOnCreation;
        }

        /// <summary>
        /// The async argument is not used; the mount call is always made with the same arguments.
        /// The key is taken from the generated config before the call, so the Guid.Empty check
        /// tests that config's guid. A mount the service reports as failed throws its error.
        /// </summary>
        public bool Create(bool async)
        {
            // A name longer than 128 characters is rejected before any service call is made.
            if (_name.Length > 128)
                throw new ApplicationException("The name of the virtual database cannot exceed 128 characters.");

            IFilterRemoting filterRemoting = ServiceInterface.FilterService; // maybe we should get this through the db service instead
            if (null == filterRemoting)
                throw new ApplicationException("Configuration object interface not found!");

            // A default move location from the registry wins; only when it is empty is the filter
            // service asked for the instance's metadata folder.
            string metadataFolder = RegistrySettings.DefaultMoveLocation;
            if (string.IsNullOrEmpty(metadataFolder))
            {
                metadataFolder = filterRemoting.GetMetadataFolder(_sqlInstance);
            }

            InstantRestoreOperationConfig config = CreateConfig(metadataFolder);
            // The key is stored before the mount is attempted, so it stays set even when the mount
            // call then fails and throws.
            _key = config.OperationConfigGuid;

            string error=null;
            OperationStatusCode operationStatus = default(OperationStatusCode);
            if (!filterRemoting.CreateVirtualDatabaseMount(config, null, true, out error, out operationStatus))
                throw new ApplicationException(error);

            if (_key == Guid.Empty)
                throw new ApplicationException("No virtual database key exists!");

            return true;
        }

        public bool Reattach()
        {
            IBackupRemotable backup = ServiceInterface.Configuration;
            
            if(null == backup)
                throw new ApplicationException("Configuration object interface not found!");

            return false;
        }

        /// <summary>
        /// removing a data set when editing an already attached virtual database
        /// </summary>
        /// <param name="dataSet"></param>
        /// <returns>the backup file set that still holds data sets after the removal, or null</returns>
        public BackupFileSet RemoveBackupFile(DataSetInfo dataSet)
        {
            // Removes the data set from the first file set that contains it; the method returns
            // right after changing _fileSetCollection, so the foreach does not continue over the
            // modified collection.
            foreach (BackupFileSet files in _fileSetCollection)
            {
                if (files.Remove(dataSet))
                {
                    // A file set left with no data sets is dropped from the collection, and the
                    // caller gets null just as when the data set was not found.
                    if (files.DataSets != null && 0 >= files.DataSets.Count)
                    {
                        _fileSetCollection.Remove(files);
                        return null;
                    }
                    return files;
                }
            }

            return null;
        }
        #endregion      

        #region Editing Related Functions

        public bool Remove(VirtualDatabaseActionOptions options)
        {
            IFilterRemoting filterRemoting = ServiceInterface.FilterService; // maybe we should get this through the db service instead
            if (null == filterRemoting)
                throw new ApplicationException("Configuration object interface not found!");

            // Connections are closed only when options are given and ask for it; a null options
            // object means they stay open.
            filterRemoting.Remove(_sqlInstance, _name, (null == options) ? false : options.CloseConnections);
            // Key and IsCreated are cleared after the service call, while Status keeps its
            // previous value.
            Key = Guid.Empty;
            IsCreated = false;
            return true;
        }

        /// <summary>
        /// A data set collection fits when this database has no file sets or no recorded server
        /// yet, or when server and database both match case-insensitively; a null argument fails
        /// only once a server is recorded.
        /// </summary>
        public bool IsDataSetValid(DataSetInfoCollection backup)
        {
            if (null == _fileSetCollection)
                return true;

            if (string.IsNullOrEmpty(_fileSetCollection.Server))
                return true;

            if (null == backup)
                return false;

            if (string.Compare(backup.Server, _fileSetCollection.Server, true) == 0 && string.Compare(backup.Database, _fileSetCollection.Database, true) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Merges the collection of backup sets into this virtual database
        /// </summary>
        /// <param name="backupSets"></param>
        public void AddBackupFileSets(IEnumerable<DataSetInfoCollection> backupSets)
        {
            // Each incoming collection is merged into an existing stripe-matching file set when
            // one exists; otherwise it becomes a new file set at the end.
            foreach(DataSetInfoCollection dataset in backupSets)
            {
                if (false == MergeStripeBackup(dataset))
                {
                    _fileSetCollection.Add(new BackupFileSet(dataset));
                }
            }
        }

        private bool MergeStripeBackup(DataSetInfoCollection backupsetCollection)
        {
            foreach (BackupFileSet set in _fileSetCollection)
            {
                // The first matching set takes the merge, so later sets are not checked even if
                // they would also match.
                if (set.IsSameStripeBackup(backupsetCollection))
                {
                    set.MergeStripeBackup(backupsetCollection);
                    return true;
                }
            }
            return false;
        }      

        /// <summary>
        /// log the change in status
        /// </summary>
        /// <param name="status"></param>
        private void LogStatusChange(MountedDatabaseStatusCode status)
        {
            // Only logs the difference; _status is not updated here.
            if (_status != status)
            {
                Logger.DebugFormat("Status of '{0}' has changed from '{1}' to '{2}'", ToString(), _status.ToString(), status.ToString());
            }
        }

        /// <summary>
        /// Replaces _fileSetCollection with just the backups needed for the chosen point in time.
        /// Mark types select by LSN; StopAtDate and Unknown select by date, where an unset date
        /// means the latest restorable time.
        /// </summary>
        public void RemoveUnusedBackups()
        {
            FullBackupRangeCollection ranges = new FullBackupRangeCollection(this);
            if (ranges.Count <= 0)
                throw new ApplicationException("At least one valid full backup data set must exist.");

            if (PointInTimeType.StopAtMark == _pointInTimeType ||
                PointInTimeType.StopBeforeMark == _pointInTimeType)
            {
                RemoveUnusedBackups(ranges, _pointInTimeLSN);
            }
            else
            {
                RemoveUnusedBackups(ranges, _pointInTimeDate);
            }

            // When the selected sets contain no log backup, the point-in-time type, LSN and date
            // are reset to their unset values.
            if (false == _fileSetCollection.HasLogBackup())
            {
                _pointInTimeType = PointInTimeType.Unknown;
                _pointInTimeLSN = SqlLSN.Null;
                _pointInTimeDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The first range whose IsSelectableLSN accepts the LSN decides the result; ranges after
        /// it are not checked, and when none accepts it the method throws.
        /// </summary>
        private void RemoveUnusedBackups(FullBackupRangeCollection ranges, SqlLSN lsn)
        {
            BackupFileSetCollection fileSetCollection; // select backups from backup sets and add to file set
            foreach (FullBackupRange fullBackupRange in ranges)
            {
                if (fullBackupRange.IsSelectableLSN(lsn))
                {
                    fileSetCollection = fullBackupRange.BackupSets.GetNeededFileSetsForLSN(lsn);
                    if (null == fileSetCollection)
                    {
                        throw new ApplicationException(
                            string.Format("No backup data sets exists to restore to {0}.", lsn.ToString()));
                    }
                    if (false == fileSetCollection.VerifyBackupSet())
                    {
                        throw new ApplicationException(
                            "Failure occurred verifying the backup sets within the virtual database.");
                    }

                    // The collection is replaced only after both the null check and
                    // VerifyBackupSet pass, so a failure leaves the previous file sets in place.
                    _fileSetCollection = fileSetCollection;
                    return;
                }
            }
            throw new ApplicationException(
                "Backup data sets are missing for restoring to the following point in time: " + lsn.ToString());
        }

        private void RemoveUnusedBackups(FullBackupRangeCollection ranges, DateTime dateTime)
        {
            // An unset date (MinValue or MaxValue) is replaced by the latest end date across all
            // full backup ranges, and that resolved date is recorded as the default.
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
                dateTime = ranges.EndDate;

            _pointInTimeDefaultDate = dateTime;

            // select backups from backup sets and add to file set
            BackupFileSetCollection fileSetCollection;
            foreach(FullBackupRange fullBackupRange in ranges)
            {
                // As with the LSN overload, only the first range accepting the date is used, and
                // the collection is replaced only after verification succeeds.
                if (fullBackupRange.IsSelectableTime(dateTime))
                {
                    fileSetCollection = fullBackupRange.BackupSets.GetNeededFileSetsForDate(dateTime);
                    if (null == fileSetCollection)
                    {
                        throw new ApplicationException(
                            string.Format("No backup data sets exists to restore to {0}.", dateTime.ToString()));
                    }
                    if (false == fileSetCollection.VerifyBackupSet())
                    {
                        throw new ApplicationException("Failure occurred verifying the backup sets within the virtual database.");
                    }

                    _fileSetCollection = fileSetCollection;
                    return;
                }
            }
            throw new ApplicationException(
                "Backup data sets are missing for restoring to the following point in time: " + _pointInTimeDate.ToString());
        }

        /// <summary>
        /// Picks the text in priority order: the LSN for StopAtMark, the explicit date for
        /// StopAtDate, then the default date, then the latest end date of any full backup range;
        /// StopBeforeMark therefore shows a date, not its LSN. Returns an empty string when no
        /// range has an end date.
        /// </summary>
        public string GetPITDisplayString()
        {
            if (false == SqlLSN.IsNullOrEmpty(_pointInTimeLSN) && 
                _pointInTimeType == PointInTimeType.StopAtMark)
                return _pointInTimeLSN.ToString();
            else if (_pointInTimeDate != DateTime.MinValue &&
                _pointInTimeDate != DateTime.MaxValue &&
                _pointInTimeType == PointInTimeType.StopAtDate)
                return _pointInTimeDate.ToString();
            else if (_pointInTimeDefaultDate != DateTime.MinValue && 
                _pointInTimeDefaultDate != DateTime.MaxValue)
                return _pointInTimeDefaultDate.ToString();
            else
            {
                FullBackupRangeCollection rangeCollection = new FullBackupRangeCollection(this);
                // MinValue is the start value, so a range end date is taken only if it is later
                // than that.
                DateTime restoreto = DateTime.MinValue;
                foreach (FullBackupRange range in rangeCollection)
                {
                    if (range.EndDate > restoreto)
                        restoreto = range.EndDate;
                }
                // Return the latest end date (if available)
                if (restoreto != DateTime.MinValue)
                    return restoreto.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// These prefixes are upper case and include the exact spacing, because ParsePITString
        /// matches them against the trimmed, upper-cased input.
        /// </summary>
        private static readonly string STOPATMARK = "STOPATMARK = 'LSN:";
        private static readonly string STOPBEFOREMARK = "STOPBEFOREMARK = 'LSN:";
        private static readonly string STOPAT = "STOPAT = '";

        /// <summary>
        /// Reads one WITH clause into the point-in-time fields. Any AFTER part is cut off and
        /// parsed first; then the rest must start with one of the three prefixes, and a clause that
        /// matches none leaves type, LSN and date as they were. Invalid dates make DateTime.Parse
        /// throw, and the constructor's keyword loop runs outside its try block.
        /// </summary>
        public void ParsePITString(string p)
        {
            string s = p.Trim().ToUpper();

            // see if there is an AFTER clause (handle in combination w/rest)
            int afterIndex = s.IndexOf("AFTER");
            // IndexOf finds AFTER anywhere in the upper-cased text, and everything from there on
            // is treated as the date clause.
            if (0 <= afterIndex)
            {
                string strAfter = s.Substring(afterIndex);
                s = s.Remove(afterIndex);
                // E.g. "AFTER 'x'" loses the keyword and the quotes, and the trimmed remainder is
                // parsed with DateTime.Parse.
                strAfter = strAfter.Remove(0, "AFTER".Length).Replace("'", "").Trim();
                _pointInTimeAfter = DateTime.Parse(strAfter);
            }

            if (s.StartsWith(STOPATMARK))
            {
                _pointInTimeType = PointInTimeType.StopAtMark;
                // For " stopatmark = 'lsn:42000000013000001' " the trimmed, upper-cased text loses
                // its prefix, leaving "42000000013000001'", and removing spaces and quotes yields
                // the LSN text.
                _pointInTimeLSN = new SqlLSN(
                    s.Remove(0, STOPATMARK.Length).Replace(" ","").Replace("'", ""));
            }
            else if(s.StartsWith(STOPBEFOREMARK))
            {
                _pointInTimeType = PointInTimeType.StopBeforeMark;
                _pointInTimeLSN = new SqlLSN(
                    s.Remove(0, STOPBEFOREMARK.Length).Replace(" ", "").Replace("'", ""));
            }
            else if (s.StartsWith(STOPAT))
            {
                // Quotes are stripped but inner spaces are kept, because they separate the date
                // and time parts for DateTime.Parse.
                s = s.Remove(0, STOPAT.Length).Replace("'", "").Trim();
                _pointInTimeType = PointInTimeType.StopAtDate;
                _pointInTimeDate = DateTime.Parse(s);
            }
        }

        #endregion

        #endregion
    }
}
