using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Melretro.SQLsafe.Service.Backup.Operations;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Tape;

namespace Melretro.SQLsafe.Service.Backup.File
{
    /// <summary>
    /// Represents a backup archive file.
    /// </summary>
    public sealed class BackupArchiveFile : IDisposable
    {
        /// <summary>
        /// Defaults to disk until a restore open records the configured storage type.
        /// DeleteBackupArchiveFiles reads this per archive.
        /// </summary>
        private StorageDevice storageType = StorageDevice.Disk;
        private readonly string filename;
        private BackupArchiveStream baseStream;
        private bool newBackupArchive;
        private BackupArchiveHeader archiveHeader;
        private BackupSetHeader backupSetHeader;
        private long backupSetStartPosition;
        private bool master;
        private int vdNumber = 0;
        private BackupArchiveHeader.BackupArchiveType backupArchiveType;
        private bool networkFile = false;
        private readonly bool failOnMirrorError = false;
        private bool writeFailure = false;
        /// <summary>
        /// Stays 0 unless the constructor that takes a backup set index is used.
        /// </summary>
        private int backupSetIndex;
        private readonly bool isMirrorFile;
        private readonly int backupArchiveIndex;

        #region Properties
        #region Internal Properties
        /// <summary>
        /// Gets the <see cref="stream"/> to the backup archive.
        /// </summary>
        /// <value>The <see cref="stream"/> to the backup archive.</value>
        internal BackupArchiveStream Stream
        {
            get { return baseStream; }
        }

        /// <summary>
        /// Gets the filename of the backup archive file.
        /// </summary>
        internal string Filename
        {
            get { return filename; }
        }

        /// <summary>
        /// Gets a value indicating whether a new backup archive has been created or an existing backup archive was opened.
        /// </summary>
        internal bool NewBackupArchive
        {
            get { return newBackupArchive; }
        }

        /// <summary>
        /// Gets the <see cref="BackupArchiveHeader"/> for the backup archive.
        /// </summary>
        internal BackupArchiveHeader ArchiveHeader
        {
            get { return archiveHeader; }
        }

