namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// This structure is used to as the dataSource for our async write 
    /// callback.  The CompressedData member holds a reference to the
    /// compressed block that can safely be recycled when IsLastBlock is
    /// true.
    /// </summary>
    public struct CompressedBlockInfo
    {
        /// <summary>
        /// End marker for one device: empty data and block 0, so it carries no compressed segment
        /// to recycle.
        /// </summary>
        public static CompressedBlockInfo CreateLastBlock(int deviceNumber)
        {
            return new CompressedBlockInfo()
                       {
                           DeviceNumber = deviceNumber,
                           IsLastBlock = true,
                           CompressedData = MemorySegment.Empty,
                           DeviceBlock = 0
                       };
        }

        public bool IsLastBlock;
        public int DeviceNumber;
        public CompressionLevel CompressionLevel;
        public int UncompressedLength;
        public MemorySegment CompressedData;
        public int DeviceBlock;
    }
}
