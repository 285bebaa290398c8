/*
 * Callback reading backup set headers from a stream, given its already-read archive header.
 */
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    public delegate IList<BackupSetHeaderWithArchive> NativeReadBackupSetHeaderDelegate(Stream stream, BackupArchiveHeader header);
}
