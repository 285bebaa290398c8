/*
 * Remote contract for virtual-database and instant-restore work: creating restores and mounts,
 * tracking and aborting them, managing mounted metadata per SQL Server name, and cleaning up
 * afterwards. Most calls report results through out parameters holding output text and an
 * OperationStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
    public interface IFilterRemoting
    {
        void StartInstantRestore(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, out string output, out OperationStatusCode statusCode);
        bool CreateVirtualDatabaseMount(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode);

        /// <summary>
        /// This method is used for MountSafe operations only.
        /// </summary>
        bool CreateVirtualDatabaseMountSafe(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode);

        /// <summary>
        /// The abort overloads identify the operation either by GUID or by SQL Server and database
        /// name.
        /// </summary>
        void AbortOperation(Guid operationGuid);
        void AbortOperation(string sqlServerName, string databaseName);
        /// <summary>
        /// Hydration progress is polled by operation GUID and comes back only through out
        /// parameters.
        /// </summary>
        void GetHydrationStatus(Guid operationGuid, out string output, out OperationStatusCode statusCode);
        void Mount(string sqlServerName, string metadataPath);
        void Dismount(string sqlServerName);
        List<MountOperationConfig> GetMountOperationConfigs();
        void Remove(string sqlServerName, string databaseName, bool disconnectUsers);
        string GetMetadataFolder(string sqlServerName);
        DataTable GetServers();
        string GetTraceLogFolder();
        void SetVdbDescription(Guid operationId, string desc);
        bool AllowLicenseDeactivate();
        bool Cleanup(RestoreOperationConfig restoreOperationConfig, out string output);
        bool VDBCleanup(RestoreOperationConfig restoreOperationConfig, out string output);
    }
}
