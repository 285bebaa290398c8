/*
 * Pairs a backup set header with the archive file it was read from, so the same set seen in
 * different archive files stays distinct. Equality and the hash code both use the set header plus
 * a lower-cased copy of the file name, so two file names that differ only in case match. The
 * second constructor also copies stripe, version and archive-type details from an archive header;
 * the first leaves them at their defaults.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public sealed class BackupSetHeaderWithArchive
    {
        private string backupArchiveFilename;
        /// <summary>
        /// Kept in step with backupArchiveFilename by the constructor and setter, and read only by
        /// Equals and GetHashCode; for example "Set1.SAFE" and "set1.safe" compare equal.
        /// </summary>
        private string normalizedBackupArchiveFilename;
        private readonly int stripeFileNumber;

        /// <summary>
        /// When serialized data lacks these fields, they keep their defaults: 0, null and
        /// Guid.Empty.
        /// </summary>
        [OptionalField] private readonly int numberOfStripeChildren;
        [OptionalField] private Version assemblyVersion;
        [OptionalField] private Guid stripeSet;

        public string BackupArchiveFilename
        {
            get { return backupArchiveFilename; }
            set
            {
                backupArchiveFilename = value;
                if (backupArchiveFilename == null)
                    throw new ArgumentNullException();
                normalizedBackupArchiveFilename = backupArchiveFilename.ToLower();
            }
        }
        private BackupSetHeader setHeader;
        public BackupSetHeader SetHeader
        {
            get { return setHeader; }
            set { setHeader = value; }
        }
        public int StripeFileNumber
        {
            get { return stripeFileNumber; }
        }
        public int NumberOfStripeChildren
        {
            get { return numberOfStripeChildren; }
        }

        public Version AssemblyVersion
        {
            get { return assemblyVersion; }
        }

        public Guid StripeSet
        {
            get { return stripeSet; }
        }

        public BackupArchiveHeader.BackupArchiveType BackupArchiveType { get; set; }

        public BackupSetHeaderWithArchive(string backupArchiveFilename, BackupSetHeader setHeader, int stripeFileNumber)
        {
            if (backupArchiveFilename == null)
                throw new ArgumentNullException("backupArchiveFilename");
            if (setHeader == null)
                throw new ArgumentNullException("setHeader");

            this.backupArchiveFilename = backupArchiveFilename;
            normalizedBackupArchiveFilename = backupArchiveFilename.ToLower();
            this.setHeader = setHeader;
            this.stripeFileNumber = stripeFileNumber;
        }

        /// <summary>
        /// A null archiveHeader throws NullReferenceException while the arguments for the chained
        /// call are built, before that constructor's null checks run.
        /// </summary>
        public BackupSetHeaderWithArchive(string backupArchiveFilename, BackupSetHeader setHeader,
                                          BackupArchiveHeader archiveHeader)
            : this(backupArchiveFilename, setHeader, archiveHeader.StripeFileNumber)
        {
            numberOfStripeChildren = archiveHeader.NumberOfStripeChildren;
            assemblyVersion = archiveHeader.AssemblyVersion;
            stripeSet = archiveHeader.StripeSet;
            BackupArchiveType = archiveHeader.BackupArchiveTypeUsed;
        }

        /// <summary>
        /// Equality compares the set header and the lowered archive file name, the same values the
        /// hash code is built from.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var value = obj as BackupSetHeaderWithArchive;

            if (value == null)
                return false;

            // The stripe number, stripe set and archive type are not compared, so entries that
            // differ only in those fields are equal.
            return Equals(setHeader, value.setHeader) &&
                   string.Equals(normalizedBackupArchiveFilename, value.normalizedBackupArchiveFilename);
        }

        public override int GetHashCode()
        {
            return ArgumentHelper.GetHashCode(setHeader, normalizedBackupArchiveFilename);
        }

        /// <summary>
        /// A null value throws NullReferenceException here rather than converting to null.
        /// </summary>
        public static implicit operator BackupSetHeader(BackupSetHeaderWithArchive value)
        {
            return value.setHeader;
        }
    }
}
