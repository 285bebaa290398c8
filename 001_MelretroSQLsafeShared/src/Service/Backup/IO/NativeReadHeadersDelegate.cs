using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// Reads both headers of a native backup; the callee sets both.
    /// </summary>
    public delegate void NativeReadHeadersDelegate(Stream stream, int backupsetIndex,
                                                   out BackupArchiveHeader archive, out BackupSetHeader backupSet);
}
