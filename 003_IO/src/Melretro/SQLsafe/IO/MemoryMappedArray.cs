using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// An array of T kept in a memory mapped file from the given byte offset on. The file grows to
    /// fit any index that is set; slots never set read as zero.
    /// </summary>
    public unsafe class MemoryMappedArray<T> : IDisposable where T : unmanaged
    {
        private MemoryMappedFile mapFile;
        private long offset;
        private IntPtr view;
        private long viewLength;

        public MemoryMappedArray(MemoryMappedFile mapFile, long offset)
        {
            this.mapFile = mapFile;
            this.offset = offset;
        }

        public MemoryMappedFile MapFile
        {
            get { return this.mapFile; }
        }

        public T this[int index]
        {
            get { return *(T*)this.Address(index); }
            set { *(T*)this.Address(index) = value; }
        }

        /// <summary>
        /// Writes count slots from start to the stream.
        /// </summary>
        public void CopyTo(Stream stream, int start, int count)
        {
            if (count <= 0)
            {
                return;
            }
            this.Address(start + count - 1);
            byte[] buffer = new byte[64 * 1024];
            IntPtr source = new IntPtr(this.Address(start));
            long remaining = (long)count * sizeof(T);
            while (remaining > 0)
            {
                int n = (int)Math.Min(remaining, buffer.Length);
                Marshal.Copy(source, buffer, 0, n);
                stream.Write(buffer, 0, n);
                source = new IntPtr((byte*)source + n);
                remaining -= n;
            }
        }

        /// <summary>
        /// Maps the whole file, after growing it (to twice its size at least) when the slot lies past
        /// its end.
        /// </summary>
        private byte* Address(int index)
        {
            long end = this.offset + ((long)index + 1) * sizeof(T);
            if (end > this.viewLength)
            {
                this.Unmap();
                if (end > this.mapFile.Size)
                {
                    this.mapFile.Extend(Math.Max(end, this.mapFile.Size * 2));
                }
                this.view = this.mapFile.MapView(0, this.mapFile.Size);
                this.viewLength = this.mapFile.Size;
            }
            return (byte*)this.view + this.offset + (long)index * sizeof(T);
        }

        private void Unmap()
        {
            if (this.view != IntPtr.Zero)
            {
                this.mapFile.UnmapView(this.view);
                this.view = IntPtr.Zero;
                this.viewLength = 0;
            }
        }

        public void Dispose()
        {
            this.Unmap();
        }
    }
}
