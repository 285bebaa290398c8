/*
 * Reads a tape stream forward through a ring of fixed-size unmanaged buffers that a background
 * worker thread fills from the tape provider while the caller consumes them. The constructor
 * builds the ring and queues the first entry. StartReadThread creates the worker, and the first
 * Read or ReadBytes starts it. After that, each buffer the reader finishes is reset, stamped with
 * the current position guard and queued so the worker refills it. The queue is first-in first-out,
 * so tape data lands in ring order. ReadNextBlock parses compressed blocks (header, payload,
 * footer) on top of ReadBytes once ConfigureReader has supplied the archive layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Tape
{
  public sealed class TapeStreamReadAhead : TapeStream, ICompressedBlockReader
  {
    /// <summary>
    /// Held by the worker while it drains and services one batch of queued entries.
    /// </summary>
    private readonly Object cacheQueueServiceLock = new Object();
    /// <summary>
    /// The worker holds this for a whole batch. Dispose takes it to set the disposed flag, and
    /// AssertReadSuccess takes it before rethrowing an entry's error.
    /// </summary>
    private readonly Object disposeLock = new Object();
    private Object readNextLock = new Object();

    /// <summary>
    /// Passed to tapeProvider.Close on dispose.
    /// </summary>
    private readonly bool ownsSession;
    /// <summary>
    /// Byte size of each ring buffer, always a multiple of 4096 after the constructor rounds it.
    /// </summary>
    private readonly int cacheSize;
    private CacheEntry[] cacheList;
    private readonly CacheQueue cacheQueue;
    /// <summary>
    /// Index into cacheList of the entry the reader is consuming. Only the reader side moves it, in
    /// AdvanceReadCache.
    /// </summary>
    private int currentCacheIndex;
    private Thread readThread;
    /// <summary>
    /// Set true by the worker as its first action. InitializeReader spins until it sees it.
    /// </summary>
    private volatile bool readThreadStarted;

    private volatile bool disposed;
    /// <summary>
    /// Generation stamp shared by both threads. An entry is filled by the worker and consumed by
    /// the reader only while its PositionGuard equals this value. Any other entry is skipped and
    /// recycled.
    /// </summary>
    private Sync<int> positionGuard;
    /// <summary>
    /// Holds an exception thrown by the worker outside a single tape read. AssertReadSuccess
    /// rethrows it on the reader side before anything else.
    /// </summary>
    private readonly Sync<Exception> readCacheException;

    private Version archiveVersion;
    private int maxTransferSize;
    private int blockHeaderBytesLength;
    private int blockFooterBytesLength;
    /// <summary>
    /// Set once a block header reports the last block. Every later ReadNextBlock call then returns
    /// false without touching the tape.
    /// </summary>
    private volatile bool endOfData;

    public TapeStreamReadAhead(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, FileAccess access, String backupSetDescription)
      : this(storageProvider, storageConfigOptions, access, backupSetDescription, true)
    { }

    public TapeStreamReadAhead(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, FileAccess access, String backupSetDescription, bool ownsSession)
      : base(storageProvider, storageConfigOptions, access, backupSetDescription)
    {
      this.ownsSession = ownsSession;

      BackupServiceConfig backupServiceConfig = RegistrySettings.BackupService.BackupServiceConfig;

      cacheQueue = new CacheQueue();
      // Buffer size is the larger of the configured restore cache size and two VDI transfers,
      // rounded up to 4 KiB. For example, 1,000,000 versus 131,072 gives 1,000,000. Its remainder
      // of 576 adds 3,520, giving 1,003,520, which is 245 × 4096.
      cacheSize = Math.Max(backupServiceConfig.RestoreCacheSize, backupServiceConfig.DefaultVdiMaxTransferSize * 2);
      if ((cacheSize % 4096) != 0)
        cacheSize += 4096 - (cacheSize % 4096);
      readCacheException = new Sync<Exception>();

      positionGuard = new Sync<int>();

      // Entry 0 is created unsignalled and is stamped and queued at once, so the worker fills it
      // first. The other entries start signalled with a guard of -1. On the first lap the reader
      // finds them already signalled. If the guard differs, it passes them through
      // AdvanceReadCache, which resets and queues them.
      GrowCache(backupServiceConfig.RestoreCacheCount);
      currentCacheIndex = 0;
      cacheList[0].PositionGuard = positionGuard.Value;
      cacheQueue.Enqueue(cacheList[0]);
      readThreadStarted = false;

      Logger.DebugFormat("File Cache: [Size={0}x{1}KB]", cacheList.Length, (float) cacheSize / 1024);
    }

    /*
     * This shoud only be used when going forwards through
     * the file because it does NOT check file bounds.
    */
    public override Int64 Seek(Int64 offset, SeekOrigin origin)
    {
      // Only forward seeks relative to the current position are accepted. The bytes are consumed
      // through ReadBytes, and any other offset or origin throws.
      if ((offset > -1) && (origin == SeekOrigin.Current))
      {
        // A segment with a zero pointer makes ReadBytes only advance buffer positions across
        // entries, with no copy. The returned value is the position inside the current entry's
        // buffer.
        using (MemorySegment memSegment = new MemorySegment(IntPtr.Zero, 0))
          ReadBytes(memSegment, (int) offset);
        return CurrentReadCache.Stream.Position;
      }
      else
        throw new InvalidParameterException("Seeking is only supported for going forward from current position.");
    }

    public void StartReadThread()
    {
      // Only creates and configures the thread. It is started later by InitializeReader on the
      // first Read or ReadBytes, which relies on readThread having been created here.
      if (!readThreadStarted)
      {
        readThread = new Thread(AsyncReadWorker);
        readThreadStarted = false;
        readThread.Name = ThreadSpawner.BuildThreadName("@Reader");
        readThread.Priority = ThreadPriority.AboveNormal;
        readThread.IsBackground = true;
      }
    }

    public void AdvancePosition(int count)
    {
      tapeProvider.AdvancePosition(count);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      // The loop copies from successive ring entries until count is satisfied or end of data is
      // reached. For example, a request for 100 bytes with 40 left in the current entry copies 40,
      // advances, and takes the remaining 60 from the next entry.
      if (disposed)
        throw new ObjectDisposedException(this.GetType().Name);

      InitializeReader();

      int bytesRead = 0;
      while (count > 0)
      {
        CacheEntry current = CurrentReadCache;
        // Blocks until the worker has filled this entry, or has marked it failed, since a failed
        // read also signals.
        current.WaitForWrittenSignal();
        // A guard mismatch means the entry was not filled for the current generation. It falls
        // through to AdvanceReadCache unread.
        if (positionGuard == current.PositionGuard)
        {
          AssertReadSuccess();
          // The worker flags end of file when a tape read returns zero bytes. Reading stops and
          // returns whatever has been copied so far.
          if (current.Stream.EndOfFile) break;
          if (current.Stream.BytesRemaining > 0)
          {
            int streamBytesRemaining = current.Stream.BytesRemaining;
            if (streamBytesRemaining < count)
            {
              int read = current.Stream.Read(buffer, offset, streamBytesRemaining);
              bytesRead += read;
              offset += read;
              count -= read;
            }
            else
            {
              // The current entry can satisfy the rest, so its position stays mid-buffer and the
              // next call continues from there without advancing.
              bytesRead += current.Stream.Read(buffer, offset, count);
              break;
            }
          }
        }
        // Reached when the entry is exhausted, empty or stale. The entry is recycled and the loop
        // moves to the next one.
        AdvanceReadCache();
      }
      return bytesRead;
    }

    public void GrowCache(int newCount)
    {
      // Only grows: a smaller newCount leaves the ring unchanged. Array.Resize keeps existing
      // entries in their slots, and the loop below fills only the new null slots.
      if (cacheList == null)
        cacheList = new CacheEntry[newCount];
      else if (cacheList.Length < newCount)
      {
        Logger.DebugFormat("Increasing buffers from {0} to {1} buffers per file.", cacheList.Length, newCount);
        Array.Resize(ref cacheList, newCount);
      }

      for (int i = 0; i < cacheList.Length; i++)
        if (cacheList[i] == null)
        {
          // Only slot 0 starts unsignalled. Every other new slot is created signalled, so the
          // reader does not block on it before it has ever been queued.
          CacheEntry cacheEntry = new CacheEntry(i, cacheSize, (i == (0)) ? false : true);
          cacheList[i] = cacheEntry;
        }
    }

    private CacheEntry NextReadCache
    {
      // Ring successor of the current index. With 4 entries and index 3, (3 + 4 + 1) % 4 gives 0.
      get { return cacheList[(currentCacheIndex + cacheList.Length + 1) % cacheList.Length]; }
    }

    private CacheEntry CurrentReadCache
    {
      get { return cacheList[currentCacheIndex]; }
    }

    private void InitializeReader()
    {
      // Starts the worker if it has not run yet. It then yields until the worker sets
      // readThreadStarted, so the worker loop is live before the reader waits on any entry.
      if (!readThreadStarted)
      {
        if ((readThread.ThreadState & ThreadState.Unstarted) == ThreadState.Unstarted)
          readThread.Start();
        while (!readThreadStarted)
          Thread.Sleep(0);
      }
    }

    private void AdvanceReadCache()
    {
      CacheEntry current = CurrentReadCache;
      CacheEntry next = NextReadCache;

      // The index moves before the old entry is recycled, so the reader never waits on the entry
      // it just sent back to the worker.
      currentCacheIndex = next.CacheID;

      // Resetting to unsignalled makes the reader block on this entry next lap until the worker
      // refills it. The fresh guard stamp lets the worker accept it.
      current.Reset(false);
      current.PositionGuard = positionGuard.Value;
      cacheQueue.Enqueue(current);
    }

    /// <summary>
    /// The entry's error is read before any lock. The worker-wide exception takes precedence over a
    /// per-entry read failure.
    /// </summary>
    private void AssertReadSuccess()
    {
      CacheEntry current = CurrentReadCache;
      Exception e = current.Error;

      lock (readCacheException.SyncRoot)
      {
        if (readCacheException.Value != null)
          throw readCacheException.Value;
      }

      lock (disposeLock)
      {
        if (e != null)
          throw e;
      }
    }

    private void AsyncReadWorker()
    {
      // Lets InitializeReader stop spinning.
      readThreadStarted = true;
      while (true)
      {
        if (disposed) return;

        // Polls the queue, waiting at most 10 milliseconds each time on ConsumerLock.
        // CacheQueue.Enqueue pulses that lock only when the queue goes from empty to one entry, so
        // the timeout also covers a missed pulse.
        while (cacheQueue.QueueEmpty())
        {
          if (disposed) return;

          lock (cacheQueue.ConsumerLock)
          {
            Monitor.Wait(cacheQueue.ConsumerLock, 0x000a);
          }
        }

        lock (cacheQueueServiceLock)
        {
          // Takes every queued entry at once and fills them in queue order, which is the order the
          // reader will consume them.
          CacheEntry[] cache = cacheQueue.DequeueAll();
          
          try
          {
            lock (disposeLock)
            {
              // Leaves the worker loop for good. Dispose sets this flag and then joins the thread.
              if (disposed) break;

              //Wait this time while reading buffers to allow the closing of a TapeStream
              lock (positionGuard.SyncRoot)
              {
                for (int i = 0; i < cache.Length; i++)
                {
                  CacheEntry cacheEntry = cache[i];

                  //:: bail out on disposal
                  cacheEntry.WaitForPins();

                  // Entries stamped with an older guard are skipped without a read or a signal.
                  if (cacheEntry.PositionGuard == positionGuard.Value)
                  {
                    cacheEntry.Error = null;
                    try
                    {
                      // The tape provider fills the buffer up to its full size. The number of
                      // bytes it returns becomes the valid length the reader may consume.
                      cacheEntry.Stream.Length = tapeProvider.Read(cacheEntry.Stream.Buffer, cacheEntry.Stream.Buffer.Size);
                      if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                        Logger.DebugFormat("Read: #{0} @ {1:#,0} - OK", cacheEntry.CacheID, cacheEntry.Position);
                    }
                    catch (Exception e)
                    {
                      if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                        Logger.DebugFormat("Read: #{0} # {1:#,0} - {2}", cacheEntry.CacheID, cacheEntry.Position, e.Message);
                      // Reset(true) signals the entry so the reader wakes, and clears Error. That
                      // is why the exception is stored only after it.
                      cacheEntry.Reset(true);
                      cacheEntry.Error = e;
                    }
                    finally
                    {
                      try
                      {
                        // A zero-length read marks end of data for the reader. A failed read also
                        // ends up with length zero after the reset, and the reader sees its Error
                        // before it checks end of file.
                        cacheEntry.Stream.EndOfFile = (cacheEntry.Stream.Length == 0);
                        cacheEntry.SetWrittenSignal();
                      }
                      catch (ObjectDisposedException) { }
                    }
                  }
                }
              }
            }
          }
          catch (Exception e)
          {
            // Any exception outside a single tape read, such as from WaitForPins, is kept for
            // AssertReadSuccess to rethrow. The worker loop carries on.
            readCacheException.Value = e;
          }
        }
      }
    }

    #region ICompressedBlockReader

    bool ICompressedBlockReader.ConfigureReader(Version archiveVersion, int maxTransferSize)
    {
      // maxTransferSize must lie between 65,536 and 4,194,304 bytes. This must be called before
      // ReadNextBlock, which uses the stored version, transfer size and footer length.
      ArgumentHelper.AssertNotNull(archiveVersion, "archiveVersion");
      ArgumentHelper.AssertNotOutOfRange(maxTransferSize, 65536, 4194304, "maxTransferSize");

      this.archiveVersion = archiveVersion;
      this.maxTransferSize = maxTransferSize;
      this.blockHeaderBytesLength = BackupArchiveScribe.GetCompressedBlockHeaderSize(archiveVersion);
      this.blockFooterBytesLength = BackupArchiveScribe.GetCompressedBlockFooterSize(archiveVersion);

      return true;
    }

    public bool ReadNextBlock(MemorySegment ownSegment, out CompressedBlockInfo blockInfo)
    {
      // Serializes whole block reads, so header, payload and footer of one block are never
      // interleaved with another caller's.
      lock (readNextLock)
      {
        blockInfo = new CompressedBlockInfo();

        if (this.endOfData)
        {
          blockInfo.IsLastBlock = true;
          // After the last block, every call returns false with an empty segment and IsLastBlock
          // set.
          blockInfo.CompressedData = ownSegment.Shrink(0);
          return false;
        }

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("Read SFWB at file offset {0:#,0}...", this.Position);

        // The header is read through this stream, so it consumes ring data ahead of the payload.
        BackupArchiveScribe.ReadCompressedBlockHeader(this, this.archiveVersion, this.maxTransferSize, out blockInfo.IsLastBlock, out blockInfo.DeviceNumber, out blockInfo.CompressionLevel, out blockInfo.UncompressedLength, out var compressedLength, out var eccLength, out blockInfo.DeviceBlock);

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("Read SFWB complete.  DEV={0}, CMP={1:X4}, U={2}, C={3}, E={4}, L={5}", blockInfo.DeviceNumber, (UInt32) blockInfo.CompressionLevel, blockInfo.UncompressedLength, compressedLength, eccLength, blockInfo.IsLastBlock);

        try
        {
          // Set before the payload is read, so the next call reports end of data even if this
          // payload read throws.
          if (blockInfo.IsLastBlock)
            this.endOfData = true;

          // When an error-correction length is present, it replaces the compressed length as the
          // payload size to read. The returned segment may point straight into a ring buffer (see
          // ReadBytes).
          blockInfo.CompressedData = ReadBytes(ownSegment, (eccLength > 0) ? eccLength : compressedLength);

          return true;
        }
        finally
        {
          // The footer is skipped on both the success and the exception path, so the stream stays
          // positioned at the next block header.
          if (this.blockFooterBytesLength > 0)
            Seek(this.blockFooterBytesLength, SeekOrigin.Current);
        }
      }
    }

    public MemorySegment ReadBytes(MemorySegment ownSegment, int count)
    {
      if (disposed)
        throw new ObjectDisposedException(this.GetType().Name);

      // A zero count returns the caller's segment shrunk to nothing, without waiting on any entry.
      if (count == 0)
        return ownSegment.Shrink(0);

      if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
        Logger.DebugFormat("Enter ReadBytes, count = {0}", count);

      int read = 0;
      int offset = 0;

      var readSegment = ownSegment;
      // Two ways out of the loop. If the whole request fits in the current entry and nothing has
      // been copied yet, the result is a view into the ring buffer with no copy. Otherwise the
      // bytes are copied into the caller's segment across entries.
      while (count > 0)
      {
        CacheEntry current = CurrentReadCache;
        current.WaitForWrittenSignal();
        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("ReadBytes: cache {0} written signaled", current.CacheID);

        if (positionGuard == current.PositionGuard)
        {
          AssertReadSuccess();
          if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
            Logger.Debug("ReadBytes: AssertReadSuccess");

          if (current.Stream.EndOfFile) break;
          if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
            Logger.DebugFormat("ReadBytes: current.BytesRemaining = {0}", current.Stream.BytesRemaining);

          if (current.Stream.BytesRemaining > 0)
          {
            int streamBytesRemaining = current.Stream.BytesRemaining;
            // Copy path. For example, count 100 with 30 left copies 30 to offset 0. The loop
            // repeats on the same entry, now empty, and advances. The next entry then supplies 70
            // at offset 30, because offset is now greater than zero, and the result is shrunk to
            // 100 bytes.
            if ((streamBytesRemaining < count) || (offset > 0))
            {
              int bytesRead = 0;
              try
              {
                // Exceptions from the copy are logged and then passed on to the caller.
                bytesRead = current.Stream.Read(readSegment, offset, Math.Min(count, streamBytesRemaining));
              }
              catch(Exception e)
              {
                Logger.Debug(e);
                throw;
              }
              if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
                Logger.DebugFormat("ReadBytes: {0} bytes read from cache {1} to offset {2}", bytesRead, current.CacheID,
                  offset);
              read += bytesRead;
              offset += bytesRead;
              count -= bytesRead;
              if (count == 0)
              {
                readSegment = readSegment.Shrink(read);
                break;
              }
              // Goes back to the top without advancing. The entry is now empty, so the next pass
              // recycles it.
              continue;
            }

            // if we're not supplied with a memory buffer then just increment the cache position and move on so we don't end up moving parts of the data around pointlessly           
            if (readSegment.Ptr != IntPtr.Zero)
              readSegment = current.GetSegment(count);
            else
              current.Stream.Position += count;
            if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
              Logger.DebugFormat("ReadBytes: GetSegment {0} bytes read from cache {1}", count, current.CacheID);
            read += count;
            break;
          }
        }

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.Debug("AdvanceReadCache");

        AdvanceReadCache();
      }

      if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
        Logger.DebugFormat("Leave ReadBytes, read = {0}", read);
      return readSegment;
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
      bool lockTaken = false;
      try
      {
        // lockTaken records whether this method still holds disposeLock, so the outer finally
        // releases it at most once.
        Monitor.Enter(disposeLock);
        lockTaken = true;
        try
        {
          if (!disposed)
            if (disposing)
            {
              disposed = true;

              //:: don't hold the disposeLock because the readThread expects it to stop

              try
              {
                // The lock is released before joining because the worker needs disposeLock to see
                // the disposed flag and leave its loop.
                Monitor.Exit(disposeLock);
                lockTaken = false;

                // if we're still reading, wait for the read thread to be done before moving on
                if ((readThread != null) && readThread.IsAlive)
                  readThread.Join();
              }
              catch (Exception) { }

              try
              {
                // The provider is closed only after the worker has stopped, so no tape read is
                // still running. ownsSession is passed on.
                tapeProvider.Close(ownsSession);
              }
              catch (Exception) { }

              //if we're disposing then we know we are no longer doing
              //anything and it's OK to release all the resources
              foreach (var cacheEntry in cacheList)
                try
                {
                  // Disposing each entry signals its event and clears its pin count, so no thread
                  // stays blocked on a released buffer.
                  if (cacheEntry != null)
                    cacheEntry.Dispose();
                }
                catch (Exception) { }
            }
        }
        finally
        {
          // Runs whether or not this call did the disposal work.
          base.Dispose(disposing);
        }
      }
      finally
      {
        if (lockTaken)
          Monitor.Exit(disposeLock);
      }
    }

    #region Private Classes

    /// <summary>
    /// Wraps one pooled unmanaged buffer. Length is the number of valid bytes the last tape read
    /// put there, and Position is how many of them have been consumed.
    /// </summary>
    private sealed class BufferGuy : IDisposable
    {
      public readonly MemorySegment Buffer;

      public int Position;
      public volatile int Length;

      public volatile bool EndOfFile;

      public BufferGuy(int size)
      {
        this.Buffer = UnmanagedBufferPool.Default.GetBuffer(size);
      }

      public int BytesRemaining
      {
        get
        {
          // Clamped to zero when Position has reached or passed Length.
          if (Length <= Position)
            return 0;
          return Length - Position;
        }
      }

      /// <summary>
      /// Copies at most BytesRemaining bytes. With a zero-pointer target it copies nothing but
      /// still advances Position, which is how skips work.
      /// </summary>
      public int Read(MemorySegment m, int offset, int count)
      {
        if (count > BytesRemaining)
          count = BytesRemaining;

        if (m.Ptr != IntPtr.Zero)
          ArgumentHelper.CopyMemory(m.Offset(offset), this.Buffer.Offset(this.Position), count);

        Interlocked.Add(ref this.Position, count);
        return count;
      }

      public int Read(byte[] buffer, int offset, int count)
      {
        // Clamps to both the bytes left and the requested count. It returns 0 without copying when
        // nothing is left.
        int remaining = this.Length - this.Position;

        if (remaining > count)
          remaining = count;

        if (remaining <= 0)
          return 0;

        Marshal.Copy(this.Buffer.Offset(this.Position), buffer, offset, remaining);

        Interlocked.Add(ref this.Position, remaining);

        return remaining;
      }

      public void Dispose()
      {
        Buffer.Release();
      }
    }

    /// <summary>
    /// One ring slot. It holds a buffer, an event that is set once the worker has filled it or
    /// failed, the guard stamp it was queued under, the read error, and a count of outstanding
    /// segments that point into its buffer.
    /// </summary>
    private sealed class CacheEntry : IDisposable
    {
      /// <summary>
      /// Segment handed out by GetSegment. It pins its entry when created and unpins once on
      /// explicit dispose. Finalization does not unpin.
      /// </summary>
      private class CacheEntrySegment : MemorySegment
      {
        private CacheEntry cacheEntry;
        private volatile bool disposed;

        public CacheEntrySegment(IntPtr ptr, Int32 size, CacheEntry cacheEntry)
          : base(ptr, size)
        {
          this.cacheEntry = cacheEntry;
          this.cacheEntry.Pin();
        }

        protected override void Dispose(bool disposing)
        {
          // if we're disposing, check if we have already disposed and if not run the dispose routine (if we're finalizing the underlying type can handle itself)
          // we also want to call the base class dispose no matter what
          if (!disposed)
          {
            disposed = true;
            try
            {
              if (disposing)
                cacheEntry.Unpin();
            }
            finally
            {
              base.Dispose(disposing);
            }
          }
        }
      }

      private volatile bool disposed;

      public readonly int CacheID;
      public readonly BufferGuy Stream;
      private readonly ManualResetEventSlim writtenEvent;
      public volatile int PositionGuard;
      public Int64 Position;
      public volatile Exception Error;

      private readonly Sync<int> pinCount;

      /// <summary>
      /// written sets the event's initial state. A signalled entry does not block the reader's
      /// first wait.
      /// </summary>
      public CacheEntry(int cacheID, int bufferSize, bool written)
      {
        this.CacheID = cacheID;
        this.Stream = new BufferGuy(bufferSize);
        this.writtenEvent = new ManualResetEventSlim(written);
        this.PositionGuard = -1;
        this.Position = 0;
        this.Error = null;

        this.pinCount = new Sync<int>(0);
      }

      /// <summary>
      /// On finalization only the disposed flag is set. Managed members are released only by
      /// Dispose.
      /// </summary>
      ~CacheEntry()
      {
        this.Dispose(false);
      }

      public void SetWrittenSignal()
      {
        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("SetWrittenSignal: #{0}", CacheID);
        writtenEvent.Set();
      }

      public void WaitForWrittenSignal()
      {
        if (disposed)
          throw new ObjectDisposedException(GetType().Name);

        writtenEvent.WaitOne();
      }

      /// <summary>
      /// written=false makes the next WaitForWrittenSignal block until the worker refills the
      /// entry. written=true releases any waiter immediately.
      /// </summary>
      public void Reset(bool written)
      {
        if (disposed)
          throw new ObjectDisposedException(GetType().Name);

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("Reset: #{0}", CacheID);

        Error = null;
        this.Stream.Position = this.Stream.Length = 0;
        this.Stream.EndOfFile = false;
        if (written)
          writtenEvent.Set();
        else
          writtenEvent.Reset();
      }

      private void Pin()
      {
        lock (this.pinCount.SyncRoot)
        {
          Interlocked.Increment(ref this.pinCount.Value);
          if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
            Logger.DebugFormat("Pinning IOBUFFER{0} (#{1})", CacheID, this.pinCount.Value);
        }
      }

      private void Unpin()
      {
        lock (this.pinCount.SyncRoot)
        {
          if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
            Logger.DebugFormat("Unpinning IOBUFFER{0} (#{1})", CacheID, this.pinCount.Value);
          Interlocked.Decrement(ref this.pinCount.Value);
          // When the last segment is released, pinCount is pulsed so WaitForPins, which waits
          // while the count is above zero, can recheck.
          if (pinCount.Value == 0)
            pinCount.Pulse();
        }
      }

      /// <summary>
      /// Called by the worker before overwriting the buffer. Throws if the entry is already
      /// disposed.
      /// </summary>
      public void WaitForPins()
      {
        if (disposed)
          throw new ObjectDisposedException(GetType().Name);

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("Waiting on IOBUFFER{0} pins", CacheID);

        lock (this.pinCount.SyncRoot)
        {
          while (pinCount.Value > 0)
            pinCount.Wait();
        }

        if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
          Logger.DebugFormat("IOBUFFER{0} is no longer pinned", CacheID);
      }

      public MemorySegment GetSegment(int length)
      {
        if (disposed)
          throw new ObjectDisposedException(GetType().Name);

        // Advances the buffer position past the region and returns a pinned view of it, so the
        // bytes are consumed without being copied.
        int start = Stream.Position;
        Interlocked.Add(ref Stream.Position, length);
        return new CacheEntrySegment(this.Stream.Buffer.Offset(start), length, this);
      }

      private void Dispose(bool disposing)
      {
        if (!disposed)
        {
          disposed = true;
          if (disposing)
          {
            // Sets the event before closing it, and zeroes and pulses the pin count, so readers
            // and the worker are released on disposal.
            writtenEvent.Set();
            writtenEvent.Close();
            this.pinCount.Value = 0;
            this.pinCount.PulseAll();
            this.Stream.Dispose();
          }
        }
      }

      public void Dispose()
      {
        this.Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

    /// <summary>
    /// First-in first-out queue of entries waiting to be filled. queueLock guards the queue itself,
    /// while ConsumerLock is used only to wake the worker.
    /// </summary>
    private sealed class CacheQueue
    {
      private readonly Queue<CacheEntry> queue;
      private readonly Object queueLock = new Object();
      public readonly Object ConsumerLock = new Object();

      public CacheQueue()
      {
        queue = new Queue<CacheEntry>();
      }

      public void Enqueue(CacheEntry entry)
      {
        lock (queueLock)
        {
          queue.Enqueue(entry);
          if (Logger.IsEnabled(DebugFlag.BackupServiceIO))
            Logger.DebugFormat("Enqueue: #{0}", entry.CacheID);
          // Pulses only when the queue goes from empty to one entry. The worker's timed wait
          // covers any pulse it misses.
          if (queue.Count == 1)
            lock (ConsumerLock)
            {
              Monitor.Pulse(ConsumerLock);
            }
        }
      }

      public CacheEntry[] DequeueAll()
      {
        lock (queueLock)
        {
          // Copies out and clears under one lock, so an entry queued concurrently lands either in
          // this batch or in the next, never in both.
          CacheEntry[] entryList = queue.ToArray();
          queue.Clear();
          return entryList;
        }
      }

      public CacheEntry Dequeue()
      {
        lock (queueLock)
        {
          // Returns null on an empty queue. Peek throws instead.
          if (queue.Count == 0)
            return null;

          return queue.Dequeue();
        }
      }

      public CacheEntry Peek()
      {
        lock (queueLock)
        {
          if (queue.Count == 0)
            throw new SQLsafeException("Queue is empty; cannot peek!");

          return queue.Peek();
        }
      }

      public bool QueueEmpty()
      {
        lock (queueLock)
        {
          if (queue.Count == 0)
            return true;

          return false;
        } 
      }

      public void Clear()
      {
        lock (queueLock)
        {
          queue.Clear();
        }
      }
    }

    #endregion

  }

  namespace TSM
  {
    #region Exceptions

    /// <summary>
    /// Exception types for the provider in this namespace. Each derives from ProviderException and
    /// has the usual message, inner-exception and serialization constructors. This one is unsealed
    /// with a protected serialization constructor.
    /// </summary>
    [Serializable]
    public class TsmException : ProviderException
    {
      public TsmException() { }
      public TsmException(String message) : base(message) { }
      public TsmException(String message, Exception innerException) : base(message, innerException) { }
      protected TsmException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// This and the types below are sealed, so their serialization constructors are private.
    /// </summary>
    [Serializable]
    public sealed class TsmNotReadyException : ProviderException
    {
      public TsmNotReadyException() { }
      public TsmNotReadyException(String message) : base(message) { }
      public TsmNotReadyException(String message, Exception innerException) : base(message, innerException) { }
      private TsmNotReadyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmEnvironmentSetupException : ProviderException
    {
      public TsmEnvironmentSetupException() { }
      public TsmEnvironmentSetupException(String message) : base(message) { }
      public TsmEnvironmentSetupException(String message, Exception innerException) : base(message, innerException) { }
      private TsmEnvironmentSetupException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmSessionInitException : ProviderException
    {
      public TsmSessionInitException() { }
      public TsmSessionInitException(String message) : base(message) { }
      public TsmSessionInitException(String message, Exception innerException) : base(message, innerException) { }
      private TsmSessionInitException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmQuerySessionException : ProviderException
    {
      public TsmQuerySessionException() { }
      public TsmQuerySessionException(String message) : base(message) { }
      public TsmQuerySessionException(String message, Exception innerException) : base(message, innerException) { }
      private TsmQuerySessionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmFilespaceRegistrationException : ProviderException
    {
      public TsmFilespaceRegistrationException() { }
      public TsmFilespaceRegistrationException(String message) : base(message) { }
      public TsmFilespaceRegistrationException(String message, Exception innerException) : base(message, innerException) { }
      private TsmFilespaceRegistrationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmFilespaceAlreadyRegisteredException : ProviderException
    {
      public TsmFilespaceAlreadyRegisteredException() { }
      public TsmFilespaceAlreadyRegisteredException(String message) : base(message) { }
      public TsmFilespaceAlreadyRegisteredException(String message, Exception innerException) : base(message, innerException) { }
      private TsmFilespaceAlreadyRegisteredException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmBeginTransactionException : ProviderException
    {
      public TsmBeginTransactionException() { }
      public TsmBeginTransactionException(String message) : base(message) { }
      public TsmBeginTransactionException(String message, Exception innerException) : base(message, innerException) { }
      private TsmBeginTransactionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmEndTransactionException : ProviderException
    {
      public TsmEndTransactionException() { }
      public TsmEndTransactionException(String message) : base(message) { }
      public TsmEndTransactionException(String message, Exception innerException) : base(message, innerException) { }
      private TsmEndTransactionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmBindManagementClassException : ProviderException
    {
      public TsmBindManagementClassException() { }
      public TsmBindManagementClassException(String message) : base(message) { }
      public TsmBindManagementClassException(String message, Exception innerException) : base(message, innerException) { }
      private TsmBindManagementClassException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmInvalidOperationException : ProviderException
    {
      public TsmInvalidOperationException() { }
      public TsmInvalidOperationException(String message) : base(message) { }
      public TsmInvalidOperationException(String message, Exception innerException) : base(message, innerException) { }
      private TsmInvalidOperationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public sealed class TsmSendObjectException : ProviderException
    {
      public TsmSendObjectException() { }
      public TsmSendObjectException(String message) : base(message) { }
      public TsmSendObjectException(String message, Exception innerException) : base(message, innerException) { }
      private TsmSendObjectException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
    #endregion


  }
}
