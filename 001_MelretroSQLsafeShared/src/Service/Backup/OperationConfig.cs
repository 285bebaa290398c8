using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Enums;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>The base class of database, log and VDB operation configuration objects.</summary>
    [Serializable()]
    public abstract class OperationConfig
    {
        /// <summary>
        /// Fields marked OptionalField may be absent in older serialized data and then take the
        /// type default. Removing or renaming any field breaks deserialization of stored configs.
        /// </summary>
        private Guid operationConfigGuid;
        private OperationType operationType;
        private string backupServer;
        private string sqlServerInstanceName;
        [OptionalField]
        private string vdbFileLocation = null;
        private string databaseName;
        private bool keepCdc = false;
        [OptionalField]
        private bool? sqlServerCaseSensitive = null;
        private string backupFilename;
        private List<string> stripedBackupFiles = null;
        private BackupType backupType;
        private RecoveryMode recoveryMode;
        private string undoFilename = null;
        private List<DatabaseFile> databaseFiles = null;
        [OptionalField] private bool internalFipsEncryptionRequired;
        private SecurityModel securityModel;
        private string sqlServerUsername;
        private string sqlServerPassword;
        private string encryptionPrivateKey;
        private EncryptionType encryptionType;
        private string windowsUsername;
        private string windowsPassword;
        private StorageDevice storageType;
        private StorageDeviceProvider storageProvider;
        private Hashtable storageConfigOptions = null;
        private List<string> tsmStripedLowLevels = null;
        private bool sendStatus;
        private ThreadPriority? engineThreadPriority = null;
        [OptionalField]
        private bool crossBladeEnabled;
        [OptionalField]
        private bool pageCleanupEnabled;
        private bool sqlChecksum = false;
        private bool sqlContinueAfterError = false;
        private bool sqlReadWriteFilegroups = false;
        private List<string> mailto;
        [OptionalField]
        private Guid policyGuid;
        [OptionalField]
        private decimal checkPointLsn = 0;
        [OptionalField]
        private bool useTempBackupFilename = false;
        [OptionalField]
        private bool isLogShippingOperation;
        [OptionalField]
        private bool isRestorePolicyOperation;
        [OptionalField]
        private bool isInstantRestoreOperation;
        [OptionalField]
        private bool isVirtualDatabaseOperation;
        [OptionalField]
        private int vdbOperationType;
        [OptionalField]
        private string logShippingFolder;
        [OptionalField]
        private IoErrorRetrySettings ioRetrySettings;
        [OptionalField] private AzureRetrySettings retrySettingsForAzureBlob = null;
        [OptionalField]
        private List<LoginInfo> logins;
        [OptionalField]
        private bool includeLogins;
        [OptionalField]
        private bool reportTLog = false;
        [OptionalField]
        private DateTime? pointInTime;
        [OptionalField]
        private bool vdbAgain = false;
        [OptionalField]
        private Guid nextOperationConfigGuid;
        [OptionalField]
        private Guid availabilityGroupDatabaseId;
        [OptionalField]
        private bool beforeBackupCmdRun;
        [OptionalField]
        private bool afterBackupCmdRun;
        [OptionalField]
        private string preBackupDestination;
        [OptionalField]
        private string postBackupDestination;
        [OptionalField]
        private bool quitJobIfFail;
        [OptionalField]
        private string previousVersion;
        private int portno;
        [OptionalField]
        private string managementServer;

        [OptionalField]
        private bool isUpgradeAgent;

        #region Legacy Fields
        #pragma warning disable 612
        /// <summary>
        /// These remain only so older serialized configs still load. They are copied but not
        /// otherwise used here.
        /// </summary>
        [Obsolete]
        private bool preProcess;
        [Obsolete]
        private bool postProcess;
        [Obsolete]
        private string preProcessSqlFilename;
        [Obsolete]
        private string postProcessSqlFilename;
        [Obsolete]
        private string preProcessExeFilename;
        [Obsolete]
        private string postProcessExeFilename;
        [Obsolete]
        private bool preProcessIgnoreExitCode;
        [Obsolete, OptionalField]
        private bool olrEnabled;
        #pragma warning restore 612
        #endregion

        private BackupDestinationType backupDestinationType;

        /// <summary>The script line used to run engines for this operation.</summary>
        /// <remarks>Get the script line used invoke the engine for this operation.</remarks>
        /// <returns>A string containing the engine script.</returns>
        public abstract string GetScript();

        public List<string> TsmStripedLowLevels
        {
            get { return tsmStripedLowLevels; }
            set { tsmStripedLowLevels = value; }
        }

        #region Constructors

		/// <summary>Initialize a new OperationConfig object with the same settings as the specified configuration object.</summary>
		/// <remarks>Create a new operation config object with all the same settings as the specified config object.</remarks>
		/// <param name="config">The operation configuration object to use as the source for this operation config.</param>
		protected OperationConfig(OperationConfig config) : this(config.operationType, config)
        {
		}


        /// <summary>
        /// -1 is the default when nothing sets a buffer count. The copy constructor carries it
        /// over.
        /// </summary>
        private int vdiNumberOfBuffers = -1;

	    /// <summary>Initialize a new OperationConfig object with a single database configuration to perform on the specified server.</summary>
		/// <remarks>Create an operation configuration of the specified type using the specified config for each valid setting amd using defaults for the others.</remarks>
		/// <param name="operationType">The type of operation to This must be either Backup or Restore.</param>
		/// <param name="config">The operation configuration object to use as the source for this operation config.</param>

		protected OperationConfig(OperationType operationType, OperationConfig config)
        {
			// A null source builds a fresh config with defaults and a new Guid. A non-null source
			// is copied field by field and keeps the source's Guid, so the copy has the same
			// identity.
			if (config != null)
			{
				operationConfigGuid = config.operationConfigGuid;
                this.operationType = operationType;
				backupServer = config.backupServer;
				sqlServerInstanceName = config.sqlServerInstanceName;
                databaseName = config.databaseName;
                backupFilename = config.backupFilename;
                // The collections are copied into new instances so edits on the copy do not reach
                // the source. The List and Hashtable copy constructors throw ArgumentNullException
                // on null, so the source's striped files, TSM low levels, database files, storage
                // options and mail list must all be non-null. Null logins are copied as null.
                stripedBackupFiles = new List<string>(config.stripedBackupFiles);
                tsmStripedLowLevels = new List<string>(config.TsmStripedLowLevels);
				backupType = config.backupType;
                backupDestinationType = config.backupDestinationType;
				recoveryMode = config.recoveryMode;
				undoFilename = config.undoFilename;
				databaseFiles = new List<DatabaseFile>(config.databaseFiles);
			    internalFipsEncryptionRequired = config.internalFipsEncryptionRequired;
				securityModel = config.securityModel;
				sqlServerUsername = config.sqlServerUsername;
				// The password and key fields hold ciphertext and are copied as is, without a
				// decrypt and encrypt round trip, so they keep the source's FIPS mode together
				// with internalFipsEncryptionRequired copied above.
				sqlServerPassword = config.sqlServerPassword;
				encryptionPrivateKey = config.encryptionPrivateKey;
				encryptionType = config.encryptionType;
                EncryptionOptionName = config.EncryptionOptionName;
			    EncryptionOptionType = config.EncryptionOptionType;
				windowsUsername = config.windowsUsername;
                windowsPassword = config.windowsPassword;
				storageType = config.storageType;
				storageProvider = config.storageProvider;
				storageConfigOptions = new Hashtable(config.storageConfigOptions);
				sendStatus = config.sendStatus;
				engineThreadPriority = config.engineThreadPriority;
                crossBladeEnabled = config.crossBladeEnabled;
                pageCleanupEnabled = config.pageCleanupEnabled;
                sqlChecksum = config.sqlChecksum;
				sqlContinueAfterError = config.sqlContinueAfterError;
				sqlReadWriteFilegroups = config.sqlReadWriteFilegroups;
				mailto = new List<string>(config.mailto);
				vdiNumberOfBuffers = config.vdiNumberOfBuffers;
				policyGuid = config.policyGuid;
				checkPointLsn = config.checkPointLsn;
				useTempBackupFilename = config.useTempBackupFilename;
                isLogShippingOperation = config.isLogShippingOperation;
                isRestorePolicyOperation = config.isRestorePolicyOperation;
                isInstantRestoreOperation = config.isInstantRestoreOperation;
                isVirtualDatabaseOperation = config.isVirtualDatabaseOperation;
                vdbOperationType = config.vdbOperationType;
                vdbFileLocation = config.vdbFileLocation;
                keepCdc = config.keepCdc;
                sqlServerCaseSensitive = config.sqlServerCaseSensitive;
                retrySettingsForAzureBlob = config.retrySettingsForAzureBlob;
                logShippingFolder = config.logShippingFolder;
                // The retry settings, cloud and Azure configs are reference assignments, so the
                // copy and the source share those objects.
                ioRetrySettings = config.ioRetrySettings;
                logins = config.logins != null ? new List<LoginInfo>(config.logins) : null;
                includeLogins = config.includeLogins;
                reportTLog = config.reportTLog;
                pointInTime = config.PointInTime;
                vdbAgain = config.VdbAgain;
                beforeBackupCmdRun = config.BeforebackupCmdRun;
                afterBackupCmdRun = config.AfterbackupCmdRun;
                quitJobIfFail = config.QuitJobIfFail;
                preBackupDestination = config.preBackupDestination;
                postBackupDestination = config.postBackupDestination;

                #pragma warning disable 612
                preProcess = config.preProcess;
                postProcess = config.postProcess;
                preProcessSqlFilename = config.preProcessSqlFilename;
                postProcessSqlFilename = config.postProcessSqlFilename;
                preProcessExeFilename = config.preProcessExeFilename;
                postProcessExeFilename = config.postProcessExeFilename;
                preProcessIgnoreExitCode = config.preProcessIgnoreExitCode;
                olrEnabled = config.olrEnabled;
                #pragma warning restore 612

                CloudConfig = config.CloudConfig;
                AzureConfig = config.AzureConfig;
		        BackupFileType = config.BackupFileType;
                portno = config.PortNo;
            }
			else
			{
				this.operationType = operationType;
                this.operationConfigGuid = Guid.NewGuid();
				sendStatus = true;
				backupType = BackupType.Full;
                this.backupDestinationType = BackupDestinationType.FilesystemSingle;
                this.stripedBackupFiles = new List<string>();
                this.tsmStripedLowLevels = new List<string>();
				databaseFiles = new List<DatabaseFile>();
				securityModel = SecurityModel.Integrated;
				encryptionType = EncryptionType.None;
                EncryptionOptionName = string.Empty;
			    EncryptionOptionType = EncryptionOptionType.None;
				storageType = StorageDevice.Disk;
				storageProvider = StorageDeviceProvider.TSM;
				storageConfigOptions = new Hashtable();
				// The host defaults to the local machine name in upper case, matching the upper
				// casing done by SqlServerName and InstanceName.
				backupServer = Environment.MachineName.ToUpper();
                mailto = new List<string>();
                policyGuid = Guid.Empty;
                logShippingFolder = string.Empty;
                crossBladeEnabled = true;
                // Both flags default to true for a new config. Fields marked OptionalField instead
                // take the type default (false, null, 0) when older serialized data lacks them.
                ioRetrySettings = IoErrorRetrySettings.Default;
                logins = new List<LoginInfo>();
                pageCleanupEnabled = true;
			}

            // update mailaddress to lowercase before save the object to xml
            // every thing will be convert to lower case and then every comparison will be easier and faster.
            UpdateAllMailAddressToLowerCase();
        }


	    #endregion

        #region [==================== Public Properties ====================]

        /// <summary>Determines the OperationConfig portno for DB restore.</summary>
        public int PortNo
        {
            get { return portno; }
            set { portno = value; }
        }

        /// <summary>Gets the Guid identifier of this operation.</summary>
		public Guid OperationConfigGuid
		{
			get { return operationConfigGuid; }
		}

		/// <summary>The type of operation this objects represents.</summary>
		/// <remarks>Get or set the type of operation this objects represents.</remarks>
		public OperationType OperationType
		{
			get { return operationType; }
			set { operationType = value; }
		}

		/// <summary>The source SQL Server instance the operation is performed on.</summary>
		/// <remarks>Get or set the source SQL Server instance the operation is performed on.</remarks>
		public string InstanceName
		{
			get { return sqlServerInstanceName; }
		    set
		    {
		        // Instance names are stored upper case. An empty string is stored as null, so
		        // SqlServerName then yields the bare host.
		        if (!string.IsNullOrEmpty(value))
                    sqlServerInstanceName = value.ToUpper();
                else
		            sqlServerInstanceName = null;
		    }
		}

        public string VDBFileLocation
        {
            get { return vdbFileLocation; }
            set
            {
                // An empty location is normalised to null, so callers only need a null check.
                if(!string.IsNullOrEmpty(value))
                    vdbFileLocation = value;
                else
                    vdbFileLocation = null;
            }
        }

        public bool? SqlServerCaseSensitive
        {
            get { return sqlServerCaseSensitive; }
            set { sqlServerCaseSensitive = value; }
        }
        /// <summary>The SQL Server instance name formatted for SQL Server connections.</summary>
		/// <remarks>Get the SQL Server server name formatted for SQL Server connections.</remarks>
		public string SqlServerName
		{
			get
			{
                // backupServer must be non-null here, or ToUpper throws. Examples: host "srv",
                // instance "inst", port 0 gives "SRV\INST". With port 1500 it gives
                // "SRV\INST,1500". An all-digit instance "1433" gives "SRV,1433". An instance
                // starting with "," is appended with no separator.
                StringBuilder serverBuilder = new StringBuilder(backupServer.ToUpper());
				if (sqlServerInstanceName != null)
				{
                    // Might be a port if it's all integers
				    int port;
				    // An all-digit instance is treated as a TCP port, so the separator is a comma
				    // rather than a backslash.
				    if (int.TryParse(sqlServerInstanceName.ToString(), out port))
				    {
				        serverBuilder.Append(",");
				    }
				    else if (!sqlServerInstanceName.StartsWith(","))
				    {
                        serverBuilder.Append(@"\");                        
				    }
                    // A non-zero PortNo is appended after the instance with a comma.
                    if (portno!=0) {
                        serverBuilder.Append(sqlServerInstanceName.ToUpper()+","+PortNo);
                    }
                    else
                    {
                        serverBuilder.Append(sqlServerInstanceName.ToUpper());
                    }
				}
				return serverBuilder.ToString();
			}
		}

		/// <summary>The name of the database to backup or restore.</summary>
		/// <remarks>For VDB operations if null SQLsafe will apply a target database name automatically.</remarks>
		public string DatabaseName
		{
			get { return databaseName; }
			set { databaseName = value; }
		}

	    /// <summary>Full path/UNC name of the file the backup is written to or the file containing the backup to restore from.</summary>
		/// <remarks>This is the full path/UNC name of the file that will contain the backup to restore or the name of the file to create that will contain the backup.</remarks>
		public string BackupFilename
		{
			get { return backupFilename; }
            set { backupFilename = value; }
		}

        /// <summary>Keeps the change data capture while recovering the backup without creating undo file and recovery.</summary>
        public bool KeepCdc
        {
            get { return keepCdc; }
            set { keepCdc = value; }
        }

		/// <summary>An array of the individual file names will make up a striped backup.</summary>
		/// <remarks>When BackupFilename is null this is used to generate the full SQL Server format filename string.</remarks>
        public List<string> StripedBackupFiles
		{
			get { return stripedBackupFiles; }
		}

		/// <summary>This indicates what kind of backup is/was to be done by the operation, full, log or differential.</summary>
		/// <remarks>Get the type of database backup this operation is used for, full, log, differential, etc.</remarks>
		public BackupType BackupType
		{
			get { return backupType; }
			set { backupType = value; }
		}

        public BackupDestinationType BackupDestinationType
        {
            get { return backupDestinationType; }
            set { backupDestinationType = value; }
        }

	    public bool NativeRestore { get; set; }

        public bool SafeRestore { get; set; }

        public string NativeRestoreFile { get; set; }

		/// <summary>Gets or sets the database recovery mode after the operation completes.</summary>
		/// <remarks>Gets of sets the recovery mode seen in the database after the database restore operation completes.</remarks>
		public RecoveryMode RecoveryMode
		{
			get { return recoveryMode; }
			set { recoveryMode = value; }
		}

		/// <summary>The file name used with restore operations when the recovery mode is standby, undo file.</summary>
		/// <remarks>Gets or sets the file name to use of the recovery mode is standby.</remarks>
		public string UndoFilename
		{
			get { return undoFilename; }
			set { undoFilename = value; }
		}

        /// <summary>An array of file information about the location of the individual database files on disk.</summary>
		public virtual List<DatabaseFile> DatabaseFiles
		{
			get { return databaseFiles; }
			set { databaseFiles = value; }
		}

		/// <summary>Gets or sets the security model used when accessing the database instance to perform the operation.</summary>
		public SecurityModel SecurityModel
		{
			get { return securityModel; }
			set { securityModel = value; }
		}

		/// <summary>The user to use to connect the SQL Server database instance to perform the operation.</summary>
		/// <remarks>Gets or sets the user to use to connect the SQL Server instance to perform the operation.</remarks>
		public string SqlServerUsername
		{
			get { return sqlServerUsername; }
			set { sqlServerUsername = value; }
		}

		/// <summary>The password to use to connect the SQL Server database instance to peform the operation.</summary>
		/// <remarks>Gets or sets the password to use to connect the SQL Server instance to perform the operation.</remarks>
		public string SqlServerPassword
		{
		    // The field always holds ciphertext. The getter decrypts on every read and the setter
		    // encrypts with the current FIPS setting, so the FIPS flag must be set before
		    // assigning the secret or the flag setter must re-encrypt it.
		    get { return EncryptionHelper.QuickDecrypt(sqlServerPassword); }
            set { sqlServerPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired); }
		}

	    /// <summary>Encryption Private Key</summary>
        /// <remarks>Encryption Private Key</remarks>
        public string EncryptionPrivateKey
	    {
            get { return EncryptionHelper.QuickDecrypt(encryptionPrivateKey); }
            set { encryptionPrivateKey = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired); }
	    }

		/// <summary>The type of encryption to use with this operation, none or one of the supported SQLsafe algorithms.</summary>
		/// <remarks>Sets or gets the type of encryption to use with this backup and restore operation.</remarks>
		public EncryptionType EncryptionType
		{
			get { return encryptionType; }
			set { encryptionType = value; }

		}

        public EncryptionOptionType EncryptionOptionType
        {
            get;set;
        }

        public string EncryptionOptionName
        {
            get;set;
        }

        public bool IsEncryptedBackup
        {
            get 
            {
                return EncryptionType != EncryptionType.None;
            }
        }

		/// <summary>Gets or sets the host name of the SQL Server where the database is to be backup or restored.</summary>
		public string HostName
		{
			get { return backupServer; }
			set { backupServer = value; }
		}

		/// <summary>Gets or sets the Windows domain and user name under which SQLsafe engines will run.</summary>
		public string WindowsUsername
		{
			get { return windowsUsername; }
			set { windowsUsername = value; }
		}

		/// <summary>Gets or sets the Windows user password of the user specified by the user name property WindowsUsername.</summary>
		public string WindowsPassword
		{
			get { return EncryptionHelper.QuickDecrypt(windowsPassword); }
			set { windowsPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired); }
		}

		/// <summary>The type of backup device doing the backup or restore, disk or tape.</summary>
		/// <remarks>This indicates the type of storage device the backup will be placed on or read from, disk or tape.</remarks>
		public StorageDevice StorageType
		{
			get { return storageType; }
			set { storageType = value; }
		}

        /// <summary>The type of tape backup storage device launched for backups or restores with tape storage devices.</summary>
		/// <remarks>This indicates which type of tape storage device to use when executing restore tape operations.</remarks>
		public StorageDeviceProvider StorageProvider
		{
            get
            {
                return storageProvider;
            }
			set
			{
			    storageProvider = value;
			}
		}

		/// <summary>The collection of storage type provider specific config options.</summary>
		/// <remarks>This is a list of storage provider specific options as key-value pairs.  The value is the value of the option.</remarks>
        public Hashtable StorageConfigOptions
        {
            get { return storageConfigOptions; }
        }

		/// <summary>A string version of the StorageConfigOptions colleciton.</summary>
		/// <remarks>This returns the name/value pair colleciton of the storage config options as a string.</remarks>
        public string StorageConfigOptionsString
        {
            get
            {
                StringBuilder tsmOptionsBuilder = new StringBuilder();
                bool firstOption = true;
                // Macros in bucket and container names use PointInTime when set, otherwise the
                // current time.
                DateTime pitr = DateTime.Now;
                if (PointInTime!=null)
                {
                    pitr = PointInTime.Value;
                }

                // Tape output is "Option=value" pairs joined with '|'. Cloud and Azure return
                // their own config string instead. Any other storage type yields an empty string.
                if (storageType == StorageDevice.Tape)
                {
                    IDictionaryEnumerator tsmOptionEnum = storageConfigOptions.GetEnumerator();
                    while (tsmOptionEnum.MoveNext())
                    {
                        if (!firstOption)
                            tsmOptionsBuilder.Append('|');

                        Tape.TSM.TSMOption option = (Tape.TSM.TSMOption)tsmOptionEnum.Key;
                        // The owner password is never written into the options string.
                        if (option == Tape.TSM.TSMOption.ClientOwnerPassword)
                        {
                            continue;
                        }
                        if (option == Tape.TSM.TSMOption.LowLevel)
                        {
                            // For striped TSM backups, and for tape restores with known low
                            // levels, the single LowLevel value is replaced by the striped list
                            // joined with commas. For example, ["a","b","c"] gives
                            // "LowLevel=a,b,c".
                            if (BackupDestinationType == BackupDestinationType.TSMStriped ||
                                (StorageType == StorageDevice.Tape && OperationType == OperationType.Restore && TsmStripedLowLevels != null && TsmStripedLowLevels.Count > 0))
                            {
                                // T-SQL Backup: don't include the low-level names in the startup config options
                                // SQLsafeOLR restore: startup engine needs a value in LowLevel option to make the TSM session to query the objects to determine the number of backup files
                                tsmOptionsBuilder.Append("LowLevel=");
                                for (int i = 0; i < TsmStripedLowLevels.Count; i++)
                                {
                                    if (i < TsmStripedLowLevels.Count - 1)
                                    {
                                        tsmOptionsBuilder.AppendFormat("{0}{1}", TsmStripedLowLevels[i], ',');
                                    }
                                    else
                                    {
                                        tsmOptionsBuilder.Append(TsmStripedLowLevels[i]);
                                    }
                                }
                                firstOption = false;
                                continue;
                            }
                        }

                        // Null option values are skipped, but the separator state still advances.
                        if (tsmOptionEnum.Value != null) {
                            tsmOptionsBuilder.AppendFormat("{0}={1}", option, tsmOptionEnum.Value);
                        }
						if (firstOption)
							firstOption = false;
					}
				}

				// The macro-expanded name is written into CloudConfig only for its ToString, then
				// the stored template is put back, so each read expands it anew. CloudConfig must
				// be non-null for cloud storage. The same applies to AzureConfig below.
				if (storageType == StorageDevice.Cloud)
				{
					string bucketName = CloudConfig.BucketName;
					// apply common macros to bucket name
					CloudConfig.BucketName = FilenameMacro.Apply(CloudConfig.BucketName, databaseName, SqlServerName, BackupType, PolicyGuid, pitr);
					string cloudOptions = CloudConfig.ToString();
					CloudConfig.BucketName = bucketName;
                    return cloudOptions;
				}

				if (storageType == StorageDevice.Azure)
				{
					string containerName = AzureConfig.ContainerName;
					// apply common macros to container name
					AzureConfig.ContainerName = FilenameMacro.Apply(AzureConfig.ContainerName, databaseName, SqlServerName, BackupType, PolicyGuid, pitr);
					string azureOptions = AzureConfig.ToString();
					AzureConfig.ContainerName = containerName;
                    return azureOptions;
				}

                return tsmOptionsBuilder.ToString();
            }
        }

		/// <summary>Determines if engines give status back on their progress.</summary>
		/// <remarks>Indicates if engines doing this operation should report back progrssive status.</remarks>
		public bool SendStatus
		{
			get { return sendStatus; }
			set { sendStatus = value; }
		}

		/// <summary>Sets or gets the engine thread priority defined for operation the operation.</summary>
		/// <remarks>This property sets or gets the defined thread priority of the engine processes as they do their backup and restore operations.</remarks>
		public ThreadPriority? EngineThreadPriority
		{
			get { return engineThreadPriority; }
			set
			{
				engineThreadPriority = value;
				// Only Normal, BelowNormal, Lowest or null are accepted. The value is assigned
				// before the check, so the rejected priority is already stored when the exception
				// is thrown.
				if (engineThreadPriority == ThreadPriority.Highest || engineThreadPriority == ThreadPriority.AboveNormal)
					throw new SQLsafeException("OperationConfig: Engine thread priority must be Normal, BelowNormal, or Lowest.");
			}
		}
        public bool CrossBladeEnabled
        {
            get { return crossBladeEnabled; }
            set { crossBladeEnabled = value; }
        }
        
        /// <summary>Sets or gets whether tlog clean up is enabled</summary>
        public bool PageCleanupEnabled
        {
            get { return pageCleanupEnabled; }
            set { pageCleanupEnabled = value; }
        }

		/// <summary>Indicates if the native T-SQL checksum option should be used with this operation.</summary>
		/// <remarks>If TRUE, this option causes the databases or log backup engine to use the standard Microsoft T-SQL API option to StopOnError and FormatMedia.</remarks>
		public bool SqlChecksum
		{
			get { return sqlChecksum; }
			set { sqlChecksum = value; }
		}

		/// <summary>Indicates if the native T-SQL continue after error option should be used with this operation.</summary>
		/// <remarks>If TRUE, this option causes the databases or log backup engine to use the standard Microsoft T-SQL API optoin ContinueAfterError to IGNORE_IO_ERROR.</remarks>
		public bool SqlContinueAfterError
		{
			get { return sqlContinueAfterError; }
			set { sqlContinueAfterError = value; }
		}

		/// <summary>Determine if read-write filegroups can be restored with a partial read-write restore.</summary>
		/// <remarks>When TRUE, any read-write filegroups can be restored with a partial database restore, otherwise only read-only filegroups can be restored.</remarks>
		public bool SqlReadWriteFilegroups
		{
			get { return sqlReadWriteFilegroups; }
			set { sqlReadWriteFilegroups = value; }
		}

		/// <summary>A string of mail to email addresses.</summary>
		/// <remarks>This setting is a comma delimited list of email addresses to get an email progress report to via SMTP.</remarks>
		public List<string> MailTo
		{
			get { return mailto; }
		}

		public int VdiNumberOfBuffers
		{
			get { return vdiNumberOfBuffers; }
			set { vdiNumberOfBuffers = value; }
		}

        public Guid PolicyGuid
        {
            get { return policyGuid; }
            set { policyGuid = value; }
        }

        public decimal CheckPointLsn
        {
            get { return checkPointLsn; }
            set { checkPointLsn = value; }
        }

        public bool UseTempBackupFilename
        {
            get { return useTempBackupFilename; }
            set { useTempBackupFilename = value; }
        }

        /// <remarks>Set this to TRUE if operation is part of a log shipping job.</remarks>
        public bool IsLogShippingOperation
        {
            get { return isLogShippingOperation; }
            set { isLogShippingOperation = value; }
        }

        /// <remarks>Set this to TRUE if operation is part of a restore job.</remarks>
        public bool IsRestorePolicyOperation
        {
            get { return isRestorePolicyOperation; }
            set { isRestorePolicyOperation = value; }
        }

        /// <remarks>Set this to TRUE if operation is part of an Instant Restore job.</remarks>
        public bool IsInstantRestoreOperation
        {
            get { return isInstantRestoreOperation; }
            set { isInstantRestoreOperation = value; }
        }

        /// <remarks>Set this to TRUE if operation is part of a VDB job.</remarks>
        public bool IsVirtualDatabaseOperation
        {
            get { return isVirtualDatabaseOperation; }
            set { isVirtualDatabaseOperation = value; }
        }

        /// <remarks>Sets or gets the VDB operation type</remarks>
        public int VDBOperationType
        {
            get { return vdbOperationType; }
            set { vdbOperationType = value; }
        }

        /// <summary>Determines if an OperationConfig containing an encrypted field requires FIPS.</summary>
        public bool InternalFipsEncryptionRequired
        {
            get { return internalFipsEncryptionRequired; }
            set
            {
                // Changing the FIPS mode re-encrypts each stored secret. The field is updated
                // first, so the getter decrypts the old ciphertext and the setter encrypts it
                // again under the new mode. Empty secrets are skipped, and setting the same value
                // does nothing.
                if (internalFipsEncryptionRequired != value)
                {
                    internalFipsEncryptionRequired = value;
                    // reset the values so they get encrypted correctly
                    if (!string.IsNullOrEmpty(sqlServerPassword))
                    {
                        string password = SqlServerPassword;
                        SqlServerPassword = password;
                    }
                    if (!string.IsNullOrEmpty(windowsPassword))
                    {
                        string password = WindowsPassword;
                        WindowsPassword = password;
                    }
                    if (!string.IsNullOrEmpty(encryptionPrivateKey))
                    {
                        string privateKey = EncryptionPrivateKey;
                        EncryptionPrivateKey = privateKey;
                    }
                }
            }
        }

        /// <summary>Sets or gets the log shipping destination folder</summary>
        public string LogShippingFolder
        {
            get { return logShippingFolder; }
            set { logShippingFolder = value; }
        }

        /// <summary>Sets or gets the IO retry settings</summary>
        public IoErrorRetrySettings IoRetrySettings
        {
            // A null value, including one missing from older serialized data, reads as Disabled.
            // The setter maps null to Disabled as well.
            get { return ioRetrySettings ?? IoErrorRetrySettings.Disabled; }
            set { ioRetrySettings = value ?? IoErrorRetrySettings.Disabled; }
        }

        /// <summary>Sets or gets the Azure retry settings</summary>
        public AzureRetrySettings RetrySettingsForAzureBlob
        {
            get { return retrySettingsForAzureBlob; }
            set { retrySettingsForAzureBlob = value; }
        }

		/// <summary>Sets or gets the logins of the operation</summary>
		public List<LoginInfo> Logins
        {
            get { return logins; }
			set { logins = value; }
        }

        /// <summary>Include Logins while doing the restore</summary>
        public bool IncludeLogins
        {
            get { return includeLogins; }
            set { includeLogins = value; }
        }

        /// <summary>Report TLog</summary>
        public bool ReportTLog
        {
            get { return reportTLog; }
            set { reportTLog = value; }
        }

        /// <summary>Insert transaction logs starting after the point in time restore point is reached</summary>
        public DateTime? PointInTime
        {
            get { return pointInTime; }
            set { pointInTime = value; }
        }

        public bool VdbAgain
        {
            get { return vdbAgain; }
            set { vdbAgain = value; }
        }

        public Guid NextOperationConfigGuid
        {
            get { return nextOperationConfigGuid; }
			set { nextOperationConfigGuid = value; }
        }

        public Guid AvailabilityGroupDatabaseId
        {
            get { return availabilityGroupDatabaseId; }
            set { availabilityGroupDatabaseId = value; }
        }

        /// <summary>Get and Set current cloud config</summary>
        /// <remarks>Collect cloud information.</remarks>
        /// <returns>The current cloud config.</returns>

        public CloudConfig CloudConfig { get; set; }

        public AzureConfig AzureConfig { get; set; }

        public BackupFileType BackupFileType { get; set; }

        public bool IsSQLServerBackupSupported { get; set; }

        public bool BeforebackupCmdRun
        {
            get{return beforeBackupCmdRun;}
            set { beforeBackupCmdRun = value; }
        }
        public bool AfterbackupCmdRun
        {
            get { return afterBackupCmdRun; }
            set { afterBackupCmdRun = value; }
        }
        public bool QuitJobIfFail
        {
            get { return quitJobIfFail; }
            set { quitJobIfFail = value; }
        }

        public string PreBackupDestination
        {
            get { return preBackupDestination; }
            set { preBackupDestination = value; }
        }
        public string PostBackupDestination
        {
            get { return postBackupDestination; }
            set { postBackupDestination = value; }
        }

        public string ManagementServer
        {
            get { return managementServer; }
            set { managementServer = value; }
        }

        public string PreviousVersion
        {
            get { return previousVersion; }
            set { previousVersion = value; }
        }

        /// <summary>Indicates if an engine process is doing an automated agent upgrade via status messages</summary>
        /// <remarks>Will be set manually if the engine is doing an updgrade agnet operation.</remarks>
        public bool IsUpgradeAgent
        {
            get { return isUpgradeAgent; }
            set { isUpgradeAgent = value; }
        }

        #endregion

		#region [==================== Public Static Methods ====================]

		/// <summary>Fixes up the indicated fields to print multi/legacy configuration information</summary>
		/// <param name="config">DB, LSOperationConfig or VirtualDatabaseConfig object to check configuration with</param>
		/// <param name="version">Must contain current copy of SQLsafe CoreService version</param>
		/// <param name="backwardOnly">used to decide if different levels of settings should be returned.</param>
		/// <param name="fipsEnabled">used to decide if fips settings should be used, if they are available.</param>
		public static bool FixupCompatibleSettings(IBackupConfig config, Version version, bool backwardOnly, bool fipsEnabled)
		{
			// Brings compression and encryption in line with what the target agent version
			// understands. Returns true only if either value was changed, so callers can tell
			// whether to save.
			bool changed = false;
			CompressionLevel level = GetCompatibleCompressionLevel(config.CompressionLevel, version, backwardOnly);
		    if (config.CompressionLevel != level)
		    {
		        config.CompressionLevel = level;
		        changed = true;
		    }
		    EncryptionType encryption = GetCompatibleEncryptionType(config.EncryptionType, version, backwardOnly, fipsEnabled);
		    if (config.EncryptionType != encryption)
		    {
		        config.EncryptionType = encryption;
		        changed = true;
		    }
		    return changed;
		}

		/// <summary>Gets a compatible compression level setting.</summary>
		/// <param name="level">Compression Level to convert</param>
		/// <param name="version">Version to use when doing conversion</param>
		/// <param name="backwardOnly">indicates if ONLY backward compression levels should be returned, pre-Leda.</param>
		public static CompressionLevel GetCompatibleCompressionLevel(CompressionLevel level, Version version, bool backwardOnly)
		{
			// Agents with pre-Leda compression get the new level names mapped back to legacy
			// algorithms. For example, LEVEL2 becomes ZlibFast and DEFAULT becomes
			// AdaptiveNRVSpeed. Unmapped values pass through unchanged.
			if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, version))
			{
				switch (level)
				{
					case CompressionLevel.DEFAULT:
						return CompressionLevel.AdaptiveNRVSpeed;
					case CompressionLevel.AdaptivePIDSize:
						return CompressionLevel.AdaptiveNRVSize;
					case CompressionLevel.LEVEL1:
						return CompressionLevel.NRV;
					case CompressionLevel.LEVEL2:
						return CompressionLevel.ZlibFast;
					case CompressionLevel.LEVEL3:
						return CompressionLevel.ZlibSmall;
					case CompressionLevel.LEVEL4:
						return CompressionLevel.Bzip2;
					default:
						return level;
				}
			}

			// Newer agents get legacy algorithms mapped forward to levels, unless backwardOnly is
			// set. For example, Bzip2 becomes LEVEL4 and AdaptiveNRVSize becomes DEFAULT.
			// AdaptiveNRVSpeed is not listed, so it passes through unchanged.
			if (!backwardOnly)
			{
				switch ((int) level)
				{
					case (int) CompressionLevel.NRV:
						return CompressionLevel.LEVEL1;

					case (int) CompressionLevel.ZlibFast:
						return CompressionLevel.LEVEL2;

				    case (int) CompressionLevel.ZlibSmall:
				        return CompressionLevel.LEVEL3;

					case (int) CompressionLevel.Bzip2:
						return CompressionLevel.LEVEL4;

					case (int) CompressionLevel.AdaptiveNRVSize:
						return CompressionLevel.DEFAULT;

					case (int) CompressionLevel.AdaptivePIDSize:
						return CompressionLevel.AdaptivePIDSize;
				}
			}
			return level;
		}

		/// <summary>Gets a compatible encryption type setting and indicates if version and state supports FIPS.</summary>
		/// <param name="type">Encryption type to convert</param>
		/// <param name="version">Version to use when doing conversion</param>
		/// <param name="backwardOnly">indicates if ONLY backward encryption types should be returned, pre-Leda.</param>
		/// <param name="fipsEnabled">True if FIPS will be used in the encryption otherwise false</param>
		public static EncryptionType GetCompatibleEncryptionType(EncryptionType type, Version version, bool backwardOnly, bool fipsEnabled)
		{
			// For pre-Leda agents, every AES variant collapses to 128-bit CAPI. The ATLAS variant
			// is used only when the version supports FIPS-compliant encryption and FIPS is
			// enabled. Other types pass through.
			if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, version))
			{
				switch (type)
				{
					case EncryptionType.AES_128_CAPI:
					case EncryptionType.AES_128_CAPI_ATLAS:
					case EncryptionType.AES_128_SAFE:
					case EncryptionType.AES_256_SAFE:
					case EncryptionType.AES_256_CAPI:
						if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, version) && fipsEnabled)
							return EncryptionType.AES_128_CAPI_ATLAS;
						else
							return EncryptionType.AES_128_CAPI;

					default:
						return type;
				}
			}
			else
			{
				// For newer agents, FIPS selects the CAPI variant and otherwise the SAFE variant,
				// at the same key size. Note that RC2, DES and TripleDES are upgraded to AES-128
				// here.
				if (!backwardOnly)
				{
					switch (type)
					{
						case EncryptionType.AES_128_CAPI:
						case EncryptionType.RC2_40_CAPI:
						case EncryptionType.DES_56_CAPI:
						case EncryptionType.TripleDES_CAPI:
						case EncryptionType.AES_128_CAPI_ATLAS:
						case EncryptionType.AES_128_SAFE:
							if (fipsEnabled)
								return EncryptionType.AES_128_CAPI;
							else
								return EncryptionType.AES_128_SAFE;

						case EncryptionType.AES_256_SAFE:
						case EncryptionType.AES_256_CAPI:
							if (fipsEnabled)
								return EncryptionType.AES_256_CAPI;
							else
								return EncryptionType.AES_256_SAFE;

						default:
							return type;
					}
				}
			}
			return type;
		}

		/// <summary>Gets a compatible thread setting given the version and setting</summary>
		/// <param name="threads">Thread setting to convert</param>
		/// <param name="version">Version to use when doing conversion</param>
		/// <param name="backwardOnly">indicates if ONLY backward thread compression levels should be returned, pre-Leda.</param>
		public static int GetCompatibleThreadSetting(int threads, Version version, bool backwardOnly)
		{
			// A thread count of 0 means automatic and 3 is the engine default. Newer agents get 3
			// turned into 0 unless backwardOnly is set. Agents without automatic threading get 0
			// turned into 3. Other counts pass through.
			if (SQLsafeVersion.IsFeatureSupported(ProductFeature.AutomaticCompressionThreadSetting, version))
			{
				if (!backwardOnly)
				{
					if (threads == 3) // engine default
						return 0; // automatic
				}
			}
			else
			{
				if (threads == 0) // automatic
					return 3;     // engine default
			}
			return threads;
		}

		/// <summary>Return the specified filename after applying any SQLsafe supported filename macros to the filename.</summary>
		/// <param name="filename">The filename or parameter with filename macros to process.</param>
		/// <param name="ordinal">The backup file filename (this is the 'n of three' for example) sequence number used when applying the file name macro to this filename.</param>
		/// <param name="total">The total number of backup files (this is the 'of three' in 'n of three' for example).</param>
		/// <returns>Return the filename with all filename macros replaced with their string equivalents based current settings.</returns>

        public string ApplyFilenameMacro(string filename, int ordinal, int total)
        {
            // Uses the current time, so repeated calls can produce different names when the macros
            // include time parts.
            return FilenameMacro.Apply(filename, DateTime.Now, ordinal, total, DatabaseName, SqlServerName, BackupType, policyGuid);
        }

        /// <summary>Gets SQL Server connection info from the InstanceName and authentication information in this operation config.</summary>
        /// <returns>SQL Server connection info needed to connect to the SQL Server instance specified in the InstanceName proeprty, using the security model and credentials in this config.</returns>
        public SqlServerConnectionInfo GetConnectionInfo()
        {
            // Integrated security ignores the stored username and password. Any other model
            // connects with SQL authentication using the decrypted password.
            if (SecurityModel == SecurityModel.Integrated)
                return new SqlServerConnectionInfo(SqlServerName, SqlServerAuthToken.DefaultIntegrated);
            return new SqlServerConnectionInfo(SqlServerName, new SqlServerAuthToken(SqlServerUsername, SqlServerPassword, SecurityModel.User));
        }

        #endregion

        #region [==================== Public Methods ====================]

        /// <summary>Gets the string report of this object.</summary>
		/// <returns>Returns the script that would be used to run the engine for the opertion being done.</returns>
		public override string ToString()
		{
			// The text is the engine script produced by the derived class.
			return GetScript();
		}

	    #endregion

        #region [==================== Private Methods ====================]

        /// <summary>Updates all mail addresses to lowercase</summary>
        private void UpdateAllMailAddressToLowerCase()
        {
            if (mailto != null)
            {
                for (int i = 0; i < mailto.Count; i++)
                {
                    // Mail addresses are kept lower case so comparisons can be ordinal.
                    mailto[i] = mailto[i].ToLower();
                }
            }
        }

        #endregion
    }
}
