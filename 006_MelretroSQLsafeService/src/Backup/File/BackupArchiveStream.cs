using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Microsoft.Win32.SafeHandles;

namespace Melretro.SQLsafe.Service.Backup.File
{
    /// <summary>
    /// Manages the stream for a backup or restore archive file.
    /// </summary>
    /// <remarks>
    /// This is a stand-in for the file stream or tape device.
    /// This allows the archive to swap variations of an active stream safely without
    /// messing up whatever operation is trying to write over it.
    /// </remarks>
    internal sealed class BackupArchiveStream
        : Stream, ICompressedBlockReader
    {
        private static readonly SafeFileHandle NULLSAFEHANDLE
            = new SafeFileHandle(IntPtr.Zero, false);

        private readonly BackupArchiveFile archiveFile;
        private readonly EngineOperationConfig engineConfig;
        private readonly OperationConfig operationConfig;

        /// <summary>
        /// The underlying stream.
        /// </summary>
        private Stream baseStream;

        /// <summary>
        /// The stream that we are currently writing to.
        /// </summary>
        /// <remarks>
        /// This gets swapped out when we go from backup set header to data.
        /// </remarks>
        private Stream activeStream;

        /// <summary>
        /// Flag to switch streams.
        /// </summary>
        private volatile bool switching;

        /// <summary>
        /// Lock object for stream switch synchronisation.
        /// </summary>
        private readonly object writeHeaderLockObject;

        /// <summary>
        /// Locations of the metadata information within the archive file.
        /// </summary>
        private Dictionary<MetadataType, MetadataLocations>
            metadataInfoLocations;

        /// <summary>
        /// Handles overlapped IO (if using).
        /// </summary>
        private SQLsafeIO ioHandler;

        /// <summary>
        /// The offset for the next overlapped write.
        /// </summary>
        private long overlapFilePosition;

        /// <summary>
        /// The offset for the next queued overlapped write.
        /// </summary>
        private long overlapPendingFilePosition;

        /// <summary>
        /// Lock object for cache management.
        /// </summary>
        private readonly object writeCacheLockObject;

        /// <summary>
        /// Target for the next file grow.
        /// </summary>
        private long fileGrowSize;

        /// <summary>
        /// A flag to avoid auto-disposing.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Event used for creating a new base stream (overlapped io only).
        /// </summary>
        private readonly AutoResetEvent newHandleEvent;

        /// <summary>
        /// Events to wait for synchronous writes only.
        /// </summary>
        private readonly ManualResetEvent[] synchWriteEvents;

        /// <summary>
        /// Disable file write extend if it fails. Avoids repeated fails.
        /// </summary>
        private bool skipExtend;

        /// <summary>
        /// Initializes a new <see cref="BackupArchiveStream"/> instance.
        /// </summary>
        /// <param name="archiveFile">
        /// The <see cref="BackupArchiveFile"/> being written.
        /// </param>
        /// <param name="baseStream">
        /// The base <see cref="Stream"/> for the file.
        /// </param>
        /// <param name="engineConfig">
        /// The service configuration for the request.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="archiveFile"/> or <paramref name="engineConfig"/> are <c>null</c>..
        /// </exception>
        public BackupArchiveStream(
            BackupArchiveFile archiveFile,
            Stream baseStream,
            EngineOperationConfig engineConfig)
        {
            ArgumentHelper.AssertNotNull(archiveFile, "archiveFile");
            ArgumentHelper.AssertNotNull(baseStream, "baseStream");
            // The name reported for a null engineConfig is "operationConfig", not the parameter
            // name.
            ArgumentHelper.AssertNotNull(engineConfig, "operationConfig");

            this.archiveFile = archiveFile;
            this.baseStream = baseStream;
            this.engineConfig = engineConfig;

            this.operationConfig = engineConfig.OperationConfig;

            // A backup buffers everything in memory until WriteBackupSetHeader can put the header
            // in front of it; a restore reads the base stream directly.
            this.activeStream = ((operationConfig).OperationType == OperationType.Backup)
                ? (Stream)new MemoryStream()
                : this.baseStream;

            this.switching = false;
            this.writeHeaderLockObject = new object();
            this.writeCacheLockObject = new object();

            this.metadataInfoLocations = new Dictionary<MetadataType, MetadataLocations>();

            if (operationConfig.OperationType == OperationType.Backup)
            {
                BackupServiceConfig backupServiceConfig = engineConfig.ServiceConfig;

                // if anything retryable happens, this will return at once without telling us.
                // this should be okay because we'll be able to find out about it in the later
                // calls to GetWriteStatus()
                if ((baseStream is FileStream) && ((FileStream)baseStream).IsAsync)
                {
                    // create OVERLAPPED stuff                 
                    this.ioHandler 
                        = new SQLsafeIO(
                                backupServiceConfig.BackupCacheCount,
                                backupServiceConfig.BackupCacheOverlaps,
                                (this.archiveFile.NetworkFile) ? this.archiveFile.Filename : null,
                                this.operationConfig.WindowsUsername,
                                this.operationConfig.WindowsPassword,
                                this.operationConfig.IoRetrySettings);
                    // This event is created only for overlapped I/O; in that mode NewHandleEvent
                    // returns it, and otherwise it returns null.
                    this.newHandleEvent = new AutoResetEvent(false);
                }
                else
                {
                    // create event handles
                    this.synchWriteEvents
                        = new ManualResetEvent[backupServiceConfig.BackupCacheCount];

                    for (int i = 0; i < this.synchWriteEvents.Length; i++)
                        this.synchWriteEvents[i] = new ManualResetEvent(false);
                }
                
            }
        }

        /// <summary>
        /// Returns the backup archive file's index in the stripe.
        /// </summary>
        /// <remarks>
        /// This is a convenience method so that writers that spread across multiple streams
        /// can consistently identify a given cache's stripe index, always starting at 0,
        /// even if the given index isn't a starting index for the given backup archive file.
        /// </remarks>
        public int Number
        {
            get
            {
                // The result is -1 while there is no archive header; otherwise it is the stripe
                // file number.
                if (this.archiveFile.ArchiveHeader == null)
                    return -1;

                return this.archiveFile.ArchiveHeader.StripeFileNumber;
            }
        }

        /// <summary>
        /// Gets the underlying <see cref="Stream"/>.
        /// </summary>
        public Stream BaseStream
        {
            get { return this.baseStream; }
        }

        /// <summary>
        /// Gets the currently active <see cref="Stream"/>.
        /// </summary>
        public Stream ActiveStream
        {
            get
            {
                this.SwitchGuard();

                return this.activeStream;
            }
        }

        /// <summary>
        /// Returns a <see cref="SafeFileHandle"/> for the underlying file.
        /// </summary>
        public SafeFileHandle SafeFileHandle
        {
            get
            {
                // Non-file streams such as tape return a shared handle that wraps IntPtr.Zero and
                // does not own it, so disposing it closes nothing.
                if (!(this.baseStream is FileStream))
                    return NULLSAFEHANDLE;

                return ((FileStream)this.baseStream).SafeFileHandle;
            }
        }

        /// <summary>
        /// Returns a bool indicating the state of overlapped i/o.
        /// </summary>
        public bool IsOverlapped
        {
            get { return (this.ioHandler != null); }
        }

        /// <summary>
        /// Returns a value indicating whether the backup set header has been written.
        /// </summary>
        /// <remarks>
        /// Once the header is written, the active <see cref="Stream"/> becomes the same
        /// as the <see cref="BackupArchiveStream.BaseStream"/>.
        /// </remarks>
        public bool IsBackupSetHeaderWritten
        {
            get
            {
                this.SwitchGuard();
                return (this.activeStream == this.baseStream);
            }
        }

        /// <summary>
        /// Returns the event handle used when this stream creates
        /// a new file handle for us.  <c>NULL</c> if Overlapped I/0
        /// isn't being used.
        /// </summary>
        public AutoResetEvent NewHandleEvent
        {
            get { return this.newHandleEvent; }
        }

        #region Stream Members

        /// <summary>
        /// Gets a bool indicating if reads are allowed on the <see cref="ActiveStream"/>.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.CanRead;
            }
        }

        /// <summary>
        /// Gets a bool indicating if seeks are allowed on the <see cref="ActiveStream"/>.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.CanSeek;
            }
        }

        /// <summary>
        /// Gets a bool indicating if writes are allowed on the <see cref="ActiveStream"/>.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.CanWrite;
            }
        }

        /// <summary>
        /// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
        /// </summary>
        public override void Flush()
        {
            this.SwitchGuard();
            // Flush on file storage does not flush the active stream; it only collects retry
            // messages from the overlapped handler.
            if (this.operationConfig.StorageType != StorageDevice.Disk)
                this.activeStream.Flush();

            if(ioHandler != null)
            {
                // Retry messages move into the engine config and the handler's list is cleared, so
                // each message is reported only once.
                foreach(string message in ioHandler.RetryMessages)
                    engineConfig.RetryMessages.Add(message);
                ioHandler.RetryMessages.Clear();
            }
        }

        /// <summary>
        /// Gets the length in bytes of the <see cref="ActiveStream"/>.
        /// </summary>
        public override long Length
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.Length;
            }
        }

        /// <summary>
        /// Gets or sets the current position within the <see cref="ActiveStream"/>.
        /// </summary>
        public override long Position
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.Position;
            }
            set
            {
                this.SwitchGuard();
                this.activeStream.Position = value;
            }
        }

        /// <summary>
        /// Reads a sequence of bytes from the <see cref="ActiveStream"/>.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The number of bytes to be read from the current stream.</param>
        /// <returns>The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            this.SwitchGuard();
            return this.activeStream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Sets the position within the <see cref="ActiveStream"/> to the specified value.
        /// </summary>
        /// <param name="offset">The new position within the current stream.</param>
        /// <param name="origin">A value of type <see cref="SeekOrigin"/> indicating the reference point used to obtain the new position.</param>
        /// <returns>The new position within the current stream.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            this.SwitchGuard();
            return this.activeStream.Seek(offset, origin);
        }

        /// <summary>
        /// Sets the length of the current active stream to the specified value.
        /// </summary>
        /// <param name="value">The value at which to set the length.</param>
        /// <remarks>Even though this is the archive stream, this just gets passed along to 
        /// the <see cref="ActiveStream"/>.</remarks>
        public override void SetLength(long value)
        {
            this.SwitchGuard();
            this.activeStream.SetLength(value);
        }

        /// <summary>
        /// Writes a sequence of bytes to the current <see cref="ActiveStream"/>.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <c>count</c> bytes to the current stream from <c>buffer</c>, beginning at the <c>offset</c> parameter.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes from the current stream.</param>
        /// <param name="count">The number of bytes to be read from the current stream.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.SwitchGuard();
            this.activeStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Begins an asynchronous read operation.  
        /// </summary>
        /// <param name="buffer">An array of bytes. This is the buffer to which data is read. </param>
        /// <param name="offset">The byte offset in buffer at which to begin.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <param name="callback">The method to be called when the read is complete.</param>
        /// <param name="state">An object containing user-provided information about the requested read.</param>
        /// <returns>An IAsyncResult that represents the asynchronous read, which could still be pending.</returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            this.SwitchGuard();
            return this.activeStream.BeginRead(buffer, offset, count, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous write operation.
        /// </summary>
        /// <param name="buffer">An array of bytes. This is the buffer from which the data is written.</param>
        /// <param name="offset">The byte offset in buffer from which to begin writing.</param>
        /// <param name="count">The maximum number of bytes to write. </param>
        /// <param name="callback">The method to be called when the write is complete.</param>
        /// <param name="state">An object containing user-provided information about the requested write.</param>
        /// <returns>An IAsyncResult that represents the asynchronous write, which could still be pending.</returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            this.SwitchGuard();
            return this.activeStream.BeginWrite(buffer, offset, count, callback, state);
        }

        /// <summary>
        /// If overridden in a derived class, gets a value that determines whether the current stream can time out
        /// </summary>
        public override bool CanTimeout
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.CanTimeout;
            }
        }

        /// <summary>
        /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream. 
        /// </summary>
        public override void Close()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates an object that contains the information required to generate a proxy.
        /// </summary>
        /// <param name="requestedType">The type of the object the ObjRef will reference.</param>
        /// <returns>Information required to generate a proxy.</returns>
        /// <remarks>
        /// This method is used to create an object that contains all the relevant
        /// information required to generate a proxy used to communicate with a remote 
        /// object.
        /// </remarks>
        public override System.Runtime.Remoting.ObjRef CreateObjRef(Type requestedType)
        {
            this.SwitchGuard();
            return this.activeStream.CreateObjRef(requestedType);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="Stream" />, and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Dispose waits for any stream switch to finish before closing, so the switch never
            // sees a closed stream.
            this.SwitchGuard();
            if (!disposed)
            {
                try
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(this.archiveFile.Filename))
                            Logger.DebugFormat("Closing file \"{0}\"", this.archiveFile.Filename);

                        // The file is trimmed only when no write failure happened, so a failed
                        // archive keeps its pre-extended length.
                        if (!this.archiveFile.WriteFailure)
                            this.Trim();
                    }
                    finally
                    {
                        // close the active stream first to force a flush of its data
                        activeStream.CloseStream();
                        baseStream.CloseStream();

                        // close events
                        if (newHandleEvent != null)
                            newHandleEvent.Close();

                        if (synchWriteEvents != null)
                        {
                            foreach (ManualResetEvent ev in synchWriteEvents)
                                ev.Close();
                        }

                        if (ioHandler != null)
                        {
                            ioHandler.Dispose();
                            ioHandler = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors raised while closing are logged and swallowed, and the stream is
                    // still marked disposed afterwards.
                    Logger.ErrorFormat("Error occured while closing file {0}: {1}", this.archiveFile.Filename, e.Message);
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Waits for a pending asynchronous read to complete.
        /// </summary>
        /// <param name="asyncResult">The pending asynchronous request.</param>
        /// <returns>If the operation was successful, the amount of data read is returned.  Otherwise the exception is thrown.</returns>
        public override int EndRead(IAsyncResult asyncResult)
        {
            this.SwitchGuard();
            return this.activeStream.EndRead(asyncResult);
        }

        /// <summary>
        /// Waits for a pending asynchronous write to complete.
        /// </summary>
        /// <param name="asyncResult">The pending asynchronous request.</param>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            this.SwitchGuard();
            this.activeStream.EndWrite(asyncResult);
        }

        /// <summary>
        /// Reads byte from the current active stream.
        /// </summary>
        /// <returns>The unsigned byte cast to an Int32, or -1 if at the end of the stream.</returns>
        public override int ReadByte()
        {
            this.SwitchGuard();
            return this.activeStream.ReadByte();
        }

        /// <summary>
        /// Gets or sets a value, in miliseconds, that determines how long the active stream will attempt to read before timing out.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.ReadTimeout;
            }
            set
            {
                this.SwitchGuard();
                this.activeStream.ReadTimeout = value;
            }
        }

        /// <summary>
        /// Writes a byte to the current active stream
        /// </summary>
        /// <param name="value">The byte to write to the stream.</param>
        public override void WriteByte(byte value)
        {
            this.SwitchGuard();
            this.activeStream.WriteByte(value);
        }

        /// <summary>
        /// Gets or sets a value, in miliseconds, that determines how long the active stream will attempt to write before timing out.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                this.SwitchGuard();
                return this.activeStream.WriteTimeout;
            }
            // The setter, unlike the getter, does not wait in SwitchGuard.
            set { this.activeStream.WriteTimeout = value; }
        }

        #endregion

        /// <summary>
        /// Gets the live file offset to use for the next overlapped write.
        /// </summary>
        public long PositionOfNextOverlappedWrite
        {
            get { return this.overlapFilePosition; }
        }

        /// <summary>
        /// Gets the file offset to use for the next queued overlapped write.
        /// </summary>
        public long PositionOfPendingOverlappedWrite
        {
            get { return this.overlapPendingFilePosition; }
        }

        /// <summary>
        /// Write the location of metadata in the archive
        /// </summary>
        /// <param name="type">The type of metadata information</param>
        /// <param name="length">size of the metatdata</param>
        /// <param name="cache">Cacheentry to use</param>
        public void WriteMetadataHeader(MetadataType type, long length, CACHEENTRY cache)
        {
            // Types with no recorded location are ignored, so the cache is left untouched.
            if (this.metadataInfoLocations.ContainsKey(type))
            {
                // The header is written at the location recorded earlier instead of at the next
                // overlapped position.
                cache.WritePos = this.GetMetadataLocation(type);
                cache.Written = false;
                cache.ArchiveIndex = this.archiveFile.BackupArchiveIndex;
                BackupArchiveScribe.WriteMetadataHeader(cache.Stream, type, length, this.engineConfig.BytesPerSector);
            }
        }

        /// <summary>
        /// Update the metadata information location with actual location in archive
        /// </summary>
        /// <param name="type">The type of metadata information</param>
        /// <param name="cache">Cacheentry to use</param>
        public unsafe void UpdateMetadataInfo(MetadataType type, CACHEENTRY cache)
        {
            if (this.metadataInfoLocations.ContainsKey(type))
            {
                // The metadata info location is rounded down to a sector boundary; for example,
                // with 512-byte sectors, 1300 gives offset 1024 and epilogue 276.
                long offset = (this.metadataInfoLocations[type].InfoLocation / engineConfig.BytesPerSector) * engineConfig.BytesPerSector;
                long epilogue = this.metadataInfoLocations[type].InfoLocation % engineConfig.BytesPerSector;
                int sectorsAmount = engineConfig.BytesPerSector;
                // If the info record would cross the end of the sector it starts in, two sectors
                // are read and rewritten instead of one.
                if (sectorsAmount - epilogue < (int)BackupArchiveScribe.ARCHIVE_CONST.METADATA_INFO_BYTES())
                {
                    sectorsAmount *= 2;
                }
                cache.Stream.SetLength(sectorsAmount);
                cache.Written = false;
                cache.WritePos = offset;
                cache.ArchiveIndex = this.archiveFile.BackupArchiveIndex;
                IntPtr ohandle, handle;

                ohandle = handle = this.SafeFileHandle.DangerousGetHandle();
                // The sector is read back first so that only the info bytes change and the bytes
                // around them in the same sectors are kept.
                int stat = ioHandler.ReadCacheFromFile((void**)&handle, cache, offset);
                if (stat != 0)
                {
                    foreach (string message in ioHandler.RetryMessages)
                        engineConfig.RetryMessages.Add(message);
                    ioHandler.RetryMessages.Clear();
                    throw new IOException("Error was encountered while writing to disk. " + NativeMethods.GetWin32ErrorDescription(stat), stat);
                }

                // The handler can replace the handle after a network retry, and the base stream
                // must then wrap the new handle.
                if (!ohandle.Equals(handle))
                {
                    this.RecreateBaseStream(handle);
                }

                cache.Stream.Seek(epilogue, SeekOrigin.Begin);
                BackupArchiveScribe.WriteMetadataInfo(cache.Stream, type,
                    this.metadataInfoLocations[type].HeaderLocation);
                // The cache is left positioned at its end so the whole one- or two-sector block
                // gets written back.
                cache.Stream.Seek(sectorsAmount, SeekOrigin.Begin);
                if (Logger.IsEnabled(DebugFlag.ArchiveData, DebugFlag.MaximumDetail))
                {
                    Logger.DebugFormat("Updated {0} SFMI: Offset={1}", type.ToString(), this.metadataInfoLocations[type].InfoLocation);
                }
            }
        }

        /// <summary>
        /// Set metadata location
        /// </summary>
        /// <param name="type">The type of metadata location to update</param>
        /// <param name="location">The location in the archive</param>
        public void SetMetadataLocation(MetadataType type, long location)
        {
            if (this.metadataInfoLocations.ContainsKey(type))
            {
                this.metadataInfoLocations[type].HeaderLocation = location;
            }
        }
        /// <summary>
        /// Get metadata location
        /// </summary>
        /// <param name="type">The type of metadata location to retreive</param>
        /// <returns>Current metadate header location</returns>
        public long GetMetadataLocation(MetadataType type)
        {
            if (this.metadataInfoLocations.ContainsKey(type))
            {
                return this.metadataInfoLocations[type].HeaderLocation;
            }
            // -1 means no location is recorded for this type.
            return -1;
        }

        /// <summary>
        /// Writes the current backup set header to disk.
        /// </summary>
        public void WriteBackupSetHeader(byte[] extendedBackupSetHeaderData)
        {
            try
            {
                lock (this.writeHeaderLockObject)
                {
                    // A second caller that finds switching already set skips the whole switch
                    // rather than repeating it, and the finally block still clears the flag.
                    if (!this.switching)
                    {
                        this.switching = true;

                        // This holds only while header bytes are still buffered in memory; once
                        // the active stream is the base stream, the header has already gone out.
                        if (this.activeStream != this.baseStream)
                        {
                            // When NoWrite is set, the header is skipped, but the buffered data is
                            // still copied and the streams still switch.
                            if (!((BackupOperationConfig)operationConfig).NoWrite)
                            {
                                // write the backup set info if available
                                BackupArchiveScribe.WriteBackupSetHeader(
                                    this.baseStream,
                                    operationConfig.StorageType == StorageDevice.Disk,
                                    this.archiveFile.BackupSetHeader,
                                    extendedBackupSetHeaderData,
                                    this.metadataInfoLocations);
                            }

                            // write any data to the file stream that was already written
                            // to the memory stream
                            if (this.activeStream.Length > 0)
                            {
                                // The copy buffer is ten sectors long but never less than 4096
                                // bytes, so it still works when BytesPerSector is 0 or small.
                                byte[] buffer = new byte[Math.Max(engineConfig.BytesPerSector * 10, 4096)];

                                this.activeStream.Seek(0, SeekOrigin.Begin);
                                int count = this.activeStream.Read(buffer, 0, buffer.Length);
                                while (count > 0)
                                {
                                    this.baseStream.Write(buffer, 0, count);
                                    count = this.activeStream.Read(buffer, 0, buffer.Length);
                                }
                            }

                            // overlapFilePosition becomes the file offset just past the header and
                            // any buffered data; the first overlapped cache write lands there, and
                            // BeginWriteCache refuses to run while it is still 0.
                            Interlocked.Exchange(ref overlapFilePosition, baseStream.Position);
                            // Queued caches count their pending offsets from 0 until now, so
                            // adding the real start rebases them onto file offsets; for example
                            // 8192 bytes pending with a start of 4096 gives 12288.
                            Interlocked.Exchange(ref overlapPendingFilePosition,
                                overlapPendingFilePosition + overlapFilePosition);

                            // switch the active stream to the file stream
                            MemoryStream oldStream = this.activeStream as MemoryStream;
                            // Any later Write or BeginWrite goes straight to the file, and
                            // IsBackupSetHeaderWritten turns true from here on.
                            this.activeStream = this.baseStream;

                            // close any old memory strem
                            if (oldStream != null)
                                oldStream.Close();
                        }
                    }
                }
            }
            finally
            {
                // Stream members spin in SwitchGuard while this flag is set, so it must be cleared
                // on every path, including when the header write throws.
                this.switching = false;
            }
        }

        /// <summary>
        /// Removes the entire backup set header and data from the archive file.
        /// </summary>
        public void RemoveBackupSetHeader()
        {
            try
            {
                lock (this.writeHeaderLockObject)
                {
                    if (!this.switching)
                    {
                        this.switching = true;

                        // Only a seekable base stream can be rolled back; on other streams only
                        // the buffered data is dropped and the streams switch.
                        if (this.baseStream.CanSeek)
                        {
                            Logger.DebugFormat("This was NOT a new backup archive file, so deleting this backup archive set from the file {0}",
                                        this.archiveFile.Filename);

                            // regardless we need to erase this set
                            if (this.activeStream == this.baseStream)
                            {
                                // already wrote out in previous strip - truncate from this point
                                this.baseStream.Seek(this.archiveFile.BackupSetStartPosition, SeekOrigin.Begin);
                                // The file is truncated only if the set was already flushed to the
                                // base stream; if it is still buffered, nothing of it is on disk
                                // yet.
                                this.baseStream.SetLength(this.archiveFile.BackupSetStartPosition);
                            }

                            // remove this backup set
                            this.archiveFile.ArchiveHeader.BackupSetPositions.RemoveAt(
                                this.archiveFile.ArchiveHeader.BackupSetPositions.Count - 1);

                            // write new archive header info if not appending
                            this.baseStream.Seek(0, SeekOrigin.Begin);
                            // The archive header at offset 0 is rewritten so it no longer lists
                            // the removed set.
                            BackupArchiveScribe.WriteArchiveHeader(this.baseStream, this.archiveFile.ArchiveHeader,
                                this.engineConfig.BytesPerSector);
                        }

                        Stream memStream = this.activeStream;

                        // switch the active stream to the file stream
                        this.activeStream = this.baseStream;

                        if (memStream is MemoryStream)
                            memStream.Close();
                    }
                }
            }
            finally
            {
                this.switching = false;
            }
        }

        private String EyeCatcherToString(uint eyeCatcher)
        {
            char[] as_string = new char[4];
            // The low byte becomes the first character, so the eye catcher is read in
            // little-endian order.
            as_string[0] = (char)(eyeCatcher & 0x000000FFU);
            as_string[1] = (char)((eyeCatcher & 0x0000FF00U) >> 8);
            as_string[2] = (char)((eyeCatcher & 0x00FF0000U) >> 16);
            as_string[3] = (char)((eyeCatcher & 0xFF000000U) >> 24);

            return new string(as_string);
        }

        internal void FixupVrContent(CACHEENTRY cache)
        {
            VrContentFixups vr_fixups = cache.VrFixups;

            if (vr_fixups != null)
            {
                // some setup before the loop
                long start = archiveFile.BackupSetStartPosition;                    // start of the backup set
                // In a striped backup, offsets are counted from the start of the file rather than
                // from the start of the backup set.
                if (operationConfig.StripedBackupFiles.Count > 0)
                {
                    start = 0;                                                      // but if we're striped, the first backup archive file contains all of them
                }
                // Fixup offsets are relative to this cache, so the file position where the cache
                // will be written is added to them.
                long offset_adjust = overlapFilePosition - start;                   // offset in backup set file at this cache
                byte file_id = (byte)archiveFile.BackupArchiveIndex;                // for aligning backup set file where cache is located to this vr content

                if (vr_fixups.HasContentFixups)
                {
                    foreach (VrContent content in vr_fixups.ContentFixups)
                    {
                        content.BkpFileId = file_id;
                        content.BkpFileOffset += (ulong)offset_adjust;
                        // The logged absolute offset adds the 28-byte file header; the stored
                        // offsets do not include it.
                        if (Logger.IsEnabled(DebugFlag.ArchiveData, DebugFlag.MaximumDetail))
                        {
                            // 28 bytes of file header
                            Logger.DebugFormat("FIXUP: {0} will be at offset {1}. (RelOffset={2})",
                                content.IsEyeCatcherSet ? EyeCatcherToString(content.EyeCatcher) : "---",
                                content.BkpFileOffset + content.RelativeOffset + (ulong)start + 28UL,
                                offset_adjust);
                        }
                    }
                }

                if (vr_fixups.HasExtentFixups)
                {
                    foreach (XB_EMap map in vr_fixups.ExtentFixups)
                    {
                        map.SetBkpFileId(file_id);
                        map.SetBkpFileOfs(map.GetBkpFileOfs() + (ulong)offset_adjust);
                    }

                    // map them in the list                    
                    vr_fixups.ContentMapper.Add(vr_fixups.ExtentFixups);
                }
            }
        }

        /// <summary>
        /// Asynchronously begins the writing of a cache to a file or tape.
        /// </summary>
        /// <param name="cache"></param>
        public unsafe void BeginWriteCache(CACHEENTRY cache, bool releaseCache)
        {
            this.SwitchGuard();

            // can't call this yet if there is no header!!

            if (this.overlapFilePosition == 0)
            {
                // this can occur if CreateHeaderBuffer has not yet been called.  Call it.
                // can't do this at this point because there is no header info

                throw new InvalidOperationException("Backupset header must first be written before cache can be written to archive.");
            }

            // end of cache has been preallocated and zeroed out and cache size includes end-of-cache when they were set up.  Amount of
            // data in cache + 4k becomes a multiple of 4kb, so need to pad cache to 4k alignment.  Adjust stream to contain this zero-padding

            int endmod; // #bytes into current 4k block
            // With 4096-byte sectors, a 10000-byte cache gets 2288 zero bytes so it ends on a
            // sector boundary; the pending position is advanced by the same padding.
            if (this.engineConfig.BytesPerSector > 0)        // only pad for tape (engine is ussing this and checks for 4096)
            {
                endmod = (int)(cache.Stream.Length % this.engineConfig.BytesPerSector);
                    // may be zero because there is already 4kb of zero-ed or valid data there
                if (endmod > 0)
                {
                    // pad with zeros
                    cache.Stream.Write(new byte[this.engineConfig.BytesPerSector - endmod], 0,
                        (this.engineConfig.BytesPerSector - endmod));
                }
            }


            // In the case of compression, the caller needs to indicate that the vr block fixups have been
            // completed. For small caches, the fixups will be applied here. For large caches, fixups happen
            // inside this libary when a second cache comes along as an indicator that the first is no longer
            // being partially written.

            if (this.IsOverlapped)
            {
                // Fixups must be applied before the write is queued, because they depend on
                // overlapFilePosition, which moves once the write succeeds.
                if (cache.VrFixups != null)              // we may or may not get fixups to process
                {
                    this.FixupVrContent(cache);
                    cache.VrFixups = null;
                }

                // overlapped i/o seems to do better with a pre-extended file
                if (this.fileGrowSize == 0)
                    this.fileGrowSize = this.activeStream.Length;

                // The file is pre-extended only for local files and only when this write would
                // pass the current growth target; after one failure it is never tried again.
                if (!this.archiveFile.NetworkFile && this.fileGrowSize < this.overlapFilePosition + cache.Stream.Length && !this.skipExtend)
                {
                    int bytesPerSector = this.engineConfig.BytesPerSector;
                    // The file grows by twice the capacity of all caches or by 5% of the backup
                    // size counted in sectors, whichever is larger, then rounds up to whole
                    // sectors.
                    long grow = Math.Max(cache.Stream.Capacity * cache.CacheList.Count * 2L, (int)(this.engineConfig.BackupSizeKB * .05f / bytesPerSector));
                    if (grow % bytesPerSector > 0)
                        grow += bytesPerSector - (grow % bytesPerSector);

                    // Other caches that are no longer queued are finished before the file is
                    // resized, so no write overlaps the size change.
                    foreach (CACHEENTRY waitCheck in cache.CacheList)
                    {
                        if (
                            (waitCheck.CacheID != cache.CacheID)
                            && !waitCheck.Queued
                        )
                            // wait for all pending ios to complete -- updated May 14, 2009 as this write might be
                            // the last thing that happens in a distribute (sets the last byte, commits the whole file...)
                        {
                            // before the writes can complete
                            this.EndWriteCache(waitCheck, false, releaseCache);
                        }
                    }

                    if (Logger.IsEnabled(DebugFlag.ArchiveData))
                        Logger.DebugFormat("Extending file by: {0:#,0}", grow);
                    // fileGrowSize advances only when sizing succeeds, so a failed attempt keeps
                    // the old target.
                    if (SQLsafeIO.SizeFile(this.SafeFileHandle.DangerousGetHandle(), &grow, this.fileGrowSize)) // don't touch fileGrowSize
                        // unless it's successful
                    {
                        this.fileGrowSize += grow;
                    }
                    else
                    {
                        // if it didn't work for us just once, it's unlikely to work again, probably means we're running as
                        // a non admin account and all of these probable failures will just bog us down with many network
                        // operations without a change of success.
                        Logger.DebugFormat("Failed to size file! ({0:#,0}) Bypassing extend code from now on.", grow);
                        this.skipExtend = true;
                    }
                }

                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Writing cache #{0} to file pos {1:#,0}...", cache.CacheID, 
                        (cache.WritePos == -1) ? this.overlapFilePosition : cache.WritePos);

                // handle is always duplicated, even if using original
                IntPtr hFileWrite = IntPtr.Zero;
                IntPtr ohandle = IntPtr.Zero;
                int errorCode = 0;
                try
                {
                    ohandle = hFileWrite = SafeFileHandle.DangerousGetHandle();
                }
                catch(Exception x)
                {
                    // Only the low byte of the HRESULT is checked against the network error codes.
                    uint error = (uint)(Marshal.GetHRForException(x) & 0x000000ff);
                    // A network error with retries enabled is left to WriteCacheToFile to retry;
                    // any other error signals the cache as done and is thrown below.
                    if (! IsNetworkError(error) || operationConfig.IoRetrySettings == IoErrorRetrySettings.Disabled)
                    {
                        errorCode = (int) error;
                        SignalCache(cache.CacheID);
                        if (releaseCache)
                            cache.Queued = false;
                    }
                }

                // to assert the write as completed if no error
                long tmpOverlapFilePosition;
                // because the file position should be updated at the time it's
                // called in case of multiple cache
                if (cache.WritePos == -1)
                    tmpOverlapFilePosition = overlapFilePosition;
                else
                    tmpOverlapFilePosition = cache.WritePos;

                if (Logger.IsEnabled(DebugFlag.ArchiveData, DebugFlag.MaximumDetail) && cache.Stream.Length == this.engineConfig.BytesPerSector)
                    Logger.DebugFormat("cache.Pointer[0]...[16] = {0:x} {1:x} {2:x} {3:x} {4:x} {5:x} {6:x} {7:x} {8:x} {9:x} {10:x} {11:x} {12:x} {13:x} {14:x} {15:x} {16:x}",
                        cache.Pointer[0], cache.Pointer[1], cache.Pointer[2], cache.Pointer[3], cache.Pointer[4],
                        cache.Pointer[5], cache.Pointer[6], cache.Pointer[7], cache.Pointer[8], cache.Pointer[9],
                        cache.Pointer[10], cache.Pointer[11], cache.Pointer[12], cache.Pointer[13], cache.Pointer[14],
                        cache.Pointer[15], cache.Pointer[16]);

                if (errorCode == 0)
                    errorCode = this.ioHandler.WriteCacheToFile((void**)&hFileWrite, cache, ref tmpOverlapFilePosition, releaseCache);

                if (errorCode != 0)
                {
                    // The event is set so any thread waiting for a new handle wakes up and sees
                    // the failure instead of blocking forever.
                    this.newHandleEvent.Set();// always signal in this code path, as we have some error condition
                    // add messages to the messages list
                    foreach (string message in ioHandler.RetryMessages)
                        engineConfig.RetryMessages.Add(message);
                    ioHandler.RetryMessages.Clear();
                    throw new IOException("Error was encountered while writing to disk. " + NativeMethods.GetWin32ErrorDescription(errorCode), errorCode);
                }

                if (!ohandle.Equals(hFileWrite))
                {
                    this.RecreateBaseStream(hFileWrite);
                }

                // Only appending writes advance the live position, using the value the handler
                // updated.
                if (cache.WritePos == -1)
                    Interlocked.Exchange(ref overlapFilePosition, tmpOverlapFilePosition);

                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Finished writing cache #{0} result={1}.", cache.CacheID, errorCode);
            }
            else
            {
                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Writing cache #{0} synchronously...", cache.CacheID);
                // do not need to read into the cache at this point, so restore cache position
                long originalPos = cache.Stream.Position;
                // The cache is copied from its start, and its position is restored afterwards for
                // the caller.
                cache.Stream.Position = 0;

                try
                {
                    cache.Stream.CopyStream(this.activeStream);
                }
                finally
                {
                    cache.Stream.Position = originalPos;
                    // The cache is marked written and its event is set even if the copy throws, so
                    // EndWriteCache never waits forever.
                    cache.Written = true;
                    this.synchWriteEvents[cache.CacheID].Set();
                    if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    {
                        Logger.DebugFormat("Finished writing cache #{0}.", cache.CacheID);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the result of writing a cache asynchronously.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="compressionThread"></param>
        /// <returns></returns>
        /// <exception cref="IOException">
        /// Thrown if an error is encountered while writing the cache.
        /// </exception>
        public unsafe bool EndWriteCache(CACHEENTRY cache, bool compressionThread, bool releaseCache)
        {
            this.SwitchGuard();

            if (IsOverlapped)
            {
                int writeStatus = 0;

                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Getting write status for cache #{0}...compthread = {1} releaseCache={2}", cache.CacheID,
                        (compressionThread ? "true" : "false"), releaseCache);

                // Queued is read before waiting, since the wait can change it.
                bool wasQueued = cache.Queued;

                // will return right away if there isn't a write ongoing
                uint waitResult = ioHandler.WaitForStatusKnown(cache.CacheID, false);

                // another possible return is WAIT_TIMEOUT
                if (waitResult == Win32.NativeMethods.WAIT_TIMEOUT)
                {
                    if(wasQueued == true)
                    {
                        // Only the compression thread blocks until the status is known; other
                        // callers, such as disposal, go on without waiting.
                        if(compressionThread)
                        {
                            if (Logger.IsEnabled(DebugFlag.ArchiveData))
                                Logger.Debug("not signaled - waiting");

                            // only compression thread should blindly barge in there while destructors run in main thread
                            // because writestatus will loop until "file can not be written" otherwise 
                            waitResult = ioHandler.WaitForStatusKnown(cache.CacheID, true);
                        }
                    }
                }

                // Once a write has failed, the compression thread returns at once and leaves the
                // cleanup to disposal.
                if(compressionThread && archiveFile.WriteFailure)
                {
                    // defer all operations to the destructors
                    return true;
                }

                if (waitResult == 0)
                {
                    if (Logger.IsEnabled(DebugFlag.ArchiveData))
                        Logger.Debug("signaled");

                    IntPtr ohandle = IntPtr.Zero;
                    IntPtr hFileWrite = IntPtr.Zero;
                    try
                    {
                        ohandle = hFileWrite = this.SafeFileHandle.DangerousGetHandle();
                    }
                    catch
                    {
                        Logger.Debug("DangerousGetHandle exception in EndWriteCache");
                        // handle is invalid - base stream is closed, which is fine
                    }

                    // errors will not throw but will return a code here
                    writeStatus = this.ioHandler.GetWriteStatus((void**)&hFileWrite, cache, compressionThread, releaseCache);

                    // But if the handle has been closed, we need to wait for it to be recreated
                    while (writeStatus == -1 && compressionThread != false /* thread will continue anyways in this case */)
                    {
                        if (Logger.IsEnabled(DebugFlag.ArchiveData))
                            Logger.Debug("waiting for new handle event");

                        this.newHandleEvent.WaitOne();

                        try
                        {
                            ohandle = hFileWrite = this.SafeFileHandle.DangerousGetHandle();
                        }
                        catch
                        {
                            Logger.Debug("DangerousGetHandle exception 2 in EndWriteCache");
                            // handle is invalid again - base stream is closed
                        }

                        writeStatus = this.ioHandler.GetWriteStatus((void**)&hFileWrite, cache, compressionThread, releaseCache);
                    }

                    if (writeStatus != 0)
                    {
                        this.newHandleEvent.Set();	// always signal in this code path, as we have some error condition
                        // add messages to the messages list
                        foreach (string message in ioHandler.RetryMessages)
                            engineConfig.RetryMessages.Add(message);
                        ioHandler.RetryMessages.Clear();
                        throw new IOException("Error was encountered while writing to disk. " + NativeMethods.GetWin32ErrorDescription(writeStatus), writeStatus);
                    }

                    if (!ohandle.Equals(hFileWrite))
                    {
                        this.RecreateBaseStream(hFileWrite);
                    }
                }

                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Got write status for cache #{0}: {1}", cache.CacheID, writeStatus);
            }
            else
            {
                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Getting write status for cache #{0}...compthread = {1} releaseCache={2}", cache.CacheID,
                        (compressionThread ? "true" : "false"), releaseCache);

                if (!cache.Written)
                    this.synchWriteEvents[cache.CacheID].WaitOne();

                // The event is reset only when the cache is released, so it can be reused for the
                // cache's next write.
                if (releaseCache)
                    this.synchWriteEvents[cache.CacheID].Reset();

                if (Logger.IsEnabled(DebugFlag.ArchiveData))
                    Logger.DebugFormat("Got write status for cache #{0}.", cache.CacheID);
            }

            return true;
        }

        /// <summary>
        /// Forces a new file handle to be created using <see cref="BackupArchiveFile.CreateFileStream"/>
        /// if an overlap (async) call to write is completed while closing the stream.
        /// </summary>
        /// <param name="handle">A new file handle to open.</param>
        /// <remarks>
        /// Overlapped only--this method does nothing otherwise.
        /// </remarks>
        public void RecreateBaseStream(IntPtr handle)
        {
            this.SwitchGuard();

            if (this.IsOverlapped
                && this.baseStream is FileStream
            )
            {
                Logger.Debug("RecreateBaseStream");
                try
                {
                    this.baseStream.Close();
                }
                catch (Exception e)
                {
                    Logger.DebugFormat("baseStream.Close() Exception = {0}", e.Message);
                }
                // The new stream owns the handle and replaces both the base and the active stream,
                // so any memory buffer still in use is dropped.
                this.baseStream = this.activeStream = new FileStream(new SafeFileHandle(handle, true), FileAccess.ReadWrite, 65536, true);
                // This wakes the waiters in EndWriteCache that are looping for a new handle.
                this.newHandleEvent.Set();
            }
        }

        /// <summary>
        /// Marks an overlapped IO operation as completed, telling the write tracker
        /// it is safe to use.
        /// </summary>
        /// <param name="id"></param>
        public void SignalCache(int id)
        {
            this.SwitchGuard();

            if (this.IsOverlapped
                && this.baseStream is FileStream
            )
            {
                this.ioHandler.SetStatusKnown(id);
            }
        }

        /// <summary>
        /// When an OVERLAPPED write is queued, this increments the byte offset for the
        /// next queued write to the file.
        /// </summary>
        /// <param name="cache"></param>
        public void UpdatePendingOverlappedPosition(CACHEENTRY cache)
        {
            this.SwitchGuard();
            // This mirrors the sector padding added in BeginWriteCache, so queued offsets match
            // where the padded caches will actually land.
            int endmod = this.engineConfig.BytesPerSector > 0 ? (int)(cache.Stream.Length % this.engineConfig.BytesPerSector) : 0;
            if (endmod > 0)
            {
                Interlocked.Exchange(ref overlapPendingFilePosition,
                    overlapPendingFilePosition + cache.Stream.Length + (this.engineConfig.BytesPerSector - endmod));
            }
            else
            {
                Interlocked.Exchange(ref overlapPendingFilePosition,
                            overlapPendingFilePosition + cache.Stream.Length);
            }
        }

        public unsafe void Trim()
        {
            // Trimming happens only after at least one overlapped write; the length passed is the
            // position plus its remainder modulo the sector size.
            if (this.IsOverlapped && this.overlapFilePosition > 0 && !ioHandler.TrimFile(this.SafeFileHandle.DangerousGetHandle().ToPointer(), (this.overlapFilePosition + (this.overlapFilePosition % this.engineConfig.BytesPerSector))))
            {
                Logger.DebugFormat("File truncation failed.");
                // failing to trim file is non-fatal, as there will be an end-of-backupset header
                // or TF2013 indicator at the end, and our code doesn't care if there are some
                // excess 0's (or even if there are some garbage bytes, for that matter)
            }
        }

        public void AssertNoError()
        {
            // Tape streams report errors afterwards through LastError, which is thrown here; other
            // streams never throw here.
            if (this.baseStream is Melretro.SQLsafe.Shared.Tape.TapeStream)
            {
                Exception lastError = ((Melretro.SQLsafe.Shared.Tape.TapeStream)this.baseStream).LastError;
                if (lastError != null)
                    throw lastError;
            }
        }

        /// <summary>
        /// Callers spin here while a header write or removal swaps the active stream, so none of
        /// them touches a stream that is being closed.
        /// </summary>
        private void SwitchGuard()
        {
            if (this.switching)
            {
                // Spinlock - failures happen fast so delay should be tiny if one needs to happen 
                while (switching)
                    Thread.Sleep(1);
            }
        }

        private bool IsNetworkError(uint error)
        {
            switch (error)
            {
                // Only these Win32 codes count as network errors that can be retried.
                case 64:    // ERROR_NETNAME_DELETED
                    return true;
                case 1236:  // ERROR_CONNECTION_ABORTED
                    return true;
                case 59:    // ERROR_UNEXP_NET_ERR
                    return true;
                case 121:   // ERROR_SEM_TIMEOUT
                    return true;
                case 53:    // ERROR_BAD_NETPATH
                    return true;
                default:
                    return false;
            }
        }

        #region ICompressedBlockReader Members

        bool ICompressedBlockReader.ConfigureReader(Version archiveVersion, int maxTransfersize)
        {
            // Returns false when the base stream cannot read compressed blocks.
            return (this.baseStream is ICompressedBlockReader)
                       ? ((ICompressedBlockReader)this.baseStream).ConfigureReader(archiveVersion, maxTransfersize)
                       : false;
        }

        bool ICompressedBlockReader.ReadNextBlock(MemorySegment ownSegment, out CompressedBlockInfo blockInfo)
        {
            if (this.baseStream is ICompressedBlockReader)
            {
                return ((ICompressedBlockReader)this.baseStream).ReadNextBlock(ownSegment, out blockInfo);
            }
            else
                throw new NotSupportedException("Underlying stream does not implemented Melretro.SQLsafe.Service.Backup.Compression.ICompressedBlockReader.");
        }

        #endregion
    }
}
