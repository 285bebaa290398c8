using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace Melretro.SQLsafe.Shared.Tape
{
    /// <summary>
    /// The exception thrown when a problem occurs with the tape provider.
    /// </summary>
    [Serializable]
    public class ProviderException : SQLsafeException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        public ProviderException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public ProviderException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public ProviderException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        protected ProviderException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when the library being loaded is not a known tape provider library.
    /// </summary>
    [Serializable]
    public sealed class UnknownProviderException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownProviderException"/> class.
        /// </summary>
        public UnknownProviderException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownProviderException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public UnknownProviderException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownProviderException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public UnknownProviderException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownProviderException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private UnknownProviderException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when a provider version is incompatible with the tape library being loaded.
    /// </summary>
    [Serializable]
    public sealed class ProviderVersionException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderVersionException"/> class.
        /// </summary>
        public ProviderVersionException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderVersionException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public ProviderVersionException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderVersionException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public ProviderVersionException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderVersionException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private ProviderVersionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when the environment does not allow loading of library.
    /// </summary>
    [Serializable]
    public sealed class ProviderEnvironmentException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderEnvironmentException"/> class.
        /// </summary>
        public ProviderEnvironmentException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderEnvironmentException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public ProviderEnvironmentException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderEnvironmentException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public ProviderEnvironmentException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderEnvironmentException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private ProviderEnvironmentException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when the library being loaded is not found.
    /// </summary>
    [Serializable]
    public sealed class ProviderMissingLibraryException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderMissingLibraryException"/> class.
        /// </summary>
        public ProviderMissingLibraryException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderMissingLibraryException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public ProviderMissingLibraryException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderMissingLibraryException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public ProviderMissingLibraryException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderMissingLibraryException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private ProviderMissingLibraryException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when a configuration file for a provider is not found.
    /// </summary>
    [Serializable]
    public sealed class ProviderConfigFileException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderConfigFileException"/> class.
        /// </summary>
        public ProviderConfigFileException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderConfigFileException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public ProviderConfigFileException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderConfigFileException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public ProviderConfigFileException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderConfigFileException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private ProviderConfigFileException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The exception thrown when a stream error occurs.
    /// </summary>
    [Serializable]
    public sealed class TapeStreamException : ProviderException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TapeStreamException"/> class.
        /// </summary>
        public TapeStreamException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TapeStreamException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        public TapeStreamException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TapeStreamException"/> class.
        /// </summary>
        /// <param name="message">A message indicating the nature of the exception.</param>
        /// <param name="innerException">The exception encapsulated by the current exception.</param>
        public TapeStreamException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TapeStreamException"/> class.
        /// </summary>
        /// <param name="info">The data of the new instance.</param>
        /// <param name="context">The context of the new instance.</param>
        private TapeStreamException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    /// <summary>
    /// Creates tape provider instances for the supported storage device providers.
    /// </summary>
    internal sealed class Factory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Factory"/> class.
        /// </summary>
        private Factory()
        {
        }

        /// <summary>
        /// Creates a <see cref="Provider"/> instance.
        /// </summary>
        /// <param name="storageProvider">The <see cref="StorageDeviceProvider"/> instance to load.</param>
        /// <param name="storageConfigOptions">The configuration options for the storage device.</param>
        /// <param name="fileAccess"><b>Read</b> if the library will be used read backup images from a device; otherwise <b>Write</b> when backup images are written to a device.</param>
        /// <returns>A <see cref="Provider"/> instance of vendor library specified in the
        /// <paramref name="storageProvider" />.</returns>
        /// <exception cref="UnknownProviderException">The specified tape provider library is unknown to calling library.</exception>
        internal static Provider CreateProvider(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions,
            FileAccess fileAccess, string backupSetDescription)
        {
            // TSM is the only supported provider. Any other value throws before a stream is
            // created, so a TapeStream always has a provider.
            switch (storageProvider)
            {
                case StorageDeviceProvider.TSM:
                    return new Tape.TSM.ProviderImplementation(storageConfigOptions,
                                                               fileAccess, backupSetDescription);
                default:
                    throw new UnknownProviderException("Unknown tape vendor.");
            }
        }
    }


    #region TapeProvider class
    /// <summary>
    /// Defines the base methods to interface with a tape library.
    /// </summary>
    public abstract class Provider : IDisposable
    {
        #region Internal Members

        /// <summary>
        /// Configuration passed through unchanged from the caller; subclasses read their settings
        /// from here.
        /// </summary>
        protected Hashtable options;
        /// <summary>
        /// Gets the storage devices on which backup images will be written.
        /// </summary>
        /// <value>The storage devices on which backup images will be written.</value>
        internal abstract string StorageIdentifier { get; }

        /// <summary>
        /// Read or write direction chosen at creation time. Subclasses decide which operations the
        /// direction allows.
        /// </summary>
        protected FileAccess fileAccess;
        /// <summary>
        /// Gets indicates whether the library is ready for transfers.
        /// </summary>
        /// <returns><b>true</b> if the data transfer can occur; otherwise returns <b>false</b>.</returns>
        internal bool IsReady { get { return isReady; } }

        /// <summary>
        /// Sets a value indicating whether or not the transfer should be aborted.
        /// </summary>
        /// <returns><b>true</b> if data transfer should be aborted; otherwise <b>false</b>.</returns>
        internal bool Abort { set { abort = value; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="Provider"/> class.
        /// </summary>
        /// <param name="optionlist">A list of configuration options for the provider.</param>
        /// <param name="fileaccess">One of the <see cref="FileAccess"/> values indicating whether the provider will use read or write operations on a device.</param>
        internal Provider(Hashtable optionlist, FileAccess fileaccess)
        {
            options = optionlist;
            fileAccess = fileaccess;
            // Created here so LastError never reads through a null wrapper. The wrapper is used
            // because errors are set and read from different threads.
            lastError = new Sync<Exception>();
        }
        #endregion

        #region Provider Base Methods
        
        #region I/O Methods

        /// <summary>
        /// Opens the connection to the tape provider.
        /// </summary>
        /// <exception cref="ProviderException">An exception occurred while opening the provider.</exception>
        internal abstract void Open();

        /// <summary>
        /// Opens the connection to the tape provider and positions the tape to the specified block.
        /// </summary>
        /// <param name="offset">The offset from the beginning of the current tape.</param>
        /// <param name="length">The length of the tape.</param>
        /// <exception cref="ProviderException">An exception occurred while opening the provider.</exception>
        internal abstract void Open(ulong offset, ulong length);

        /// <summary>
        /// Writes the specified data to an open provider.
        /// </summary>
        /// <param name="buffer">The buffer containing data to stage.</param>
        /// <param name="offset">The zero-based byte offset in the buffer at which to begin staging bytes.</param>
        /// <param name="count">The number of bytes to be staged.<para>Passing <b>0</b> will just read prefetched data.</para></param>
        /// <exception cref="ProviderException">An exception occurred while writing data to the tape.</exception>
        internal abstract void Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Reads a number of bytes from the current provider position and writes them to a containing from the specified offset.
        /// </summary>
        /// <param name="buffer">When this method returns, contains the specified byte array with the values between <i>offset</i> and (<i>offset</i> + <i>count</i>-1)</param>
        /// <param name="offset">The byte offset in <i>buffer</i> at which to begin writing.</param>
        /// <param name="count">The maximum number of bytes to be read from the current provider.</param>
        /// <returns>The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.</returns>
        /// <exception cref="ProviderException">An exception occurred while reading data from the provider.</exception>
        internal abstract int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Overload that reads into a MemorySegment; implemented by each subclass.
        /// </summary>
        internal abstract int Read(MemorySegment buffer, int count);

        /// <summary>
        /// Moves the provider position by count bytes without copying data; implemented by each
        /// subclass.
        /// </summary>
        internal abstract void AdvancePosition(int count);

        /// <summary>
        /// Clear all internal buffers, causing all buffered data to be written to the storage device.
        /// </summary>
        /// <exception cref="ProviderException">An exception occurred while writing data to the tape.</exception>
        internal abstract void Flush();

        /// <summary>
        /// Closes the currently opened provider.
        /// </summary>
        internal void Close()
        {
            // Closes the whole session by default. Reopen uses Close(false) to keep the session
            // open.
            Close(true);
        }
        /// <summary>
        /// Closes the currently opened provider, optionally shutting down the COM+ session.
        /// </summary>
        /// <param name="closeSession">Specify <i>true</i> to shutdown the provider session;
        /// or false to restart the tape drive(s) only.</param>
        internal abstract void Close(bool closeSession);

        #endregion

        /// <summary>
        /// Returns any extended attributes associated with the tape provider.
        /// </summary>
        /// <returns>An enumerable of extended attributeds.</returns>
        internal abstract IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes();

        #endregion

        #region Last Error Property
        
        /// <summary>
        /// Readonly so every thread shares one wrapper; only its value changes.
        /// </summary>
        private readonly Sync<Exception> lastError;
        /// <summary>
        /// Gets or sets the last error raised while reading or writing on the current provider.
        /// </summary>
        /// <value>An exception or <b>null</b> of no error has occurred.</value>
        internal Exception LastError
        {
            get
            {
                return lastError.SyncValue;
            }
            set
            {
                // The setter reads value.Message, so setting null throws here. Null can be reached
                // only through the field's default.
                Logger.Debug("Last Error = " + value.Message);
                lastError.SyncValue = value;
            }
        }
        #endregion

        /// <summary>
        /// Volatile because a provider thread can set it while TapeStream.Write checks it on
        /// another thread.
        /// </summary>
        protected volatile bool isReady;
        /// <summary>
        /// Set by AbortTransfer; only subclasses act on it.
        /// </summary>
        protected bool abort;

        #region IDisposable Members

        #region Dispose Methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposing always closes the session completely. It does not check whether the
            // provider was ever opened; that is left to the subclass Close.
            Close();
        }

        #endregion // Dispose Methods

        #endregion // IDisposable Members
    }

    #endregion // TapeProvider class

    #region TapeStream class
    /// <summary>
    /// This class allows data to be streamed from multiple storage providers.
    /// </summary>
    public class TapeStream : Stream
    {

        #region Properties

        //inherited
        public override bool CanRead
        {
            // Can read and write, but which direction works depends on the FileAccess given to the
            // provider.
            get { return true; }
        }

        //inherited
        public override bool CanSeek
        {
            get { return false; }
        }

        //inherited
        public override bool CanWrite
        {
            get { return true; }
        }

        //inherited
        public override long Length
        {
            // The stream is sequential, so no length is known. Position only counts bytes moved
            // since the last Open.
            get { throw new NotSupportedException(); }
        }

        //inherited
        public override long Position
        {
            get { return position; }
            set
            {
                throw new NotSupportedException();
            }
        }

        //inherited
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }


        //inherited
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        //inherited
        public override int ReadByte()
        {
            // Byte-at-a-time I/O is not supported; only the block Read and Write methods go to the
            // provider.
            throw new NotSupportedException();
        }

        //inherited
        public override void WriteByte(byte value)
        {
            throw new NotSupportedException();
        }

        #endregion

        protected readonly Provider tapeProvider;

        /// <summary>
        /// Constructor for the class.
        /// </summary>
        /// <param name="storageProvider"></param>
        /// <param name="storageConfigOptions"></param>
        /// <param name="access"></param>
        /// <param name="backupSetDescription"></param>
        public TapeStream(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions,
            FileAccess access, string backupSetDescription)
        {
            // The provider is created but not opened. Open must be called before Write, or IsReady
            // stays false and Write throws.
            this.tapeProvider = Factory.CreateProvider(storageProvider, storageConfigOptions, access, backupSetDescription);
        }

        public string StorageIdentifier { get { return this.tapeProvider.StorageIdentifier; } }
        private long position;

        /// <summary>
        /// Open the connection to the tape provider.
        /// </summary>
        /// <exception cref="ProviderException"></exception>
        public void Open()
        {
            this.tapeProvider.Open();
            // Position is measured from this Open, not from the start of the tape, even when an
            // offset is given.
            this.position = 0;
        }

        /// <summary>
        /// Open the connection to the tape provider and position the tape to the specified block.
        /// </summary>
        /// <param name="offset">The offset from the beginning of the current tape.</param>
        /// <param name="length">The length of the tape.</param>
        /// <exception cref="ProviderException">An exception occurred while opening the provider.</exception>
        public void Open(long offset, long length)
        {
            // Negative values wrap around when cast to ulong; for example, -1 becomes
            // ulong.MaxValue.
            this.tapeProvider.Open((ulong)offset, (ulong)length);
            this.position = 0;
        }

        /// <summary>
        /// Reopen the connection to the tape provider.
        /// </summary>
        /// <exception cref="ProviderException">If a <see cref="ProviderException"/> occurs while opening the provider.</exception>
        public void Reopen()
        {
            // Position is reset before closing, so it reads 0 even if Open fails afterwards.
            this.position = 0;
            // Passing false keeps the provider session and only restarts the drive, so Reopen is
            // cheaper than Dispose followed by a new stream.
            this.tapeProvider.Close(false);
            this.Open();
        }
        /// <summary>
        /// Reopen the connection to the tape provider and position the tape to the specified block.
        /// </summary>
        /// <param name="offset">The offset from the beginning of the current tape.</param>
        /// <param name="length">The length of the tape.</param>
        /// <exception cref="ProviderException">If a <see cref="ProviderException"/> occurs while opening the provider.</exception>
        public void Reopen(long offset, long length)
        {
            this.position = 0;
            this.tapeProvider.Close(false);
            this.Open(offset, length);
        }

        /// <summary>
        /// Gets the last error raised while reading or writing on the current provider.
        /// </summary>
        /// <value>An exception or <b>null</b> of no error has occurred</value>
        public Exception LastError { get { return this.tapeProvider.LastError; } }

        /// <summary>
        /// Writes a sequence of bytes to the current provider and advances the provider position by the number of bytes written.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies <i>count</i> bytes from <i>buffer</i> to the current provider.</param>
        /// <param name="offset">The zero-based byte offset in <i>buffer</i> at which to begin copying bytes to the current provider.</param>
        /// <param name="count">The number of bytes to be written to the current provider.</param>
        /// <exception cref="TapeStreamException">
        /// The provider is not open or is not available for I/O operations. -or- The argument <i>offset</i> is less then zero. -or- The argument
        /// <i>count</i> is less then zero.
        /// </exception>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // buffer and offset+count against the buffer length are not checked here; those checks
            // are left to the provider.
            if (offset < 0)
                throw new TapeStreamException(
                    string.Format(
                        "TapeStream Error: Cannot write buffer to tape provider, offset of {0} is invalid.",
                        offset));

            if (count < 0)
                throw new TapeStreamException(
                    string.Format(
                        "TapeStream Error: Cannot write buffer to tape provider, byte count of {0} is invalid.",
                        count));

            // A zero-length write returns early, even on a provider that is not ready, and never
            // reaches the provider.
            if (count == 0) { return; }

            if (!this.tapeProvider.IsReady)
                throw new TapeStreamException("Tape provider not ready.");

            this.tapeProvider.Write(buffer, offset, count);
            // The provider reports failures through LastError rather than by throwing. Once set,
            // the error stays in place, so every later write throws it again.
            if (this.tapeProvider.LastError != null)
            {
                throw this.tapeProvider.LastError;
            }

            // Interlocked makes the store atomic, but the read-and-add is not, so position is
            // correct only with one writer at a time.
            Interlocked.Exchange(ref position, position + count);
        }
        /// <summary>
        /// Reads a number of bytes from the current provider and writes those bytes
        /// into a byte array at the specified offset.
        /// </summary>
        /// <param name="buffer">When this method returns, contains the specified byte array
        /// with the values between <i>offset</i> and (<i>offset</i> + <i>count</i>-1)
        /// replaced by the bytes read from the current stream.</param>
        /// <param name="offset">The byte offset in <i>buffer</i> at which to begin storing
        /// the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current provider.</param>
        /// <returns>The total number of bytes read into the buffer. This can be less
        /// than the number of bytes requested if that many bytes are not currently
        /// available, or zero (0) if the end of the stream has been reached.</returns>
        /// <exception cref="TapeStreamException">
        ///	The argument <i>offset</i> is less then zero. -or-The argument <i>count</i> is less then zero.
        /// </exception>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (offset < 0)
                throw new TapeStreamException(
                    string.Format(
                        "TapeStream Error: Cannot read from tape provider buffer, offset of {0} is invalid.",
                        offset));

            if (count < 0)
                throw new TapeStreamException(
                    string.Format(
                        "TapeStream Error: Cannot read from tape provider buffer, byte count of {0} is invalid.",
                        count));

            // Returns 0 without calling the provider. A caller cannot tell this apart from end of
            // stream.
            if (count == 0)
                return 0;

            // Unlike Write, Read neither checks IsReady nor rethrows LastError; the provider's own
            // behaviour decides the result.
            int bytesRead = this.tapeProvider.Read(buffer, offset, count);
            Interlocked.Exchange(ref position, position + bytesRead);
            return bytesRead;
        }

        //inherited
        public override void Flush()
        {
            this.tapeProvider.Flush();
        }

        public IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes()
        {
            return this.tapeProvider.GetExtendedAttributes();
        }


        public void AbortTransfer()
        {
            // Only sets a flag. The transfer stops when the provider next checks it, not at once.
            this.tapeProvider.Abort = true;
        }

        #region IDisposable Members
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Disposing the provider closes the whole session. The base Stream.Dispose
                    // still runs in the finally block if this throws.
                    this.tapeProvider.Dispose();
                    position = 0;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
    }
    #endregion // TapeStream class

}
