using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A run of bytes in memory, given by its address and size.  This base owns nothing; derived
    /// segments free what they own in <see cref="Dispose(bool)"/>.
    /// </summary>
    public class MemorySegment : IDisposable
    {
        /// <summary>
        /// A segment of no bytes at the null address.
        /// </summary>
        public static readonly MemorySegment Empty = new MemorySegment(IntPtr.Zero, 0);

        private readonly IntPtr ptr;
        private readonly int size;

        public MemorySegment(IntPtr ptr, int size)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");
            this.ptr = ptr;
            this.size = size;
        }

        ~MemorySegment()
        {
            Dispose(false);
        }

        #region Properties

        public IntPtr Ptr
        {
            get { return ptr; }
        }

        public unsafe byte* BytePtr
        {
            get { return (byte*)ptr; }
        }

        public int Size
        {
            get { return size; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The address <paramref name="offset"/> bytes into the segment.
        /// </summary>
        public IntPtr Offset(int offset)
        {
            if (offset < 0 || offset > size)
                throw new ArgumentOutOfRangeException("offset");
            return new IntPtr(ptr.ToInt64() + offset);
        }

        /// <summary>
        /// A segment over the first <paramref name="newSize"/> bytes of this one.  It does not own
        /// the memory; this segment does.
        /// </summary>
        public MemorySegment Shrink(int newSize)
        {
            if (newSize < 0 || newSize > size)
                throw new ArgumentOutOfRangeException("newSize");
            return new MemorySegment(ptr, newSize);
        }

        /// <summary>
        /// Gives the segment back; the same as <see cref="Dispose()"/>.
        /// </summary>
        public void Release()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion Methods
    }
}
