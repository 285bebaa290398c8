/*
 * Holds the settings of one backup operation as a serializable configuration object that also
 * serves the backup and virtual device interfaces. The constructor sets defaults, and nearly every
 * property reads or writes its field unchanged. The two collections are exposed only by getters,
 * so callers fill the same instances. FixupDeleteSettings derives a scalar and timeframe pair from
 * a retention TimeSpan when no scalar was set. GetScript renders the settings as command-line
 * arguments through CliScriptGenerator and trims the leading and trailing characters from the
 * result.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.CommandLine;
namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public sealed class BackupOperationConfig : OperationConfig, IBackupConfig, IVirtualDeviceConfig
    {
        private bool verifyBackup;
        private bool reportTLog;
        private bool backupLogNoTruncate;
        private bool backupLogTruncateOnly;
        private bool initBackupArchive;
        private bool deleteOldArchives;
        private bool addUtcDate;
        private bool deleteOldMirrors;
        private DateTime deleteDate;
        private TimeSpan deleteTimePeriod;
        private TimeSpan deleteMirrorTimePeriod;
        private DeleteArchiveTimeframe deleteArchiveTimeframe;
        private DeleteArchiveTimeframe deleteMirrorTimeframe;
        /// <summary>
        /// FixupDeleteSettings reads a zero value here as not yet set, so it never overwrites a
        /// non-zero scalar that a caller supplied.
        /// </summary>
        private int deleteArchiveScalar;
        private int deleteMirrorScalar;
        /// <summary>
        /// Maps string keys to DateTime values; readonly, so the DeletedArchives reference stays
        /// the same for the object's life while its contents can still change.
        /// </summary>
        private readonly Dictionary<string, DateTime> deletedArchives;
        private string backupSetName;
        private string backupSetDescription;
        private int numberOfVirtualDevices;
        private int vdiTransferBlockSize;
        private int vdiMaxTransferSize;
        private CompressionLevel compressionLevel;
        /// <summary>
        /// OptionalField lets serialized data that lacks this field still deserialize; the field
        /// then holds its type default, because deserialization does not run the constructor.
        /// </summary>
        [System.Runtime.Serialization.OptionalField]
        private SkipOperationConditionsEnum skipOperationConditions;
        [System.Runtime.Serialization.OptionalField]
        private readonly List<string> mirrorBackupFiles;
        private bool sqlCopyOnlyBackup;
        [System.Runtime.Serialization.OptionalField]
        private bool failOnMirrorError;
        private bool noWrite;
        private bool isTDEEnabled;
        [System.Runtime.Serialization.OptionalField]
        private bool agentRequestedBackup;
        public BackupOperationConfig()
            : base(Backup.OperationType.Backup, (OperationConfig)null)
        {
            // Local time taken at construction, not UTC.
            this.deleteDate = DateTime.Now;
            // Zero TimeSpan until a caller sets a retention period; FixupDeleteSettings passes it
            // to TimeHelper as is.
            this.deleteTimePeriod = new TimeSpan();
            this.deleteMirrorTimePeriod = new TimeSpan();
            this.deletedArchives = new Dictionary<string, DateTime>();
            this.deleteArchiveTimeframe = DeleteArchiveTimeframe.Minutes;
            this.deleteMirrorTimeframe = DeleteArchiveTimeframe.Minutes;
            this.compressionLevel = CompressionLevel.DEFAULT;
            this.numberOfVirtualDevices = 0;
            this.skipOperationConditions = SkipOperationConditionsEnum.All;
            this.mirrorBackupFiles = new List<string>();
            this.EncryptionOptionType = EncryptionOptionType.None;
        }
        public bool VerifyBackup
        {
            get { return verifyBackup; }
            set { verifyBackup = value; }
        }
        public bool IsTDEEnabled
        {
            get { return isTDEEnabled; }
            set { isTDEEnabled = value; }
        }
        public bool BackupLogNoTruncate
        {
            get { return backupLogNoTruncate; }
            set { backupLogNoTruncate = value; }
        }
        public bool BackupLogTruncateOnly
        {
            get { return backupLogTruncateOnly; }
            set { backupLogTruncateOnly = value; }
        }
        public bool InitBackupArchive
        {
            get { return initBackupArchive; }
            set { initBackupArchive = value; }
        }
        public bool DeleteOldArchives
        {
            get { return deleteOldArchives; }
            set { deleteOldArchives = value; }
        }
        public bool AddUtcDate
        {
            get { return addUtcDate; }
            set { addUtcDate = value; }
        }
        public bool DeleteOldMirrors
        {
            get { return deleteOldMirrors; }
            set { deleteOldMirrors = value; }
        }
        public DateTime DeleteDate
        {
            get { return deleteDate; }
            set { deleteDate = value; }
        }
        public TimeSpan DeleteTimePeriod
        {
            get { return deleteTimePeriod; }
            set { deleteTimePeriod = value; }
        }
        public TimeSpan DeleteMirrorTimePeriod
        {
            get { return deleteMirrorTimePeriod; }
            set { deleteMirrorTimePeriod = value; }
        }
        public DeleteArchiveTimeframe DeleteArchiveTimeframe
        {
            get { return deleteArchiveTimeframe; }
            set { deleteArchiveTimeframe = value; }
        }
        public DeleteArchiveTimeframe DeleteMirrorTimeframe
        {
            get { return deleteMirrorTimeframe; }
            set { deleteMirrorTimeframe = value; }
        }
        public int DeleteArchiveScalar
        {
            get { return deleteArchiveScalar; }
            set { deleteArchiveScalar = value; }
        }
        public int DeleteMirrorScalar
        {
            get { return deleteMirrorScalar; }
            set { deleteMirrorScalar = value; }
        }
        /// <summary>
        /// No setter: callers add and remove entries on the returned dictionary.
        /// </summary>
        public Dictionary<string, DateTime> DeletedArchives
        {
            get { return this.deletedArchives; }
        }
        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }
        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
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
        public CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
            set { compressionLevel = value; }
        }

        public SkipOperationConditionsEnum SkipOperationConditions
        {
            get { return skipOperationConditions; }
            set { skipOperationConditions = value; }
        }
        public bool SqlCopyOnlyBackup
        {
            get { return sqlCopyOnlyBackup; }
            set { sqlCopyOnlyBackup = value; }
        }
        /// <summary>
        /// Gets the mirror backup files.
        /// </summary>
        /// <value>The mirror backup file names.</value>
        public List<string> MirrorBackupFiles
        {
            // Returns the live list, so file names that callers add become part of this config.
            get { return mirrorBackupFiles; }
        }
        public bool FailOnMirrorError
        {
            get { return failOnMirrorError; }
            set { failOnMirrorError = value; }
        }
        public bool NoWrite
        {
            get { return noWrite; }
            set { noWrite = value; }
        }
        public bool AgentRequestedBackup
        {
            get { return agentRequestedBackup; }
            set { agentRequestedBackup = value; }
        }
        /// <summary>
        /// Fills in the retention scalar and timeframe from the matching TimeSpan and pointInTime,
        /// separately for archives and mirrors, only when that kind of deletion is enabled and its
        /// scalar is still 0.
        /// </summary>
        public void FixupDeleteSettings(DateTime pointInTime)
        {
            // Example: DeleteOldArchives true and a scalar of 0 lets TimeHelper overwrite both
            // scalar and timeframe; with a scalar of 3, the stored 3 and its timeframe stay as
            // they are.
            if (this.deleteOldArchives && deleteArchiveScalar == 0)
            {
                // Both out arguments write straight into the fields, so the derived values persist
                // on this config.
                TimeHelper.GetTimeFrameInfo(pointInTime, deleteTimePeriod, out deleteArchiveScalar, out deleteArchiveTimeframe);
            }
            if (this.deleteOldMirrors && deleteMirrorScalar == 0)
            {
                TimeHelper.GetTimeFrameInfo(pointInTime, deleteMirrorTimePeriod, out deleteMirrorScalar, out deleteMirrorTimeframe);
            }
        }
        /// <summary>
        /// Delegates the copy to ArgumentHelper.Clone; how deep the copy goes is decided there.
        /// </summary>
        public BackupOperationConfig Clone()
        {
            return ArgumentHelper.Clone(this);
        }
        public override string GetScript()
        {
            // Two true flags go to the generator, and the script is built from a one-element array
            // holding only this config.
            CliScriptGenerator generator = new CliScriptGenerator(true, true);
            // strip off executable name
            generator.Executable = string.Empty;
            string script = null;
            script = generator.GetScript(new BackupOperationConfig[] { this });
            if (!string.IsNullOrEmpty(script))
            {
                // strip off executable name and newlines
                int offset = generator.Executable.Length + 1;
                return script.Substring(offset, script.Length - offset - 2);
            }
            // Null or empty generator output gives an empty string, never null.
            return string.Empty;
        }
    }
}
