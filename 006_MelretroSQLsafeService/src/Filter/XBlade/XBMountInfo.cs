/*
 * Builds an unmanaged XBlade mount-info handle from a MountOperationConfig, mounts it and reads
 * back the restore T-SQL it produces. The constructor allocates the handle and loads it with each
 * media set's backup type, files, move clauses and WITH keywords, then the target instance,
 * database, filter drive and file-access account. WrapMount comes next: it prepares the repository
 * directory, mounts, keeps the mount key and copies every generated statement into
 * RestoreCommands. SetRestart and WrapMount refuse to run once the handle has been freed by
 * Dispose or the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Melretro.SQLsafe.Service.Filter;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// Class for managing the mounting of three-part names.
    /// </summary>
    public sealed class XBMountInfo : IDisposable
    {
        /// <summary>
        /// Unmanaged handle from AllocateMountInfo; IntPtr.Zero marks it as freed, which Dispose
        /// and AssertNotDisposed both depend on.
        /// </summary>
        private IntPtr ptr;
        /// <summary>
        /// Stays null until WrapMount has copied every statement, and is reset to null at the start
        /// of each WrapMount.
        /// </summary>
        private string[] restoreCommands;
        /// <summary>
        /// Key from the latest WrapMount, stored even when the mount fails so the partial mount can
        /// be removed.
        /// </summary>
        public string xbMountKeyStr;

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="XBMountInfo"/> class.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="filterDrive">The filter drive.</param>
        internal XBMountInfo(MountOperationConfig operation, String filterDrive)
        {
            int setIndex;

            // Checked before allocating, so a null config throws without leaving a handle to free.
            ArgumentHelper.AssertNotNull(operation, "operation");
            ptr = XBWrapper.AllocateMountInfo();
            if (ptr == IntPtr.Zero) //If it's empty we didn't create it.
                throw new XBException("Failed to create XBlade MountInfo.");

            for (setIndex = 0; setIndex < operation.MediaSets.Count;
                 setIndex++)
            {
                // The backup type is passed as its enum value plus one, so a type with value 0
                // goes in as 1; set numbers given to AddWith are one-based in the same way
                // (setIndex + 1).
                XBWrapper.BuildBackupInfoFromSet(ptr,
                    ((int)operation.MediaSets[setIndex].BackupType) + 1, operation.MediaSets[setIndex].BackupSetIndex,
                    operation.MediaSets[setIndex].EncryptionPrivateKey, String.Empty);

                foreach (string fileName in operation.MediaSets[setIndex].AllBackupFiles)
                {
                    // Network access is set up with the operation's Windows account for each file
                    // before it is added, so files on a share can be reached.
                    AuthenticationHelper.InitWNet
                        (fileName, operation.WindowsUsername, operation.WindowsPassword);

                    XBWrapper.AddBackupSetFilename(ptr,
                        operation.MediaSets[setIndex].BackupType.ToString(), fileName);
                }

                // Move clauses are added only when the set lists database files.
                if (operation.MediaSets[setIndex].DatabaseFiles.Count > 0)
                {
                    foreach (string withString in MediaSetInfo.GetMoveStrings(operation.MediaSets[setIndex]))
                    {
                        XBWrapper.AddWith(ptr, setIndex + 1, withString);
                    }
                }

                // WithKeywords is read by set position, so it needs at least as many entries as
                // MediaSets.
                if (!string.IsNullOrEmpty(operation.WithKeywords[setIndex]))
                    XBWrapper.AddWith(ptr, setIndex + 1, operation.WithKeywords[setIndex]);
            }
            XBWrapper.SetGuid(ptr, operation.RestoreOperationGuid.ToString());
            Logger.DebugFormat("SetGuid to : {0}", operation.RestoreOperationGuid.ToString());
            // The target instance is set only for a name with a backslash, such as "HOST\INST";
            // for a plain server name it is left unset.
            if (operation.InstanceName.Contains("\\"))
                XBWrapper.SetTargetInstance(ptr, SqlServerHelper.GetInstanceName(operation.InstanceName));
            XBWrapper.SetTargetDatabase(ptr, operation.DatabaseName);
            XBWrapper.SetFilterDrive(ptr, filterDrive);
            XBWrapper.SetMaxTransferSize(string.Empty, 0);
            // The file-access account is applied only when a password is supplied.
            if (!string.IsNullOrEmpty(operation.WindowsPassword))
                XBWrapper.SetFileAccessAccount(ptr, operation.WindowsUsername, operation.WindowsPassword);
            XBWrapper.SetVDBMode(ptr, true);
        }

        /// <summary>
        /// Frees the handle if Dispose was never called.
        /// </summary>
        ~XBMountInfo()
        {
            Dispose(false);
        }

        #endregion 
        #region Public methods

        public void SetRestart()
        {
            AssertNotDisposed();

            XBWrapper.SetRestart(ptr);
        }

        public string WrapMount(String RepositoryPath)
        {
            AssertNotDisposed();

            // The capacity is also passed to WrapMount as the most it may write.
            var mountKey = new StringBuilder(1024); // initial size for builder specifically set to 1024 so you could read in 3 part name
            var tmpPath = RepositoryPath;
            // Drops the last path segment, so "C:\Repo\db" becomes "C:\Repo". A path with no
            // separator, or only a leading one, is used whole.
            var idx = tmpPath.LastIndexOf(Path.DirectorySeparatorChar);
            if (idx > 0)
                tmpPath = tmpPath.Remove(idx);
            // The trimmed directory is created if missing before it is handed to the handle.
            if (!Directory.Exists(tmpPath))
                Directory.CreateDirectory(tmpPath);
            XBWrapper.SetRepositoryPath(ptr, tmpPath);

            // On failure the key is still read so its error text can be fetched, and the partial
            // mount is removed only when a key came back.
            if (XBWrapper.WrapMount(ptr, mountKey, mountKey.Capacity) == false)
            {
                xbMountKeyStr = mountKey.ToString();
                var buf = new StringBuilder(1024);
                XBWrapper.XBGetXBError(xbMountKeyStr, buf, 1024);
                if (!string.IsNullOrEmpty(xbMountKeyStr))
                    XBWrapper.Remove(xbMountKeyStr, false);
                throw new SQLsafeException(string.Format("XBlade mount failed.\n{0}.", buf.ToString()));
            }
            xbMountKeyStr = mountKey.ToString();
            // A mount reported as successful but with an empty key is still treated as failed.
            if (string.IsNullOrEmpty(xbMountKeyStr))
            {
                var buf = new StringBuilder(1024);
                XBWrapper.XBGetXBError(xbMountKeyStr, buf, 1024);
                throw new SQLsafeException(string.Format("XBlade mount failed.\n{0}", buf.ToString()));
            }

            // Cleared first, so an exception in the loop leaves RestoreCommands empty rather than
            // showing an earlier mount's statements.
            this.restoreCommands = null;
            var num = XBWrapper.GetNumSQL(ptr);
            var restoreCmds = new List<string>(num);
            for (var s = 0; s < num; s++)
            {
                // Adds 20 characters of slack to the reported size; a statement reported as 200
                // gets a 220-character buffer, and that same value limits GetSQL.
                var buf = XBWrapper.GetSQLSize(ptr, s) + 20;
                var sqlBuilder = new StringBuilder(buf);
                if (sqlBuilder == null)
                {
                    throw new SQLsafeException(
                        string.Format("XBlade mount failed.  Error allocating T-SQL string (size={0}).", buf));
                }
                XBWrapper.GetSQL(ptr, s, sqlBuilder, buf);
                // Convert newlines to spaces.
                sqlBuilder.Replace('\n', ' ');
                // No need to convert back-slashes into forward-slashes.
                var restoreCmd = sqlBuilder.ToString();
                if (restoreCmd == null)
                {
                    throw new SQLsafeException(
                        "XBlade mount failed.  Error generating RESTORE DATABASE T-SQL command.");
                }
                restoreCmds.Add(restoreCmd);
            }
            // The array is published only after all statements were read.
            this.restoreCommands = restoreCmds.ToArray();
            return mountKey.ToString();
        }

        /// <summary>
        /// Gets the restore commands.
        /// </summary>
        public string[] RestoreCommands
        {
            // Returns an empty array before WrapMount has succeeded, never null.
            get { return (this.restoreCommands != null) ? this.restoreCommands : new string[0]; }
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Frees the unmanaged resources and, optionally, dispose managed resources.
        /// </summary>
        /// <param name="disposing">Indicates whether or not to also free the managed resources.</param>
        private void Dispose(bool disposing)
        {
            // The early return makes a second Dispose, or the finalizer after Dispose, do nothing.
            if (ptr == IntPtr.Zero)
                return;
            XBWrapper.FreeMountInfo(ptr);
            ptr = IntPtr.Zero;
        }

        #endregion

        #region Wrapper Specific Methods
        /// <summary>
        /// Asserts the not disposed.
        /// </summary>
        private void AssertNotDisposed()
        {
            if (ptr == (IntPtr.Zero))
                throw new ObjectDisposedException(GetType().Name);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes of this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The handle is already freed, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
