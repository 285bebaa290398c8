using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A managed byte array pinned in place for as long as the segment lives.
    /// </summary>
    public class PinnedMemorySegment : MemorySegment
    {
        private readonly byte[] buffer;
        private GCHandle handle;
        private readonly object freeLock = new object();

        public PinnedMemorySegment(byte[] buffer)
            : this(buffer, GCHandle.Alloc(buffer, GCHandleType.Pinned))
        {
        }

        private PinnedMemorySegment(byte[] buffer, GCHandle handle)
            : base(handle.AddrOfPinnedObject(), buffer.Length)
        {
            this.buffer = buffer;
            this.handle = handle;
        }

        /// <summary>
        /// The pinned array.
        /// </summary>
        public byte[] Buffer
        {
            get { return buffer; }
        }

        /// <summary>
        /// Unpins the array, whether disposing or finalizing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (freeLock)
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            base.Dispose(disposing);
        }
    }
}
