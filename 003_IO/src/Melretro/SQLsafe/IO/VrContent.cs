using System;
using System.IO;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// A data range entry in the map: where the bytes sit in the stripe, and where they are
    /// written in the backup file. Blocks and stream headers derive from it.
    /// </summary>
    public class VrContent
    {
        private ulong stripeOffset;
        private ulong stripeLength;
        private byte bkpFileId;
        private ulong bkpFileOffset;
        private uint relativeOffset;
        private uint eyeCatcher;
        private bool isEyeCatcherSet;
        private ulong streamLength;

        public VrContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
        {
            this.stripeOffset = StripeOffset;
            this.stripeLength = StripeLength;
            this.bkpFileId = BkpFileId;
            this.bkpFileOffset = BkpFileOffset;
            this.relativeOffset = RelativeOffset;
        }

        /// <summary>
        /// Offset of the range from the first byte of the stripe.
        /// </summary>
        public ulong StripeOffset
        {
            get { return this.stripeOffset; }
        }

        public ulong StripeLength
        {
            get { return this.stripeLength; }
        }

        /// <summary>
        /// Index of the backup file that holds the range; set when the cache holding it is written.
        /// </summary>
        public byte BkpFileId
        {
            get { return this.bkpFileId; }
            set { this.bkpFileId = value; }
        }

        /// <summary>
        /// Offset of the cache block that holds the range; moved to the file position when the cache
        /// is written.
        /// </summary>
        public ulong BkpFileOffset
        {
            get { return this.bkpFileOffset; }
            set { this.bkpFileOffset = value; }
        }

        /// <summary>
        /// Offset of the range inside its cache block.
        /// </summary>
        public uint RelativeOffset
        {
            get { return this.relativeOffset; }
        }

        /// <summary>
        /// The four-letter type of a block or stream header; setting it marks it as set.
        /// </summary>
        public uint EyeCatcher
        {
            get { return this.eyeCatcher; }
            set
            {
                this.eyeCatcher = value;
                this.isEyeCatcherSet = true;
            }
        }

        public bool IsEyeCatcherSet
        {
            get { return this.isEyeCatcherSet; }
        }

        /// <summary>
        /// Length of the data that follows a stream header.
        /// </summary>
        public ulong StreamLength
        {
            get { return this.streamLength; }
            set { this.streamLength = value; }
        }

        /// <summary>
        /// Writes the stripe offset and length, the backup file id, the backup file offset and the
        /// relative offset, in that order.
        /// </summary>
        public virtual void Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.stripeOffset);
            VrContentMapper.Write(stream, this.stripeLength);
            VrContentMapper.Write(stream, this.bkpFileId);
            VrContentMapper.Write(stream, this.bkpFileOffset);
            VrContentMapper.Write(stream, this.relativeOffset);
        }
    }
}
