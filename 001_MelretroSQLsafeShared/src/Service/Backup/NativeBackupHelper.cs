/*
 * Reads the headers of native SQL Server backups from a disk file or an Azure blob by running
 * RESTORE LABELONLY, HEADERONLY and FILELISTONLY on a SQL Server connection. The public overloads
 * build the FROM source text and pass it to GetBackupSetHeaderBase, which reads the media label,
 * creates a header for each backup set and fills each header's file list through FillBackupFiles.
 * For Azure, a server credential is created first. Above major version 12 this is a SAS credential
 * named after the container URL, dropped and recreated under a static lock. Otherwise it is a
 * randomly named key credential.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.WindowsAzure.Storage.Blob;
using SQLSafeCloud.Cloud;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public static class NativeBackupHelper
    {
        /// <summary>
        /// Maps the numeric BackupType column of RESTORE HEADERONLY to the product's type; any
        /// other code throws KeyNotFoundException while headers are read.
        /// </summary>
        private static readonly Dictionary<int, BackupType> BackupTypes = new Dictionary<int, BackupType>
            {
                {1, BackupType.Full},
                {2, BackupType.Log},
                {4, BackupType.File},
                {5, BackupType.Differential},
            };

        /// <summary>
        /// Maps the one-letter Type column of RESTORE FILELISTONLY; a letter that is not listed
        /// throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, DatabaseFileType> FileTypes = new Dictionary<string, DatabaseFileType>
            {
                {"D", DatabaseFileType.Data},
                {"L", DatabaseFileType.Log},
                {"F", DatabaseFileType.FullTextCatalog},
                {"S", DatabaseFileType.Filestream},
            };

        private const string RestoreFileList = "RESTORE FILELISTONLY FROM {0}";
        private const string RestoreHeader = "RESTORE HEADERONLY FROM {0}";
        private const string RestoreLabel = "RESTORE LABELONLY FROM {0}";
        /// <summary>
        /// The {0} here and in the URL forms sits inside quotes, so callers pass it through
        /// EscapeSqlLiteral first.
        /// </summary>
        private const string DiscSource = "DISK = '{0}'";
        /// <summary>
        /// This key-credential form names the credential inside the FROM clause.
        /// GetBackupSetHeaderBase looks for this exact text to join the FILE option with ','
        /// instead of ' WITH'.
        /// </summary>
        private const string AzureSource = "URL = '{0}' WITH CREDENTIAL = '{1}'";
        private const string AzureBlockBlobSource = "URL = '{0}'";
        /// <summary>
        /// The credential name is bracketed by QuoteSqlIdentifier, and the identity and secret are
        /// quoted literals.
        /// </summary>
        private const string CreateCreds = "CREATE CREDENTIAL {0} WITH IDENTITY = '{1}', SECRET = '{2}'";
        private const string DropCreds = "DROP CREDENTIAL {0}";

        /// <summary>
        /// Held from the drop of the fixed-name shared access signature credential to the end of
        /// the read through it, so calls at the same time do not drop it under each other.
        /// </summary>
        private static readonly object SasCredentialLock = new object();

        /// <summary>
        /// Doubles single quotes so that the value can sit inside '...', e.g. O'Brien becomes
        /// O''Brien. Null stays null, which string.Format renders as empty text.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private static string QuoteSqlIdentifier(string value)
        {
            // For example, a]b becomes [a]]b], and null becomes [].
            return "[" + (value ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Runs all three RESTORE queries on one connection. The label query fills a single
        /// BackupArchiveHeader that every header shares; if it returns several rows, the last row's
        /// values remain.
        /// </summary>
        private static IList<BackupSetHeaderWithArchive> GetBackupSetHeaderBase(SqlServerConnectionInfo connectionInfo, string source, string file)
        {
            try
            {
                var result = new List<BackupSetHeaderWithArchive>();

                using (var connection = SqlServerHelper.OpenConnection(connectionInfo))
                {
                    var archive = new BackupArchiveHeader(SqlServerHelper.GetSqlVDIVersion());

                    var queryHeader = string.Format(RestoreHeader, source);
                    var queryLabel = string.Format(RestoreLabel, source);
                    Logger.DebugFormat("GetBackupSetHeaderBase: try read label. Command: {0}", queryLabel);
                    using (var dataReader = SqlServerHelper.ExecuteQueryR(connection, 120, queryLabel))
                    {
                        while (dataReader.Read())
                        {
                            archive.StripeSet = SqlServerHelper.GetColumnValue<Guid>("MediaSetId", dataReader);
                            archive.NumberOfStripeChildren = SqlServerHelper.GetColumnValue<Int32>("FamilyCount", dataReader);
                            archive.StripeFileNumber = SqlServerHelper.GetColumnValue<Int32>("FamilySequenceNumber", dataReader);
                            // IsNative on the archive is set only when a label row was actually
                            // read.
                            archive.IsNative = true;
                        }
                    }


                    Logger.DebugFormat("GetBackupSetHeaderBase: try read header. Command: {0}", queryHeader);
                    using (var dataReader = SqlServerHelper.ExecuteQueryR(connection, 120, queryHeader))
                    {
                        while (dataReader.Read())
                        {
                            // One header is made per row, that is, per backup set on the media.
                            // Its StripeSet is copied from the label read above, and the
                            // encryption type is recorded as None.
                            var backupSetHeader = new BackupSetHeader
                                {
                                    BackupSetDescription = SqlServerHelper.GetColumnValue<String>("BackupDescription", dataReader),
                                    BackupSetGuid = SqlServerHelper.GetColumnValue<Guid>("BackupSetGUID", dataReader),
                                    BackupSetIndex = SqlServerHelper.GetColumnValue<short>("Position", dataReader),
                                    BackupSetName = SqlServerHelper.GetColumnValue<String>("BackupName", dataReader),
                                    BackupType = BackupTypes[SqlServerHelper.GetColumnValue<byte>("BackupType", dataReader)],
                                    Database = SqlServerHelper.GetColumnValue<String>("DatabaseName", dataReader),
                                    Username = SqlServerHelper.GetColumnValue<String>("UserName", dataReader),
                                    StartTime = SqlServerHelper.GetColumnValue<DateTime>("BackupStartDate", dataReader),
                                    ServerInstanceName = SqlServerHelper.GetColumnValue<String>("ServerName", dataReader),
                                    StripeSet = archive.StripeSet,
                                    EncryptionTypeUsed = EncryptionType.None,
                                    IsNative = true
                                };

                            // Each header gets the file name that was passed in and the same
                            // shared archive object.
                            var result1 = new BackupSetHeaderWithArchive(file, backupSetHeader, archive);
                            result.Add(result1);
                        }
                    }

                    // File lists are read after the header reader is disposed, on the same
                    // connection. " FILE = @position" is appended with " WITH" for disk and SAS
                    // sources, e.g. DISK = 'x.bak' WITH FILE = @position. It is appended with ","
                    // when the source already contains WITH CREDENTIAL, e.g. URL = 'u' WITH
                    // CREDENTIAL = 'c', FILE = @position.
                    result.ForEach(header => FillBackupFiles(connection, header, string.Format("{0}{1} FILE = @position", source, source.StartsWith("URL") && source.Contains("' WITH CREDENTIAL = '") ? "," : " WITH")));
                }

                return result;
            }
            catch (Exception ex)
            {
                // The exception is logged at debug level and rethrown unchanged.
                Logger.Debug(ex);
                throw;
            }
        }

        /// <summary>
        /// Adds the file list to the given header. The FROM clause names the header's position in
        /// the parameter @position, so every backup set gets its own file list.
        /// </summary>
        private static void FillBackupFiles(SqlConnection connection, BackupSetHeader backupSetHeader, string filename)
        {
            var query = string.Format(RestoreFileList, filename);
            try
            {
                Logger.DebugFormat("FillBackupFiles: try read file list. Command: {0}", query);
                // The header's BackupSetIndex, taken from the Position column, is sent as a typed
                // Int parameter rather than written into the query text.
                using (var dataReader = SqlServerHelper.ExecuteQueryR(connection, 120, query, SqlServerHelper.NewParameter("@position", SqlDbType.Int, backupSetHeader.BackupSetIndex)))
                {
                    while (dataReader.Read())
                    {
                        // File group name may be empty for log files even when backed up from mssql8
                        var filegroupName = SqlServerHelper.GetColumnValue<string>("FileGroupName", dataReader);
                        var logicalname = SqlServerHelper.GetColumnValue<String>("LogicalName", dataReader);
                        var physicalname = SqlServerHelper.GetColumnValue<String>("PhysicalName", dataReader);
                        var type = FileTypes[SqlServerHelper.GetColumnValue<String>("Type", dataReader)];

                        var backupFile = new DatabaseFile(filegroupName, logicalname, physicalname, type);
                        backupSetHeader.DatabaseFiles.Add(backupFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so one bad set fails the whole header read
                // in GetBackupSetHeaderBase.
                Logger.Debug(ex);
                throw;
            }
        }

        /// <param name="serveName">Name of the db sql Server instance</param>
        /// <param name="file">name of the file stored in the cloud container</param>
        /// <param name="azureConfig">Azure storage container</param>
        /// <param name="instanceName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="securityModel"></param>
        /// <returns></returns>
        public static IList<BackupSetHeaderWithArchive> GetNativeBackupSetHeader(string serveName, string file, AzureConfig azureConfig, string instanceName = null, string userName = null, string password = null, SecurityModel securityModel = SecurityModel.Integrated)
        {
            // The instance is appended only when one is given and serveName has no backslash, e.g.
            // ("HOST","SQL1") gives HOST\SQL1 and ("HOST\SQL1","X") stays HOST\SQL1. The
            // connection targets msdb.
            var fullInstanceName = (string.IsNullOrEmpty(instanceName) || serveName.Contains("\\")) ? serveName : string.Format("{0}\\{1}", serveName, instanceName);
            return GetNativeBackupSetHeader(new SqlServerConnectionInfo(fullInstanceName, "msdb", securityModel, userName, password), file, azureConfig);
        }

        public static IList<BackupSetHeaderWithArchive> GetNativeBackupSetHeader(SqlServerConnectionInfo connInfo, string file, AzureConfig azureConfig)
        {
            Logger.DebugFormat("GetNativeBackupSetHeader: Start reading native backup headers from Azure. Filename: {0}", file);
            CloudBlobContainer container = AzureHelper.GetBlobContainer(azureConfig);
            // The key-credential name is the account name followed by a dashless GUID, so each
            // call creates a new credential name.
            string containerName = azureConfig.StorageAccount + Guid.NewGuid().ToString().Replace("-", "");
            // The blob URL of the file under the container's primary endpoint.
            string source = string.Format("{0}/{1}", container.StorageUri.PrimaryUri.AbsoluteUri, file);
            // These key-credential texts are the defaults, used unless the version check below
            // switches to a SAS credential.
            var source2 = string.Format(AzureSource, EscapeSqlLiteral(source), EscapeSqlLiteral(containerName));
            string createCredsText = string.Format(CreateCreds, QuoteSqlIdentifier(containerName), EscapeSqlLiteral(azureConfig.StorageAccount),
                                                 EscapeSqlLiteral(azureConfig.AccessKey));
            string dropCredsText = string.Format(DropCreds, QuoteSqlIdentifier(containerName));
            SqlServerVersion sqlVersion = null;
            // Set by Monitor.Enter only once the lock is actually taken, so that finally releases
            // it only in that case.
            bool sasCredentialLocked = false;
            //SQL 2016 support, shared access signature
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(connInfo))
                {
                    if (SqlServerVersion.TryRead(connection, out sqlVersion) && sqlVersion.Major > 12)
                    {
                        // Creates a container-level token valid for 24 hours from now, with read,
                        // write, list, create, add and delete rights.
                        var sasToken = container.GetSharedAccessSignature(new SharedAccessBlobPolicy
                            {
                                Permissions =
                                    SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.List |
                                    SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Add |
                                    SharedAccessBlobPermissions.Delete,
                                SharedAccessExpiryTime = DateTime.UtcNow.AddHours(24D)
                            });
                        var domain = @"core.windows.net";
                        // The "government" sector, compared ignoring case, selects the US
                        // Government blob domain; any other value uses the public domain.
                        if (string.Equals("government", azureConfig.SectorType, StringComparison.OrdinalIgnoreCase))
                        {
                            domain = @"core.usgovcloudapi.net";
                        }
                        containerName = string.Format("https://{0}.blob.{1}/{2}",azureConfig.StorageAccount.ToLower(), domain, azureConfig.ContainerName.Split('/')[0].ToLower());
                        // With a SAS credential, the FROM clause names only the URL.
                        source2 = string.Format(AzureBlockBlobSource, EscapeSqlLiteral(source));
                        // The identity is the literal text SHARED ACCESS SIGNATURE, and the secret
                        // is the token with every '?' removed.
                        createCredsText = string.Format(CreateCreds, QuoteSqlIdentifier(containerName.ToLower()), "SHARED ACCESS SIGNATURE", EscapeSqlLiteral(sasToken.Replace("?",string.Empty)));
                        dropCredsText = string.Format(DropCreds, QuoteSqlIdentifier(containerName.ToLower()));
                        // The lock is taken before the drop because every call for this container
                        // uses the same credential name. It stays held through the create and the
                        // read until finally.
                        System.Threading.Monitor.Enter(SasCredentialLock, ref sasCredentialLocked);
                        // An existing credential with this name is dropped so that the create
                        // below does not collide with it. If the drop throws, the catch below
                        // swallows the error, and the lock and the SAS texts remain in effect.
                        SqlServerHelper.ExecuteNonQuery(connInfo, dropCredsText);
                    }
                }
            }
#pragma warning disable 168
            catch (Exception ex)
#pragma warning restore 168
            {
                //Cannot determine sql Version, default to sql 2014 & before
            }
            
            try
            {
                // Creates whichever credential was chosen above. A failure here is logged and
                // rethrown, and finally still runs.
                SqlServerHelper.ExecuteNonQuery(connInfo, createCredsText);

                return GetBackupSetHeaderBase(connInfo, source2, file);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                throw;
            }
            finally
            {
                // Only the key credential is dropped, and only on servers below version 13. The
                // SAS credential stays on the server until the next call drops it. A null
                // sqlVersion skips the drop.
                if (sqlVersion != null && sqlVersion.Major < 13)
                {
                    SqlServerHelper.ExecuteNonQuery(connInfo, dropCredsText);
                }
                // The lock is released only if it was taken, including when the create or the read
                // throws.
                if (sasCredentialLocked)
                    System.Threading.Monitor.Exit(SasCredentialLock);
            }
        }

        public static IList<BackupSetHeaderWithArchive> GetNativeBackupSetHeader(string instanceName, string filePath)
        {
            // Builds a connection to msdb from the instance name alone.
            return GetNativeBackupSetHeader(new SqlServerConnectionInfo(instanceName, "msdb"), filePath);
        }

        public static IList<BackupSetHeaderWithArchive> GetNativeBackupSetHeader(SqlServerConnectionInfo connInfo, string filePath)
        {
            Logger.DebugFormat("GetNativeBackupSetHeader: Start reading native backup headers from Disk. FilePath: {0}", filePath);
            // The path becomes a quoted literal, e.g. C:\b\x.bak gives DISK = 'C:\b\x.bak', and
            // any quote in the path is doubled.
            var source = string.Format(DiscSource, EscapeSqlLiteral(filePath));

            return GetBackupSetHeaderBase(connInfo, source, filePath);
        }
    }
}
