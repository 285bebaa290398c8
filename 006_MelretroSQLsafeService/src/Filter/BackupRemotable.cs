using System;
using System.Collections.Generic;
using System.Reflection;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Extensions;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter {
    /// <summary>
    /// Remoting endpoint for this service. Only virtual database restores, cleanup, file checks,
    /// backup metadata and the filter service settings are served; every other interface member
    /// throws NotSupportedException, so callers must expect that for the rest of the contract.
    /// </summary>
    internal sealed class BackupRemotable : MarshalByRefObject, IBackupRemotable, Shared.Service.Management.Status.IStatusReceiver, IBackupServiceManager {
        /// <summary>
        /// Static so that every remoting instance shares one lock; reads and writes of the
        /// registry-backed filter config are serialized across all calls.
        /// </summary>
        private static readonly object serviceConfigLock = new object();

        public Version GetVersion() {
            return SQLvdbVersion.Current;
        }

        /// <summary>
        /// Perform a restore.
        /// </summary>
        /// <param name="restoreOperationConfig">Restore configuration.</param>
        /// <param name="output">Receives the output of the operation, or the error message if it failed.</param>
        /// <returns>True if the call was successful.</returns>
        public bool Restore(RestoreOperationConfig restoreOperationConfig, out string output) {
            // Each remoted entry point names its thread after the method, so log lines from the
            // remoting thread pool can be told apart.
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            OperationStatusCode statusCode;
            // The status code is discarded; callers that need it use the three-argument overload.
            return Restore(restoreOperationConfig, out output, out statusCode);
        }

        /// <summary>
        /// Perform a restore.
        /// </summary>
        /// <param name="restoreOperationConfig">Restore configuration.</param>
        /// <param name="output">Receives the output of the operation, or the error message if it failed.</param>
        /// <returns>True if the call was successful.</returns>
        public bool Restore(RestoreOperationConfig restoreOperationConfig, out string output, out OperationStatusCode statusCode) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            // Only instant restore configs are handled; any other config type, or null, falls
            // through to NotSupportedException.
            InstantRestoreOperationConfig instantRestoreOperationConfig = restoreOperationConfig as InstantRestoreOperationConfig;
            // Only exceptions from the mount are turned into a false result with Aborted status;
            // the unsupported case is thrown outside this try block.
            try {
                if(instantRestoreOperationConfig != null && instantRestoreOperationConfig.IsVirtualDatabaseOperation) {
                    // A fresh FilterRemoting is created per call, so no state carries over between
                    // restores.
                    return new FilterRemoting().CreateVirtualDatabaseMount(instantRestoreOperationConfig, null, false, out output, out statusCode);
                }
            } catch(Exception e) {
                output = e.Message;
                statusCode = OperationStatusCode.Cancelled;
                return false;
            }
            // Reached for null, non-instant configs, or instant configs that are not virtual
            // database operations.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unmounts any mounted/cached databases for the configured instance Also removes driver filter names.
        /// And aborts any active restore operations (minus this one).
        /// </summary>
        /// <param name="restoreOperationConfig">Restore configuration.</param>
        /// <param name="output">Receives a summary of the cleanup operations performed.</param>
        /// <returns>True if successful.</returns>
        public bool Cleanup(RestoreOperationConfig restoreOperationConfig, out string output) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            InstantRestoreOperationConfig instantRestoreOperationConfig = restoreOperationConfig as InstantRestoreOperationConfig;
            // Cleanup works per instance name, taken only from an instant restore config; other
            // config types throw below.
            if(instantRestoreOperationConfig != null) {
                FilterRemoting filterRemoting = new FilterRemoting();
                filterRemoting.Cleanup(instantRestoreOperationConfig.InstanceName);
                // The output is a fixed string, not a summary of what was cleaned up.
                output = "Done";
                return true;
            }
            throw new NotSupportedException();
        }

        public TestFileAccessResult TestFileAccess(
                                                      OperationType operationTypeUsed,
                                                      string testFilename,
                                                      StorageDevice storageDevice,
                                                      string windowsUsername,
                                                      string windowsPassword,
                                                      int ordinal,
                                                      string databaseName,
                                                      string instanceName)
        {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            return BackupServiceHelper.TestFileAccess(
                                                 operationTypeUsed,
                                                 testFilename,
                                                 storageDevice,
                                                 windowsUsername,
                                                 windowsPassword,
                                                 ordinal,
                                                 databaseName,
                                                 instanceName);
        }

        /// <summary>
        /// Test the existence of a list of filenames. Actual files verified will be <paramref name="backupFilename"/>
        /// followed by the entries in <paramref name="stripedBackupFiles"/>.
        /// </summary>
        /// <param name="backupFilename">Filenames to verify.</param>
        /// <param name="stripedBackupFiles">Addition filenames to verify.</param>
        /// <param name="windowsUsername">Username to use for network operations.</param>
        /// <param name="windowsPassword">Password to use for network operations.</param>
        /// <returns>List of booleans where an entry of "true" denotes a given file exists.</returns>
        public List<bool> TestFileExists(string backupFilename, List<string> stripedBackupFiles, string windowsUsername, string windowsPassword) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            return BackupServiceHelper.TestFileExists(backupFilename, stripedBackupFiles, windowsUsername, windowsPassword);
        }

        public bool IsFipsEnabled() {
            return Shared.Encryption.EncryptionHelper.IsFipsEnabled();
        }

        public bool GetDeleteList(string filename, DateTime cutoff, string windowsUsername, string windowsPassword, out List<string> deleteList) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            // Listing files to delete is not offered by this service; the call still names its
            // thread before it throws.
            throw new NotSupportedException();
        }

        public IList<BackupSetHeader> GetBackupSetMetadata(string backupArchiveFilename, bool impersonateUser, string windowsUsername, string windowsPassword) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            List<BackupSetHeader> result = new List<BackupSetHeader>();
            // strict is always true here; each header is added to the result as its
            // BackupSetHeader base type.
            foreach(BackupSetHeaderWithArchive metadata in GetBackupSetMetadata(new List<string> { backupArchiveFilename }, true, impersonateUser, windowsUsername, windowsPassword)) {
                result.Add(metadata);
            }
            // Wrapped read-only so callers cannot change the returned list.
            return result.AsReadOnly();
        }

        public IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> backupArchiveFilenames, bool strict, bool impersonateUser, string windowsUsername, string windowsPassword) {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            return BackupSetHelper.GetMetadata(backupArchiveFilenames, strict, impersonateUser, windowsUsername, windowsPassword);
        }

        #region IBackupRemotable Members that are not supported
        public void AbortOperation(Guid operationGuid) {
            throw new NotSupportedException();
        }

        public bool Backup(BackupOperationConfig backupOperationConfig, out string output) {
            throw new NotSupportedException();
        }

        public bool Backup(BackupOperationConfig backupOperationConfig, out string output, out OperationStatusCode statusCode) {
            throw new NotSupportedException();
        }

        public bool ObjectRestore(ObjectRestoreOperationConfig restoreOperationConfig, out string output) {
            throw new NotSupportedException();
        }

        public bool ObjectRestore(ObjectRestoreOperationConfig restoreOperationConfig, out string output, out OperationStatusCode statusCode) {
            throw new NotSupportedException();
        }

        public void SubmitOperationBatch(List<OperationConfig> operationConfigs, out SimpleProgressOperationStatus[] initialStatus) {
            throw new NotSupportedException();
        }

        public void SubmitOperationBatch(List<OperationConfig> operationConfigs) {
            throw new NotSupportedException();
        }

        #endregion

        public bool Ping() {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            return true;
        }

        public BackupServiceSystemMetrics GetSystemMetrics() {
            Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            // false is passed to the metrics constructor; its meaning depends on
            // BackupServiceSystemMetrics.
            return new BackupServiceSystemMetrics(false);
        }

        public BackupServiceConfig GetBackupServiceConfig() {
            throw new NotSupportedException();
        }

        public bool SetBackupServiceConfig(BackupServiceConfig serviceConfig) {
            throw new NotSupportedException();
        }

        public FilterServiceConfig GetFilterServiceConfig() {
			Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            FilterServiceConfig filterServiceConfig;
            // The lock keeps a read from overlapping a concurrent SetFilterServiceConfig.
            lock(serviceConfigLock) {
                filterServiceConfig=RegistrySettings.FilterService.FilterServiceConfig;
            }
            return filterServiceConfig;
        }

        public bool SetFilterServiceConfig(FilterServiceConfig serviceConfig) {
			Shared.Service.ServiceHelper.NameRemotingThread(MethodBase.GetCurrentMethod().Name);
            // Null is rejected before the lock so a null config is never written to the registry.
            ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
            bool result;
            lock(serviceConfigLock){
                RegistrySettings.FilterService.FilterServiceConfig=serviceConfig;
                    // Always true once the assignment returns; a failed registry write comes back
                    // as an exception, not false.
                    result=true;
            }
            return result;
        }

        public string GetLicenseData(string completeServerInstanceName) {
            throw new NotSupportedException();
        }

        #region IBackupRemotable Members that are not supported
        public bool TestFileExistsOnTape(System.Collections.Hashtable storageConfigOptions) {
            throw new NotSupportedException();
        }

        public bool GetTsmConfigFileOptions(string configFile, out System.Collections.Hashtable storageConfigOptions) {
            throw new NotSupportedException();
        }

        public BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig operationConfig, out BackupArchiveHeader archiveHeader) {
            throw new NotSupportedException();
        }

        public IList<Shared.Service.Backup.OLR.TableMetadataLite> GetObjectList(string backupArchiveFilename, int backupSetIndex, bool impersonateUser, string windowsUsername, string windowsPassword) {
            throw new NotSupportedException();
        }

        public bool BrowseTape(StorageDeviceProvider storageProvider, System.Collections.Hashtable storageConfigOptions, out System.Collections.ArrayList results) {
            throw new NotSupportedException();
        }

        public bool BrowseTape(StorageDeviceProvider storageProvider, System.Collections.Hashtable storageConfigOptions, out TapeBrowseResult result) {
            throw new NotSupportedException();
        }

        public bool License(string serverInstance, string licenseKey, out string result) {
            throw new NotSupportedException();
        }

        public void UpdateInstanceDatabaseLists() {
            throw new NotSupportedException();
        }

        public bool ListOperationsInProgress() {
            throw new NotSupportedException();
        }
        #endregion

        #region IMountRemotable Members
        public List<MountOperationConfig> GetMountOperationConfigs(string serverName) {
            throw new NotSupportedException();
        }

        public bool CreateVirtualDatabaseMountSafe(string serverName, InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn, out string output,out OperationStatusCode statusCode) {
            throw new NotSupportedException();
        }

        public void Remove(string serverName, string sqlServerName, string databaseName, bool disconnectUsers) {
            throw new NotSupportedException();
        }
        #endregion

        #region IBackupRemotable Members that are not supported
        public IList<BackupSetHeader> GetBackupSetMetadata(string backupArchiveFilename) {
            throw new NotSupportedException();
        }

        public IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> backupArchiveFilenames, bool strict) {
            throw new NotSupportedException();
        }

        public SimpleProgressOperationStatus[] QueryOperationStatus(IEnumerable<Guid> operationGuids, TimeSpan wait) {
            throw new NotSupportedException();
        }

        public SimpleProgressOperationStatus[] QueryOperationStatus(TimeSpan wait) {
            throw new NotSupportedException();
        }

        public void ReceiveStatus(OperationStatus status) {
            throw new NotSupportedException();
        }

        public void ReceiveStatus(IList<OperationStatus> statuses) {
            throw new NotSupportedException();
        }

        #endregion

        #region IPolicyService Members

        public void EnableDisableFilterSubsystem(bool enable, out IList<string> messages) {

            throw new NotSupportedException();
        }

        public bool AddCustomPolicy(Shared.Application.Policy.SqlSafeAgentPolicyInfo policyModel, string policyDataFileLocation, out IList<string> messages) {
            throw new NotSupportedException();
        }

        public bool DeleteCustomPolicy(Shared.Application.Policy.SqlSafeAgentPolicyInfo policyModel, string policyDataFileLocation, out IList<string> messages) {
            throw new NotSupportedException();
        }

        public bool ExecuteInstantCustomPolicy(Shared.Application.Policy.SqlSafeAgentPolicyInfo policyModel, out IList<string> messages) {
            throw new NotSupportedException();
        }

        public Shared.Application.Policy.SqlSafeAgentPolicyInfo ReadCustomPolicy(string fileName, out IList<string> messages) {
            throw new NotSupportedException();
        }

        public bool CheckDirectoryExists(string filePath, out IList<string> messages) {
            throw new NotSupportedException();
        }


        public bool CreateDirectory(string filePath, out IList<string> messages) {
            throw new NotSupportedException();
        }


        public bool DeleteFilefromAgent(List<string> fileNames, out IList<string> messages) {
            throw new NotSupportedException();
        }

        #endregion
    }
}
