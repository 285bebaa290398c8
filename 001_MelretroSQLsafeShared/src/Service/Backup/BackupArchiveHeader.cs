using System;
using System.Collections;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The header at the start of a backup archive file: the version that wrote it, where each
    /// backup set starts, and the file's place in a striped backup. BackupArchiveScribe writes and
    /// reads it; it also crosses remoting, so it is serializable.
    /// </summary>
    [Serializable]
    public sealed class BackupArchiveHeader
    {
        /// <summary>
        /// Whether the file holds a whole backup set or one stripe of it.
        /// </summary>
        [Serializable]
        public enum BackupArchiveType
        {
            /// <summary>A single file holding whole backup sets.</summary>
            SingleDevice,
            /// <summary>The first file of a striped backup; it holds the backup set headers.</summary>
            StripeMaster,
            /// <summary>Any other file of a striped backup.</summary>
            StripeChild
        }

        private readonly Version assemblyVersion;
        private readonly ArrayList backupSetPositions;
        private BackupArchiveType backupArchiveTypeUsed;
        private int stripeFileNumber;
        private int numberOfStripeChildren;
        private Guid stripeSet;
        private bool isNative;

        /// <summary>
        /// Creates an empty header for an archive written by the given version.
        /// </summary>
        /// <param name="assemblyVersion">The archive format version.</param>
        public BackupArchiveHeader(Version assemblyVersion)
        {
            this.assemblyVersion = assemblyVersion;
            backupSetPositions = new ArrayList();
            backupArchiveTypeUsed = BackupArchiveType.SingleDevice;
        }

        /// <summary>
        /// The version of the archive format; null for archives of SQLsafe 1.5 or earlier.
        /// </summary>
        public Version AssemblyVersion
        {
            get { return assemblyVersion; }
        }

        /// <summary>
        /// The absolute file offsets (as longs) of the backup sets in the archive, in order.
        /// </summary>
        public ArrayList BackupSetPositions
        {
            get { return backupSetPositions; }
        }

        public BackupArchiveType BackupArchiveTypeUsed
        {
            get { return backupArchiveTypeUsed; }
            set { backupArchiveTypeUsed = value; }
        }

        /// <summary>
        /// The 0-based number of this file within the stripe set; the master is 0.
        /// </summary>
        public int StripeFileNumber
        {
            get { return stripeFileNumber; }
            set { stripeFileNumber = value; }
        }

        /// <summary>
        /// The number of stripe files besides the master.
        /// </summary>
        public int NumberOfStripeChildren
        {
            get { return numberOfStripeChildren; }
            set { numberOfStripeChildren = value; }
        }

        public Guid StripeSet
        {
            get { return stripeSet; }
            set { stripeSet = value; }
        }

        /// <summary>
        /// <c>true</c> if the header describes a native SQL Server backup file.
        /// </summary>
        public bool IsNative
        {
            get { return isNative; }
            set { isNative = value; }
        }
    }
}
