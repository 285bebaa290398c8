using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Base type for every status message. It is binary-serialized, so any field added later needs
    /// [OptionalField] or older payloads will fail to load.
    /// </summary>
    [Serializable]
    public abstract class OperationStatus
    {
        protected OperationStatusCode statusCode;
        [OptionalField]
        protected DateTime createdDateTime = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the status code of this status information.
        /// </summary>
        /// <value>The status code of this status information.</value>
        public OperationStatusCode StatusCode
        {
            get { return statusCode; }
            set { statusCode = value; }
        }

        public virtual bool Expired
        {
            get { return false; }
        }

        public DateTime Created
        {
            get { return createdDateTime; }
        }

        /// <summary>
        /// Cuts a string to at most maxLength characters and passes null through unchanged. For
        /// example, a 300-character name with a limit of 255 keeps its first 255 characters.
        /// </summary>
        protected static string TruncateToMaxLength(string theValue, int maxLength)
        {
            if (theValue == null)
            {
                return theValue;
            }
            else
            {
                if (theValue.Length > maxLength)
                {
                    return theValue.Substring(0, maxLength);
                }
                else
                {
                    return theValue;
                }
            }
        }

        [OnDeserialized]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // DateTime did not used to be serialized. Just use now for these situations.
            if (createdDateTime == DateTime.MinValue)
                createdDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Cancelled and Skipped count as warnings here, yet IsErrorStatus treats them as errors,
        /// so the two helpers are not interchangeable.
        /// </summary>
        public static OperationStatusLevel GetStatusLevel(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.Success:
                    return OperationStatusLevel.Success;
                case OperationStatusCode.Cancelled:
                case OperationStatusCode.Skipped:
                case OperationStatusCode.SuccessWithWarning:
                    return OperationStatusLevel.Warning;
                case OperationStatusCode.Error:
                case OperationStatusCode.Missed:
                case OperationStatusCode.Halted:
                    return OperationStatusLevel.Error;
                case OperationStatusCode.None:
                    return OperationStatusLevel.Info;
                default:
                    return OperationStatusLevel.Unknown;
            }
        }

        /// <summary>
        /// Lower rank means a worse outcome: Error is 0 and None is 101. Codes that are not listed
        /// return their numeric value, which can fall into either band.
        /// </summary>
        public static int RankOperationStatusCode(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.None:
                    return 101;

                case OperationStatusCode.Queued:
                    return 100;

                case OperationStatusCode.Processing:
                    return 99;

                case OperationStatusCode.Processing2:
                    return 98;

                case OperationStatusCode.Success:
                    return 97;

                case OperationStatusCode.SuccessWithWarning:
                    return 96;

                case OperationStatusCode.Skipped:
                    return 4;

                case OperationStatusCode.Cancelled:
                    return 3;

                case OperationStatusCode.Missed:
                    return 2;

                case OperationStatusCode.Halted:
                    return 1;

                case OperationStatusCode.Error:
                    return 0;

                default:
                    return (int) code;
            }
        }

        public static bool IsErrorStatus(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.Error:
                case OperationStatusCode.Cancelled:
                case OperationStatusCode.Skipped:
                case OperationStatusCode.Missed:
                case OperationStatusCode.Halted:
                    return true;

                default:
                    return false;
            }
        }

        public static bool IsSuccessStatus(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.Success:
                case OperationStatusCode.SuccessWithWarning:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Queued and Processing count as pending. Processing2 and None do not.
        /// </summary>
        public static bool IsPendingStatus(OperationStatusCode code)
        {
            switch (code)
            {
                case OperationStatusCode.Queued:
                case OperationStatusCode.Processing:
                    return true;

                default:
                    return false;
            }
        }

        public abstract override string ToString();
    }

    /// <summary>
    /// Status sent when an operation starts. The constructor leaves the status at Processing; the
    /// queued subclass overrides it.
    /// </summary>
    [Serializable]
    public class StartOperationStatus : OperationStatus, IOperationStatus
    {
        public StartOperationStatus()
        {
            databaseFiles = new List<DatabaseFile>();
            stripedBackupFiles = new List<string>();
            tsmStripedFiles = new List<string>();
            mirroredBackupFiles = new List<string>();
            // This is the default that QueueOperationStatus replaces with Queued after the base
            // constructor runs.
            statusCode = OperationStatusCode.Processing;
            policyGuid = Guid.Empty;
            backupSize = 0;
            script = "";
        }

        [OnDeserialized]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // need to convert null non-guids to our empty value
            if (mirroredBackupFiles == null)
            {
                mirroredBackupFiles = new List<string>();
            }
            if (retrySettings == null)
            {
                retrySettings = IoErrorRetrySettings.Disabled;
            }

            // Older payloads have no backup size, so the database size stands in for it. This only
            // works if databaseSize has already been deserialized, which is the case by the time
            // OnDeserialized runs.
            if (!backupSize.HasValue)
            {
                backupSize = databaseSize;
            }
        }

        private string serverName;

        [Obsolete("", true)]
        private Guid operationConfigGuid = Guid.Empty;

        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        /// <value>The name of the server.</value>
        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        private string serverOS;

        /// <summary>
        /// Gets or sets the server OS.
        /// </summary>
        /// <value>The server OS.</value>
        public string ServerOS
        {
            get { return serverOS; }
            set { serverOS = value; }
        }

        private int serverNumCPUs;

        /// <summary>
        /// Gets or sets the server num CP us.
        /// </summary>
        /// <value>The server num CP us.</value>
        public int ServerNumCPUs
        {
            get { return serverNumCPUs; }
            set { serverNumCPUs = value; }
        }

        private long serverMemoryAmount;

        /// <summary>
        /// Gets or sets the server memory amount.
        /// </summary>
        /// <value>The server memory amount.</value>
        public long ServerMemoryAmount
        {
            get { return serverMemoryAmount; }
            set { serverMemoryAmount = value; }
        }

        private string instanceName;

        /// <summary>
        /// Gets or sets the name of the instance.
        /// </summary>
        /// <value>The name of the instance.</value>
        public string InstanceName
        {
            // The stored value is kept whole. Only readers see the capped length, so an over-long
            // name survives a round trip through serialization.
            get { return TruncateToMaxLength(instanceName, 255); }
            set { instanceName = value; }
        }

        private SecurityModel instanceSecurityMode;

        /// <summary>
        /// Gets or sets the instance security mode.
        /// </summary>
        /// <value>The instance security mode.</value>
        public SecurityModel InstanceSecurityMode
        {
            get { return instanceSecurityMode; }
            set { instanceSecurityMode = value; }
        }

        private int instanceState;

        /// <summary>
        /// Gets or sets the state of the instance.
        /// </summary>
        /// <value>The state of the instance.</value>
        public int InstanceState
        {
            get { return instanceState; }
            set { instanceState = value; }
        }

        private string instanceVersion;

        /// <summary>
        /// Gets or sets the instance version.
        /// </summary>
        /// <value>The instance version.</value>
        public string InstanceVersion
        {
            get { return instanceVersion; }
            set { instanceVersion = value; }
        }

        private string databaseName;

        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        /// <value>The name of the database.</value>
        public string DatabaseName
        {
            get { return TruncateToMaxLength(databaseName, 128); }
            set { databaseName = value; }
        }

        private long databaseSize;

        /// <summary>
        /// Gets or sets the size of the database.
        /// </summary>
        /// <value>The size of the database.</value>
        public long DatabaseSize
        {
            get { return databaseSize; }
            set { databaseSize = value; }
        }

        [OptionalField]
        private long? backupSize;

        public long BackupSize
        {
            // This falls back to 0 only if no value was ever assigned. The constructor and
            // deserialization normally give it a value.
            get { return backupSize ?? 0; }
            set { backupSize = value; }
        }

        private string databaseOwner;

        /// <summary>
        /// Gets or sets the database owner.
        /// </summary>
        /// <value>The database owner.</value>
        public string DatabaseOwner
        {
            get { return TruncateToMaxLength(databaseOwner, 128); }
            set { databaseOwner = value; }
        }

        private int databaseState;

        /// <summary>
        /// Gets or sets the state of the database.
        /// </summary>
        /// <value>The state of the database.</value>
        public int DatabaseState
        {
            get { return databaseState; }
            set { databaseState = value; }
        }

        private readonly List<DatabaseFile> databaseFiles;

        /// <summary>
        /// Gets the database files.
        /// </summary>
        /// <value>The database files.</value>
        public List<DatabaseFile> DatabaseFiles
        {
            get { return databaseFiles; }
        }

        private string backupFilename;

        /// <summary>
        /// Gets or sets the backup filename.
        /// </summary>
        /// <value>The backup filename.</value>
        public string BackupFilename
        {
            get { return TruncateToMaxLength(backupFilename, 1024); }
            set { backupFilename = value; }
        }

        private readonly List<string> stripedBackupFiles;

        /// <summary>
        /// Gets the striped backup files.
        /// </summary>
        /// <value>The striped backup files.</value>
        public List<string> StripedBackupFiles
        {
            get { return stripedBackupFiles; }
        }

        private readonly List<string> tsmStripedFiles;

        /// <summary>
        /// Gets the TSM striped files.
        /// </summary>
        /// <value>The TSM striped files.</value>
        public List<string> TsmStripedFiles
        {
            get { return tsmStripedFiles; }
        }

        [OptionalField]
        private List<string> mirroredBackupFiles;

        public List<string> MirroredBackupFiles
        {
            get { return mirroredBackupFiles; }
        }

        private Guid backupSetGuid;

        /// <summary>
        /// Gets or sets the backup set GUID.
        /// </summary>
        /// <value>The backup set GUID.</value>
        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        private BackupType backupType;

        /// <summary>
        /// Gets or sets the type of the backup.
        /// </summary>
        /// <value>The type of the backup.</value>
        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        #region Commander Added Properties
        private Enums.BackupDestinationType backupDestinationType;

        /// <summary>
        /// Gets or sets the type of the backup.
        /// </summary>
        /// <value>The type of the backup.</value>
        public Enums.BackupDestinationType BackupDestinationType
        {
            get { return backupDestinationType; }
            set { backupDestinationType = value; }
        }
        #endregion

        private string backupSetName;

        /// <summary>
        /// Gets or sets the name of the backup set.
        /// </summary>
        /// <value>The name of the backup set.</value>
        public string BackupSetName
        {
            get { return TruncateToMaxLength(backupSetName, 128); }
            set { backupSetName = value; }
        }

        private string backupSetDescription;

        /// <summary>
        /// Gets or sets the backup set description.
        /// </summary>
        /// <value>The backup set description.</value>
        public string BackupSetDescription
        {
            get { return TruncateToMaxLength(backupSetDescription, 1024); }
            set { backupSetDescription = value; }
        }

        private int backupSetIndex;

        /// <summary>
        /// Gets or sets the index of the backup set.
        /// </summary>
        /// <value>The index of the backup set.</value>
        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        private Guid operationGuid;

        /// <summary>
        /// Gets or sets the operation GUID.
        /// </summary>
        /// <value>The operation GUID.</value>
        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }

        private CompressionLevel compressionLevelUsed;

        /// <summary>
        /// Gets or sets the compression level used.
        /// </summary>
        /// <value>The compression level used.</value>
        public CompressionLevel CompressionLevelUsed
        {
            get { return compressionLevelUsed; }
            set { compressionLevelUsed = value; }
        }

        /// <summary>
        /// Gets or sets the encryption option name.
        /// </summary>
        /// <value>
        /// The encryption option name.
        /// </value>
        public string EncryptionOptionName { get; set; }

        private EncryptionType encryptionTypeUsed;

        /// <summary>
        /// Gets or sets the encryption level used.
        /// </summary>
        /// <value>The encryption level used.</value>
        public EncryptionType EncryptionTypeUsed
        {
            get { return encryptionTypeUsed; }
            set { encryptionTypeUsed = value; }
        }

        /// <summary>
        /// Gets or sets the encryption option type used.
        /// </summary>
        /// <value>
        /// The encryption option type used.
        /// </value>
        public EncryptionOptionType EncryptionOptionTypeUsed { get; set; }

        private StorageDevice storage;

        /// <summary>
        /// Gets or sets the storage.
        /// </summary>
        /// <value>The storage.</value>
        public StorageDevice Storage
        {
            get { return storage; }
            set { storage = value; }
        }

        private string storageOptions;

        /// <summary>
        /// Gets or sets the storage options.
        /// </summary>
        /// <value>The storage options.</value>
        public string StorageOptions
        {
            get { return storageOptions; }
            set { storageOptions = value; }
        }

        private OperationType operationType;

        /// <summary>
        /// Gets or sets the type of the operation.
        /// </summary>
        /// <value>The type of the operation.</value>
        public OperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        private DateTime startTime;

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        private DateTime? pointInTime;

        /// <summary>
        /// Gets or sets the point in time.
        /// </summary>
        /// <value>The point in time.</value>
        public DateTime? PointInTime
        {
            get { return pointInTime; }
            set { pointInTime = value; }
        }

        private string operationUsername;

        /// <summary>
        /// Gets or sets the operation username.
        /// </summary>
        /// <value>The operation username.</value>
        public string OperationUsername
        {
            get { return operationUsername; }
            set { operationUsername = value; }
        }

        private OperationConfig operationConfig;

        /// <summary>
        /// Gets or sets the operation config.
        /// </summary>
        /// <value>The operation config.</value>
        public OperationConfig OperationConfig
        {
            get { return operationConfig; }
            set { operationConfig = value; }
        }

        private int utcOffset;

        /// <summary>
        /// Gets or sets the UTC offset.
        /// </summary>
        /// <value>The UTC offset.</value>
        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        [Obsolete("", true)]
        private bool olrEnabled = false;

        [OptionalField]
        private bool crossbladeEnabled;

        public bool CrossbladeEnabled
        {
            get { return crossbladeEnabled; }
            set { crossbladeEnabled = value; }
        }

        [OptionalField]
        private Guid policyGuid;

        /// <summary>
        /// Gets or sets the policy GUID.
        /// </summary>
        /// <value>The policy GUID.</value>
        public Guid PolicyGuid
        {
            get { return policyGuid; }
            set { policyGuid = value; }
        }

        [OptionalField]
        private IoErrorRetrySettings retrySettings;

        public IoErrorRetrySettings RetrySettings
        {
            // Null is never exposed. Both the getter and the setter turn null into Disabled.
            get { return retrySettings ?? IoErrorRetrySettings.Disabled; }
            set { retrySettings = value ?? IoErrorRetrySettings.Disabled; }
        }

        [OptionalField]
        private int threadCount;

        public int ThreadCount
        {
            get { return threadCount; }
            set { threadCount = value; }
        }

        [OptionalField]
        private string script;

        public string Script
        {
            get { return script; }
            set { script = value; }
        }

        [OptionalField]
        private bool isDistributionDatabase;

        public bool IsDistributionDatabase
        {
            get { return isDistributionDatabase; }
            set { isDistributionDatabase = value; }
        }

        [OptionalField]
        private bool includeLogins;

        public bool IncludeLogins
        {
            get { return includeLogins; }
            set { includeLogins = value; }
        }

        [OptionalField]
        private bool reportTLog;

        public bool ReportTLog
        {
            get { return reportTLog; }
            set { reportTLog = value; }
        }

        [OptionalField]
        private byte backupVersion;

        public byte BackupVersion
        {
            get { return backupVersion; }
            set { backupVersion = value; }
        }

        [OptionalField]
        private bool backupChecksum;

        public bool BackupChecksum
        {
            get { return backupChecksum; }
            set { backupChecksum = value; }
        }

        [OptionalField]
        private bool suppressPolicyUpdate;

        public bool SuppressPolicyUpdate
        {
            get { return suppressPolicyUpdate; }
            set { suppressPolicyUpdate = value; }
        }

        [OptionalField]
        private Guid availabilityGroupDatabaseId;

        public Guid AvailabilityGroupDatabaseId
        {
            get { return availabilityGroupDatabaseId; }
            set { availabilityGroupDatabaseId = value; }
        }

        [OptionalField]
        private Enums.BackupFileType _fileType;

        public Enums.BackupFileType FileType
        {
            get { return _fileType; }
            set { _fileType = value; }
        }

        /// <summary>
        /// Determines whether [is system database].
        /// </summary>
        /// <returns>If the database is a system database</returns>
        public bool IsSystemDatabase()
        {
            switch (databaseName)
            {
                case "master":
                case "msdb":
                case "tempdb":
                case "model":
                    return true;
            }
            return isDistributionDatabase;
        }

        public override string ToString()
        {
            return string.Format("Status [Type=Start, OperationGuid={0}, StartTime={1}, ServerName={2}, InstanceName={3}, DatabaseName={4}]",
                                 operationGuid, startTime.ToLocalTime(), serverName, instanceName, databaseName);
        }
    }

    /// <summary>
    /// A start status that is still waiting to run. It is distinguished from a started operation
    /// only by its status code and its queued time.
    /// </summary>
    [Serializable]
    public sealed class QueueOperationStatus : StartOperationStatus
    {
        public QueueOperationStatus()
        {
            statusCode = OperationStatusCode.Queued;
        }

        /// <summary>
        /// Gets or sets the queued time.
        /// </summary>
        /// <value>The queued time.</value>
        private DateTime queuedTime;

        public DateTime QueuedTime
        {
            get { return queuedTime; }
            set { queuedTime = value; }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=Queue, OperationGuid={0}, QueuedTime={1}, ServerName={2}, InstanceName={3}, DatabaseName={4}]",
                                 OperationGuid, queuedTime.ToLocalTime(), ServerName, InstanceName, DatabaseName);
        }
    }

    /// <summary>
    /// This class does not derive from StartOperationStatus, so its fields are declared separately
    /// and are not shared.
    /// </summary>
    [Serializable]
    public sealed class UpdateOperationStatus : OperationStatus
    {
        public UpdateOperationStatus()
        {
            databaseFiles = new List<DatabaseFile>();
            backupSize = 0;
        }

        [OnDeserialized]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // need to convert null non-guids to our empty value
            if (databaseFiles == null)
            {
                databaseFiles = new List<DatabaseFile>();
            }

            // Same fallback as in the start status: payloads without a backup size take the
            // database size instead.
            if (!backupSize.HasValue)
            {
                backupSize = databaseSize;
            }
        }

        private Guid backupSetGuid;

        /// <summary>
        /// Gets or sets the backup set GUID.
        /// </summary>
        /// <value>The backup set GUID.</value>
        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        private int backupSetIndex;

        /// <summary>
        /// Gets or sets the index of the backup set.
        /// </summary>
        /// <value>The index of the backup set.</value>
        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        [OptionalField]
        private long databaseSize;

        /// <summary>
        /// Gets or sets the size of the database.
        /// </summary>
        /// <value>The size of the database.</value>
        public long DatabaseSize
        {
            get { return databaseSize; }
            set { databaseSize = value; }
        }

        [OptionalField]
        private long? backupSize;

        public long BackupSize
        {
            get { return backupSize ?? 0; }
            set { backupSize = value; }
        }

        [OptionalField]
        private List<DatabaseFile> databaseFiles;

        /// <summary>
        /// Gets the database files.
        /// </summary>
        /// <value>The database files.</value>
        public List<DatabaseFile> DatabaseFiles
        {
            get { return databaseFiles; }
        }

        [OptionalField]
        private Guid operationGuid;

        /// <summary>
        /// Gets or sets the operation GUID.
        /// </summary>
        /// <value>The operation GUID.</value>
        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }

        // added in SQLsafe 6.0
        [OptionalField]
        private int threadCount;

        public int ThreadCount
        {
            get { return threadCount; }
            set { threadCount = value; }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=Update, OperationGuid={0}]", operationGuid);
        }
    }

    [Serializable]
    public sealed class ProgressOperationStatus : OperationStatus, IOperationStatus, ITemporalStatus
    {
        public ProgressOperationStatus(int progressInterval)
        {
            this.progressInterval = progressInterval;
        }

        private Guid operationGuid;

        /// <summary>
        /// Gets or sets the operation GUID.
        /// </summary>
        /// <value>The operation GUID.</value>
        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }

        private RecoveryMode recoveryMode;

        /// <summary>
        /// Gets or sets the recovery mode.
        /// </summary>
        /// <value>The recovery mode.</value>
        public RecoveryMode RecoveryMode
        {
            get { return recoveryMode; }
            set { recoveryMode = value; }
        }

        private long uncompressedKB;

        /// <summary>
        /// Gets or sets the uncompressed KB.
        /// </summary>
        /// <value>The uncompressed KB.</value>
        public long UncompressedKB
        {
            get { return uncompressedKB; }
            set { uncompressedKB = value; }
        }

        private OperationType operationType;

        /// <summary>
        /// Gets or sets the type of the operation.
        /// </summary>
        /// <value>The type of the operation.</value>
        public OperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        private long compressedKB;

        /// <summary>
        /// Gets or sets the compressed KB.
        /// </summary>
        /// <value>The compressed KB.</value>
        public long CompressedKB
        {
            get { return compressedKB; }
            set { compressedKB = value; }
        }

        public short UncompressedPercentage { get; set; }

        [Obsolete("", true)]
        private long recordsInserted;

        public override bool Expired
        {
            // A progress report goes stale after two reporting intervals. For example, with an
            // interval of 5 seconds it expires once more than 10 seconds have passed since it was
            // created.
            get { return DateTime.UtcNow - createdDateTime > TimeSpan.FromSeconds(progressInterval * 2); }
        }

        /// <summary>
        /// Payloads that lack this field load with 0, which would make the status expire
        /// immediately; the deserialization hook replaces it with 5 seconds.
        /// </summary>
        [OptionalField]
        private int progressInterval;

        [OnDeserialized]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // wouldn't have happened until 6.1, but just protecting against nulls
            if (progressInterval == 0)
                progressInterval = 5;

            // needed for external updates to getprogress requests
            if ((int) statusCode == 0)
            {
                statusCode = OperationStatusCode.Processing;
            }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=Progress, OperationGuid={0}]", operationGuid);
        }
    }

    [Serializable]
    public sealed class EndOperationStatus : OperationStatus, IOperationStatus
    {
        private Guid operationGuid;

        /// <summary>
        /// Gets or sets the operation GUID.
        /// </summary>
        /// <value>The operation GUID.</value>
        public Guid OperationGuid
        {
            get { return operationGuid; }
            set { operationGuid = value; }
        }

        private long uncompressedKB;

        /// <summary>
        /// Gets or sets the uncompressed KB.
        /// </summary>
        /// <value>The uncompressed KB.</value>
        public long UncompressedKB
        {
            get { return uncompressedKB; }
            set { uncompressedKB = value; }
        }

        private long compressedKB;

        /// <summary>
        /// Gets or sets the compressed KB.
        /// </summary>
        /// <value>The compressed KB.</value>
        public long CompressedKB
        {
            get { return compressedKB; }
            set { compressedKB = value; }
        }

        /// <summary>
        /// Obsolete with error=true, so no code can use it, but the field is still declared.
        /// </summary>
        [OptionalField]
        [Obsolete("", true)]
        private long recordsInserted;

        private DateTime endTime;

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        private string resultText;

        /// <summary>
        /// Gets or sets the result text.
        /// </summary>
        /// <value>The result text.</value>
        public string ResultText
        {
            get { return resultText; }
            set { resultText = value; }
        }

        [OptionalField]
        private List<string> mailto;

        public List<string> MailTo
        {
            get { return mailto; }
        }

        [OptionalField]
        private DateTime startTime;

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        [OptionalField]
        private int vdbUnmountStauts;

        public int VdbUnmountStauts
        {
            get { return vdbUnmountStauts; }
            set { vdbUnmountStauts = value; }
        }

        [OptionalField]
        private int utcOffset;

        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        [OptionalField]
        private BackupType backupType;

        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        [OptionalField]
        private Enums.BackupDestinationType backupDestinationType;

        public Enums.BackupDestinationType BackupDestinationType
        {
            get { return backupDestinationType; }
            set { backupDestinationType = value; }
        }

        [OptionalField]
        private OperationType operationType;

        public OperationType OperationType
        {
            get { return operationType; }
            set { operationType = value; }
        }

        [OptionalField]
        private string serverName;

        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }

        [OptionalField]
        private string instanceName;

        public string InstanceName
        {
            get { return TruncateToMaxLength(instanceName, 255); }
            set { instanceName = value; }
        }

        [OptionalField]
        private string databaseName;

        public string DatabaseName
        {
            get { return TruncateToMaxLength(databaseName, 128); }
            set { databaseName = value; }
        }

        [OptionalField]
        private Guid policyGuid;

        public Guid PolicyGuid
        {
            get { return policyGuid; }
            set { policyGuid = value; }
        }

        [OptionalField]
        private bool suppressPolicyUpdate;

        public bool SuppressPolicyUpdate
        {
            get { return suppressPolicyUpdate; }
            set { suppressPolicyUpdate = value; }
        }

        [OptionalField]
        private bool databaseNotFound;

        public bool DatabaseNotFound
        {
            get { return databaseNotFound; }
            set { databaseNotFound = value; }
        }

        [OptionalField]
        private string backupFilename;

        public string BackupFilename
        {
            get { return TruncateToMaxLength(backupFilename, 1024); }
            set { backupFilename = value; }
        }

        [OptionalField] 
        private List<string> mirroredBackupFiles;

        public List<string> MirroredBackupFiles
        {
            get { return mirroredBackupFiles; }
        }

        /// <summary>
        /// Both lists start empty, and the deserialization hook keeps them non-null for payloads
        /// created before these fields were added.
        /// </summary>
        public EndOperationStatus()
        {
            mailto = new List<string>();
            mirroredBackupFiles = new List<string>();
        }

        [OnDeserialized]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // need to convert null non-guids to our empty value
            if (mailto == null)
            {
                mailto = new List<string>();
            }
            if (mirroredBackupFiles == null)
            {
                mirroredBackupFiles = new List<string>();
            }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=End, OperationGuid={0}, EndTime={1}, ServerName={2}, InstanceName={3}, DatabaseName={4}]",
                                 operationGuid, endTime.ToLocalTime(), ServerName, InstanceName, DatabaseName);
        }
    }

    [Serializable]
    public sealed class DeleteBackupArchivesStatus : OperationStatus
    { 
        public DeleteBackupArchivesStatus()
        {
            deletedArchives = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// The key is the archive name; the value is the time it was deleted. It is readonly, so
        /// callers fill it through the getter and cannot replace it.
        /// </summary>
        private readonly Dictionary<string, DateTime> deletedArchives;

        public Dictionary<string, DateTime> DeletedArchives
        {
            get { return deletedArchives; }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=Delete]");
        }
    }

    [Serializable]
    public sealed class BackupHistoryStatus : OperationStatus
    {
        public BackupHistoryStatus()
        {
        }

        [OptionalField]
        private Guid backupSetGuid;

        /// <summary>
        /// Unlike the start and end statuses, these strings are returned without truncation.
        /// </summary>
        private string backupSetName;

        /// <summary>
        /// Gets or sets the name of the backup set.
        /// </summary>
        /// <value>The name of the backup set.</value>
        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }

        private string backupSetDescription;

        /// <summary>
        /// Gets or sets the backup set description.
        /// </summary>
        /// <value>The backup set description.</value>
        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
        }

        private string username;

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        private byte softwareMajorVersion;

        /// <summary>
        /// Gets or sets the major version.
        /// </summary>
        /// <value>The major version.</value>
        public byte SoftwareMajorVersion
        {
            get { return softwareMajorVersion; }
            set { softwareMajorVersion = value; }
        }

        private byte softwareMinorVersion;

        /// <summary>
        /// Gets or sets the minor version.
        /// </summary>
        /// <value>The minor version.</value>
        public byte SoftwareMinorVersion
        {
            get { return softwareMinorVersion; }
            set { softwareMinorVersion = value; }
        }

        private short utcOffset;

        /// <summary>
        /// Gets or sets the UTC offset.
        /// </summary>
        /// <value>The UTC offset.</value>
        public short UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        private decimal firstLsn;

        /// <summary>
        /// Gets or sets the first LSN.
        /// </summary>
        /// <value>The first LSN.</value>
        public decimal FirstLsn
        {
            get { return firstLsn; }
            set { firstLsn = value; }
        }

        private decimal lastLsn;

        /// <summary>
        /// Gets or sets the last LSN.
        /// </summary>
        /// <value>The last LSN.</value>
        public decimal LastLsn
        {
            get { return lastLsn; }
            set { lastLsn = value; }
        }

        private decimal checkpointLsn;

        /// <summary>
        /// Gets or sets the checkpoint LSN.
        /// </summary>
        /// <value>The checkpoint LSN.</value>
        public decimal CheckpointLsn
        {
            get { return checkpointLsn; }
            set { checkpointLsn = value; }
        }

        private decimal databaseBackupLsn;

        /// <summary>
        /// Gets or sets the database backup LSN.
        /// </summary>
        /// <value>The database backup LSN.</value>
        public decimal DatabaseBackupLsn
        {
            get { return databaseBackupLsn; }
            set { databaseBackupLsn = value; }
        }

        private DateTime backupStartDate;

        /// <summary>
        /// Gets or sets the backup start date.
        /// </summary>
        /// <value>The backup start date.</value>
        public DateTime BackupStartDate
        {
            get { return backupStartDate; }
            set { backupStartDate = value; }
        }

        private DateTime backupFinishDate;

        /// <summary>
        /// Gets or sets the backup finish date.
        /// </summary>
        /// <value>The backup finish date.</value>
        public DateTime BackupFinishDate
        {
            get { return backupFinishDate; }
            set { backupFinishDate = value; }
        }

        private char type;

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public char Type
        {
            get { return type; }
            set { type = value; }
        }

        // added in SQLsafe 6.3
        /// <summary>
        /// Gets or sets the backup set GUID.
        /// </summary>
        /// <value>The backup set GUID.</value>
        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        /// <summary>
        /// Gets or sets our storage identifier to differenciate amongst LabelIDs
        /// </summary>
        /// <value>The StorageIdentifier.</value>
        [OptionalField]
        private string storageIdentifier;


        public string StorageIdentifier
        {
            get { return storageIdentifier; }
            set { storageIdentifier = value; }
        }

        public override string ToString()
        {
            return string.Format("Status [Type=BackupHistory]");
        }
    }
}
