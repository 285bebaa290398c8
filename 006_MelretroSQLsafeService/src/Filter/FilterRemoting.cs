using System;
using System.Data;
using System.IO;
using System.Collections.Generic;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter
{
	internal sealed partial class FilterRemoting : MarshalByRefObject, IFilterRemoting
    {
        #region Operations...

        public void StartInstantRestore(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, out string output, out OperationStatusCode statusCode)
        {
            ServiceHelper.NameRemotingThread("StartInstantRestore");
            try
            {
                OperationManager.BeginQuery();

                // Always thrown. The BeginQuery above is still paired with EndQuery in the
                // finally, so every call leaves the query count balanced.
                throw new NotSupportedException("SQL virtual database does not support Instant Restore.");
            }
            catch (Exception ex)
            {
                // log it...
                Logger.DebugFormat("StartInstantRestore for {0} failed with error: {1}", restoreConfig.DatabaseName, ex.Message);
                // rethrow it... we need to pass the error to the service caller...
                throw ex;
            }
            finally
            {
                OperationManager.EndQuery();
            }
        }

        public bool CreateVirtualDatabaseMount(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode)
        {
            ServiceHelper.NameRemotingThread("CreateVirtualDatabaseMount");
            try
            {
                OperationManager.BeginQuery();

                // A caller may omit the engine config. It is then built from the restore config
                // plus the backup service's registry settings.
                if (engineConfig == null)
                    engineConfig = new EngineOperationConfig(restoreConfig, RegistrySettings.BackupService.BackupServiceConfig);

                MountOperation.StartMount(restoreConfig, engineConfig, fastReturn, out output, out statusCode);
                // Returns false only for these three codes. Any other status, including one still
                // in progress when fastReturn is set, counts as success, and callers read
                // statusCode for detail.
                return statusCode != OperationStatusCode.InsufficientSpaceInDestinationFolder &&
                    statusCode != OperationStatusCode.Error &&
                    statusCode != OperationStatusCode.LicenseExpired;
            }
            catch (Exception ex)
            {
                // log it...
                Logger.DebugFormat("CreateVirtualDatabaseMount for {0} failed with error: {1}", restoreConfig.DatabaseName, ex.Message);
                // rethrow it... we need to pass the error to the service caller...
                throw ex;
            }
            finally
            {
                OperationManager.EndQuery();
            }
        }

        /// <summary>
        /// Same flow as CreateVirtualDatabaseMount, but calls StartMountSafe. The thread is named
        /// the same, so the two cannot be told apart by thread name in logs.
        /// </summary>
        public bool CreateVirtualDatabaseMountSafe(InstantRestoreOperationConfig restoreConfig, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode)
        {
            ServiceHelper.NameRemotingThread("CreateVirtualDatabaseMount");
            try
            {
                OperationManager.BeginQuery();

                if (engineConfig == null)
                    engineConfig = new EngineOperationConfig(restoreConfig, RegistrySettings.BackupService.BackupServiceConfig);

                MountOperation.StartMountSafe(restoreConfig, engineConfig, fastReturn, out output, out statusCode);
                return statusCode != OperationStatusCode.InsufficientSpaceInDestinationFolder &&
                    statusCode != OperationStatusCode.Error &&
                    statusCode != OperationStatusCode.LicenseExpired;
            }
            catch (Exception ex)
            {
                // log it...
                Logger.DebugFormat("CreateVirtualDatabaseMount for {0} failed with error: {1}", restoreConfig.DatabaseName, ex.Message);
                // rethrow it... we need to pass the error to the service caller...
                throw ex;
            }
            finally
            {
                OperationManager.EndQuery();
            }
        }

        public void AbortOperation(Guid operationGuid)
        {
            ServiceHelper.NameRemotingThread("AbortOperation");
            try
            {
                IRestartableOperation operation = OperationManager.GetOperation(operationGuid);
                // An unknown or already finished GUID is ignored without error, so a repeated
                // abort is harmless.
                if (operation != null)
                {
                    operation.Cancel();
                }
            }
            catch (Exception ex)
            {
                // log it...
                string message = Logger.IsEnabled(DebugFlag.ServiceLevel2) ? ex.ToString() : ex.Message;

                Logger.DebugFormat("An error occurred while attempting to cancel an operation: {0}", message);
                // rethrow it... it's supposed to be thrown...
                throw;
            }
        }

        public void AbortOperation(string sqlServerName, string databaseName)
        {
            ServiceHelper.NameRemotingThread("AbortOperation");
            try
            {
                // Looks the operation up by server and database instead of GUID. A missing match
                // is a no-op.
                IRestartableOperation operation = OperationManager.GetOperation(sqlServerName, databaseName);
                if (operation != null)
                {
                    operation.Cancel();
                }
            }
            catch (Exception ex)
            {
                // log it...
                string message = Logger.IsEnabled(DebugFlag.ServiceLevel2) ? ex.ToString() : ex.Message;

                Logger.DebugFormat("An error occurred while attempting to cancel an operation: {0}", message);
                // rethrow it... it's supposed to be thrown...
                throw;
            }
        }

        public void GetHydrationStatus(Guid operationGuid, out string output, out OperationStatusCode statusCode)
        {
            ServiceHelper.NameRemotingThread("GetHydrationStatus");
            try
            {
                // Always throws. The catch logs the exception and rethrows it unchanged to the
                // remoting caller.
                throw new NotSupportedException("Instant Restore is not supported.");
            }
            catch(Exception ex)
            {
                // log it...
                string message = Logger.IsEnabled(DebugFlag.ServiceLevel2) ? ex.ToString() : ex.Message;

                Logger.DebugFormat("An error occurred while waiting for hydration operation to complete: {0}", message);
                // rethrow it... it's supposed to be thrown...
                throw;
            }
        }

        #endregion Operations...

        #region MRUD...

        public void Mount(string sqlServerName, string metadataPath)
        {
            ServiceHelper.NameRemotingThread("Mount");
            // The registry is written and operations reloaded only when the base location is
            // accepted. A rejected path leaves the stored location as it was.
            if (OperationManager.SetMetadataBaseLocation(sqlServerName, metadataPath))
            {
                RegistrySettings.FilterService.SetMetadataLocation(sqlServerName, metadataPath);
                OperationManager.LoadOperations<MountOperation>();
            }
        }

        public void Dismount(string sqlServerName)
        {
            ServiceHelper.NameRemotingThread("Dismount");
            // The in-memory location is cleared before the registry and before unloading, so
            // nothing reloads from the old path while unloading runs.
            OperationManager.SetMetadataBaseLocation(sqlServerName, null);
            RegistrySettings.FilterService.SetMetadataLocation(sqlServerName, (string)null);
            OperationManager.UnloadOperations(sqlServerName);
        }

        public void Cleanup(string sqlServerName)
        {
            ServiceHelper.NameRemotingThread("Cleanup");
            // Loads all three cleanup operation types regardless of server; sqlServerName is not
            // used.
            OperationManager.LoadOperations<CleanupCMapOperation>();
            OperationManager.LoadOperations<CleanupEMapOperation>();
            OperationManager.LoadOperations<CleanupBMapOperation>();
        }

        /// <summary>
        /// The same cleanup as the backup remoting endpoint's.
        /// </summary>
        public bool Cleanup(RestoreOperationConfig restoreOperationConfig, out string output)
        {
            return new BackupRemotable().Cleanup(restoreOperationConfig, out output);
        }

        public bool VDBCleanup(RestoreOperationConfig restoreOperationConfig, out string output)
        {
            return new BackupRemotable().VDBCleanup(restoreOperationConfig, out output);
        }

        /// <summary>
        /// Builds the list in three passes: clone every mount config, refresh the live status of
        /// mounted ones per server, then drop mounts whose database is gone. Cached failures are
        /// appended last.
        /// </summary>
        public List<MountOperationConfig> GetMountOperationConfigs()
        {
            ServiceHelper.NameRemotingThread("GetMountOperationConfigs");
            // get the list to return...
            List<MountOperationConfig> list = new List<MountOperationConfig>();
            // a place to stash the config for mounted databases...
            Dictionary<string,List<MountOperationConfig>> servers = new Dictionary<string,List<MountOperationConfig>>();

            foreach (IRestartableOperation op in OperationManager.GetOperations())
            {
                if (op is MountOperation)
                {
                    // clone this so we don't mess up the engine's instance...
                    MountOperationConfig config = ArgumentHelper.Clone<MountOperationConfig>(((MountOperation)op).OperationConfig);
                    // Only Mounted configs are grouped for the live check. Every config is still
                    // returned, whatever its status.
                    switch (config.MountStatusCode.Value)
                    {
                        case MountedDatabaseStatusCode.Online:
                            // stash it...
                            if (!servers.ContainsKey(config.InstanceName))
                                servers[config.InstanceName] = new List<MountOperationConfig>();
                            // stash the mounted databases per server for later status check...
                            servers[config.InstanceName].Add(config);
                            break;
                    }
                    list.Add(config);
                }
            }

            // remote server access...
            foreach (string server in servers.Keys)
            {
                // NOTE: can't use EnumerateMountedDatabases because that uses sp_configure for hosted databases...
                // so... we have our own method...
                SqlServerHelper.UpdateMountedDatabaseStatus(servers[server][0].GetConnectionInfo(), servers[server]);
            }

            // Bug 64276: If db was deleted via MMC, the filter service must delete it...
            bool fDidRemove = false;
            foreach (MountOperationConfig m in list)
            {
                // Only these three states can mean the database was removed outside the service. A
                // Mounted database is never dropped from the list here.
                if (
                    m.MountStatusCode.Value == MountedDatabaseStatusCode.FilterDriverLostBetweenOperations ||
                    m.MountStatusCode.Value == MountedDatabaseStatusCode.Unmounted || 
                    m.MountStatusCode.Value == MountedDatabaseStatusCode.FilterDriverInvalidDatabase
                    )
                {
                    // Uses a fresh connection to master for each config, and reaches this check
                    // only for the three states above.
                    if (!SqlServerHelper.DatabaseExists(m.GetConnectionInfo(), m.DatabaseName))
					{
						try
                        {
                            // Unregistration failures are swallowed, so a stale or missing
                            // operation cannot stop the database being flagged as deleted.
                            OperationManager.UnregisterOperation(OperationManager.GetOperation(m.OperationGuid));
                        }
                        catch
                        { }

                        m.DatabaseWasDeleted = true;
						fDidRemove = true;
					}
				}
			}

            // Removes flagged entries after the loop ends, because removing them during the
            // foreach would break the enumeration.
            if (fDidRemove)
				list.RemoveAll(delegate(MountOperationConfig item) { return item.DatabaseWasDeleted; });


            // BUG 39212: if it's a failed operation, the question is if it's a one time error or
            // if it is a configuration error (such as when it can't create on the cleanup because the
            // drive letter is out of range).  If it's a failed operation, we don't clear the recoverability
            // status when the connection is closed OR when the mount point is unmounted.  Keep it steady.
            // We want to only show those items that were actually completing or failed, other completed
            // operations our current information stands alone if there is not a valid way to get the same information.
            List<MountOperationConfig> completed = new List<MountOperationConfig>();
            ListHelper.ForEach(OperationManager.GetCompletionCookies(), delegate(CompletionCookie cookie)
                {
                    MountOperationConfig config = cookie.Tag as MountOperationConfig;
                    // A cookie is skipped when a live entry already exists for the same instance
                    // and database. The comparison is ordinal and case-sensitive.
                    if (config != null && !ListHelper.Exists(list, delegate(MountOperationConfig m) { return m.InstanceName.Equals(cookie.Cookie.InstanceName) && m.DatabaseName.Equals(cookie.Cookie.DatabaseName); }))
                    {
                        Logger.DebugFormat("Adding failed operation: {0}, Status = {1}", config.DatabaseName, config.StatusCode);
                        // BUG 39327: only show those operations that are failures.  Other completion types should not be shown...
                        if (config.StatusCode.Value == OperationStatusCode.Error)
                        {
                            // BUG 42266: duplicates can show up because cached completion failures aren't cleared when the database is recovered.
                            // the engine gets created on subsequent failures.  To stop the UI from getting confused with the duplicates, we need
                            // to weed them out here.
                            int index = completed.FindIndex(delegate(MountOperationConfig m) { return config.InstanceName.Equals(m.InstanceName) && config.DatabaseName.Equals(m.DatabaseName); });
                            // Keeps one entry per instance and database. For example, two failed
                            // cookies for the same server and database leave only the later one.
                            if (index == -1)
                                completed.Add(config);
                            else
                                completed[index] = config;
                        }
                    }
                });

            // BUG 31542: because of the cleanup operation, we need to preserve the order with these status as the last items...
            list.AddRange(completed);

            return list;
        }

        public void Remove(string sqlServerName, string databaseName, bool disconnectUsers)
        {
            ServiceHelper.NameRemotingThread("Remove");
            // The cached completion cookie is cleared before the drop, so a stale failure for this
            // database no longer shows in GetMountOperationConfigs.
            OperationManager.RemoveCompletionCookie(new DatabaseCookie(sqlServerName, databaseName, OperationManager.IsServerCaseSensitive(sqlServerName)));

            SqlServerConnectionInfo info = new SqlServerConnectionInfo(sqlServerName, "master");

            // The existence check runs inside the single-user scope, so a database that is already
            // gone is skipped rather than failing the drop.
            SqlServerHelper.ExecuteAsSingleUser(info, databaseName, disconnectUsers, delegate(System.Data.SqlClient.SqlConnection c)
                {
                    if (SqlServerHelper.DatabaseExists(c, databaseName))
                    {
                        SqlServerHelper.DropDatabase(c, databaseName);
                    }
                });
        }

        #endregion MRUD...

        #region Additional Exposed Methods...

        public string GetMetadataFolder(string sqlServerName)
        {
            ServiceHelper.NameRemotingThread("GetMetadataFolder");
            return OperationManager.GetMetadataBaseLocation(sqlServerName);
        }

        public DataTable GetServers()
        {
            ServiceHelper.NameRemotingThread("GetServers");
            SqlServerInstanceInfo[] instances = SqlServerHelper.GetLocalServerInstances();

            DataTable table = new DataTable();
            table.Columns.Add(new DataColumn("InstanceName"));

            foreach (SqlServerInstanceInfo instance in instances)
            {
                // avoid this silliness...
                if (!String.IsNullOrEmpty(instance.SqlServerName))
                {
                    table.Rows.Add(instance.SqlServerName);
                }
            }

            return table;
        }

        public string GetTraceLogFolder()
        {
            ServiceHelper.NameRemotingThread("GetTraceLogFolder");
            // The log folder is always the "Log" subfolder of the shared path, whether or not it
            // exists.
            return System.IO.Path.Combine(RegistrySettings.SharedPath, "Log");
        }

        #endregion Additional Exposed Methods...
    }
}