        /// <summary>
        /// Gets the <see cref="BackupSetHeader"/> for the backup archive.
        /// </summary>
        internal BackupSetHeader BackupSetHeader
        {
            get { return backupSetHeader; }
        }
        internal long BackupSetStartPosition
        {
            get { return backupSetStartPosition; }
        }
        /// <summary>
        /// Gets or sets whether a write to this backup archive file has failed in a prior iteration of the backup operation.
        /// </summary>
        internal bool WriteFailure
        {
            get { return writeFailure; }
            set { writeFailure = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a mirror file.
        /// </summary>
        /// <value><c>true</c> if this is a mirror file; otherwise, <c>false</c>.</value>
        internal bool IsMirrorFile
        {
            get { return isMirrorFile; }
        }

        /// <summary>
        /// Set only when the file is opened for restore from disk.
        /// </summary>
        internal bool NetworkFile
        {
            get { return networkFile; }
        }

        /// <summary>
        /// Gets the index of the backup archive file.
        /// </summary>
        /// <value>The index of the backup archive file.</value>
        internal int BackupArchiveIndex
        {
            get { return backupArchiveIndex; }
        }
        #endregion
        #endregion
        #region Constructors
        /// <summary>
        /// Constructor for opening an existing backup archive file or creating a new (master) backup archive file.
        /// </summary>
        /// <param name="filename">The fully-qualified filename of the backup archive file.</param>
        /// <param name="vdNumber">The virtual device number of the backup archive file.</param>
        /// <param name="backupArchiveType">Whether the backup archive file is a master file or stripe child file.</param>
        private BackupArchiveFile(string filename, int vdNumber, BackupArchiveHeader.BackupArchiveType backupArchiveType)
        {
            this.filename = filename;
            this.vdNumber = vdNumber;
            backupArchiveIndex = vdNumber;
            this.backupArchiveType = backupArchiveType;
            // Device number 0 is the master. OpenForRestoreFromDisk later overwrites both values
            // from the file header.
            if (vdNumber == 0)
                master = true;
            else
                master = false;
        }
        /// <summary>
        /// Constructor for opening an existing backup archive file or creating a new (master) backup archive file.
        /// </summary>
        /// <param name="filename">The fully-qualified filename of the backup archive file.</param>
        /// <param name="vdNumber">The virtual device number of the backup archive file.</param>
        /// <param name="backupArchiveType">Whether the backup archive file is a master file or stripe child file.</param>
        /// <param name="backupSetIndex">Index of the backup set within the backup archive file.</param>
        private BackupArchiveFile(string filename, int vdNumber, BackupArchiveHeader.BackupArchiveType backupArchiveType, int backupSetIndex)
            : this(filename, vdNumber, backupArchiveType)
        {
            this.backupSetIndex = backupSetIndex;
        }
        /// <summary>
        /// Constructor for creating a new backup archive file by a backup operation.
        /// </summary>
        /// <param name="filename">The fully-qualified filename of the backup archive file.</param>
        /// <param name="vdNumber">The virtual device number of the backup archive file.</param>
        /// <param name="backupArchiveType">Whether the backup archive file is a master file or stripe child file.</param>
        /// <param name="backupArchiveIndex">The index of the backup archive file.</param>
        /// <param name="isMirrorFile">Whether this file is a mirror file.</param>
        /// <param name="failOnMirrorError">Whether to fail the operation if a failure is encountered during committing the backup file for a mirror file.</param>
        private BackupArchiveFile(string filename, int vdNumber, BackupArchiveHeader.BackupArchiveType backupArchiveType, int backupArchiveIndex, bool isMirrorFile, bool failOnMirrorError)
            : this(filename, vdNumber, backupArchiveType)
        {
            this.failOnMirrorError = failOnMirrorError;
            this.isMirrorFile = isMirrorFile;
            // This replaces the index taken from vdNumber in the chained constructor, so the index
            // and device number can differ.
            this.backupArchiveIndex = backupArchiveIndex;
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Closes the specified collection of backup archives.
        /// </summary>
        /// <param name="backupArchives">A collection of backup archives to close.</param>
        internal static void CloseBackupArchives(BackupArchiveFile[] backupArchives)
        {
            if (null != backupArchives)
            {
                for (int i = 0; i < backupArchives.Length; i++)
                {
                    if (backupArchives[i] != null && backupArchives[i].Stream != null)
                        backupArchives[i].Stream.Close();
                }
            }
        }

        /// <summary>
        /// Deletes backup archive file objects and removes any already-written backup sets in those backup archive files, if 
        /// the backup set was added to an existing backup archive file.
        /// </summary>
        /// <param name="storageType">Type of the storage device.</param>
        /// <param name="backupArchives">A collection of backup archives to delete and/or remove a backup set from.</param>
        /// <remarks>
        /// This method is not intended to be exception-safe.  A prior exception should be recorded before calling this
        /// method.
        /// </remarks>
        internal static void DeleteBackupArchiveFiles(StorageDevice storageType, BackupArchiveFile[] backupArchives)
        {
            if (backupArchives == null)
                return;
            // TSM storage is left untouched: nothing is closed, deleted or rolled back.
            if (storageType == StorageDevice.Tape)
                return;
            for (int i = 0; i < backupArchives.Length; i++)
            {
                BackupArchiveFile backupArchive = backupArchives[i];
                try
                {
                    if (backupArchive != null)
                    {
                        // A file created by this operation is closed before it is deleted, so the
                        // delete does not run against an open handle.
                        if (backupArchive.NewBackupArchive)
                        {
                            Logger.DebugFormat("This was a new backup archive file, so deleting backup archive file {0}", backupArchive.Filename);
                            if (backupArchive.Stream != null)
                                backupArchive.Stream.Close();
                            // Only disk files are deleted; archives on other storage types are
                            // closed but kept.
                            if (backupArchive.storageType == StorageDevice.Disk)
                                System.IO.File.Delete(backupArchive.Filename);
                        }
                        else if (backupArchive.Stream != null)
                        {
                            // An existing archive keeps its earlier backup sets; only the header
                            // of the set just written is removed.
                            backupArchive.Stream.RemoveBackupSetHeader();
                            backupArchive.Stream.Close();
                        }
                    }
                }
                catch (IOException)
                {
                    if (backupArchive != null)
                    {
                        try
                        {
                            // If we get an exception trying to close the file, try to close the stream.
                            backupArchive.Stream.Close();
                        }
                        catch (IOException)
                        {
                            try
                            {
                                // If we can't close the stream, try disposing of the stream.
                                backupArchive.Stream.Dispose();
                            }
                            // If we get an IOException trying to dispose of the stream, 
                            //   that's fine--the backup operation already did what we want.
                            catch (Exception) { }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Logs the write failure encountered while writing to a mirror backup file.
        /// </summary>
        /// <param name="e">The exception, if any, that was thrown.</param>
        /// <param name="messages">A list of messages related to this file.</param>
        /// <exception cref="Exception">Rethrows the given exception if this was a primary backup file.</exception>
        internal void MirrorFileWriteFailure(Exception e, IList<string> messages)
        {
            // When mirror errors are not fatal, the file is marked as failed and its stream
            // closed, so later iterations can tell it failed. The message is added to the list
            // only when one is given.
            if (!failOnMirrorError)
            {
                string message = String.Format("An error was encountered while writing to the mirror file {0}.  Error message: {1}", filename, e.Message);
                Logger.DebugFormat("{0}\n{1}", message, e);

                writeFailure = true;
                this.baseStream.Close();
                if (messages != null)
                    messages.Add(message);
            }
            else
            {
                throw e;
            }
        }

        /// <summary>
        /// Wraps an exception in an IOException, adding the filename for the backup archive file being accessed and throws the new IOException.
        /// </summary>
        /// <param name="e">The exception to throw as an IOException.</param>
        /// <exception cref="IOException">Wrapped <paramref name="e"/>.</exception>
        internal void ThrowIOException(Exception e)
        {
            throw new IOException(String.Format("An error was encountered while accessing file {0}.  Error message: {1}", filename, e.Message), e);
        }
        #endregion
        #region Private Static Methods
        /// <summary>
        /// Checks for backup archive files that were specified more than once.
        /// </summary>
        /// <param name="backupFilename">The filename of the backup archive file.</param>
        /// <param name="stripedBackupFiles">A list of stripe files to the backup archive file given by <paramref name="backupFilename"/>.</param>
        /// <returns><c>true</c> if there are no duplicate filenames; otherwise <c>false</c>.</returns>
        private static bool TestForDuplicateFilenames(string backupFilename, IList<string> stripedBackupFiles)
        {
            // The comparison ignores case, as Windows paths do. Each stripe is compared with the
            // master and with every later stripe, so n stripes take about n²/2 compares. An empty
            // list returns true.
            for (int i = 0; i < stripedBackupFiles.Count; i++)
            {
                if (String.Compare(backupFilename, stripedBackupFiles[i], true) == 0)
                    return false;
                for (int j = i + 1; j < stripedBackupFiles.Count; j++)
                {
                    if (String.Compare(stripedBackupFiles[i], stripedBackupFiles[j], true) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Determines whether the specified file is a file on a network drive.
        /// </summary>
        /// <param name="filename">The name of the file to check.</param>
        /// <returns><c>true</c> if the file is a file on a network drive; otherwise, <c>false</c>.</returns>
        private static bool IsNetworkFile(string filename)
        {
            // A leading double backslash marks a UNC path, which counts as network without
            // querying the drive.
            if (null != filename && filename.StartsWith(@"\\"))
            {
                Logger.Debug(String.Format("Backup archive file {0} is on a UNC path", filename));
                return true;
            }

            // Otherwise the drive type decides. This can throw for unsupported drives or a path
            // rooted without a drive.
            if (NetworkDriveNonUNC(filename))
            {
                Logger.Debug(String.Format("Backup archive file {0} is on a network drive (non-UNC)", filename));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the file is on a network drive.
        /// </summary>
        /// <param name="filename">The name of the file.</param>
        /// <returns><c>true</c> if file is on a network drive; otherwise <c>false</c>.</returns>
        /// <exception cref="SQLsafeException">The filename is not a valid local or UNC path.</exception>
        private static bool NetworkDriveNonUNC(string filename)
        {
            // Root of drive C:\dir\filename.bak => C:\
            string root = Path.GetPathRoot(filename);

            // Path.GetPathRoot returns a lone backslash for a path like \dir\file.bak. Such a path
            // is rooted but names no drive, so DriveInfo cannot tell which volume it is on.
            if (root == "\\")
                throw new SQLsafeException("Invalid drive root.  The path for a backup archive file must be specified as an absolute path.");

            DriveInfo driveInfo = new DriveInfo(root);

            Logger.Debug(String.Format("Drive type for root {0} is {1}", driveInfo.RootDirectory, driveInfo.DriveType));

            if (driveInfo.DriveType == DriveType.Network)
                return true;
            // CD-ROM and unknown drives are refused; every other non-network type counts as local.
            if (driveInfo.DriveType == DriveType.CDRom || driveInfo.DriveType == DriveType.Unknown)
                throw new SQLsafeException(String.Format("Drive {0} not supported for read/write operations", driveInfo.RootDirectory));
            return false;
        }
        #endregion

        #region IDisposable Members

        private bool disposed = false;
        /// <summary>
        /// Releases all resources used by the storage access.
        /// </summary>
        /// <exception cref="T:System.IO.IOException">
        /// An error occurred trying to dispose of the storage access instance.
        /// </exception>
        public void Dispose()
        {
            // Call the private Dispose(bool) helper and indicate 
            // that we are explicitly disposing
            Dispose(true);

            // Tell the garbage collector that the object doesn't require 
            // any cleanup when collected since Dispose was called explicitly.
            GC.SuppressFinalize(this);		
        }
        /// <summary>
        /// Disposes the internal stream of the backup archive file.
        /// </summary>
        /// <param name="disposing">Whether the method call is from user code or the destructor.</param>
        /// <exception cref="T:System.IO.IOException">
        /// An error occurred trying to dispose of the storage access instance.
        /// </exception>
        private void Dispose(bool disposing)
        {
            // If the instance has been disposed, do nothing
            if (!this.disposed)
            {
                // If disposing is true, the method has been called directly
                // or indirectly by a user's code, so managed and unmanaged
                // resources will be disposed.
                if(disposing)
                {
                    // Release managed resources
                    if(baseStream != null)
                        baseStream.Close();
                }	        
            }
            // This is set on the finalizer path too, so any later call returns without closing
            // again.
            disposed = true;
        }

        /// <summary>
        /// If <see cref="BackupArchiveFile.Close"/> is not called, ensures that a backup archive file does not leak resources.
        /// </summary>
        ~BackupArchiveFile()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal for readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Releases all resources used by the backup archive.
        /// </summary>
        /// <exception cref="T:System.IO.IOException">
        /// An error occurred trying to dispose of the <see cref="Stream"/> instance.
        /// </exception>
        public void Close()
        {
            Dispose();
        }
        #endregion
        #region Static Methods
        #region Internal Methods
        /// <summary>
        /// Opens the backup archive file or files based on the specified restore operation.
        /// </summary>
        /// <param name="parentOperation">The parent operation.</param>
        /// <returns>The opened backup archive files, ordered by stripe file number.</returns>
        /// <exception cref="SQLsafeException">
        ///   <para>One or more stripe files or the master file are not valid backup archive files.</para>
        /// </exception>
        internal static BackupArchiveFile[] OpenBackupArchivesForRestore(IOperation parentOperation)
        {
            BackupArchiveFile[] backupArchives = null;
            bool success = false;
            EngineOperationConfig config = parentOperation.Config;
            RestoreOperationConfig restoreOperationConfig = config.OperationConfig as RestoreOperationConfig;
            if (restoreOperationConfig == null)
                throw new ArgumentException("Operation is not a valid restore operation.");
            // Until success is set, the finally block closes every archive opened so far, so a
            // failed open or check leaves no file open.
            try
            {
                // With stripes, slot 0 is the master and slot i holds stripe file i - 1 from the
                // config, with i as the initial device number.
                if (restoreOperationConfig.StripedBackupFiles.Count > 0)
                {
                    // If the storage check below throws, the finally block receives an array of
                    // nulls, which CloseBackupArchives skips.
                    backupArchives = new BackupArchiveFile[restoreOperationConfig.StripedBackupFiles.Count + 1];
                    if (restoreOperationConfig.StorageType != StorageDevice.Disk)
                        throw new SQLsafeException("Striped backup archive files cannot be specified for a non-disk storage device.");
                    backupArchives[0] = new BackupArchiveFile(restoreOperationConfig.BackupFilename, 0, BackupArchiveHeader.BackupArchiveType.StripeMaster, restoreOperationConfig.BackupSetIndex);
                    for (int i = 1; i < restoreOperationConfig.StripedBackupFiles.Count + 1; i++)
                        backupArchives[i] = new BackupArchiveFile(restoreOperationConfig.StripedBackupFiles[i - 1], i, BackupArchiveHeader.BackupArchiveType.StripeChild, restoreOperationConfig.BackupSetIndex);
                }
                else
                {
                    backupArchives = new BackupArchiveFile[1];
                    backupArchives[0] = new BackupArchiveFile(restoreOperationConfig.BackupFilename, 0, BackupArchiveHeader.BackupArchiveType.SingleDevice, restoreOperationConfig.BackupSetIndex);
                }
                for (int iCtrl = 0; iCtrl < backupArchives.Length; iCtrl++)
                {
                    backupArchives[iCtrl].OpenForRestore(parentOperation);
                }

                // For disk files, vdNumber now holds the stripe number from each file's header, so
                // this puts the files in stripe order whatever order they were given in.
                Array.Sort<BackupArchiveFile>(backupArchives, delegate(BackupArchiveFile x, BackupArchiveFile y) { return (x.vdNumber - y.vdNumber); });

                for (int i = 0; i < backupArchives.Length; i++)
                {
                    // Same one-file-per-stripe check as ValidateBackupSet; see the example there.
                    if (backupArchives[i].vdNumber < i)
                    {
                        throw new SQLsafeException(String.Format("Backup archive file #{0} was specified twice.  Please locate each stripe file for this backup set and try again.", backupArchives[i].vdNumber + 1));
                    }
                    else if (backupArchives[i].vdNumber > i)
                    {
                        throw new SQLsafeException(String.Format("Backup archive file #{0} for this stripped backup set was not specified.  Please locate each stripe file for this backup set and try again.", i + 1));
                    }
                }
                //Ensure that all stripe files are accounted for.

                restoreOperationConfig.BackupFilename = backupArchives[0].filename;
                // Together with the assignment above, the config now lists the master and stripes
                // in header stripe order rather than the order they were given in.
                for (int i = 1; i < backupArchives.Length; i++)
                {
                    restoreOperationConfig.StripedBackupFiles[i - 1] = backupArchives[i].filename;
                }

                // The backup set GUID is taken from the stripe-0 file only.
                restoreOperationConfig.BackupSetGuid = backupArchives[0].backupSetHeader.BackupSetGuid;

                if (restoreOperationConfig.OperationType == OperationType.FileOrFilegroupRestore)
                {
                    //Reset the database name to match the value in the backup header.
                    restoreOperationConfig.DatabaseName = backupArchives[0].backupSetHeader.Database;
                }

                success = true;
            }
            finally
            {
                if (!success)
                    CloseBackupArchives(backupArchives);
            }
            return backupArchives;
        }

        internal static BackupArchiveFile[] OpenBackupArchivesForInstantRestore(IOperation parentOperation)
        {
            BackupArchiveFile[] backupArchives = null;
            bool success = false;
            EngineOperationConfig config = parentOperation.Config;
            InstantRestoreOperationConfig instantRestoreOperationConfig = config.OperationConfig as InstantRestoreOperationConfig;
            if (instantRestoreOperationConfig == null)
                throw new ArgumentException("Operation is not a valid restore operation.");
            try
            {
                // One slot per file: the main set's master and stripes, then each additional set's
                // master and stripes. The fill loop below assumes AllBackupFiles holds exactly
                // StripedBackupFiles.Count + 1 names per set.
                int numBackupSets = instantRestoreOperationConfig.StripedBackupFiles.Count + 1;
                foreach (MediaSetInfo mediaSetInfo in instantRestoreOperationConfig.AdditionalMediaSets)
                {
                    numBackupSets += mediaSetInfo.StripedBackupFiles.Count + 1;
                }
                backupArchives = new BackupArchiveFile[numBackupSets];

                backupArchives[0] = new BackupArchiveFile(instantRestoreOperationConfig.BackupFilename, 0, BackupArchiveHeader.BackupArchiveType.StripeMaster, instantRestoreOperationConfig.BackupSetIndex);
                int index = 1;
                // Add all opened Backup Archive Files to a list
                foreach (string filename in instantRestoreOperationConfig.StripedBackupFiles)
                {
                    // The slot index is read before index++ runs, so each file's slot and initial
                    // device number are the same value. The device number and archive type are
                    // only placeholders; OpenForRestore replaces them with the values from the
                    // file header.
                    backupArchives[index] = new BackupArchiveFile(filename, index++, BackupArchiveHeader.BackupArchiveType.StripeChild, instantRestoreOperationConfig.BackupSetIndex);
                }
                foreach (MediaSetInfo mediaSetInfo in instantRestoreOperationConfig.AdditionalMediaSets)
                {
                    foreach (string filename in mediaSetInfo.AllBackupFiles)
                    {
                        backupArchives[index] = new BackupArchiveFile(filename, index++, BackupArchiveHeader.BackupArchiveType.StripeChild, mediaSetInfo.BackupSetIndex);
                    }
                }
                for (int i = 0; i < backupArchives.Length; i++)
                {
                    // Every file is opened and its headers read before any grouping, because
                    // grouping uses the backup type, stripe set, start time and stripe number from
                    // the headers.
                    backupArchives[i].OpenForRestore(parentOperation);
                }
                List<BackupArchiveFile> leftover = new List<BackupArchiveFile>(backupArchives);
                // Sort those into levels based on what they reference (or don't)
                List<BackupSetRestoreToken> backupChain = new List<BackupSetRestoreToken>();
                List<DatabaseFile> databaseFiles = new List<DatabaseFile>(instantRestoreOperationConfig.DatabaseFiles);
                List<IMediaSetInfo> mediaSetInfos = new List<IMediaSetInfo>(instantRestoreOperationConfig.AdditionalMediaSets);
                // The config's additional media sets are rebuilt below in chain order, diff first
                // and then logs by start time. The copy taken above is what each set's lookup for
                // database files and encryption key reads.
                instantRestoreOperationConfig.AdditionalMediaSets.Clear();

                BackupType backupType = BackupType.Full;
                // Check in backup types, so find all files for level
                while (leftover.Count > 0)
                {
                    List<BackupArchiveFile> backupSet;
                    if (backupType == BackupType.Full)
                    {
                        // All full-type files are grouped as one set. Files from a second full
                        // backup therefore make the group larger than the stripe count in its
                        // first header, and ValidateBackupSet rejects it.
                        backupSet = leftover.FindAll(delegate(BackupArchiveFile file)
                                                        {
                                                            return
                                                                file.backupSetHeader.BackupType ==
                                                                BackupType.Full;
                                                        });
                        if (backupSet.Count == 0)
                            throw new SQLsafeException(
                                "At least one full backup is needed to run an Instant Restore.");
                    }
                    else if (backupType == BackupType.Differential)
                    {
                        // As with the full set, every diff file lands in one group, so a second
                        // diff backup fails the count check in ValidateBackupSet.
                        backupSet = leftover.FindAll(delegate(BackupArchiveFile file)
                                                        {
                                                            return
                                                                file.backupSetHeader.BackupType ==
                                                                BackupType.Differential;
                                                        });
                        if (backupSet.Count == 0)
                        {
                            // With no diff, the chain goes straight from the full to the logs.
                            // Sorting by start time here is what lets the log branch take
                            // leftover[0] as the next set.
                            leftover.Sort(
                                delegate(BackupArchiveFile x, BackupArchiveFile y)
                                { return DateTime.Compare(x.backupSetHeader.StartTimeUtc, y.backupSetHeader.StartTimeUtc); });
                            backupType = BackupType.Log;
                            continue;
                        }
                    }
                    else
                    {
                        // Whenever this branch runs, leftover is sorted by start time, and
                        // RemoveAll keeps that order, so leftover[0] is the earliest remaining log
                        // backup. Its stripes are the files that share its StripeSet and backup
                        // set index.
                        Guid stripeSet = leftover[0].backupSetHeader.StripeSet;
                        int index1 = leftover[0].backupSetIndex;
                        backupSet = leftover.FindAll(delegate(BackupArchiveFile file)
                                                        {
                                                            return
                                                                file.backupSetHeader.StripeSet ==
                                                                stripeSet &&
                                                                file.backupSetIndex == index1;
                                                        });
                    }
                    // ValidateBackupSet sorts backupSet in place by header stripe number, so from
                    // here backupSet[0] is the stripe-0 file. The chain token, the config filename
                    // and the header values read below all rely on that.
                    ValidateBackupSet(backupSet);

                    // Build backup chain tokens
                    backupChain.Add(new BackupSetRestoreToken(backupSet[0].filename, backupSet[0].backupSetIndex,
                                                              backupSet[0].backupSetHeader.StartTimeUtc, backupSet[0].backupSetHeader.BackupType, backupSet[0].backupSetHeader.EncryptionTypeUsed, string.Empty, LsnInfo.FromBackupSetHeader(backupSet[0].backupSetHeader)));
                        // Add media set info to config

                    if (backupType == BackupType.Full)
                    {
                        instantRestoreOperationConfig.BackupFilename = backupSet[0].filename;
                        instantRestoreOperationConfig.StripedBackupFiles.Clear();
                        instantRestoreOperationConfig.BackupType = BackupType.Full;
                        instantRestoreOperationConfig.BackupSizeKB = backupSet[0].backupSetHeader.BackupSizeKB;
                        for (int i = 1; i < backupSet.Count; i++)
                        {
                            instantRestoreOperationConfig.StripedBackupFiles.Add(backupSet[i].filename);
                        }

                        instantRestoreOperationConfig.DatabaseFiles.Clear();
                        foreach (DatabaseFile file in databaseFiles)
                        {
                            foreach (DatabaseFile d in backupSet[0].backupSetHeader.DatabaseFiles)
                            {
                                if (string.Compare(file.LogicalFilename, d.LogicalFilename, true) == 0)
                                {
                                    instantRestoreOperationConfig.DatabaseFiles.Add(file);
                                }
                            }
                        }
                        instantRestoreOperationConfig.BackupSetGuid = backupSet[0].backupSetHeader.BackupSetGuid;
                        instantRestoreOperationConfig.EncryptionType = backupSet[0].backupSetHeader.EncryptionTypeUsed;
                        CloseBackupArchives(backupSet.ToArray());
                        leftover.RemoveAll(delegate(BackupArchiveFile file) { return backupSet.Contains(file); });
                        backupSet = leftover.FindAll(delegate(BackupArchiveFile file)
                                                        {
                                                            return
                                                                file.backupSetHeader.BackupType ==
                                                                BackupType.Full;
                                                        });
                        if (backupSet.Count > 0)
                            throw new SQLsafeException("Only one full backup can be used for Instant Restore.");
                        backupType = BackupType.Differential;
                    }
                    else
                    {
                        // Set up filenames
                        List<string> filenames = new List<string>();
                        for (int i = 1; i < backupSet.Count; i++)
                        {
                            filenames.Add(backupSet[i].filename);
                        }
                        List<DatabaseFile> backupSetDatabaseFiles = new List<DatabaseFile>();

                        foreach (DatabaseFile file in databaseFiles)
                        {
                            foreach (DatabaseFile d in backupSet[0].backupSetHeader.DatabaseFiles)
                            {
                                if (string.Compare(file.LogicalFilename, d.LogicalFilename, true) == 0)
                                {
                                    backupSetDatabaseFiles.Add(file);
                                }
                            }
                        }

                        // Extra MediaSetInfos for the previously opened streams?
                        IMediaSetInfo info = mediaSetInfos.Find(delegate(IMediaSetInfo info1)
                                                        {
                                                            return
                                                                string.Compare(
                                                                    backupSet[0].filename,
                                                                    info1.BackupFilename,
                                                                    true) == 0 ||
                                                                info1.StripedBackupFiles.Contains(
                                                                    backupSet[0].filename);
                                                        });
                        // Each set gets the requested files that match its header by logical name,
                        // plus the files listed on the media set entry supplied for it. That entry
                        // matches by master filename ignoring case, or by an exact entry in its
                        // stripe list.
                        if (info != null)
                            backupSetDatabaseFiles.AddRange(info.DatabaseFiles);

                        instantRestoreOperationConfig.AdditionalMediaSets.Add(new MediaSetInfo(backupSet[0].backupSetIndex, backupSet[0].filename,
                                                                                               filenames,
                                                                                               backupSetDatabaseFiles,
                                                                                               backupType,
                                                                                               info == null ? string.Empty : info.EncryptionPrivateKey,
                            backupSet[0].backupSetHeader.BackupSizeKB
                                                                        ));
                        CloseBackupArchives(backupSet.ToArray());
                        leftover.RemoveAll(delegate(BackupArchiveFile file) { return backupSet.Contains(file); });
                        // Look for newer backups of the type we're lookings for
                        if (backupType == BackupType.Differential)
                        {
                            backupSet = leftover.FindAll(delegate(BackupArchiveFile file) { return file.backupSetHeader.BackupType == BackupType.Differential; });
                            if (backupSet.Count > 0)
                                throw new SQLsafeException("Only one diff backup can be used for Instant Restore.");
                            leftover.Sort(delegate(BackupArchiveFile x, BackupArchiveFile y) { return DateTime.Compare(x.backupSetHeader.StartTimeUtc, y.backupSetHeader.StartTimeUtc); });
                            backupType = BackupType.Log;
                        }
                    }
                }
                // The length is kept to detect whether the enumerator dropped any entry from the
                // chain.
                int oldBackupChainLength = backupChain.Count;

                // Clean the log chain of log backups with the same LSNs as database backups, or that get superceeded by other log backups
                backupChain = new List<BackupSetRestoreToken>(new RestoreChainEnumerator<BackupSetRestoreToken>(backupChain, false, null, true, false));
                if (backupChain.Count != oldBackupChainLength)
                    Logger.Debug("At least one diff or log backup is empty and has been removed from this Instant Restore operation.");

                success = true;
            }
            finally
            {
                if (!success)
                    CloseBackupArchives(backupArchives);
            }
            // By this point the loop has closed every archive's stream, so the caller gets header
            // data, not open streams.
            return backupArchives;
        }

        /// <summary>
        /// Checks that a group holds exactly one file per stripe, numbered 0 to N-1 by their
        /// headers. The expected count comes from the first entry's header before sorting. Sorts
        /// backupSet in place, and callers rely on that order.
        /// </summary>
        static private void ValidateBackupSet(List<BackupArchiveFile> backupSet)
        {
            // Check match count
            if (backupSet[0].archiveHeader.NumberOfStripeChildren + 1 != backupSet.Count)
                throw new SQLsafeException(string.Format("An incorrect number of files were specified for this backup set.  Files needed: {0}, files specified: {1}.", backupSet[0].archiveHeader.NumberOfStripeChildren + 1, backupSet.Count));

            // Check to make sure no duplicates or the set is missing files
            backupSet.Sort(delegate(BackupArchiveFile x, BackupArchiveFile y) { return (x.vdNumber - y.vdNumber); });
            // After sorting, stripe i must sit at index i. Stripe numbers 0,1,1 fail at index 2
            // with file #2 given twice; 0,2,3 pass the count check but fail at index 1 with file
            // #2 missing. Messages number files from 1.
            for (int i = 0; i < backupSet.Count; i++)
            {
                if (backupSet[i].vdNumber < i)
                {
                    throw new SQLsafeException(String.Format("Backup archive file #{0} was specified twice.  Please locate each stripe file for this backup set and try again.", backupSet[i].vdNumber + 1));
                }
                else if (backupSet[i].vdNumber > i)
                {
                    throw new SQLsafeException(String.Format("Backup archive file #{0} for this stripped backup set was not specified.  Please locate each stripe file for this backup set and try again.", i + 1));
                }
            }
        }
        #endregion
        #endregion
        #region Private Methods
        /// <summary>
        /// Opens an existing backup archive file for restore.
        /// </summary>
        /// <param name="parentOperation">The parent operation.</param>
        /// <exception cref="SQLsafeException">
        ///   <para>The backup archive file is not a valid backup archive file.  This exception can typically be ignored in situations where an existing file is checked to see if the file exists and is not a valid backup archive.</para>
        /// </exception>
        private void OpenForRestore(IOperation parentOperation)
        {
            // NOTE: BackupArchiveHeader DOES NOT exist on tapes.
            storageType = parentOperation.Config.OperationConfig.StorageType;
            // Every non-disk storage type, not only tape, goes through the tape path, which gets
            // its metadata from the storage provider.
            if (storageType != StorageDevice.Disk)
            {
                OpenForRestoreFromTape(parentOperation);
            }
            else
            {
                OpenForRestoreFromDisk(parentOperation);
            }
        }

        /// <summary>
        /// Handles the opening of a backup archive file for a restore operation where the archive is from disk.
        /// </summary>
        /// <param name="parentOperation">The parent operation.</param>
        private void OpenForRestoreFromDisk(IOperation parentOperation)
        {
            EngineOperationConfig operationConfig = parentOperation.Config;
            RestoreOperationConfig restoreOperationConfig = operationConfig.OperationConfig as RestoreOperationConfig;
            if (restoreOperationConfig == null)
                throw new ArgumentException("Operation is not a valid restore operation.");

            // Network credentials are set up before the path is probed, so a share that needs the
            // given Windows account is reachable for IsNetworkFile and the header read.
            AuthenticationHelper.InitWNet(this.filename, restoreOperationConfig.WindowsUsername,
                                          restoreOperationConfig.WindowsPassword);

            networkFile = IsNetworkFile(this.filename);

            BackupServiceConfig serviceConfig = operationConfig.ServiceConfig;

            /*
             * Check for memory availability and calculate file cache size 
             * so that we do not end up with Out Of Memory
             */
            int fileCacheSize = 1 * 1024 * 1024;
            if (serviceConfig.RestoreCacheSize != 1024 * 1024 || serviceConfig.RestoreCacheCount != 2)
            {
                // we are using custom configiration
                fileCacheSize = serviceConfig.RestoreCacheSize;
            }
            else
            {
                // implement the default file cache in existing logic
                fileCacheSize = Math.Max(serviceConfig.RestoreCacheSize, serviceConfig.DefaultVdiMaxTransferSize * 2);
            }
            Adjust32bitFileCache(ref fileCacheSize, serviceConfig.RestoreCacheCount, restoreOperationConfig.StripedBackupFiles.Count + 1);

            try
            {
                BackupSetHeader.ReadHeaders(this.filename, backupSetIndex, out archiveHeader, out backupSetHeader);
                if (!archiveHeader.IsNative)
                    Logger.DebugFormat("SQLsafe archive version {0}.", SQLsafeVersion.GetMajorMinorString(archiveHeader.AssemblyVersion));
                else
                    Logger.DebugFormat("SQL Server archive version {0}.", SQLsafeVersion.GetMajorMinorString(backupSetHeader.SqlServerVersion));
                baseStream = new BackupArchiveStream(this, System.IO.Stream.Null, operationConfig);
            }
            catch (SQLsafeException)
            {
                // A SQLsafeException from the header read already carries a specific message and
                // passes through unchanged. Anything else is wrapped as an unreadable header.
                throw;
            }
            catch (Exception e)
            {
                throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.", e);
            }

            // From here the header, not the constructor arguments, decides the archive type,
            // master flag and stripe number. The sort and completeness checks in the callers use
            // these values.
            this.backupArchiveType = archiveHeader.BackupArchiveTypeUsed;
            this.master = archiveHeader.StripeFileNumber == 0;
            this.vdNumber = archiveHeader.StripeFileNumber;
            // Every archive opened sets this, so the last one opened wins.
            operationConfig.BackupSetAssemblyVersion = archiveHeader.AssemblyVersion;
            // Set-wide settings are copied from the master only; stripe files just keep their own
            // headers.
            if (this.master)
            {
                foreach (ISQL_INFO info in backupSetHeader.ExtendedInfo)
                {
                    SQLSAFE_ATTRIBUTE_INFO attribute = info as SQLSAFE_ATTRIBUTE_INFO;
                    if (attribute != null)
                        Logger.DebugFormat("SQLsafe backup set attribute [{0}] = \"{1}\"", attribute.Name, attribute.Value);
                }

                if (backupSetIndex != backupSetHeader.BackupSetIndex)
                    throw new SQLsafeException("Backup set indexes do not match");

                // Instant restore skips this check because its files span several sets;
                // ValidateBackupSet checks each set instead.
                if (archiveHeader.NumberOfStripeChildren != restoreOperationConfig.StripedBackupFiles.Count && !parentOperation.Config.OperationConfig.IsInstantRestoreOperation)
                    throw new SQLsafeException(string.Format("An incorrect number of files were specified for this backup set.  Files needed: {0}, files specified: {1}.", archiveHeader.NumberOfStripeChildren + 1, restoreOperationConfig.StripedBackupFiles.Count + 1));
                if (backupSetHeader.NumberOfVirtualDevices > 1)
                {
                    restoreOperationConfig.NumberOfVirtualDevices = backupSetHeader.NumberOfVirtualDevices;
                }

                restoreOperationConfig.NumberOfVirtualDevices = backupSetHeader.NumberOfVirtualDevices;
                // A single archive written by several devices means more than one device and no
                // striped files listed in the header.
                operationConfig.MultipleVirtualDevicesSingleBackupArchive = (backupSetHeader.NumberOfVirtualDevices > 1) && (backupSetHeader.StripedBackupFiles.Count == 0);
                operationConfig.VdiTransferBlockSize = backupSetHeader.VdiTransferBlockSize;
                operationConfig.VdiMaxTransferSize = backupSetHeader.VdiMaxTransferSize;
                operationConfig.IsNativeOperation = backupSetHeader.IsNative;
                if (operationConfig.VdiMaxTransferSize == 0)
                    operationConfig.VdiMaxTransferSize = 4 * 1024 * 1024;
                operationConfig.BytesPerSector = backupSetHeader.BytesPerSector;
                if (backupSetHeader.BackupType == BackupType.Full)
                {
                    if (restoreOperationConfig.BackupType != BackupType.File) //Prevent a normal full restore operation from use to restore a page
                        restoreOperationConfig.BackupType = backupSetHeader.BackupType;
                }
                else
                {
                    restoreOperationConfig.BackupType = backupSetHeader.BackupType;
                }
                operationConfig.CompressionLevel = backupSetHeader.CompressionLevelUsed;
                restoreOperationConfig.EncryptionType = backupSetHeader.EncryptionTypeUsed;
                operationConfig.SourceSqlServerVersionMajor = backupSetHeader.SqlServerVersionMajor;
                operationConfig.DatabaseSizeKB = backupSetHeader.DatabaseSizeKB;
                // This adds to the total across every master opened in the operation, so an
                // instant restore sums the sizes of all its sets. The tape path assigns instead.
                operationConfig.BackupSizeKB += backupSetHeader.BackupSizeKB;

                // A zero in the header keeps the operation's current write block size.
                if (backupSetHeader.WriteBlockSize != 0)
                    parentOperation.WriteBlockSize = backupSetHeader.WriteBlockSize;
            }
        }

        private void OpenForRestoreFromTape(IOperation parentOperation)
        {
            EngineOperationConfig operationConfig = parentOperation.Config;
            RestoreOperationConfig restoreOperationConfig = operationConfig.OperationConfig as RestoreOperationConfig;
            if (restoreOperationConfig == null)
                throw new ArgumentException("Operation is not a valid restore operation.");

            backupSetHeader = BackupSetHelper.GetMetadataFromTape(restoreOperationConfig, out archiveHeader);
            Logger.DebugFormat("SQLsafe archive version {0}.", SQLsafeVersion.GetMajorMinorString(archiveHeader.AssemblyVersion));
            foreach (ISQL_INFO info in backupSetHeader.ExtendedInfo)
            {
                SQLSAFE_ATTRIBUTE_INFO attribute = info as SQLSAFE_ATTRIBUTE_INFO;
                if (attribute != null)
                    Logger.DebugFormat("SQLsafe backup set attribute [{0}] = \"{1}\"", attribute.Name, attribute.Value);
            }


            // Several devices use a plain tape stream; a single device gets the read-ahead stream
            // with its own reader thread.
            if (backupSetHeader.NumberOfVirtualDevices > 1)
            {
                baseStream = new BackupArchiveStream(this,
                                                     new TapeStream(restoreOperationConfig.StorageProvider,
                                                                    restoreOperationConfig.StorageConfigOptions,
                                                                    FileAccess.Read, string.Empty), operationConfig);
            }
            else
            {
                baseStream = new BackupArchiveStream(this,
                                                     new TapeStreamReadAhead(restoreOperationConfig.StorageProvider,
                                                                             restoreOperationConfig.StorageConfigOptions,
                                                                             FileAccess.Read, string.Empty), operationConfig);
            }
            operationConfig.BackupSetAssemblyVersion = archiveHeader.AssemblyVersion;
            if (backupSetHeader.NumberOfVirtualDevices > 1)
            {
                restoreOperationConfig.NumberOfVirtualDevices = backupSetHeader.NumberOfVirtualDevices;
            }

            // Unlike the disk path, any backup with more than one device counts as multiple
            // devices on a single archive; striped files are not considered here.
            operationConfig.MultipleVirtualDevicesSingleBackupArchive = (backupSetHeader.NumberOfVirtualDevices > 1);
            operationConfig.VdiTransferBlockSize = backupSetHeader.VdiTransferBlockSize;
            operationConfig.VdiMaxTransferSize = backupSetHeader.VdiMaxTransferSize;
            if (operationConfig.VdiMaxTransferSize == 0)
                operationConfig.VdiMaxTransferSize = 4 * 1024 * 1024;
            operationConfig.BytesPerSector = backupSetHeader.BytesPerSector;
            if (backupSetHeader.BackupType == BackupType.Full)
            {
                if (restoreOperationConfig.BackupType != BackupType.File) //Prevent a normal full restore operation from use to restore a page
                    restoreOperationConfig.BackupType = backupSetHeader.BackupType;
            }
            else
            {
                restoreOperationConfig.BackupType = backupSetHeader.BackupType;
            }
            operationConfig.CompressionLevel = backupSetHeader.CompressionLevelUsed;
            restoreOperationConfig.EncryptionType = backupSetHeader.EncryptionTypeUsed;

            operationConfig.BackupSetGuid = backupSetHeader.BackupSetGuid;
            // Tape headers give no database size here, so it is reset to 0, and the backup size is
            // assigned rather than added.
            operationConfig.DatabaseSizeKB = 0;
            operationConfig.BackupSizeKB = backupSetHeader.BackupSizeKB;
            if (backupSetHeader.WriteBlockSize != 0)
                parentOperation.WriteBlockSize = backupSetHeader.WriteBlockSize;

            ((TapeStream)baseStream.BaseStream).Open();
            // The stream must reach the backup data before restore reads it. Read-ahead moves its
            // position past DataStartPosition and only then starts its read thread. The plain
            // stream reads and discards the same number of bytes into Stream.Null.
            if (baseStream.BaseStream is TapeStreamReadAhead)
            {
                ((TapeStreamReadAhead)baseStream.BaseStream).AdvancePosition((int)backupSetHeader.DataStartPosition);
                ((TapeStreamReadAhead)baseStream.BaseStream).StartReadThread();
            }
            else
            {
                ArgumentHelper.CopyStream(this.baseStream, System.IO.Stream.Null,
                                          (int)backupSetHeader.DataStartPosition);
            }
        }



        /// <summary>
        /// Calculates and adjusts the file cache to take advantage of available memory and avoid potential Out of Memory exceptions.
        /// </summary>
        /// <param name="cacheSize">The original file cache size.</param>
        /// <param name="cacheCount">Number of caches that we are using.</param>
        /// <param name="fileCount">Total number of backup archives that we are reading.</param>
        public static void Adjust32bitFileCache(ref int cacheSize, int cacheCount, int fileCount)
        {
            // Applies only in a 32-bit process. The budget is 54 MB across size × count × files.
            if (IntPtr.Size == 4)
            {
                // we are running in WOW which means we are sharing 2GB or 3GB memory
                // total memory used = fileCacheSize * cacheCount * # of files
                if (cacheSize * cacheCount * fileCount > 54 * 1024 * 1024)
                {
                    // User has managed to set InitialFileCacheSize or InitialFileCacheCount really high
                    // We need to bring it down to default or even lower.
                    int old = cacheSize;
                    // A single reduction step, not a loop. Above 162 MB (three times the budget)
                    // the size is quartered; otherwise it is halved. Example: 8 MB × 2 × 4 files =
                    // 64 MB becomes 4 MB each (32 MB). 8 MB × 2 × 12 = 192 MB becomes 2 MB (48
                    // MB). With 40 files the result is still 160 MB.
                    if (cacheSize * cacheCount * fileCount > 54 * 1024 * 1024 * 3)
                    {
                        cacheSize = cacheSize /4;
                    }
                    else
                    {
                        cacheSize = cacheSize /2;
                    }
                    Logger.DebugFormat("32-bit striped file cache memory adjustment: Automatically adjusted file cache setting from {0:#,0.0#} MB to {1:#,0.0#} MB",
                        old / (1024.0f * 1024.0f), cacheSize / (1024.0f * 1024.0f));
                }
            }
        }

        #endregion
    }
}
