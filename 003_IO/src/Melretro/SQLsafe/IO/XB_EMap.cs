using System;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// One extent map entry: a database file extent and where its 64 KB sit in the backup. GetBkpInfo
    /// packs the backup side into one value: the backup file id in the top byte, the extent index
    /// in the cache block in the next byte, and the cache block's file offset in the low 48 bits.
    /// </summary>
    public class XB_EMap
    {
        private ushort fileId;
        private uint extentId;
        private byte bkpFileId;
        private byte bkpExtentNdx;
        private ulong bkpFileOfs;
        private byte vdiDevice;

        /// <summary>
        /// The VDI device (stripe) the extent was read from.
        /// </summary>
        public byte VdiDevice
        {
            get { return this.vdiDevice; }
            set { this.vdiDevice = value; }
        }

        public ushort GetFileId()
        {
            return this.fileId;
        }

        public void SetFileId(ushort value)
        {
            this.fileId = value;
        }

        public uint GetExtentId()
        {
            return this.extentId;
        }

        public void SetExtentId(uint value)
        {
            this.extentId = value;
        }

        public void SetBkpFileId(byte value)
        {
            this.bkpFileId = value;
        }

        public void SetBkpExtentNdx(byte value)
        {
            this.bkpExtentNdx = value;
        }

        public ulong GetBkpFileOfs()
        {
            return this.bkpFileOfs;
        }

        public void SetBkpFileOfs(ulong value)
        {
            this.bkpFileOfs = value;
        }

        public ulong GetBkpInfo()
        {
            return ((ulong)this.bkpFileId << 56) | ((ulong)this.bkpExtentNdx << 48) | (this.bkpFileOfs & 0x0000FFFFFFFFFFFFUL);
        }
    }
}
