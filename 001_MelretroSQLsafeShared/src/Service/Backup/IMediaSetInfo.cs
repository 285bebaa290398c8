using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Defines behavior for classes containing SQLsafe media set information.
    /// </summary>
    public interface IMediaSetInfo
    {
        /// <summary>
        /// Backup set index.
        /// </summary>
        int BackupSetIndex { get; set; }

        /// <summary>
        /// Backup filename.
        /// </summary>
        string BackupFilename { get; set; }

        /// <summary>
        /// Striped backup filenames.
        /// </summary>
        List<string> StripedBackupFiles { get; }

        /// <summary>
        /// Backup type.
        /// </summary>
        BackupType BackupType { get; set; }

        /// <summary>
        /// Encryption private key.
        /// </summary>
        string EncryptionPrivateKey { get; set; }

        /// <summary>
        /// Backup size.
        /// </summary>
        long BackupSizeKB { get; set; }

        /// <summary>
        /// Collection of database files in this set.
        /// </summary>
        List<DatabaseFile> DatabaseFiles { get; }

        /// <summary>
        /// Collection of all media files in this set.
        /// </summary>
        IEnumerable<string> AllBackupFiles { get; }
    }
}
