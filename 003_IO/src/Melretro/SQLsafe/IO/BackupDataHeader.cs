using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The header in front of each file's data after a FILESTREAM block. The UTF-16 file name
    /// follows it at offset 60; a zero data length ends the list of files.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 60)]
    public struct BackupDataHeader
    {
        /// <summary>
        /// Bytes to the next block when the list of files ends.
        /// </summary>
        [FieldOffset(4)]
        public int Length;
        [FieldOffset(52)]
        public int NameLength;
        [FieldOffset(56)]
        public int DataLength;
    }
}
