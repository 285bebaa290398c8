using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;


namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Scans the backup data sent to one device and builds its map of blocks, streams and data
    /// ranges, keeping its position from one transfer to the next.
    /// </summary>
    public class VrDeviceContent
    {
        private byte deviceId;
        private List<VrDBLKContent> contents;
        private bool needFileGroupInfo;
        private bool gotAllPages;    // if we've already gotten all that we can get for the current stream
        private VrContentMapper contentMapper;

        /// <summary>
        /// Offset to the next byte to process (relative to first byte of backup).
        /// </summary>
        private ulong currentOffset;

        /// <summary>
        /// Inclusive offset to the first byte that will be processed in a call to this.ScanBlock (relative to first byte of backup).
        /// </summary>
        private ulong blockBeginOffset;

        /// <summary>
        /// Exclusive offset to the end of the current transfer (relative to first byte of backup).
        /// </summary>
        private ulong blockEndOffset;

        /// <summary>
        /// Inclusive offset to the first byte of the current stream's data (relative to first byte of backup).
        /// </summary>
        private ulong dataBeginOffset;

        /// <summary>
        /// Exclusive offset to the end of the current stream's data (relative to first byte of backup).
        /// </summary>
        private ulong dataEndOffset;

        /// <summary>
        /// The length of the data in the current stream.
        /// </summary>
        private ulong streamLen;

        /// <summary>
        /// The type of the stream in the VDI request currently being processed.
        /// </summary>
        private MTF_STREAM_HDR._MTF_STREAM_ID streamId;

        /// <summary>
        /// Tells what the next bytes are expected to be; it starts at a block header and carries
        /// over between transfers, so a header or data run can continue into the next call.
        /// </summary>
        private XB_SafeState_e state;
      
        /// <summary>
        /// Constructs VrDeviceContent
        /// </summary>
        /// <param name="contentMapper">Topmost level of the Content Map</param>
        /// <param name="deviceId">Zero-based ID of the device (stripe) to map.</param>
        public VrDeviceContent(VrContentMapper contentMapper, byte deviceId)
        {
            this.contentMapper = contentMapper;
            this.deviceId = deviceId;
            this.needFileGroupInfo = true;
            this.streamId = MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_INVALID;
            this.state = XB_SafeState_e.XB_STATE_DBLK;
            this.gotAllPages = false;
        }

        public void Add(VrDBLKContent content)
        {
            if (this.contents == null)
            {
                this.contents = new List<VrDBLKContent>();
            }
            this.contents.Add(content);
        }

        public List<VrDBLKContent> Contents
        {
            get
            {
                if (this.contents == null)
                {
                    this.contents = new List<VrDBLKContent>();
                }
                return this.contents;
            }
        }

        /// <summary>
        /// Returns null before the first block is mapped.
        /// </summary>
        public VrDBLKContent Last
        {
            get
            {
                return ((this.contents == null) || (this.contents.Count == 0)) ? null : this.contents[this.contents.Count - 1];
            }
        }

        public VrContentMapper ContentMapper
        {
            get { return this.contentMapper; }
        }

        /// <summary>
        /// Maps the content of a VDI transfer.
        /// </summary>
        public unsafe void MapVdiTransfer(byte* buffer, int offset, int length, long cacheBlockOffset, ref VrContentFixups fixups)
        {
            // Fixups are created only when mapping is enabled, so later code may be passed a null
            // fixups while mapping is disabled.
            if (null == fixups)
            {
                VrContentMapper contentMapper = this.contentMapper;
                if (!contentMapper.MappingDisabled)
                {
                    fixups = new VrContentFixups(contentMapper);
                }
            }
            this.ScanBlock(buffer, offset, length, cacheBlockOffset, fixups);
        }

        public void Write(Stream stream)
        {
            if (this.contents == null)
            {
                this.contents = new List<VrDBLKContent>();
            }

            VrContentMapper.Write(stream, this.contents.Count);
            for (int i = 0; this.contents != null && i < this.contents.Count; i++)
            {
                this.contents[i].Write(stream);
            }
        }    

        /// <summary>
        /// Runs the state machine over one transfer; offsets are counted from the start of the
        /// backup, so each transfer must be passed in order and exactly once.
        /// </summary>
        private unsafe void ScanBlock(byte* bufptr, int offset, int length, long cacheBlockOffset, VrContentFixups fixups)
        {
            System.Collections.Generic.List<VrContent> list = null;
            System.Collections.Generic.List<XB_EMap> list2 = null;
            VrDBLKContent last = this.Last;
            VrStreamContent lastStream = null;
            if (last != null)
            {
                lastStream = last.Last;
            }

            // assign the offset to the next byte to process based on the previous offset processed
            this.blockBeginOffset = this.blockEndOffset;

            // assign the exclusive offset to the next byte to process based on the offset to be processed
            this.blockEndOffset = this.blockBeginOffset + (ulong)length;
            
            // A stream skipped in an earlier transfer can reach past this whole one, and then
            // nothing in it is scanned.
            if (this.currentOffset >= this.blockEndOffset)
            {
                return;
            }
            do
            {
                ulong pos = this.currentOffset;
                switch (this.state)
                {
                    // process the block
                    case XB_SafeState_e.XB_STATE_DBLK:
                    {
                        // move to the next 4-byte alignment
                        this.currentOffset = AlignmentHelper.Align64(this.currentOffset, 4);

                        // the block header must lie within this transfer
                        if (!this.HeaderFits(10))
                        {
                            // The header would run past this transfer, so the position is
                            // restored; the progress check below then skips the rest of the
                            // transfer.
                            this.currentOffset = pos;
                            break;
                        }

                        // get the file position at the start of this block
                        uint relativeOffset = (uint)(this.currentOffset - this.blockBeginOffset);

                        // map the header over that block
                        MTF_DB_HDR* dbHdr = (MTF_DB_HDR*)(relativeOffset + (long)((ulong)((UIntPtr)bufptr)));
                        // The first four bytes of a block give its type, which decides how the
                        // block is parsed.
                        int blockType = *((int*)dbHdr);

                        // this block type is followed directly by its data
                        if (blockType == 0x53364850)
                        {
                            // This block type must hold 64 bytes here because its data length is
                            // read from offset 60.
                            if (!this.HeaderFits(64))
                            {
                                this.currentOffset = pos;
                                break;
                            }
                            MTF_FS* fs = (MTF_FS*)(((uint)(this.currentOffset - this.blockBeginOffset)) + (long)((ulong)((UIntPtr)bufptr)));
                            // The length is added to the block's start, so the data end is counted
                            // from the block header.
                            this.dataEndOffset = this.currentOffset + (uint)(*(int*)(((byte*)fs) + 60));
                            this.currentOffset = this.dataEndOffset;
                            this.state = XB_SafeState_e.XB_STATE_DRAIN_STREAM;
                            break;
                        }

                        // set up the default block size
                        uint blockSize = *(ushort*)(((byte*)dbHdr) + 8);

                        // use 64k if the block does not give a size
                        if (0x424D4653 == blockType && 0 == blockSize)
                        {
                            blockSize = 0x10000;
                        }

                        if (false == this.contentMapper.MappingDisabled)
                        {
                            // The block is recorded with its stripe position and its place in the
                            // cache block, which is its position in the transfer plus the buffer
                            // offset.
                            VrDBLKContent content = new VrDBLKContent(this.currentOffset, (ulong)blockSize, (byte)0, (ulong)cacheBlockOffset, relativeOffset + (uint)offset);
                            content.EyeCatcher = (uint)(*(int*)dbHdr);
                            this.Add(content);

                            if (list == null)
                            {
                                list = fixups.ContentFixups;
                            }
                            list.Add(content);

                            // Later streams in this call are attached to this new block.
                            last = content;
                        }

                        // scan the block based on the type
                        this.ScanDBLK(dbHdr);

                        // move to the next block
                        this.currentOffset = this.currentOffset + blockSize;
                        break;
                    }
                    case XB_SafeState_e.XB_STATE_STREAM:
                    {
                        // move to the next 4-byte alignment
                        this.currentOffset = AlignmentHelper.Align64(this.currentOffset, 4);

                        // the stream header must lie within this transfer
                        if (!this.HeaderFits(16))
                        {
                            this.currentOffset = pos;
                            break;
                        }

                        // get the file position at the start of this stream header
                        uint rel = (uint)(this.currentOffset - this.blockBeginOffset);

                        // Move the header to the current offset.
                        MTF_STREAM_HDR* streamHeader = (MTF_STREAM_HDR*)(rel + (long)((ulong)((UIntPtr)bufptr)));

                        // Store the stream id.
                        this.streamId = (MTF_STREAM_HDR._MTF_STREAM_ID)(*(int*)streamHeader);

                        // Store the stream length.
                        this.streamLen = (ulong)(*(long*)(((byte*)streamHeader) + 8));

                        // Do not associate FILL or PAD stream types with Content Maps.
                        if (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_FILL != this.streamId && MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_PAD != this.streamId && !this.contentMapper.MappingDisabled)
                        {
                            // The header is recorded with a fixed length of 0x16, the same size
                            // used below to find where the data starts.
                            VrStreamContent stream = new VrStreamContent(this.currentOffset, 0x16, (byte)0, (ulong)cacheBlockOffset, rel + (uint)offset);
                            stream.EyeCatcher = (uint)(*(int*)streamHeader);
                            stream.StreamLength = (ulong)(*(long*)(((byte*)streamHeader) + 8));
                            // With no block mapped yet, the stream is still added to the fixups
                            // but belongs to no block.
                            if (last != null)
                            {
                                last.Add(stream);
                            }
                            if (list == null)
                            {
                                list = fixups.ContentFixups;
                            }
                            list.Add(stream);
                            lastStream = stream;
                        }

                        // determine the offset to the first byte of data following the header
                        this.dataBeginOffset = this.currentOffset + 0x16;

                        // determine the offset to the first byte following the stream's data
                        this.dataEndOffset = this.dataBeginOffset + (ulong)(*(long*)(((byte*)streamHeader) + 8));

                        // process the stream type
                        this.ScanSTREAM(streamHeader);

                        // For a non-empty BACKUP stream or any MQ_MAP stream, the first 2 bytes of
                        // data are skipped.
                        if (((0 != (*(long*)(((byte*)streamHeader) + 8))) && (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_BACKUP == (MTF_STREAM_HDR._MTF_STREAM_ID)(*(int*)streamHeader))) || (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_MQ_MAP == (MTF_STREAM_HDR._MTF_STREAM_ID)(*(int*)streamHeader)))
                        {
                            this.dataBeginOffset = this.dataBeginOffset + 2;
                        }

                        // Skip the data of empty or PAD streams
                        if ((0 != (*(long*)(((byte*)streamHeader) + 8))) && (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_PAD != (MTF_STREAM_HDR._MTF_STREAM_ID)(*(int*)streamHeader)))
                        {
                            this.currentOffset = this.dataBeginOffset;
                        }
                        else
                        {
                            this.currentOffset = this.dataEndOffset;
                        }
                        break;
                    }

                    // Expecting raw data that comprises this stream.
                    case XB_SafeState_e.XB_STATE_STREAM_DATA:
                    {
                        // determine the file position at the start of the data
                        uint dataOffsetInBlock = (uint)(this.currentOffset - this.blockBeginOffset);

                        // create a pointer to the current data
                        void* mtfData = (void*)(dataOffsetInBlock + (long)((ulong)((UIntPtr)bufptr)));

                        // determine the offset of the end of this transfer
                        ulong streamDataEndOffset;
                        if (this.dataEndOffset < this.blockEndOffset)
                        {
                            streamDataEndOffset = this.dataEndOffset;
                        }
                        else
                        {
                            streamDataEndOffset = this.blockEndOffset;
                        }

                        if ((MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_FILL != this.streamId && MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_PAD != this.streamId) && !this.contentMapper.MappingDisabled)
                        {
                            // Each data range is recorded separately, so a stream that spans
                            // several transfers gets one entry for each transfer.
                            VrContent content = new VrContent(this.currentOffset, streamDataEndOffset - this.currentOffset, (byte)0, (ulong)cacheBlockOffset, dataOffsetInBlock + (uint)offset);
                            if (lastStream != null)
                            {
                                lastStream.Add(content);
                            }
                            if (list == null)
                            {
                                list = fixups.ContentFixups;
                            }
                            list.Add(content);
                        }

                        // This stream is only scanned on the first device.
                        if (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_BACKUP_TYPE == this.streamId && this.deviceId == (byte)0)
                        {
                            if (!this.contentMapper.MappingDisabled)
                            {
                                // The available length runs to the end of the transfer, not to the
                                // end of the stream, so it can include bytes after the stream.
                                uint streamDataLength = (uint)(this.blockEndOffset - this.currentOffset);
                                this.ScanMQCI(mtfData, (uint)this.streamLen, streamDataLength);
                            }
                        }
                        else if (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_BACKUP == this.streamId && false == this.contentMapper.DisableExtentMap && false == this.gotAllPages)
                        {
                            // Determine the available data = the transfer size
                            uint availableData = (uint)(streamDataEndOffset - this.currentOffset);

                            // convert to extents = the number of bytes available divided by the size of a single extent
                            uint pageCount = ((uint)(availableData) >> 16);
                            
                            uint pagesScanned = 0;
                            
                            // for as many extents as are available
                            if (0 < pageCount)
                            {
                                // move to the page type of the first page
                                void* pageData = (void*)((byte*)mtfData + 1);

                                // for each extent of data received
                                do
                                {
                                    if (this.contentMapper.Cleaner.CleanupMask > 0)
                                    {
                                        // scan up to 8 pages to cleanup
                                        var passes = 0;
                                        var curPage = (void*)((byte*)pageData - 1);
                                        while (this.contentMapper.Cleaner.CleanPage((Page*)curPage))
                                        {
                                            passes++;
                                            curPage = (void*)((byte*)curPage + 8192);
                                            if (passes >= 8)
                                                break;
                                        }
                                    }

                                    if (false == this.contentMapper.MappingDisabled)
                                    {
                                        if (Logger.IsEnabled(DebugFlag.DEBUG_CM))
                                        {
                                            byte pageType = *(byte*)pageData;
                                            // The 32-bit page id at offset 31 and the file id at
                                            // offset 35 are read; the extent number is the page id
                                            // divided by 8.
                                            ulong pageId = (uint)(*(int*)(((byte*)pageData) + 31));
                                            Logger.DebugFormat("ScanBlock: Page [File={0}, ID={1} (Extent {2}), Type={3}]", 
                                                *(ushort*)(((byte*)pageData)+35),
                                                pageId,
                                                pageId >> 3,
                                                pageType);
                                        }

                                        byte type = *(byte*)pageData;

                                        // stop processing because we are now past the allocated pages
                                        if (type >= 100)
                                        {
                                            this.gotAllPages = true;
                                            break;
                                        }

                                        if (type > 0)
                                        {
                                            ushort fileId = *(ushort*)(((byte*)pageData)+35);

                                            uint extentId = ((uint)*(int*)(((byte*)pageData) + 31)) >> 3;

                                            // This is an allocated page
                                            if (0 < fileId)
                                            {
                                                XB_EMap fixup = new XB_EMap();
                                                // The extent index in the cache block is the byte
                                                // position divided by 64 KB plus the number scanned,
                                                // cut down to a byte.
                                                fixup.SetBkpExtentNdx((byte)((((uint)((int)dataOffsetInBlock + offset)) >> 16) + pagesScanned));
                                                fixup.SetFileId(fileId);
                                                fixup.SetExtentId(extentId);
                                                fixup.VdiDevice = deviceId;

                                                if (list2 == null)
                                                {
                                                    list2 = fixups.ExtentFixups;
                                                }
                                                list2.Add(fixup);
                                            }
                                        }
                                    }
                                    
                                    pagesScanned++;
                                    pageData = (void*)((byte*)(pageData) + 65536);
                                } 
                                while (pagesScanned < pageCount);
                            }
                        }

                        // determine the pos of the next operator
                        this.currentOffset = streamDataEndOffset;
                        
                        // stop processing if we are now at the end of the current stream's data
                        if (this.currentOffset >= this.dataEndOffset)
                        {
                            // expect the next stream header
                            this.state = XB_SafeState_e.XB_STATE_STREAM;
                            // Extent scanning is turned back on for the next BACKUP stream.
                            this.gotAllPages = false;
                        }
                        break;
                    }
                    // Processing the data that follows a file block
                    case XB_SafeState_e.XB_STATE_DRAIN_STREAM:
                    { 
                        // Marks that the backup has data which follows a file block directly.
                        this.contentMapper.HasFS = true;

                        // reached the end of the data - NOW obtain the file name
                        if (this.currentOffset == this.dataEndOffset)
                        {
                            // The 60 bytes read before the file name must be inside this transfer.
                            if (!this.HeaderFits(60))
                            {
                                this.currentOffset = pos;
                                break;
                            }
                            BackupDataHeader* header = (BackupDataHeader*)(((uint)(this.currentOffset - this.blockBeginOffset)) + (long)((ulong)((UIntPtr)bufptr)));
                            // When the value at offset 56 is zero, the value at offset 4 is added
                            // to the position and scanning goes back to block headers.
                            if (0 == *(int*)(((byte*)header) + 56))
                            {
                                this.currentOffset = this.currentOffset + (uint)(*(int*)(((byte*)header) + 4));
                                this.state = XB_SafeState_e.XB_STATE_DBLK;
                                break;
                            }

                            //  if we are mapping the content then obtain the filename
                            if (false == this.contentMapper.MappingDisabled)
                            {
                                 // move to the bytes that comprise the filename
                                string filename = ReadString((char*)(((byte*)header) + 60), (this.blockEndOffset - this.currentOffset - 60) / 2);
                                if (Logger.IsEnabled(DebugFlag.DEBUG_CM))
                                {
                                    Logger.DebugFormat("FILESTREAM filename = {0}", filename);
                                }
                            }
                            // The two values at offsets 52 and 56 are added, so the data end moves
                            // past this header and what follows it.
                            this.dataEndOffset = this.dataEndOffset + (uint)(*(int*)(((byte*)header) + 52) + *(int*)(((byte*)header) + 56));
                        }

                        // move to the end of the current operator
                        this.currentOffset = this.dataEndOffset;
                        break;
                    }
                    default:
                        break;
                }
                
                // check whether the scan failed to make any progress
                if (this.currentOffset <= pos)
                {
                    Logger.Debug("ScanBlock: Transfer could not be processed.");
                    this.currentOffset = this.blockEndOffset;
                    this.contentMapper.Cleaner.CleanupMask = 0;
                }
            }
            while (this.currentOffset < this.blockEndOffset);
        }

        private bool HeaderFits(ulong size)
        {
            return this.currentOffset + size <= this.blockEndOffset;
        }

        /// <summary>
        /// Reads UTF-16 characters up to a null or to maxLength, whichever comes first, and never
        /// reads past maxLength.
        /// </summary>
        private static unsafe string ReadString(char* chars, ulong maxLength)
        {
            int length = 0;
            while ((ulong)length < maxLength && chars[length] != '\0')
            {
                length++;
            }
            return new string(chars, 0, length);
        }

        /// <summary>
        /// Sets the next state from the block type; block types not listed here keep the state as
        /// it was.
        /// </summary>
        private unsafe void ScanDBLK(MTF_DB_HDR* pDBLK)
        {
            switch (*(int*)pDBLK)
            {
                case 0x424D4653:
                    this.state = XB_SafeState_e.XB_STATE_DBLK;
                    break;

                case 0x4943534D:
                case 0x4144534D:
                case 0x424C4F56:
                case 0x45504154:
                case 0x54455345:
                case 0x54455353:
                case 0x534C534D:
                    this.state = XB_SafeState_e.XB_STATE_STREAM;
                    break;

                case 0x4C54534D:
                    this.state = XB_SafeState_e.XB_STATE_STREAM;
                    // Tells the mapper that this block type has been seen.
                    this.contentMapper.GotMstl = true;
                    break;
            }
        }

        /// <summary>
        /// PAD goes back to block headers, a zero length goes to the next stream header, and
        /// anything else goes to data.
        /// </summary>
        private unsafe void ScanSTREAM(MTF_STREAM_HDR* pSTREAM) 
        {
            // PAD streams run up to the next block.
            if (MTF_STREAM_HDR._MTF_STREAM_ID.MTF_STREAM_PAD == (MTF_STREAM_HDR._MTF_STREAM_ID)(*((int*)pSTREAM)))
            {
                this.state = XB_SafeState_e.XB_STATE_DBLK;
            }
            // The length is 0 so process the next stream.
            else if (0 == *(long*)(((byte*)pSTREAM) + 8))
            {
                this.state = XB_SafeState_e.XB_STATE_STREAM;
            }
            // The data for the stream will be processed.
            else
            {
                this.state = XB_SafeState_e.XB_STATE_STREAM_DATA;
            }
        }

        private unsafe XB_Scan_e ScanMQCI(void* p, uint iLen, uint iAvailable)
        {
            if (this.deviceId == 0)
            {
                CatalogInfo custom;
                // Last is taken from the device's block list and would be null if a data stream
                // came before any block was mapped.
                switch (Last.EyeCatcher)
                {
                    case 0x4943534D:
                        custom = this.contentMapper.MSCI;
                        break;
                    case 0x534C534D:
                        custom = this.contentMapper.LogSetIndex;
                        break;
                    default:
                        return XB_Scan_e.SCAN_DISCONTINUE;
                }
                custom.ProcessMQCI(p, iLen, iAvailable);
                switch (custom.BackupType)
                {
                    case (byte)'D':
                    case (byte)'I':
                    case (byte)'L':
                        break;
                    default:
                        return XB_Scan_e.SCAN_DISCONTINUE;
                }
            }
            return XB_Scan_e.SCAN_CONTINUE;
        }
    }
}
