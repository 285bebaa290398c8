/*
 * Keeps a shared pool of reusable byte arrays in a singly linked list of blocks guarded by one
 * lock. GetBuffer, or GetPinnedBuffer which wraps it, claims the first free block large enough or
 * links in a new one, then hands out a zeroed array through a BufferHandle. Freeing the handle or
 * disposing the segment finds the block by array reference and marks it free again. Trim drops
 * every free block, and the Total properties sum block lengths over the list.
 */
using System;
using System.Linq;
using System.Threading;


namespace Melretro.SQLsafe.Shared
{
    public sealed partial class ManagedBufferPool
    {
        public static readonly ManagedBufferPool Default = new ManagedBufferPool();

        private class Block
        {
            /// <summary>
            /// The counter is incremented before it is read, so the first block built takes ID
            /// 2147483649.
            /// </summary>
            private static long bufferCount = (long)int.MaxValue + 1;

            public readonly long ID;
            public readonly byte[] Buffer;
            public volatile bool InUse;
            public volatile Block NextBlock;

            public Block(int size)
            {
                // The increment and the read share one lock, so two blocks built at once cannot
                // take the same ID.
                lock (typeof (Block))
                {
                    Interlocked.Increment(ref bufferCount);
                    this.ID = bufferCount;
                }
                this.Buffer = new byte[size];
                this.InUse = false;
                this.NextBlock = null;
            }
        }

        /// <summary>
        /// Every walk or change of the list from head through NextBlock happens under headLock.
        /// </summary>
        private volatile Block head;
        private readonly object headLock = new object();

        public sealed class BufferHandle : IDisposable
        {
            private readonly ManagedBufferPool pool;
            private readonly byte[] buffer;

            /// <summary>
            /// Once set, Buffer throws ObjectDisposedException.
            /// </summary>
            private bool free;
            private readonly object freeLock = new object();

            internal BufferHandle(ManagedBufferPool pool, byte[] buffer)
            {
                this.pool = pool;
                this.buffer = buffer;
            }

            public byte[] Buffer
            {
                get
                {
                    if (this.free)
                        throw new ObjectDisposedException("BufferHandle");
                    return this.buffer;
                }
            }

            public void Free()
            {
                lock (this.freeLock)
                    if (!this.free)
                    {
                        this.free = true;
                        // The array goes back to the pool once per handle, however often Free or
                        // Dispose is called.
                        this.pool.ReleaseBuffer(this.buffer);
                    }
            }

            void IDisposable.Dispose()
            {
                this.Free();
            }
        }

        public BufferHandle GetBuffer(int size)
        {
            Block block;
            lock (this.headLock)
            {
                // An empty pool gets a first block of exactly the requested size, which
                // GetFreeBlock then finds and claims.
                if (head == null)
                    head = new Block(size);
                block = GetFreeBlock(size);
            }
            // Zeroing runs outside the lock and covers the whole array, which can be longer than
            // size when a larger free block is reused.
            Array.Clear(block.Buffer, 0, block.Buffer.Length);
            return new BufferHandle(this, block.Buffer);
        }

        private sealed class PooledMemorySegment : PinnedMemorySegment
        {
            private readonly BufferHandle hBuffer;
            private readonly object disposeLock = new object();

            public PooledMemorySegment(BufferHandle hBuffer)
                : base(hBuffer.Buffer)
            {
                this.hBuffer = hBuffer;
            }

            protected override void Dispose(bool disposing)
            {
                lock (this.disposeLock)
                {
                    // The base segment is disposed before the array returns to the pool, and the
                    // array returns only on explicit disposal; on the finalizer path the block
                    // stays marked in use.
                    base.Dispose(disposing);
                    if (disposing)
                        this.hBuffer.Free();
                }
            }
        }

        public PinnedMemorySegment GetPinnedBuffer(int size)
        {
            // Disposing the returned segment frees the handle it wraps.
            return new PooledMemorySegment(this.GetBuffer(size));
        }

        private void ReleaseBuffer(byte[] buffer)
        {
            lock (headLock)
            {
                // Matching is by array reference; an array not on the list matches nothing and the
                // call has no effect.
                for (Block block = head; block != null; block = block.NextBlock)
                {
                    if (block.Buffer == buffer)
                    {
                        block.InUse = false;
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Rebuilds the list from its in-use blocks only, in their original order; an empty pool
        /// skips the work and the log. Example: A(100, used), B(200, free), C(300, used) becomes A
        /// then C, logged as 600 to 400 bytes; with nothing in use head becomes null.
        /// </summary>
        public void Trim()
        {
            lock (this.headLock)
            {
                // TotalBytes takes headLock again, which the monitor allows because this thread
                // already holds it.
                var initialSize = this.TotalBytes;
                if (initialSize > 0)
                {
                    Block currentHead = null;
                    Block prevBlock = null;

                    for (Block block = head; block != null; block = block.NextBlock)
                    {
                        if (block.InUse)
                        {
                            if (currentHead == null)
                                currentHead = block;
                            if (prevBlock != null)
                                prevBlock.NextBlock = block;
                            prevBlock = block;
                        }
                        else
                        {
                            block.InUse = true;  // block not in use.  mark it as in use to prevent allocation.
                        }
                    }

                    if (prevBlock != null)
                        prevBlock.NextBlock = null;
                    this.head = currentHead;
                    var finalSize = this.TotalBytes;
                    Logger.DebugFormat("Trimmed Managed Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", initialSize, finalSize);
                }
            }
        }


        public long TotalBytes
        {
            get
            {
                lock (this.headLock)
                    unchecked
                    {
                        long total = 0;
                        for (Block block = head; block != null; block = block.NextBlock)
                            total += block.Buffer.Length;
                        return total;
                    }
            }
        }

        public long TotalFree
        {
            get
            {
                lock (this.headLock)
                    unchecked
                    {
                        long total = 0;
                        for (Block block = head; block != null; block = block.NextBlock)
                            if (!block.InUse)
                                total += block.Buffer.Length;
                        return total;
                    }
            }
        }

        public long TotalUsed
        {
            get
            {
                lock (this.headLock)
                    unchecked
                    {
                        long total = 0;
                        for (Block block = head; block != null; block = block.NextBlock)
                            if (block.InUse)
                                total += block.Buffer.Length;
                        return total;
                    }
            }
        }

        /// <summary>
        /// Caller must hold headLock. Returns the first free block of at least size bytes;
        /// otherwise a new block goes right after the last block no larger than size, or at the
        /// head if none is that small.
        /// </summary>
        private Block GetFreeBlock(int size)
        {
            Block block = head;
            Block prevBlock = null;

            while (block != null)
            {
                if (!block.InUse && block.Buffer.Length >= size)
                {
                    block.InUse = true;
                    return block;
                }
                // Example: 100(used) then 200(used), request 150: 100 becomes prevBlock and 200 is
                // skipped, so the new 150 block goes between them; a request for 50 would go at
                // the head.
                if (block.Buffer.Length <= size)
                {
                    prevBlock = block;
                }
                block = block.NextBlock;
            }

            block = new Block(size);

            if (prevBlock == null)
            {
                block.NextBlock = head;
                head = block;
            }
            else
            {
                block.NextBlock = prevBlock.NextBlock;
                prevBlock.NextBlock = block;
            }

            block.InUse = true;

            return block;
        }
    }
}
