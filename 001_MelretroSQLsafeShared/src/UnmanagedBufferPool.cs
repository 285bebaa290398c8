/*
 * Pools unmanaged memory blocks in a singly linked list guarded by one lock, handing each out as a
 * disposable segment and taking it back when that segment is disposed. GetBuffer reuses the first
 * free block at least as large as the request, or links in a new one, then zeroes it outside the
 * lock. Disposing the segment finds its block by pointer and marks it free with a timestamp. Trim
 * unlinks and releases free blocks idle longer than a given number of minutes, and the Total
 * properties sum block sizes. Every list walk and InUse change runs under headLock.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melretro.SQLsafe.Shared
{
    public sealed class UnmanagedBufferPool
    {
        public static readonly UnmanagedBufferPool Default = new UnmanagedBufferPool();
        
        /// <summary>
        /// First node of the block list; null until the first GetBuffer and again after a Trim that
        /// removes every block.
        /// </summary>
        private volatile Block head;
        private readonly object headLock = new object();

        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        private static extern void ZeroMemory(IntPtr dest, IntPtr size);

        public MemorySegment GetBuffer(int size)
        {
            Block block;
            lock (headLock)
            {
                // On the first call the list is seeded with a block of exactly the requested size,
                // which GetFreeBlock then finds free and claims.
                if (head == null)
                {
                    head = new Block(size, this);
                }

                block = GetFreeBlock(size);
            }

            // Zeroing runs outside the lock because the block is already marked InUse, so no other
            // caller can be handed it. The whole block is cleared, which can be more than was
            // asked for.
            ZeroMemory(block.Buffer.Ptr, (IntPtr)block.Buffer.Size);

            // The segment spans the full block, not the requested size: asking for 100 bytes when
            // the first free block holds 4096 yields a 4096-byte segment.
            return new PooledMemorySegment(block.Buffer, this);
        }

        /// <summary>
        /// Matches by pointer because the pool keeps no map from segment to block. A pointer not
        /// found in the list leaves the list unchanged.
        /// </summary>
        private void ReleaseBuffer(GCMemorySegment buffer)
        {
            lock (headLock)
            {
                for (Block block = head; block != null; block = block.NextBlock)
                {
                    if ((IntPtr)block.Buffer.Ptr == buffer.Ptr)
                    {
                        block.InUse = false;
                        // LastUsed starts the idle clock that Trim compares against.
                        block.LastUsed = DateTime.UtcNow;

                        break;
                    }
                }
            }
        }

        public void Trim()
        {
            Trim(0);
        }

        /// <summary>
        /// Age is in minutes. Trim(0) sets the cutoff to now, so every free block goes, because its
        /// LastUsed is never later than the current time.
        /// </summary>
        public void Trim(int age)
        {
            ArgumentHelper.AssertNotOutOfRange(age, 0, Int32.MaxValue, "age");
            
            lock (headLock)
            {
                DateTime oldest = DateTime.UtcNow.AddMinutes(-age);
                
                // Reading TotalBytes inside this lock works because Monitor locks are re-entrant
                // on the same thread.
                long origSize = TotalBytes;
                if (origSize > 0)
                {
                    Block newHead = null;
                    Block lastBlock = null;

                    for (Block b = head; b != null; b = b.NextBlock)
                    {
                        // Blocks in use, or freed after the cutoff, are relinked in their original
                        // order. Skipped blocks simply drop out of the chain.
                        if (b.InUse || b.LastUsed > oldest)
                        {
                            if (newHead == null)
                            {
                                newHead = b;
                            }

                            if (lastBlock != null)
                            {
                                lastBlock.NextBlock = b;
                            }

                            lastBlock = b;
                        }
                        else
                        {
                            // Indicate that block should not be used for allocations and release it
                            b.InUse = true;
                            // Marking the block InUse first keeps any stale reference to this node
                            // from treating it as free.
                            b.Buffer.Release();
                        }
                    }

                    // Cuts off any removed blocks that trailed the last kept one.
                    if (lastBlock != null)
                    {
                        lastBlock.NextBlock = null;
                    }

                    head = newHead;

                    long newSize = TotalBytes;
                    Logger.DebugFormat("Trimmed Unmanaged Buffer Pool.  Size reduced from {0:#,0} bytes to {1:#,0} bytes.", origSize, newSize);
                }
            }
        }

        public long TotalBytes
        {
            get
            {
                lock (headLock)
                {
                    long size = 0;
                    for (Block block = head; block != null; block = block.NextBlock)
                    {
                        size += block.Buffer.Size;
                    }

                    return size;
                }
            }
        }

        public long TotalFree
        {
            get
            {
                lock (headLock)
                {
                    long size = 0;
                    for (Block block = head; block != null; block = block.NextBlock)
                    {
                        if (!block.InUse)
                        {
                            size += block.Buffer.Size;
                        }
                    }

                    return size;
                }
            }
        }

        public long TotalUsed
        {
            get
            {
                lock (headLock)
                {
                    long size = 0;
                    for (Block block = head; block != null; block = block.NextBlock)
                    {
                        if (block.InUse)
                        {
                            size += block.Buffer.Size;
                        }
                    }

                    return size;
                }
            }
        }

        /// <summary>
        /// Must be called with headLock held. It is first-fit over the list. prev ends on the last
        /// block no larger than the request, so a new block goes after it. In a list of sizes 64,
        /// 256, 1024, a request for 300 with all in use is inserted between 256 and 1024, keeping
        /// ascending order.
        /// </summary>
        private Block GetFreeBlock(int size)
        {
            Block current = head;
            Block prev = null;
            while (current != null)
            {
                if (!current.InUse && current.Buffer.Size >= size)
                {
                    current.InUse = true;
                    return current;
                }
                
                if (current.Buffer.Size <= size)
                {
                    prev = current;
                }
                
                current = current.NextBlock;
            }
            
            Block newBlock = new Block(size, this);
            // When no block is that small, the new block becomes the head.
            if (prev == null)
            {
                newBlock.NextBlock = head;
                head = newBlock;
            }
            else
            {
                newBlock.NextBlock = prev.NextBlock;
                prev.NextBlock = newBlock;
            }

            newBlock.InUse = true;
            return newBlock;
        }

        private sealed class Block
        {
            private static long bufferCount;

            public readonly long ID;
            public readonly GCMemorySegment Buffer;
            public volatile bool InUse;
            public volatile Block NextBlock;
            public DateTime LastUsed;

            public Block(int size, UnmanagedBufferPool pool)
            {
                // The lock makes the increment and the read one step, so each Block gets a
                // distinct ID across all pools.
                lock (typeof(Block))
                {
                    Interlocked.Increment(ref bufferCount);
                    ID = bufferCount;
                }

                Buffer = new GCMemorySegment(size);
                InUse = false;
                NextBlock = null;
                // MinValue marks a never-released block as older than any Trim cutoff, though Trim
                // still keeps it while InUse.
                LastUsed = DateTime.MinValue;
            }
        }

        private sealed class PooledMemorySegment : MemorySegment
        {
            public readonly GCMemorySegment Segment;

            private readonly UnmanagedBufferPool pool;
            private volatile bool disposed;
            private readonly object disposeLock = new object();

            public PooledMemorySegment(GCMemorySegment segment, UnmanagedBufferPool pool)
                : base(segment.Ptr, segment.Size)
            {
                this.Segment = segment;
                this.pool = pool;
            }

            /// <summary>
            /// The disposed flag makes a second Dispose do nothing. The block goes back to the pool
            /// only on an explicit Dispose, not from a finalizer.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                lock (disposeLock)
                {
                    if (!disposed)
                    {
                        disposed = true;

                        if (disposing && pool != null)
                        {
                            pool.ReleaseBuffer(Segment);
                        }

                        base.Dispose(disposing);
                    }
                }
            }
        }
    }
}
