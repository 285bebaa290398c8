/*
 * Callback that reads a backup archive header from a stream.
 */
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    public delegate BackupArchiveHeader NativeReadArchiveHeaderDelegate(Stream stream);
}
