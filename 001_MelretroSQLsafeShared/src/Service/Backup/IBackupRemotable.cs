using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Melretro.SQLsafe.Shared.FileSystem;
using Melretro.SQLsafe.Shared.FileSystem.NetworkAccess;
using Melretro.SQLsafe.Shared.Service.Backup.OLR;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Remote contract for the backup service, extending IStatusReceiver. Many operations come in
    /// pairs, with and without an out OperationStatusCode. C# requires an implementer to assign
    /// every out parameter before returning normally, so callers get a value even when the call
    /// reports failure.
    /// </summary>
    public interface IBackupRemotable : IStatusReceiver
    {
        /// <summary>
        ///     Returns the version of the SQLsafe engine as a <see cref="Version" /> instance.
        /// </summary>
        /// <returns>Version</returns>
        Version GetVersion();

        /// <summary>
        ///     Start the database backup operation specified by the <paramref name="backupOperationConfig" />.
        /// </summary>
        /// <param name="backupOperationConfig"><see cref="BackupOperationConfig" /></param>
        /// <param name="output">backup output path</param>
        /// <returns>success/failure</returns>
        bool Backup(BackupOperationConfig backupOperationConfig, out string output);

        /// <summary>
        ///     Start the database backup operation specified by the <paramref name="backupOperationConfig" />.
        /// </summary>
        /// <param name="backupOperationConfig"><see cref="BackupOperationConfig" /></param>
        /// <param name="output">backup output path</param>
        /// <param name="statusCode">Status Code of backup</param>
        /// <returns>success/failure</returns>
        bool Backup(BackupOperationConfig backupOperationConfig, out string output, out OperationStatusCode statusCode);

        /// <summary>
        ///     Start the database restore operation specified by the <paramref name="restoreOperationConfig" />.
        /// </summary>
        /// <param name="restoreOperationConfig"><see cref="RestoreOperationConfig" /></param>
        /// <param name="output">restore output path</param>
        /// <returns>success/failure</returns>
        bool Restore(RestoreOperationConfig restoreOperationConfig, out string output);

        /// <summary>
        ///     Cleanup after a restore operation.
        /// </summary>
        /// <param name="restoreOperationConfig"><see cref="RestoreOperationConfig" /></param>
        /// <param name="output">backup operator output</param>
        /// <returns>success/failure</returns>
        bool Cleanup(RestoreOperationConfig restoreOperationConfig, out string output);

        /// <summary>
        /// Cleanup a restore operation
        /// </summary>
        bool VDBCleanup(RestoreOperationConfig restoreOperationConfig, out string output);

        /// <summary>
        ///     Start the database restore operation specified by the <paramref name="restoreOperationConfig" />.
        /// </summary>
        /// <param name="restoreOperationConfig"><see cref="RestoreOperationConfig" /></param>
        /// <param name="output">restore output path</param>
        /// <param name="statusCode">Status Code of restore</param>
        /// <returns>success/failure</returns>
        bool Restore(RestoreOperationConfig restoreOperationConfig, out string output, out OperationStatusCode statusCode);


        /// <summary>
        ///     Start the object restore operation specified by the <paramref name="restoreOperationConfig" />.
        /// </summary>
        /// <param name="restoreOperationConfig"><see cref="ObjectRestoreOperationConfig" /></param>
        /// <param name="output">Object restore output path.</param>
        /// <returns>success/failure</returns>
        bool ObjectRestore(ObjectRestoreOperationConfig restoreOperationConfig, out string output);

        /// <summary>
        ///     Start the object restore operation specified by the <paramref name="restoreOperationConfig" />.
        /// </summary>
        /// <param name="restoreOperationConfig"><see cref="ObjectRestoreOperationConfig" /></param>
        /// <param name="output">Object restore output path.</param>
        /// <param name="statusCode">Status Code of the restore</param>
        /// <returns>success/failure</returns>
        bool ObjectRestore(ObjectRestoreOperationConfig restoreOperationConfig, out string output,
                           out OperationStatusCode statusCode);

        /// <summary>
        /// This overload also hands back status objects through initialStatus; the overload below
        /// returns nothing.
        /// </summary>
        void SubmitOperationBatch(List<OperationConfig> operationConfigs, out SimpleProgressOperationStatus[] initialStatus);

        /// <summary>
        /// Filtered by operation GUIDs; the overload below takes only the wait value.
        /// </summary>
        SimpleProgressOperationStatus[] QueryOperationStatus(IEnumerable<Guid> operationGuids, TimeSpan wait);

        SimpleProgressOperationStatus[] QueryOperationStatus(TimeSpan wait);

        void SubmitOperationBatch(List<OperationConfig> operationConfigs);

        /// <summary>
        ///     Test a client operation's file access given a file path and windows user information.
        /// </summary>
        /// <param name="testFilename">The filename to test, this can be a UNC path.</param>
        /// <param name="windowsUsername">The username if impersonation is needed. Null/empty if not.</param>
        /// <param name="windowsPassword">The password to accompany the username. Null/empty if not.</param>
        /// <param name="ordinal">The ordinal of the striped file, used only if OperationType = Restore</param>
        /// <param name="databaseName">Database Name. Used for error reporting</param>
        /// <param name="instanceName">Instance Name. Used for error reporting</param>
        /// <returns>The test results.</returns>
        TestFileAccessResult TestFileAccess(OperationType operationTypeUsed, string testFilename,
                                            StorageDevice storageDevice, string windowsUsername, string windowsPassword,
                                            int ordinal, string databaseName, string instanceName);

        /// <summary>
        /// Same parameters as TestFileAccess, but testFilename names a directory to test.
        /// </summary>
        TestFileAccessResult TestDirectoryAccess(OperationType operationTypeUsed, string testFilename,
                                                 StorageDevice storageDevice, string windowsUsername,
                                                 string windowsPassword, int ordinal, string databaseName,
                                                 string instanceName);

        List<bool> TestFileExists(string backupFilename, List<string> stripedBackupFiles, string windowsUsername,
                                  string windowsPassword);

        /// <summary>
        /// Takes the same Hashtable type that GetTsmConfigFileOptions produces and BrowseTape
        /// accepts as storageConfigOptions.
        /// </summary>
        bool TestFileExistsOnTape(Hashtable storageConfigOptions);

        /// <summary>
        /// Fills storageConfigOptions from configFile; the bool reports whether that succeeded.
        /// </summary>
        bool GetTsmConfigFileOptions(string configFile, out Hashtable storageConfigOptions);

        /// <summary>
        ///     Reads the SQLsafe backup metadata from the given archivePath.
        /// </summary>
        /// <param name="backupArchiveFilename">
        ///     The UNC path to the SQLsafe Archive.
        /// </param>
        /// <returns>A list of all BackupSetHeader objects read from the archive.</returns>
        IList<BackupSetHeader> GetBackupSetMetadata(string backupArchiveFilename, bool impersonateUser,
                                                    string windowsUsername, string windowsPassword);

        /// <summary>
        ///     Reads the SQLsafe backup metadata from the given archive path.
        /// </summary>
        /// <param name="backupArchiveFilenames">
        ///     The UNC paths to the striped SQLsafe Archive.
        /// </param>
        /// <param name="strict">
        ///     Whether the archives and stripe set are strictly validated.
        /// </param>
        /// <returns>A list of all BackupSetHeader objects read from the archive.</returns>
        IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> backupArchiveFilenames, bool strict,
                                                               bool impersonateUser, string windowsUsername,
                                                               string windowsPassword);

        /// <summary>
        /// Tape variant that returns the backup set header and passes the archive header back
        /// through an out parameter.
        /// </summary>
        BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig operationConfig,
                                                     out BackupArchiveHeader archiveHeader);

        /// <summary>
        ///     Reads the object list based on backup archive path and backupSetIndex.
        /// </summary>
        IList<TableMetadataLite> GetObjectList(string backupArchiveFilename, int backupSetIndex, bool impersonateUser,
            string windowsUsername, string windowsPassword);

        /// <summary>
        /// Aborts a currently running operation.
        /// </summary>
        /// <param name="operationGuid">The operation id.</param>
        void AbortOperation(Guid operationGuid);

        /// <summary>
        /// Older overload with an untyped ArrayList; the next overload returns a typed
        /// TapeBrowseResult.
        /// </summary>
        bool BrowseTape(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions, out ArrayList results);

        /// <summary>
        ///     Browses a tape with the given storage device type and configuration.
        /// </summary>
        bool BrowseTape(StorageDeviceProvider storageProvider, Hashtable storageConfigOptions,
                        out TapeBrowseResult result);

        //Client wide stuff

        /// <summary>
        ///     Licenses a server.
        /// </summary>
        /// <param name="serverInstance">
        ///     The server to license.
        /// </param>
        /// <param name="licenseKey">
        ///     The license key.
        /// </param>
        /// <param name="result">
        ///     The result of licensing.  Will be an error message if the
        ///     function returns false.
        /// </param>
        /// <returns>
        ///     True if the license was successful, false otherwise.
        /// </returns>
        bool License(string serverInstance, string licenseKey, out string result);

        /// <summary>
        ///     Updates the instance and database lists in the client.
        /// </summary>
        void UpdateInstanceDatabaseLists();

        bool IsFipsEnabled();

        /// <summary>
        /// Gets the list of files to delete for a backup archive.
        /// </summary>
        /// <param name="filename">The file name. This can be a UNC path.</param>
        /// <param name="cutoff">The cutoff date.</param>
        /// <param name="windowsUsername">Windows username for impersonation/credentials. Null or empty if unused.</param>
        /// <param name="windowsPassword">Windows password. Null or empty if unused.</param>
        /// <param name="deleteList">The delete list of files.</param>
        /// <returns>True if successful, otherwise false.</returns>
        bool GetDeleteList(string filename, DateTime cutoff, string windowsUsername, string windowsPassword,
                           out List<string> deleteList);

        bool ListOperationsInProgress();

        /// <summary>
        /// Takes a serverName, unlike the IFilterRemoting method of the same name.
        /// </summary>
        List<MountOperationConfig> GetMountOperationConfigs(string serverName);

        /// <summary>
        /// Same as IFilterRemoting.CreateVirtualDatabaseMountSafe, with a leading serverName added.
        /// </summary>
        bool CreateVirtualDatabaseMountSafe(string serverName, InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn,
                                            out string output, out OperationStatusCode statusCode);

        /// <summary>
        /// The IFilterRemoting Remove, with a leading serverName added.
        /// </summary>
        void Remove(string serverName, string sqlServerName, string databaseName, bool disconnectUsers);

        /// <summary>
        /// The IFilterRemoting SetVdbDescription, with a leading serverName added.
        /// </summary>
        void SetVdbDescription(string serverName, Guid operationId, string desc);

        /// <summary>
        /// Obsolete with error set to true, so any compile-time call fails. The member stays in the
        /// interface, so implementers must still provide it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
        IList<BackupSetHeader> GetBackupSetMetadata(String backupArchiveFilename);

        /// <summary>
        /// Also a compile error to call; use the overload that takes impersonateUser and
        /// credentials.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
        IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> backupArchiveFilenames, bool strict);

        /// <summary>
        /// userName and password default to null. Optional defaults are compiled into callers, so
        /// changing a default takes effect only when callers are rebuilt.
        /// </summary>
        IList<SharedFileSystemEntry> GetRemoteFileSystem(string root, IList<string> filter, string userName = null, string password = null);
        /// <summary>
        /// Takes no credentials, unlike GetRemoteFileSystem.
        /// </summary>
        int GetFileCount(string root, IList<string> filter);
    }
}
