namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Melretro.SQLsafe.Shared.Service.Backup.IO;

    /// <summary>Implementation of the Provider for TSM backup methods.</summary>
    internal sealed class ProviderImplementation : Provider
    {
        /// <summary>Locking object for the IsFilespaceRegistered property.</summary>
        private static readonly object filespaceRegLock = new object();

        /// <summary>Global Filespace Registration Flag.</summary>
        private static bool isFilespaceRegistered;

        /// <summary>TSM Session object.</summary>
        private TsmSessionHandle sessionHandle;

        /// <summary>Description information for the TSM backup set.</summary>
        private readonly string objectInfo;

        /// <summary>TSM Session data for reading a backup.</summary>
        private DataBlk readDataBlock;

        /// <summary>Buffer for temp storage of data being read from TSM storage.</summary>
        private PinnedMemorySegment readBuffer;

        /// <summary>
        /// Current position of the buffer for temp storage of data being read from TSM storage.
        /// </summary>
        private int readPosition;

        /// <summary>
        /// Current end position of the valid data in the buffer for temp storage of data
        /// being read from TSM storage.
        /// </summary>
        private uint readDataEnd;

        /// <summary>
        /// Gets or sets the global Filespace Registration Flag
        /// </summary>
        public static bool IsFilespaceRegistered
        {
            // Enter(ref bool) sets lockedIn only once the lock is really taken, so the finally
            // block never releases a lock this thread does not hold.
            get
            {
                bool lockedIn = false;
                try
                {
                    Monitor.Enter(filespaceRegLock, ref lockedIn);
                    return isFilespaceRegistered;
                }
                finally
                {
                    if (lockedIn) Monitor.Exit(filespaceRegLock);
                }
            }
            // The flag is static, so every provider instance in the process shares it. Once set,
            // later writers skip the registration call.
            set
            {
                bool lockedIn = false;
                try
                {
                    Monitor.Enter(filespaceRegLock, ref lockedIn);
                    isFilespaceRegistered = value;
                }
                finally
                {
                    if (lockedIn) Monitor.Exit(filespaceRegLock);
                }
            }
        }

        /// <summary>Initializes a new instance of the ProviderImplementation class.</summary>
        /// <param name="storageConfigOptions">Configuration data for the TSM provider.</param>
        /// <param name="fileAccess">FileAccess mode</param>
        /// <param name="backupSetDescription">Text explaining the operation that created the backup file.</param>
        internal ProviderImplementation(
            Hashtable storageConfigOptions,
            FileAccess fileAccess,
            string backupSetDescription)
            : base(storageConfigOptions, fileAccess)
        {
            // A null description becomes an empty string, because FillObjectAttributes takes its
            // length for objInfoLength.
            this.objectInfo = backupSetDescription == null ? string.Empty : backupSetDescription;
            // Only readable modes get the pinned read buffer. A write-only instance keeps
            // readBuffer null, and Read(byte[]...) depends on this buffer.
            if (fileAccess == FileAccess.Read || fileAccess == FileAccess.ReadWrite)
            {
                // Allocation a large buffer for reads based upon 1MB size of JetSend buffers.
                this.readBuffer = ManagedBufferPool.Default.GetPinnedBuffer(1048576);
            }
        }

        /// <summary>
        /// Gets the unique identifier for this stored object.
        /// </summary>
        /// <value>The unique identifier for this stored object. For example, the ObjectId for Tivoli Storage Manager.</value>
        internal override string StorageIdentifier
        {
            get
            {
                // An Id is missing until a read resolves it or a successful backup is closed, so
                // callers must accept an empty string here.
                object id = this.options[TSMOption.Id];
                if (id == null)
                    return string.Empty;
                return id.ToString();
            }
        }

        /// <summary>Opens the TSM provider for read or read-write.</summary>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmException"/>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.ProviderMissingLibraryException">
        /// If tsmapi.dll library is missing.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM environment or session are invalid.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSessionInitException">
        /// If TSM session cannot be initialized.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginTransactionException">
        /// If the TSM transaction cannot be started.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmFilespaceRegistrationException">
        /// If the filespace for the current TSM session cannot be registered.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBindManagementClassException">
        /// If the management class cannot be bound.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSendObjectException">
        /// If the send object command was unsuccessful.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file open mode was not Read or ReadWrite.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmObjectNotFoundException">
        /// If a TSM object with the specified name cannot be found in the TSM objects.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginGetDataException">
        /// If a GetData operation fails to initialize.
        /// </exception>
        internal override void Open()
        {
            // Passing zero offset and zero length makes InitializeForRead skip the partial-object
            // request and fetch the whole object.
            this.OpenPrivate(0UL, 0UL);
        }

        /// <summary>Opens the TSM provider for partial read.</summary>
        /// <param name="offset">
        /// Offset within the stored object to begin reading.
        /// </param>
        /// <param name="length">
        /// Maximum number of bytes to be returned from the open.
        /// </param>
        /// <exception cref="System.ApplicationException">
        /// If the file is to be opened for write.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmException"/>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.ProviderMissingLibraryException">
        /// If tsmapi.dll library is missing.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM environment or session are invalid.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSessionInitException">
        /// If TSM session cannot be initialized.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginTransactionException">
        /// If the TSM transaction cannot be started.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmFilespaceRegistrationException">
        /// If the filespace for the current TSM session cannot be registered.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBindManagementClassException">
        /// If the management class cannot be bound.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSendObjectException">
        /// If the send object command was unsuccessful.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file open mode was not Read or ReadWrite.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmObjectNotFoundException">
        /// If a TSM object with the specified name cannot be found in the TSM objects.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginGetDataException">
        /// If a GetData operation fails to initialize.
        /// </exception>
        internal override void Open(ulong offset, ulong length)
        {
            // Partial ranges apply only to reads. Rejecting write modes here keeps
            // InitializeForWrite from ever receiving an offset or length.
            if (this.fileAccess == FileAccess.Write || this.fileAccess == FileAccess.ReadWrite)
                throw new ApplicationException("TapeStream (TSM) does not support writes using offset and length.");
            this.OpenPrivate(offset, length);
        }

        /// <summary>Opens the TSM provider for partial or full read or read-write.</summary>
        /// <param name="offset">Start of object to be returned for reading.</param>
        /// <param name="length">Number of bytes to be returned from the open.</param>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmException"/>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.ProviderMissingLibraryException">
        /// If tsmapi.dll library is missing.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM environment or session are invalid.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSessionInitException">
        /// If TSM session cannot be initialized.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginTransactionException">
        /// If the TSM transaction cannot be started.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmFilespaceRegistrationException">
        /// If the filespace for the current TSM session cannot be registered.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBindManagementClassException">
        /// If the management class cannot be bound.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmSendObjectException">
        /// If the send object command was unsuccessful.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file open mode was not Read or ReadWrite.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmObjectNotFoundException">
        /// If a TSM object with the specified name cannot be found in the TSM objects.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmBeginGetDataException">
        /// If a GetData operation fails to initialize.
        /// </exception>
        private void OpenPrivate(ulong offset, ulong length)
        {
            // The library check and environment setup run only until TSMIsReady reports true, so
            // they happen at most once per ready state, not once per open.
            if (!NativeUtilities.TSMIsReady)
            {
                NativeUtilities.ValidateAPILibrary();
                NativeUtilities.SetupEnvironment();
            }

            // An existing live session is reused across reopens. A new one starts only when there
            // is none, or the old one was closed or became invalid.
            if (this.sessionHandle == null
                || this.sessionHandle.IsClosed
                || this.sessionHandle.IsInvalid)
            {
                this.sessionHandle = NativeUtilities.StartSession(options, true);
            }

            // ReadWrite goes down the read path, since only a pure Write mode starts a send
            // transaction.
            if (this.fileAccess == FileAccess.Write)
            {
                this.InitializeForWrite();
            }
            else
            {
                this.InitializeForRead(offset, length);
            }

            // isReady is set only after initialization succeeds. If any step above throws, Read
            // and Write keep rejecting calls.
            this.isReady = true;
        }

        /// <summary>
        /// Advances the position of the buffer for temp storage of data being read from TSM storage.
        /// </summary>
        internal override void AdvancePosition(int count)
        {
            // A move that would pass the end of valid buffered data is ignored without any error.
            // The position stays unchanged.
            if ((this.readPosition + count) <= this.readDataEnd)
                this.readPosition += count;
        }

        /// <summary>Closes a TSM provider.</summary>
        /// <param name="closeSession">Indicates if the underlying TSM session is also to be closed or not.</param>
        /// <remarks>
        /// Backup Components only closes TSM sessions by passing True in the <paramref name="closeSession"/>
        /// parameter.  When it does so it does not pass the last instance of the provider, the one
        /// that was opened by SqlDiagManager.UpdateProgress().  That instance will take care of
        /// closing the TSM session itself.
        /// </remarks>
        internal override void Close(bool closeSession)
        {
            try
            {
                // Close on an instance that was never opened, or is already closed, skips all TSM
                // end calls. The session can still be closed below.
                if (this.isReady)
                {
                    Logger.DebugFormat("Closing TSM object.  ObjectID={0}, High Level=\"{1}\", Low Level=\"{2}\"",
                        options[TSMOption.Id] ?? "N/A",
                        options[TSMOption.HighLevel],
                        options[TSMOption.LowLevel]);

                    // isReady is cleared before the end calls. If one of them throws, the provider
                    // is already unusable for further I/O.
                    isReady = false; // Stops any new reads or writes in mid-stream while we're trying to close
                    if (this.fileAccess == FileAccess.Write)
                    {
                        try
                        {
                            // If this value it true then an error has occurred and EndSendObj
                            // has already been called.
                            if (!this.abort)
                            {
                                NativeWrappers.EndSendObject(this.sessionHandle);
                            }
                        }
                        finally
                        {
                            // The transaction is always ended, even if EndSendObject throws, so
                            // the session is not left holding an open transaction.
                            NativeWrappers.EndTransaction(this.sessionHandle, 1);
                        }
                    }
                    else if (this.fileAccess == FileAccess.Read)
                    {
                        // For Read mode, object and data retrieval are ended in that order.
                        // ReadWrite mode calls neither.
                        if (!this.abort)
                        {
                            NativeWrappers.EndGetObject(this.sessionHandle);
                            NativeWrappers.EndGetData(this.sessionHandle);
                        }
                    }
                    // The object ID is looked up only after a successful write, so an aborted
                    // backup never records an ID.
                    if ((this.fileAccess == FileAccess.Write || this.fileAccess == FileAccess.ReadWrite) && !abort)
                    {
                        // On a successful backup if we are not restoring a backup, we need to get the
                        // backup id for the back up so that we can store it in two places:
                        // 1) Store in the backup's for the backup_tsm_info column
                        // 2) Store in metadata for a copy backup so it can be verified by TSM
                        //    CreateBackupDevice sp checks to ensure there is a value in the metadata
                        //    column for a copy backup because TSM hasn't actually backed anything up.
                        if (!this.options.Contains(TSMOption.Id))
                        {
                            var objectName = new ObjectName();
                            this.FillObjectName(ref objectName);
                            // If the objectId is not set in the options, this operation has to be a 
                            // backup operation. Get the object ID.
                            string id = (string)Query.GetObjectID(this.sessionHandle, objectName.hl, objectName.ll);
                            // The ID is stored back into the shared options, so StorageIdentifier
                            // returns it once Close has finished.
                            this.options[TSMOption.Id] = id;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions from the end calls are recorded in LastError rather than rethrown, so
                // Dispose and the session close in the finally block still run.
                Logger.Debug("TSM.ProviderImplementation.Close: Caught exception " + exception.Message);
                this.LastError = exception;
            }
            finally
            {
                // The session is closed only on request. Other provider instances that share the
                // handle would otherwise lose their session.
                if (closeSession
                    && this.sessionHandle != null
                    && !this.sessionHandle.IsClosed
                    && !this.sessionHandle.IsInvalid)
                {
                    TsmSessionInfo sessInfo = this.sessionHandle.Info;
                    // Format index 8 is the server name, which is placed out of order in the
                    // argument list.
                    Logger.DebugFormat("Closed TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}).",
                        this.sessionHandle,
                        sessInfo.serverVer,
                        sessInfo.serverRel,
                        sessInfo.serverLev,
                        sessInfo.serverSubLev,
                        sessInfo.serverHost,
                        sessInfo.serverPort,
                        sessInfo.serverType,
                        sessInfo.adsmServerName);
                    this.sessionHandle.Close();
                }
            }
        }

        /// <summary>Flush the provider.</summary>
        internal override void Flush()
        {
        }

        /// <summary>Writes data out to a TSM provider.</summary>
        /// <param name="buffer">The buffer to write to TSM.</param>
        /// <param name="offset">The offset into the buffer from which to write to TSM.</param>
        /// <param name="count">The number of bytes to write.</param>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM is not ready for writing.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file is not open for writing.
        /// </exception>
        internal override void Write(byte[] buffer, int offset, int count)
        {
            if (!this.isReady)
            {
                // Calls made before Open, or after Close or a failed read, are rejected here.
                throw new TsmNotReadyException("The TSM environment and session have not been initialized.");
            }

            // ReadWrite is rejected here as well, because only a pure Write open began a send.
            if (this.fileAccess != FileAccess.Write)
            {
                throw new TsmInvalidOperationException("TSM has not been opened for writing.");
            }

            // No need to respect offset and count here - __they have already been respected__ within the Tape.cs class
            // before this function gets called.
            using (var pinnedBuffer = new PinnedMemorySegment(buffer))
            {
                // The whole array is pinned, but only count bytes are sent, starting at its first
                // byte. Any offset must already be applied to the buffer.
                try
                {
                    var sendDataBlock = new DataBlk();
                    // numBytesCompressed is set equal to count, so each block is reported as one
                    // uncompressed length.
                    sendDataBlock.stVersion = 2;
                    sendDataBlock.bufferLen = (uint)count;
                    sendDataBlock.bufferPtr = pinnedBuffer.Ptr;
                    sendDataBlock.numBytes = (uint)count;
                    sendDataBlock.numBytesCompressed = (uint)count;
                    NativeWrappers.SendData(this.sessionHandle, ref sendDataBlock);
                }
                catch (TsmSendDataException exception)
                {
                    Logger.DebugFormat("Tape: ProviderImplementation.Write(): Caught TsmSendDataException.  Buffer size {0}, offset {1}, count {2}.  Exception: {3}", buffer.Length, offset, count, exception.Message);
                    // A send failure aborts the object, ends the transaction and is passed on;
                    // isReady becomes false, which stops later writes.
                    this.abort = true;
                    this.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads data from a TSM provider.
        /// </summary>
        /// <param name="buffer">Output buffer for the data.</param>
        /// <param name="offset">Starting position in the buffer for output.</param>
        /// <param name="count">Number of bytes to output into the buffer.</param>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM is not ready for reading.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file is not open for reading.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmGetDataException">
        /// If the TSM GetData fails for any reason.
        /// </exception>
        internal override int Read(byte[] buffer, int offset, int count)
        {
            if (!this.isReady)
            {
                throw new TsmNotReadyException("The TSM environment and session have not been initialized.");
            }

            // Only a pure Read open started data retrieval, so ReadWrite cannot read either.
            if (this.fileAccess != FileAccess.Read)
            {
                throw new TsmInvalidOperationException("TSM has not been opened for reading.");
            }

            // Requires the 1 MB buffer taken by the constructor for readable modes.
            if (this.readBuffer.Size == 0)
            {
                throw new TsmException("Cannot perform read operation, data buffer is not initialized.");
            }

            // If we've read everything in the buffer, try and refresh from TSM.
            if (this.readPosition >= this.readDataEnd)
            {
                try
                {
                    // The pointer is reset before each refill, so the native call always fills
                    // this instance's pinned buffer from its start.
                    this.readDataBlock.bufferPtr = this.readBuffer.Ptr;
                    NativeWrappers.GetData(this.sessionHandle, ref this.readDataBlock);
                }
                catch (TsmGetDataException)
                {
                    this.isReady = false;
                    throw;
                }

                // Positions restart at zero because the new block overwrites the whole buffer.
                this.readPosition = 0;
                this.readDataEnd = this.readDataBlock.numBytes;
            }

            // A refill that returns zero bytes means no more data. The method returns 0, which a
            // stream reader treats as end of data.
            if (this.readDataEnd > 0)
            {
                var ms = new MemoryStream(this.readBuffer.Buffer);
                // count is capped by both the bytes left in the block and the space left in the
                // caller's array. For example, with end 1000, position 900 and a request for 4096
                // bytes, at most 100 bytes are copied.
                if (count > (this.readDataEnd - this.readPosition))
                    count = (int)this.readDataEnd - this.readPosition;
                if (count > buffer.Length - offset)
                    count = buffer.Length - offset;
                ms.Position = this.readPosition;
                int read;
                try
                {
                    read = ms.Read(buffer, offset, count);
                }
                finally
                {
                    ms.Close();
                }
                // Each call returns at most the rest of one block. Callers must loop to read more
                // than that.
                this.readPosition += read;
                return read;
            }
            return 0; // Nothing left to read...
        }

        /// <summary>
        /// Reads data from a TSM provider.
        /// </summary>
        /// <param name="buffer">Output buffer where the data is stored.</param>
        /// <param name="count">Number of bytes to read from the buffer.</param>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM is not ready for reading.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmInvalidOperationException">
        /// If the file is not open for reading.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmGetDataException">
        /// If the TSM GetData fails for any reason.
        /// </exception>
        internal override int Read(MemorySegment buffer, int count)
        {
            if (!this.isReady)
            {
                throw new TsmNotReadyException("The TSM environment and session have not been initialized.");
            }

            if (this.fileAccess != FileAccess.Read)
            {
                throw new TsmInvalidOperationException("TSM has not been opened for reading.");
            }

            // Bytes already buffered by the open or an earlier refill are handed out first, so the
            // first block is not lost.
            if (this.readDataEnd > 0 && this.readPosition < this.readDataEnd)
            {
                if (count > (this.readDataEnd - this.readPosition))
                    count = (int)this.readDataEnd - this.readPosition;
                // The copy is limited to the destination segment's size as well as the bytes
                // remaining.
                if (count > buffer.Size)
                    count = buffer.Size;
                Marshal.Copy(this.readBuffer.Buffer, this.readPosition, buffer.Ptr, count);
                this.readPosition += count;
                return count;
            }

            try
            {
                // We don't seek since we are assuming that someone will call Open for a specific
                // offset and length in a TSM file and get a TapeStream back for just a portion of
                // that file.  We also assume that multiple concurrent opens are handled at higher
                // levels since we are dealing with the raw Tape Device Name here so all password and
                // other necessary argument checks have already been performed.
                var readDataBlock = new DataBlk();
                readDataBlock.stVersion = 2;
                // Once the buffer is drained, later blocks go straight into the caller's segment
                // and bypass readBuffer. readPosition and readDataEnd are no longer updated after
                // that.
                readDataBlock.bufferLen = (uint)buffer.Size;
                readDataBlock.bufferPtr = buffer.Ptr;

                NativeWrappers.GetData(this.sessionHandle, ref readDataBlock);
                return (int)readDataBlock.numBytes;
            }
            catch (TsmGetDataException)
            {
                // After a failed fetch the provider refuses further reads until it is opened
                // again.
                this.isReady = false;
                throw;
            }
        }

        /// <summary>
        /// Returns an enumeration of attributes that the TSM backup provider has stored
        /// </summary>
        /// <returns>Enumeration of attribute infos.</returns>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.ProviderMissingLibraryException">
        /// If tsmapi.dll library is missing.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmEnvironmentSetupException">
        /// If there are problems during the TSM setup.
        /// </exception>
        /// <exception cref="Melretro.SQLsafe.Shared.Tape.TsmNotReadyException">
        /// If TSM environment or session are invalid.
        /// </exception>
        internal override IEnumerable<SQLSAFE_ATTRIBUTE_INFO> GetExtendedAttributes()
        {
            // Reading ClientNode needs a session, so this must run after Open has set
            // sessionHandle.
            yield return new SQLSAFE_ATTRIBUTE_INFO("TsmClientOwnerName", this.sessionHandle.ClientNode);
        }

        /// <summary>Gets a TSM Object Name for an object.</summary>
        /// <returns>The TSM backup's name.</returns>
        private ObjectName GetObjectName()
        {
            var objName = new ObjectName();
            this.FillObjectName(ref objName);
            return objName;
        }

        /// <summary>
        /// Initializes a TSM object for write.
        /// </summary>
        private void InitializeForWrite()
        {
            // The filespace values are fixed constants, so every backup goes into the same
            // filespace.
            var filespaceData = new RegFSData();
            FillFileSpaceData(ref filespaceData);
            // Register filespace.
            if (!IsFilespaceRegistered)
            {
                // Ignore if filespace already registered, TRYING to register a filespace that 
                // aready exists is not an error.
                try
                {
                    NativeWrappers.RegisterFilespace(this.sessionHandle, ref filespaceData);
                    // The shared flag is set only after registration succeeds, or after the server
                    // reports that the filespace already exists. Any other failure leaves it
                    // false, so the next write tries again.
                    IsFilespaceRegistered = true;
                }
                catch (TsmFilespaceAlreadyRegisteredException)
                {
                    IsFilespaceRegistered = true;
                }
            }

            // The transaction must be open before binding and sending, and it stays open until
            // Close ends it.
            NativeWrappers.BeginTransaction(this.sessionHandle);

            var mcbindKey = new ManagementClassBindingKey();
            var objectName = new ObjectName();
            var stype = (SendType)(fileAccess == FileAccess.Write ? SendType.Backup : SendType.Backup);
            // Empty management class fields let the server fill the binding from the object name.
            mcbindKey.stVersion = 1;
            mcbindKey.archive_copy_dest = string.Empty;
            mcbindKey.backup_copy_dest = string.Empty;
            mcbindKey.mcName = string.Empty;
            this.FillObjectName(ref objectName);
            NativeWrappers.BindManagementClass(this.sessionHandle, ref objectName, stype, ref mcbindKey);
            var objAttrib = new ObjectAttributes();
            this.FillObjectAttributes(ref objAttrib);
            // SendObject is given no data here. The data follows in Write calls through SendData,
            // and Close ends it with EndSendObject.
            NativeWrappers.SendObject(this.sessionHandle, stype, IntPtr.Zero, ref objectName, ref objAttrib, IntPtr.Zero);

            Logger.DebugFormat("Opened TSM object for write.  High Level=\"{0}\", Low Level=\"{1}\"",
                    options[TSMOption.HighLevel],
                    options[TSMOption.LowLevel]);
        }

        /// <summary>Initializes TSM for read access.</summary>
        /// <param name="offset">
        /// Offset within the stored object to begin reading.
        /// </param>
        /// <param name="length">
        /// Maximum number of bytes to be returned from the open.
        /// </param>
        private void InitializeForRead(ulong offset, ulong length)
        {
            var objName = this.GetObjectName();
            Struct64 objId;

            ulong objectId;
            // A missing or non-numeric Id option means the object is resolved by its high-level
            // and low-level names instead.
            if (!ulong.TryParse((options[TSMOption.Id] ?? string.Empty).ToString(), out objectId))
            {
                // For bracketed methods of backup, SQLsafe UserInterface can't query TSM for the 
                // alem id so we do it here, assuming we get the hi and lo levels of the objects passed
                // in from UI or else.
                objId = Query.GetObjectID( this.sessionHandle, objName.hl, objName.ll );
                // The two 32-bit halves form one 64-bit ID. For example, hi 1 and lo 5 give
                // 4294967301.
                objectId = objId.hi;
                objectId <<= 32;
                objectId |= objId.lo;
                Logger.DebugFormat( "TSM Object: (High Level=\"{0}\", Low Level=\"{1}\") --> ID=\"{2}\"", objName.hl, objName.ll, objectId );
                // The resolved ID is stored back in the options, so Close and StorageIdentifier
                // can see it.
                options[TSMOption.Id] = objectId;
            }
            else
            {
                Logger.DebugFormat("Options has an TSM ID: \"{0}\"", objectId);
                // The shift pair keeps only the low 32 bits. The ID 4294967301 splits back into hi
                // 1 and lo 5.
                objId.lo = (uint)((objectId << 32) >> 32);
                objId.hi = (uint)(objectId >> 32);
                // Only this exact length triggers a name lookup from the ID. Other reads with a
                // known ID trust the given ID and do not check names.
                if (length == 33792ul)  // this a query backupset, not restore...
                {
                    Hashtable queryHash;
                    Query.GetObjectNameFromId(this.sessionHandle, objId.hi, objId.lo, this.options, out queryHash);
                    // If either name is missing, both are taken from the server's record. If both
                    // are supplied, they must match it.
                    if (string.IsNullOrEmpty((options[TSMOption.HighLevel] as string)) || string.IsNullOrEmpty((options[TSMOption.LowLevel] as string)))
                    {
                        options[TSMOption.HighLevel] = ((string)queryHash[TSMOption.HighLevel]).Replace("\\", string.Empty);
                        options[TSMOption.LowLevel] = ((string)queryHash[TSMOption.LowLevel]).Replace("\\", string.Empty);
                    }
                    else
                    {
                        // Backslashes are removed before comparing, because FillObjectName adds a
                        // leading one that the stored names may or may not carry.
                        if (!((string)options[TSMOption.HighLevel]).Replace("\\", string.Empty).Equals(((string)queryHash[TSMOption.HighLevel]).Replace("\\", string.Empty)) || !((string)options[TSMOption.LowLevel]).Replace("\\", string.Empty).Equals(((string)queryHash[TSMOption.LowLevel]).Replace("\\", string.Empty)))
                        {
                            throw new ApplicationException(string.Format("The TSM High Level ({0}) and Low Level ({1}) filenames do not match the Object Id provided ({2}). Please use the Browse TSM feature to find the correct filenames and Object Id and resubmit this operation.", options[TSMOption.HighLevel], options[TSMOption.LowLevel], options[TSMOption.Id]));
                        }
                    }
                    Logger.DebugFormat("TSM Object: (ID=\"{2}\") --> High Level=\"{0}\", Low Level=\"{1}\"", queryHash[TSMOption.HighLevel], queryHash[TSMOption.LowLevel], objectId);
                }
            }

            var getObjList = new GetList();
            var structs = new Struct64[1];
            var partialObjData = new PartialObjData[1];
            structs[0].hi = objId.hi;
            structs[0].lo = objId.lo;

            // Both arrays are pinned because the native call reads them through raw pointers
            // stored in getObjList.
            var structAlloc = GCHandle.Alloc(structs, GCHandleType.Pinned);
            try
            {
                var partialObjDataAlloc = GCHandle.Alloc(partialObjData, GCHandleType.Pinned);
                try
                {
                    getObjList.stVersion = 2;
                    getObjList.numObjId = 1U;
                    getObjList.objId = structAlloc.AddrOfPinnedObject();
                    // Version 2 with no partial data requests the whole object. Version 3 is used
                    // only when a range is given.
                    getObjList.partialObjData = IntPtr.Zero;

                    // A zero length requests the whole object, whatever the offset.
                    if (offset >= 0 && length > 0)
                    {
                        getObjList.stVersion = 3;
                        partialObjData[0].stVersion = 1;
                        // Offset and length are each split into 32-bit halves in the same way as
                        // the object ID.
                        partialObjData[0].partialObjOffset.lo = (uint)((offset << 32) >> 32);
                        partialObjData[0].partialObjOffset.hi = (uint)(offset >> 32);
                        partialObjData[0].partialObjLength.lo = (uint)((length << 32) >> 32);
                        partialObjData[0].partialObjLength.hi = (uint)(length >> 32);

                        getObjList.partialObjData = partialObjDataAlloc.AddrOfPinnedObject();
                    }
                    NativeWrappers.BeginGetData(this.sessionHandle, 1, Tape.TSM.GetType.Backup, ref getObjList);
                }
                finally
                {
                    // The pins are released right after BeginGetData, so the native side must have
                    // finished reading the lists by the time it returns.
                    partialObjDataAlloc.Free();
                }
            }
            finally
            {
                structAlloc.Free();
            }

            // Set up the data block...
            try
            {
                this.readDataBlock = new DataBlk();
                this.readDataBlock.stVersion = 2;
                // This matches the size of the buffer the constructor allocates. It must not be
                // larger than that buffer.
                this.readDataBlock.bufferLen = (uint)1048576;  // 1MB buffer
                this.readDataBlock.bufferPtr = this.readBuffer.Ptr;
                // GetObject fills the first block, which Read serves before it asks for more data.
                NativeWrappers.GetObject(this.sessionHandle, ref objId, ref this.readDataBlock);
            }
            catch (TsmObjectNotFoundException exception)
            {
                // A not-found result becomes a general get-object failure when no Id option is
                // present, carrying the server's message. With an Id present, the not-found
                // exception passes through unchanged.
                if (this.options[TSMOption.Id] == null)
                    throw new TsmGetObjectException(exception.Data["TSMMessage"] as string);
                else
                    throw;
            }
            // readDataEnd is filled from the field, which GetObject updated by reference.
            this.readDataEnd = readDataBlock.numBytes;
            this.readPosition = 0;
            Logger.DebugFormat("Opened TSM object for read.  ObjectID={0}, High Level=\"{1}\", Low Level=\"{2}\"",
                options[TSMOption.Id],
                options[TSMOption.HighLevel],
                options[TSMOption.LowLevel]);
        }

        /// <summary>Configures an C# value with the File Space being used for TSM.</summary>
        /// <param name="filespaceData">TSM Value to be modified.</param>
        private static void FillFileSpaceData(ref RegFSData filespaceData)
        {
            //The TSM File System (filespace) name to be registered or updated. To specify the TSM server root directory, use a single forward slash.
            //On all Windows machine, file space names are not case-sensitive and are stored and displayed using all lowercase letters. Spaces are not allowed in file space names.            
            //File system types (e.g. NTFS, FAT, etc.) are not case sensitive and are stored as specified in the client options file.

            //If you specify a file space name or HL that does not exist, a new file space is created. If you specify a file space or HL that does exist, 
            //the file space is updated with any missing information. 
            filespaceData.stVersion = 1; // NOTE: This must be set to a value of 1!
            // This filespace name must match the fs value set in FillObjectName, or objects would
            // be named under a filespace that was never registered.
            filespaceData.fsName = "SQLsafe";
            filespaceData.fsType = "SQLsafeFilespace";
            filespaceData.capacity.hi = 0;
            filespaceData.capacity.lo = 0;
            filespaceData.occupancy.hi = 0;
            filespaceData.occupancy.lo = 0;
            // The length must be kept in step with the fsInfo string below.
            filespaceData.fsAttr.dosFSAttr.fsInfoLength = (ushort)"SQLsafeFilespace".Length;
            filespaceData.fsAttr.dosFSAttr.fsInfo = "SQLsafeFilespace";
            filespaceData.fsAttr.dosFSAttr.driveLetter = Convert.ToChar("C");
        }

        /// <summary>Populates the TSM object name from the provider's options.</summary>
        /// <param name="objectName">Object configuration.</param>
        private void FillObjectName(ref ObjectName objectName)
        {
            var HL = new System.Text.StringBuilder(options[TSMOption.HighLevel] as string);
            var LL = new System.Text.StringBuilder(options[TSMOption.LowLevel] as string);
            // Both name parts are given a leading backslash if they lack one, so names with or
            // without it resolve to the same object.
            if (!HL.ToString().StartsWith("\\"))
                HL.Insert(0, "\\");
            if (!LL.ToString().StartsWith("\\"))
                LL.Insert(0, "\\");
            objectName.fs = "SQLsafe";
            objectName.hl = HL.ToString();
            objectName.ll = LL.ToString();
            // Every object uses the same type value, whether it is being sent or looked up.
            objectName.objType = (byte)1;
            objectName.dirDelimiter = '\\';
        }

        /// <summary>Populates the TSM backup object attribute from the provider's options.</summary>
        /// <param name="objectAttributes">Object configuration.</param>
        private void FillObjectAttributes(ref ObjectAttributes objectAttributes)
        {
            // Without an estimated size option, a size estimate of 1000 is sent.
            uint lo = 1000;
            uint hi = 0;
            if (options[TSMOption.EstimatedObjectSize] != null)  // Default if the option hasn't been set...
            {
                // Throws if the option is set but is not a valid integer.
                long value = long.Parse((options[TSMOption.EstimatedObjectSize]).ToString());
                // A 64-bit size is split into two halves. For example, 5,000,000,000 gives hi 1
                // and lo 705032704.
                lo = (uint)((value << 32) >> 32);  // Casting away "Most signifcant bits (doesn't throw an overflow exception, just directly assigns the bits without conversion...)
                hi = (uint)(value >> 32);
            }
            objectAttributes.stVersion = 2; // !!! THIS MUST BE SET TO A VALUE OF 2 !!!
            objectAttributes.owner = null;
            objectAttributes.sizeEstimate.lo = lo;
            objectAttributes.sizeEstimate.hi = hi; // 0 by default
            objectAttributes.objCompressed = 1; // 1 if obj is compressed
            // The length is taken from objectInfo, which the constructor guarantees is never null.
            objectAttributes.objInfoLength = (ushort)this.objectInfo.Length;
            objectAttributes.objInfo = this.objectInfo;
            objectAttributes.mcNameP = options[TSMOption.ManagementClass] == null ? "" : options[TSMOption.ManagementClass] as string;
        }

        /// <summary>Dipose of the resources used by this provider instance.</summary>
        /// <param name="disposing">Indicates overal diposing, otherwise its just a finalizer running.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    try
                    {
                        // Close runs first, so an open object or transaction is ended before the
                        // buffer it may use is released.
                        this.Close();
                    }
                    finally
                    {
                        // These are .NET resources, so we handle disposing them....
                        if (this.readBuffer != null)
                            this.readBuffer.Dispose();
                    }
                }
            }
            finally
            {
                // The base class is disposed even if Close or the buffer release throws.
                base.Dispose(disposing);
            }
        }
    }
}
