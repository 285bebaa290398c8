using System;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// mapInfo is typed object and documented as optional, so implementations must accept null.
    /// </summary>
    public interface ICompressedBlockWriter : ICompressedBlockDevice, IDisposable
    {
        /// <summary>
        /// Writes the next block given the block instance to write.
        /// </summary>
        /// <param name="blockInfo">The block to write.</param>
        /// <param name="mapInfo">The optional map info.</param>
        void WriteNextBlock(CompressedBlockInfo blockInfo, object mapInfo);

        /// <summary>
        /// Flushes the current write block to the next available maxsegment (if any data available/needed).
        /// </summary>
        void Flush();
    }
}
