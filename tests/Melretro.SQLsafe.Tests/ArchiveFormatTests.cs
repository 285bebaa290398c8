/*
 * Writes an archive with ArchiveBuilder to a unique temp file and reads its set header back
 * through BackupSetHelper.GetMetadata. A zero-filled file must raise the header-format exception.
 * The restore password is encrypted and decrypted back, and a five-byte ciphertext must raise a
 * cryptographic exception. Each test instance owns one temp path and deletes it in Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The backup archive format read back through BackupSetHelper, and the password encryption
    /// the programs use for archives and logins.
    /// </summary>
    public class ArchiveFormatTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the name keeps tests that run in parallel from sharing one file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N") + ".safe");

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so a test that never wrote the path
            // still disposes cleanly.
            File.Delete(path);
        }

        [Fact]
        public void WrittenArchiveReadsBackWithItsDatabaseAndFiles()
        {
            ArchiveBuilder.Write(path, "Sales");

            var headers = BackupSetHelper.GetMetadata(path, false, null, null);

            BackupSetHeader header = Assert.Single(headers);
            Assert.Equal("Sales", header.Database);
            Assert.Equal(BackupType.Full, header.BackupType);
            Assert.False(header.IsNative);
            Assert.Equal(2, header.DatabaseFiles.Count);
            // Index 1 is the log because ArchiveBuilder adds the data file first and the log
            // second.
            DatabaseFile log = (DatabaseFile)header.DatabaseFiles[1];
            Assert.Equal("Sales_log", log.LogicalFilename);
            Assert.Equal(@"C:\Data\Sales_log.ldf", log.PhysicalFilename);
            Assert.Equal(DatabaseFileType.Log, log.Type);
        }

        [Fact]
        public void FileThatIsNotAnArchiveIsRefused()
        {
            // The file holds 64 KiB of zero bytes and none of the header an archive starts with.
            File.WriteAllBytes(path, new byte[65536]);

            Assert.Throws<SqlSafeHeaderFromatException>(() => BackupSetHelper.GetMetadata(path, false, null, null));
        }

        [Fact]
        public void EncryptedPasswordDecryptsAndAWrongLengthIsRefused()
        {
            string encrypted = EncryptionHelper.EncryptRestorePassword("Secret#2024");

            Assert.NotEqual("Secret#2024", encrypted);
            Assert.Equal("Secret#2024", EncryptionHelper.DecryptRestorePassword(encrypted));
            // Five bytes, Base64-encoded, decode as text but are the wrong length for a
            // ciphertext, so decryption must throw.
            Assert.Throws<CryptographicException>(() => EncryptionHelper.DecryptRestorePassword(Convert.ToBase64String(new byte[5])));
        }
    }
}
