using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The 52-byte MTF common block header that starts each block (DBLK).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 52)]
    public struct MTF_DB_HDR
    {
        public uint BlockType;
        public uint BlockAttributes;
        public ushort OffsetToFirstEvent;
    }

    /// <summary>
    /// A FILESTREAM block: the common header, then the length of the data that follows the block
    /// at offset 60.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct MTF_FS
    {
        [FieldOffset(0)]
        public MTF_DB_HDR Header;
        [FieldOffset(60)]
        public int DataLength;
    }
}
