using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A block of unmanaged memory whose size is reported to the garbage collector as memory
    /// pressure.  The block is freed when the segment is disposed or finalized.
    /// </summary>
    public sealed class GCMemorySegment : MemorySegment
    {
        private int freed;

        public GCMemorySegment(int size)
            : base(Marshal.AllocHGlobal(size), size)
        {
            if (size > 0)
                GC.AddMemoryPressure(size);
        }

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref freed, 1) == 0)
            {
                Marshal.FreeHGlobal(Ptr);
                if (Size > 0)
                    GC.RemoveMemoryPressure(Size);
            }
            base.Dispose(disposing);
        }
    }
}
