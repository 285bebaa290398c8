using System;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// Reads into a caller-supplied MemorySegment. blockInfo is out, so it is assigned even when
    /// ReadNextBlock returns false, but it holds block data only when the result is true.
    /// </summary>
    public interface ICompressedBlockReader : ICompressedBlockDevice, IDisposable
    {
        /// <summary>
        /// Configures a compressed block reader to read a block from a SQLsafe archive file's block instance.
        /// </summary>
        /// <param name="archiveVersion">The version of the SQLsafe archive the compressed block is part of.</param>
        /// <param name="maxTransfersize">The maximum transfer size.</param>
        /// <returns>True if successful, false otherwise.</returns>
        bool ConfigureReader(Version archiveVersion, int maxTransfersize);

        /// <summary>
        /// Reads bytes from the underlying compressed block archive data structure into the byte array you provide starting at the offset.
        /// </summary>
        /// <param name="ownSegment">The byte[] "own" segment of memory to work in.</param>
        /// <param name="blockInfo">The information about the block read.</param>
        /// <returns>True if successful (and blockInfo holds resultant data), flase otherwise</returns>
        bool ReadNextBlock(MemorySegment ownSegment, out CompressedBlockInfo blockInfo);
    }
}
