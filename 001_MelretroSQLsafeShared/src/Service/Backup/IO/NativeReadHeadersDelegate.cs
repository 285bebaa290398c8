using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// archive is ref, so the callee may replace the caller's header.
    /// </summary>
    public delegate void NativeReadHeadersDelegate(Stream stream, int backupsetIndex,
                                                   ref BackupArchiveHeader archive, out BackupSetHeader backupSet);
}
