/*
 * Holds the parameters for an instant restore or, when virtualize is true, a virtual database
 * restore, on top of the restore settings it inherits. Every public constructor leads to the
 * private one, which picks the operation type, lets the base classes copy from an existing config
 * and then marks the instance as an instant restore. The instance can also act as a media set,
 * listing itself first and then any extra media sets held in AdditionalMediaSets.
 */
namespace Melretro.SQLsafe.Shared.Service.Backup
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Serializable collection of parameters used for instant restore operations.
    /// </summary>
    [Serializable]
    public class InstantRestoreOperationConfig : RestoreOperationConfig, IMediaSetInfo
    {
        /// <summary>
        /// Extra media sets beyond this config's own files; this list is never null after
        /// construction, and callers add to it through AdditionalMediaSets.
        /// </summary>
        private readonly List<IMediaSetInfo> additionalMediaSets;
        private long backupSizeKB;
        private bool noChecksum;
        private bool waitForHydration;
        private string vdbDescription;

        public InstantRestoreOperationConfig()
            : this(false)
        {}

        public InstantRestoreOperationConfig(bool virtualize)
            : this(virtualize ? OperationType.VirtualDatabase : OperationType.InstantRestore, null, 1)
        {}

        public InstantRestoreOperationConfig(bool virtualize, OperationConfig config, int backupSetIndex)
            : this(virtualize ? OperationType.VirtualDatabase : OperationType.InstantRestore, config, backupSetIndex)
        {}

        private InstantRestoreOperationConfig(OperationType operationType, OperationConfig config, int backupSetIndex)
            : base(operationType, config, backupSetIndex)
        {
            // When copying from another instant restore config, the media-set list goes into a new
            // list so the two configs don't share it, and the checksum flag is carried over.
            var instantRestoreOperationConfig = config as InstantRestoreOperationConfig;
            if (instantRestoreOperationConfig != null)
            {
                additionalMediaSets = new List<IMediaSetInfo>(instantRestoreOperationConfig.additionalMediaSets);
                noChecksum = instantRestoreOperationConfig.noChecksum;
            }
            else
            {
                additionalMediaSets = new List<IMediaSetInfo>();
            }
            // Both flags are set after the base constructors have run, so they replace anything
            // copied from config; the instant restore flag is true for both operation types.
            IsInstantRestoreOperation = true;
            IsVirtualDatabaseOperation = (operationType == OperationType.VirtualDatabase);
        }
        public List<IMediaSetInfo> AdditionalMediaSets
        {
            get { return this.additionalMediaSets; }
        }

        public bool NoChecksum
        {
            get { return noChecksum; }
            set { noChecksum = value; }
        }

        public bool WaitForHydration
        {
            get { return waitForHydration; }
            set { waitForHydration = value; }
        }

        public string VdbDescription
        {
            get { return this.vdbDescription; }
            set { vdbDescription = value; }
        }

        public IMediaSetInfo AsMediaSet()
        {
            return new MediaSetInfo(this);
        }

        public long BackupSizeKB
        {
            get { return backupSizeKB; }
            set { backupSizeKB = value; }
        }

        IEnumerable<string> IMediaSetInfo.AllBackupFiles
        {
            get 
            {
                // A null BackupFilename or stripe name comes out as an empty string, and the main
                // file always comes first; the sequence is rebuilt lazily on each enumeration.
                yield return BackupFilename ?? string.Empty;
                foreach (var backupFile in StripedBackupFiles)
                    yield return backupFile ?? string.Empty;
            }
        }

        public IEnumerable<IMediaSetInfo> GetAllMediaSets()
        {
            // This config is the first media set, followed by the extra ones in list order;
            // because the iterator is lazy, changing AdditionalMediaSets while it is being
            // enumerated makes List throw.
            yield return this;
            foreach (var mediaSet in additionalMediaSets)
            {
                yield return mediaSet;
            }
        }
    }
}
