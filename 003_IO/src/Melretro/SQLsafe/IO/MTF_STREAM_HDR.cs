using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The 22-byte MTF stream header that starts each stream inside a block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MTF_STREAM_HDR
    {
        /// <summary>
        /// Stream types, as the four-letter tag read as a little-endian int.
        /// </summary>
        public enum _MTF_STREAM_ID
        {
            MTF_STREAM_INVALID = 0,
            MTF_STREAM_PAD = (int)BlockTypes.StreamPad,
            MTF_STREAM_FILL = (int)BlockTypes.AlignmentStreamPad,
            MTF_STREAM_BACKUP = (int)BlockTypes.SqlDataStream,
            MTF_STREAM_BACKUP_TYPE = (int)BlockTypes.SqlConfigStream,
            MTF_STREAM_MQ_MAP = (int)BlockTypes.SetMapStream
        }

        public _MTF_STREAM_ID StreamId;
        public ushort FileSystemAttributes;
        public ushort MediaFormatAttributes;
        public ulong StreamLength;
        public ushort EncryptionAlgorithm;
        public ushort CompressionAlgorithm;
        public ushort Checksum;
    }
}
