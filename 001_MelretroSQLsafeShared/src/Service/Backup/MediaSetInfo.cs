using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Implements <see cref="IMediaSetInfo"/> and <see cref="ICloneable"/>.
    /// </summary>
    [Serializable]
    public sealed class MediaSetInfo : IMediaSetInfo, ICloneable
    {
        private int backupSetIndex;
        private string backupFilename;
        private readonly List<string> stripedBackupFiles;

        private readonly List<DatabaseFile> databaseFiles;
        private BackupType backupType;
        /// <summary>
        /// The field holds the QuickEncrypt output and the property decrypts it on read. Plain keys
        /// must go through EncryptionPrivateKey, never into this field.
        /// </summary>
        private string encryptionPrivateKey; //encrypted key
        private long backupSizeKB;

        #region Constructors

        public MediaSetInfo()
        {
            // Defaults are set index 1, a full backup and empty lists. The filename stays null but
            // reads back as an empty string.
            backupSetIndex = 1;
            backupType = BackupType.Full;
            stripedBackupFiles = new List<string>();
            databaseFiles = new List<DatabaseFile>();
        }

        public MediaSetInfo(IMediaSetInfo toCopy)
        {
            backupSetIndex = toCopy.BackupSetIndex;
            backupFilename = toCopy.BackupFilename;
            backupType = toCopy.BackupType;
            // Goes through the property, so the source's decrypted key is encrypted again here
            // instead of copying the stored value.
            EncryptionPrivateKey = toCopy.EncryptionPrivateKey;
            backupSizeKB = toCopy.BackupSizeKB;

            // copy the lists
            stripedBackupFiles = new List<string>(toCopy.StripedBackupFiles);
            databaseFiles = new List<DatabaseFile>(toCopy.DatabaseFiles);
        }

        /// <summary>
        /// Create an instance of this class representing the provided backup file.
        /// </summary>
        /// <param name="backupFilename">The backup file this object should represent.</param>
        public MediaSetInfo(string backupFilename)
            : this()
        {
            this.backupFilename = backupFilename;
        }

        /// <summary>
        /// Create an instance of this class representing the provided details.
        /// </summary>
        /// <param name="backupSetIndex">The backup set index that this object represents within the backup</param>
        /// <param name="backupFilename">The backup file this object should represent.</param>
        /// <param name="stripedBackupFiles">The striped backup files associated with the backup set.</param>
        /// <param name="databaseFiles">The database files contained within the backup set.</param>
        /// <param name="type">The backup type that created this set.</param>
        /// <param name="encryptionKey">The encryption key, should be null or empty if the backup was not encrypted.</param>
        /// <param name="backupSizeKB">The size in kb of the backup.</param>
        public MediaSetInfo(int backupSetIndex, string backupFilename, List<string> stripedBackupFiles, 
            List<DatabaseFile> databaseFiles, BackupType type, string encryptionKey, long backupSizeKB)
            : this()
        {
            this.backupSetIndex = backupSetIndex;
            this.backupFilename = backupFilename;
            // Unlike the copy constructor, the passed lists are stored as given, so later changes
            // by the caller show up here. They must be non-null, because this replaces the empty
            // lists from this() and the enumerations below would fail on null.
            this.stripedBackupFiles = stripedBackupFiles;
            this.databaseFiles = databaseFiles;
            backupType = type; EncryptionPrivateKey = encryptionKey;
            this.backupSizeKB = backupSizeKB;
        }
        #endregion

        #region IMediaSetInfo Properties

        /// <summary>
        /// The internal index for the backup set. When an operation doesn't specify a specific 
        /// index, the backup set index defaults to 1.
        /// </summary>
        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        /// <summary>
        /// The base backup file used when executing the restore operation.
        /// </summary>
        public string BackupFilename
        {
            get { return backupFilename ?? string.Empty; }
            set { backupFilename = value; }
        }

        /// <summary>
        /// Gets  the striped backup filenames that should be used for the backup operation. These files should
        /// not be used as a direct source for a restore operation.
        /// </summary>
        public List<string> StripedBackupFiles
        {
            get { return stripedBackupFiles; }
        }

        /// <summary>
        /// This property returns all files that are associated with the media set. The base
        /// file is guaranteed to be the first item followed by the striped backup files in
        /// the order they appear originally.
        /// </summary>
        public IEnumerable<string> AllBackupFiles
        {
            get
            {
                // The base file always comes first, then the stripes in list order. Null names are
                // yielded as empty strings, so the sequence never contains null. The sequence is
                // rebuilt on each enumeration, so it reflects later list changes.
                yield return backupFilename ?? string.Empty;

                foreach (string filename in stripedBackupFiles)
                    yield return filename ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets the list of databases (and their files) contained in this backup set.
        /// </summary>
        public List<DatabaseFile> DatabaseFiles
        {
            get { return databaseFiles; }
        }

        /// <summary>
        /// Gets or Sets the the type of backup that was originally performed.
        /// </summary>
        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        /// <summary>
        /// Returns a string that containing the private key used in the backup operation. The returned string
        /// is empty if the backup was not encrypted.
        /// </summary>
        /// <remarks>
        /// The private string key returned is the decrypted version of the value that was used to encrypt
        /// the backup.
        /// </remarks>
        public string EncryptionPrivateKey
        {
            get { return EncryptionHelper.QuickDecrypt(encryptionPrivateKey); }
            set { encryptionPrivateKey = EncryptionHelper.QuickEncrypt(value, true); }
        }

        /// <summary>
        /// The size of the backup in kb.
        /// </summary>
        public long BackupSizeKB
        {
            get { return backupSizeKB; }
            set { backupSizeKB = value; }
        }
        #endregion

        /// <summary>
        /// Creates an independent copy of this media set info.
        /// </summary>
        /// <returns>Another independant instance of <see cref="MediaSetInfo"/></returns>
        public object Clone()
        {
            return ArgumentHelper.CloneSerializableObject(this);
        }

        /// <summary>
        /// Helper method to construct the move strings for this media set's database files. 
        /// </summary>
        /// <param name="mediaSet">The media set to process.</param>
        /// <returns>A list of the move strings.</returns>
        public static List<string> GetMoveStrings(IMediaSetInfo mediaSet)
        {
            List<string> strings = new List<string>();
            // Produces exactly one string per database file, so result index i matches
            // DatabaseFiles[i]. Null entries and files without a move target add an empty string.
            for (int distFileCount = mediaSet.DatabaseFiles.Count, distFileNum = 0; distFileNum < distFileCount; distFileNum++)
            {
                System.Text.StringBuilder moveString = new System.Text.StringBuilder();
                DatabaseFile distFile = mediaSet.DatabaseFiles[distFileNum];
                // A MOVE clause is built only when the file has a non-empty move target.
                if (distFile != null && distFile.MovePhysicalFilename != null && distFile.MovePhysicalFilename.Length > 0)
                {
                    moveString.Append("MOVE ");
                    moveString.Append(LoginMover.CreateSafeString(distFile.LogicalFilename));
                    moveString.Append(" TO ");
                    moveString.Append(LoginMover.CreateSafeString(distFile.MovePhysicalFilename));
                }
                strings.Add(moveString.ToString());
            }
            return strings;
        }
    }
}
