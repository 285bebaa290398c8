/*
 * Base class for native SQL Server backup and restore operations. It holds a per-instance SMO
 * connection and credential, lists a database's files, and creates server credentials for Azure or
 * bucket-style cloud storage. A static counter dictionary is shared by all instances and keyed by
 * server and credential name. It lets every operation that uses a credential created here register
 * that use, and only the last to finish drops it. All credential methods lock the same static
 * object. InitServer must run first, because UpdateDataFileList and ClearCredentials read
 * TargetServer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using SQLSafeCloud.Cloud;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public class NativeBackupRestoreCreatorBase
    {
        #region  PROTECTED METHODS

        /// <summary>
        /// Requires InitServer to have set TargetServer. Data files are listed filegroup by
        /// filegroup, then log files follow with an empty filegroup name, since log files belong to
        /// no filegroup.
        /// </summary>
        protected List<DatabaseFile> UpdateDataFileList(string databaseName)
        {
            var fileList = new List<DatabaseFile>();
            var database = TargetServer.Databases[databaseName];
            foreach (FileGroup filegroup in database.FileGroups)
            {
                foreach (DataFile datafile in filegroup.Files)
                {
                    fileList.Add(new DatabaseFile(filegroup.Name, datafile.Name, datafile.FileName, DatabaseFileType.Data));
                }
            }
            foreach (LogFile logfile in database.LogFiles)
            {
                fileList.Add(new DatabaseFile(String.Empty, logfile.Name, logfile.FileName, DatabaseFileType.Log));
            }
            return fileList;
        }

        protected void InitServer(OperationConfig config)
        {
            // A non-empty username selects SQL authentication with the given password. Otherwise
            // the connection is built from the server name alone.
            TargetServer = !string.IsNullOrEmpty(config.SqlServerUsername) ? new Server(new ServerConnection(config.SqlServerName, config.SqlServerUsername, config.SqlServerPassword)) : new Server(config.SqlServerName);

            // Applies the registry-configured timeout to every statement run through this
            // connection, such as the backup or restore commands.
            TargetServer.ConnectionContext.StatementTimeout = RegistrySettings.NativeStatementTimeout;
        }

        /// <summary>
        /// Picks the credential style by SQL Server major version. Below 13 it makes a key-based
        /// credential named after the storage account. At 13 or above it makes a shared access
        /// signature credential named after the container URL. Either way it returns the server's
        /// credential and records one more use of it.
        /// </summary>
        protected Credential CreateCredentials(Server server, AzureConfig config)
        {
            lock (CredsSyncObjeck)
            {
                var locationCredential = string.Empty;
                if (server.VersionMajor < 13)
                {
                    locationCredential = config.StorageAccount;
                    if (!server.Credentials.Contains(config.StorageAccount))
                    {
                        var credential = new Credential(server, config.StorageAccount);
                        // The collection is reloaded and checked again, so a credential that
                        // appeared after it was first loaded is found instead of being created a
                        // second time.
                        server.Refresh();
                        if (!server.Credentials.Contains(config.StorageAccount))
                        {
                            credential.Create(config.StorageAccount, config.AccessKey);
                            var credsKey = GetCreateCredsName(server.Name, credential.Name);
                            // The count starts at 0 only when this class created the credential
                            // itself, and UpdateCreatedCredentials below raises it to 1. A credential
                            // that was already on the server has no entry, so ClearCredentials never
                            // drops it.
                            CreatedCreds.AddOrUpdate(credsKey, k => 0, (k, v) => 0);
                        }
                    }
                }
                else
                {
                   
                    // The full name is kept so it can be restored below. Only the first path
                    // segment is used to resolve the container, for example "backups/daily"
                    // becomes "backups".
                    var containerName = config.ContainerName;
                    config.ContainerName = config.ContainerName.Split('/')[0];

                    var container = AzureHelper.GetBlobContainer(config);

                    // The token allows read, add, create, write, delete and list, and it expires
                    // 24 hours after this call.
                    var sasToken = container.GetSharedAccessSignature(new Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPolicy
                                {
                                    Permissions = Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.Read |
                                                  Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.Add |
                                                  Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.Create |
                                                  Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.Write |
                                                  Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.Delete |
                                                  Microsoft.WindowsAzure.Storage.Blob.SharedAccessBlobPermissions.List,
                                    SharedAccessExpiryTime = DateTime.UtcNow.AddHours(24)

                                });

                    var sectorType = "core.windows.net";
                    // Any casing of "government" switches the endpoint to the US government cloud
                    // suffix. Any other value keeps the public one.
                    if (string.Equals("government", config.SectorType, StringComparison.OrdinalIgnoreCase))
                        sectorType = "core.usgovcloudapi.net";

                    var uriCreds = string.Format("https://{0}.blob.{1}/{2}", config.StorageAccount.ToLower(),
                                                 sectorType, config.ContainerName.Split('/')[0].ToLower());

                    locationCredential = uriCreds;

                    var credential = new Credential(server, uriCreds.ToLower());
                    Credential existingCredential = null;
                    try
                    {
                        // Any failure during the lookup is swallowed and treated as if no
                        // credential exists, so a new one is created.
                        server.Credentials.Refresh();

                        // Only the credential for this container is looked up. If it exists it is
                        // given the new token in place, and other credentials are left untouched.
                        existingCredential = server.Credentials[uriCreds.ToLower()];

                    }
                    catch (Exception)
                    { }
                    if (existingCredential != null)
                        existingCredential.Alter("SHARED ACCESS SIGNATURE", sasToken.Replace("?", string.Empty));
                    else
                        credential.Create("SHARED ACCESS SIGNATURE", sasToken.Replace("?", string.Empty));
                    config.ContainerName = containerName;
                }

                // Holds the account name on the key path or the container URL on the token path.
                // Because the token path never adds a counter entry, the count update below has no
                // effect for those credentials.
                var serverCredential = server.Credentials[locationCredential];
                // This runs after any first-time add, so a credential created here ends at a count
                // of 1, and each later call adds 1. Only keys that already exist are incremented.
                UpdateCreatedCredentials(server.Name, serverCredential.Name);
                return serverCredential;
            }
        }

        /// <summary>
        /// Works like the key-based Azure path, except the credential is named after the bucket and
        /// uses the access key as its secret.
        /// </summary>
        protected Credential CreateCredentials(Server server, CloudConfig config)
        {
            lock (CredsSyncObjeck)
            {
                if (!server.Credentials.Contains(config.BucketName))
                {

                    var credential = new Credential(server, config.BucketName);
                    server.Refresh();
                    if (!server.Credentials.Contains(config.BucketName))
                    {
                        credential.Create(config.BucketName, config.AccessKey);
                        var credsKey = GetCreateCredsName(server.Name, credential.Name);

                        CreatedCreds.AddOrUpdate(credsKey, k => 0, (k, v) => 0);
                    }

                }
                var serverCredential = server.Credentials[config.BucketName];
                UpdateCreatedCredentials(server.Name, serverCredential.Name);
                return serverCredential;
            }
        }

        /// <summary>
        /// Counterpart to CreateCredentials; it needs TargetServer and Creds to be set. For
        /// example, two operations leave a count of 2. The first call lowers it to 1, and the
        /// second call drops the credential. Credentials without an entry are never dropped.
        /// </summary>
        protected void ClearCredentials()
        {
            lock (CredsSyncObjeck)
            {
                var credsKey = GetCreateCredsName(TargetServer.Name, Creds.Name);
                var backupsUseCreds = 0;
                if (CreatedCreds.TryGetValue(credsKey, out backupsUseCreds))
                {
                    if (backupsUseCreds <= 1)
                        Creds.Drop();
                    else
                        CreatedCreds[credsKey] -= 1;
                }
            }
        }

        /// <summary>
        /// Does not lock on its own; both callers already hold the sync lock, and that lock also
        /// keeps the read-and-add on the dictionary value safe.
        /// </summary>
        private static void UpdateCreatedCredentials(string server, string serverCredential)
        {
            var key = GetCreateCredsName(server, serverCredential);
            if (CreatedCreds.ContainsKey(key))
                CreatedCreds[key] += 1;
        }

        protected static string GetCreateCredsName(string serverName, string serverCredentialName)
        {
            // For example, server "SRV1" and credential "bucket1" give the key "SRV1_bucket1".
            return string.Format("{0}_{1}", serverName, serverCredentialName);
        }

        /// <summary>
        /// True only for the four filesystem destination types; every other destination returns
        /// false.
        /// </summary>
        protected virtual bool IsLocalFileSystem(OperationConfig config)
        {
            return config.BackupDestinationType == BackupDestinationType.FilesystemSingle ||
                   config.BackupDestinationType == BackupDestinationType.FilesystemDataDomain ||
                   config.BackupDestinationType == BackupDestinationType.FilesystemMirrored ||
                   config.BackupDestinationType == BackupDestinationType.FilesystemStriped;
        }

        protected virtual bool IsCloud(OperationConfig config)
        {
            return config.BackupDestinationType == BackupDestinationType.Cloud;
        }

        /// <summary>
        /// Virtual so subclasses can supply their own converter built from the same predicate and
        /// updater pair.
        /// </summary>
        protected virtual BackupConverter<OperationConfig, BackupRestoreBase> CreateConverter(
            Func<OperationConfig, bool> predicate, Action<OperationConfig, BackupRestoreBase> updater)
        {
            return new BackupConverter<OperationConfig, BackupRestoreBase>(predicate, updater);
        }

        #endregion

        #region  PROTECTED FIELDS
        
        /// <summary>
        /// Static, so every operation in the process shares one set of counts per server and
        /// credential pair.
        /// </summary>
        protected static ConcurrentDictionary<String, int> CreatedCreds = new ConcurrentDictionary<String, int>();
        /// <summary>
        /// Guards credential creation, counting and dropping across all instances.
        /// </summary>
        protected static object CredsSyncObjeck = new object();

        /// <summary>
        /// Set by InitServer and used for file listing and credential cleanup.
        /// </summary>
        protected Server TargetServer;
        /// <summary>
        /// The credential that ClearCredentials releases for this operation.
        /// </summary>
        protected Credential Creds;

        #endregion
    }
}
