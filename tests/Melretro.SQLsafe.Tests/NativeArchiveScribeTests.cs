using System;
using System.IO;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// A native SQL Server backup built in memory and read back through NativeArchiveScribe and the
    /// shared header readers.
    /// </summary>
    public class NativeArchiveScribeTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "native-" + Guid.NewGuid().ToString("N") + ".bak");
        private readonly Guid setGuid = Guid.NewGuid();

        public NativeArchiveScribeTests()
        {
            // Runs before each test, so the scribe is initialized before any native backup is
            // read.
            NativeArchiveScribe.Initialize();
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        private byte[] Backup()
        {
            // The data file comes first and the log second; the tests index DatabaseFiles in that
            // order.
            return NativeBackupBuilder.Build("Sales", "SRV1", "Sales full", setGuid, "PRIMARY",
                new NativeBackupBuilder.File { LogicalName = "Sales_Data", PhysicalName = @"C:\Data\Sales.mdf", Type = 1, GroupId = 1 },
                new NativeBackupBuilder.File { LogicalName = "Sales_Log", PhysicalName = @"C:\Data\Sales_log.ldf", Type = 2, GroupId = 0 });
        }

        [Fact]
        public void ReadHeadersGivesDatabaseAndFiles()
        {
            File.WriteAllBytes(path, Backup());

            BackupArchiveHeader archive;
            BackupSetHeader header;
            // Position 1 is the first backup set in the file.
            BackupSetHeader.ReadHeaders(path, 1, out archive, out header);

            Assert.True(archive.IsNative);
            Assert.Equal(1, archive.BackupSetPositions.Count);
            Assert.Equal(new Version(10, 50, 1696), archive.AssemblyVersion);
            Assert.True(header.IsNative);
            Assert.Equal("Sales", header.Database);
            Assert.Equal("SRV1", header.ServerInstanceName);
            Assert.Equal("Sales full", header.BackupSetName);
            Assert.Equal(setGuid, header.BackupSetGuid);
            Assert.Equal(BackupType.Full, header.BackupType);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), header.StartTime);
            Assert.Equal(2, header.DatabaseFiles.Count);
            DatabaseFile data = (DatabaseFile)header.DatabaseFiles[0];
            DatabaseFile log = (DatabaseFile)header.DatabaseFiles[1];
            Assert.Equal("Sales_Data", data.LogicalFilename);
            Assert.Equal(@"C:\Data\Sales.mdf", data.PhysicalFilename);
            Assert.Equal(DatabaseFileType.Data, data.Type);
            Assert.Equal("PRIMARY", data.LogicalFilegroup);
            Assert.Equal("Sales_Log", log.LogicalFilename);
            Assert.Equal(DatabaseFileType.Log, log.Type);
        }

        [Fact]
        public void TruncatedFileIsRefused()
        {
            byte[] backup = Backup();
            // Cut inside the SQL Server catalog records, which start past TAPE, SFMB and SSET.
            Array.Resize(ref backup, 3 * 512 + 52 + 22 + 100);
            File.WriteAllBytes(path, backup);

            Assert.Throws<SQLsafeException>(() => BackupSetHelper.GetMetadata(path, false, null, null));
        }

        [Fact]
        public void FileCutBeforeItsEndBlockIsRefused()
        {
            byte[] backup = Backup();
            // Dropping the last 512 bytes removes the end block, so the reader runs out of stream
            // and throws.
            Array.Resize(ref backup, backup.Length - 512);
            File.WriteAllBytes(path, backup);

            BackupArchiveHeader archive;
            BackupSetHeader header;
            Assert.Throws<EndOfStreamException>(() => BackupSetHeader.ReadHeaders(path, 1, out archive, out header));
        }
    }
}
