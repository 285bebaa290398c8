using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// An 8 KB database page as it sits in a backup data stream, with the header fields that are read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8192)]
    public struct Page
    {
        [FieldOffset(0)]
        public byte HeaderVersion;
        [FieldOffset(1)]
        public byte Type;
        [FieldOffset(4)]
        public ushort FlagBits;
        [FieldOffset(32)]
        public uint PageId;
        [FieldOffset(36)]
        public ushort FileId;
    }
}
