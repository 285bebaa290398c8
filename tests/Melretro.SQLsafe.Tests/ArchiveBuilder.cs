using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// Writes a backup archive in the project's own format through BackupArchiveScribe's writers:
    /// the archive header and one full backup set with a data and a log file, whose SQL Server
    /// catalog records follow the set's header as the backup service stores them.
    /// </summary>
    internal static class ArchiveBuilder
    {
        internal static void Write(string path, string database, DateTime taken = default(DateTime))
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                var archive = new BackupArchiveHeader(SQLsafeVersion.CurrentArchive);
                BackupArchiveScribe.WriteArchiveHeader(stream, archive, 512);
                archive.BackupSetPositions.Add(stream.Position);
                var set = new BackupSetHeader
                {
                    Database = database, BackupType = BackupType.Full, BackupSetIndex = 1,
                    BytesPerSector = 512, BackupSetGuid = Guid.NewGuid(), ServerInstanceName = "SRV1", StartTime = taken
                };
                set.DatabaseFiles.Add(new DatabaseFile("PRIMARY", database, @"C:\Data\" + database + ".mdf", DatabaseFileType.Data));
                set.DatabaseFiles.Add(new DatabaseFile(null, database + "_log", @"C:\Data\" + database + "_log.ldf", DatabaseFileType.Log));
                byte[] catalog = NativeBackupBuilder.Catalog(database, "SRV1", "PRIMARY",
                    new NativeBackupBuilder.File { LogicalName = database, PhysicalName = @"C:\Data\" + database + ".mdf", Type = 1, GroupId = 1 },
                    new NativeBackupBuilder.File { LogicalName = database + "_log", PhysicalName = @"C:\Data\" + database + "_log.ldf", Type = 2 });
                BackupArchiveScribe.WriteBackupSetHeader(stream, true, set, catalog, new Dictionary<MetadataType, MetadataLocations>());
                stream.Seek(0, SeekOrigin.Begin);
                BackupArchiveScribe.WriteArchiveHeader(stream, archive, 512);
            }
        }
    }
}
