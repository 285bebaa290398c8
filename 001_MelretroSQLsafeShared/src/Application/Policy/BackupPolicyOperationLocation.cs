/*
 * Holds one backup policy operation's storage target: its location type, archive and TSM naming
 * templates, retention settings, mirror or stripe paths, and cloud and Azure settings. Save writes
 * the settings row through a stored procedure, reads back the generated location id, and then uses
 * that id to store one row per path. Load reverses this by reading the row, then the path rows
 * under the same id. The path rows are written and read only when mirroring is enabled or the type
 * is DiskStriped. Clone re-parents a copy under another operation, and three setters raise
 * LocationChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Enums;
using System.IO;
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class BackupPolicyOperationLocation
    {
        /// <summary>
        /// Raised only by the ArchiveLocation, HighLevel and LowLevel setters, or by a direct call
        /// to RaiseLocationChanged; the sender is always null.
        /// </summary>
        public event EventHandler LocationChanged;

        private int id;
        private BackupPolicyOperation operation;

        private bool enableMirroring;
        private bool failOnMirrorError;

        private PolicyLocationType type;

        private string archiveLocation;

        /// <summary>
        /// The list instance is never replaced; Load clears and refills it, so anyone holding the
        /// list returned by Paths sees those changes.
        /// </summary>
        private readonly List<string> paths;
        private bool appendArchive;
        private bool createFolder;
        private string fileExtension;
        private bool removeOldFiles;
        private bool removeOldMirrors;
        private bool addUtcDate;

        private int deleteOldFilesScalar;
        private int deleteOldMirrorsScalar;
        private DeleteArchiveTimeframe deleteOldFilesTimeframe;
        private DeleteArchiveTimeframe deleteOldMirrorsTimeframe;
        private string highLevel;
        private string lowLevel;
        /// <summary>
        /// Null until Load runs or LowLevels is set; while null, a TsmStriped Save builds its
        /// low-level string from paths instead.
        /// </summary>
        private List<string> lowlevels;
        private string configurationFileLocation;
        private string managementClass;
        public CloudConfig CloudConfig { get; set; }
        public AzureConfig AzureConfig { get; set; }

        public BackupPolicyOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        public bool EnableMirroring
        {
            get { return enableMirroring; }
            set { enableMirroring = value; }
        }

        public bool FailOnMirrorError
        {
            get { return failOnMirrorError; }
            set { failOnMirrorError = value; }
        }

        /// <summary>
        /// Changing the type trims paths to its first two entries and leaves shorter lists as they
        /// are; setting the same type again keeps every entry.
        /// </summary>
        public PolicyLocationType Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    // Example: with four paths, RemoveRange(2, 2) leaves only paths[0] and
                    // paths[1].
                    if (paths.Count > 2)
                    {
                        paths.RemoveRange(2, paths.Count - 2);
                    }
                    type = value;
                }
            }
        }

        /// <summary>
        /// Unlike most setters here, this one notifies LocationChanged listeners.
        /// </summary>
        public string ArchiveLocation
        {
            get { return archiveLocation; }
            set
            {
                archiveLocation = value;
                RaiseLocationChanged();
            }
        }

        /// <summary>
        /// The live list is returned, not a copy, so callers add or remove mirror and stripe paths
        /// directly.
        /// </summary>
        public List<string> Paths
        {
            get { return paths; }
        }

        /// <summary>
        /// Whether the new backups are appended to the end of the
        /// archive file, or if they overwrite the old backups.
        /// </summary>
        /// <remarks>
        /// This correspond to 'Overwrite' or 'Append' in the backup config.
        /// </remarks>
        public bool AppendArchive
        {
            get { return appendArchive; }
            set { appendArchive = value; }
        }
       
        public bool CreateFolder
        {
            get {return createFolder;}
            set {createFolder = value;}
        }

        /// <summary>
        /// Extension of backup file.  
        /// </summary>
        public string FileExtension
        {
            get { return fileExtension; }
            set { fileExtension = value; }
        }
        
        public bool RemoveOldFiles
        {
            get { return removeOldFiles; }
            set { removeOldFiles = value; }
        }

        public bool RemoveOldMirrors
        {
            get { return removeOldMirrors; }
            set { removeOldMirrors = value; }
        }
        
        public bool AddUtcDate
        {
            get { return addUtcDate; }
            set { addUtcDate = value; }
        }
        
        public int DeleteOldFilesScalar
        {
            get { return deleteOldFilesScalar; }
            set { deleteOldFilesScalar = value; }
        }
        
        public int DeleteOldMirrorsScalar
        {
            get { return deleteOldMirrorsScalar; }
            set { deleteOldMirrorsScalar = value; }
        }
        
        public DeleteArchiveTimeframe DeleteOldFilesTimeframe
        {
            get { return deleteOldFilesTimeframe; }
            set { deleteOldFilesTimeframe = value; }
        }
        
        public DeleteArchiveTimeframe DeleteOldMirrorsTimeframe
        {
            get { return deleteOldMirrorsTimeframe; }
            set { deleteOldMirrorsTimeframe = value; }
        }

        /// <summary>
        /// Level Stored within VDI file
        /// </summary>
        public string HighLevel
        {
            get { return highLevel; }
            set
            {
                highLevel = value;
                RaiseLocationChanged();
            }
        }

        /// <summary>
        /// Level stored within the VDI file
        /// </summary>
        public string LowLevel
        {
            get { return lowLevel; }
            set
            {
                lowLevel = value;
                RaiseLocationChanged();
            }
        }

        /// <summary>
        /// for TSM striped
        /// </summary>
        public List<string> LowLevels
        {
            // Save joins these with '|' for a TsmStriped location, and Load splits them back out
            // of the stored low-level column.
            get { return lowlevels;}
            set { lowlevels = value; }
        }

        public string ConfigurationFileLocation
        {
            get { return configurationFileLocation; }
            set { configurationFileLocation = value; }
        }

        public string ManagementClass
        {
            get {return managementClass;}
            set {managementClass = value;}
        }



        /// <summary>
        /// New locations start as Disk with a templated archive name under C:\Backup, a .safe
        /// extension, and old files and mirrors kept for 1 week.
        /// </summary>
        public BackupPolicyOperationLocation(BackupPolicyOperation operation)
        {
            this.operation = operation;
            type = PolicyLocationType.Disk;
            // The %...% tokens are left unexpanded here; they are stored as written.
            archiveLocation = Path.Combine(@"C:\Backup", @"%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe");
            fileExtension = ".safe";
            deleteOldFilesScalar = 1;
            deleteOldFilesTimeframe = DeleteArchiveTimeframe.Weeks;
            deleteOldMirrorsScalar = 1;
            deleteOldMirrorsTimeframe = DeleteArchiveTimeframe.Weeks;
            highLevel = "\\%Instance%\\%Database%\\";
            lowLevel = "%instance%_%database%_%backuptype%_%timestamp%.safe";
            configurationFileLocation = @"c:\program files\tivoli\tsm\baclient\dsm.opt";
            managementClass = string.Empty;
            appendArchive = false;
            enableMirroring = false;
            failOnMirrorError = false;
            paths = new List<string>();
            CloudConfig = new CloudConfig();
            AzureConfig = new AzureConfig();

            // The path list starts with two copies of the archive location, which matches the two
            // entries the Type setter keeps when it trims.
            paths.Add(archiveLocation);
            paths.Add(archiveLocation);
        }

        /// <summary>
        /// Copies every setting except id, so the clone has no database identity until it is saved.
        /// Listeners attached to LocationChanged on the original are not carried over.
        /// </summary>
        private BackupPolicyOperationLocation(BackupPolicyOperationLocation original, BackupPolicyOperation newOperation)
        {
            operation = newOperation;
            appendArchive = original.appendArchive;
            archiveLocation = original.archiveLocation;
            configurationFileLocation = original.configurationFileLocation;
            managementClass = original.managementClass;
            createFolder = original.createFolder;
            deleteOldFilesScalar = original.deleteOldFilesScalar;
            deleteOldFilesTimeframe = original.deleteOldFilesTimeframe;
            deleteOldMirrorsScalar = original.deleteOldMirrorsScalar;
            deleteOldMirrorsTimeframe = original.deleteOldMirrorsTimeframe;
            fileExtension = original.fileExtension;
            highLevel = original.highLevel;
            lowLevel = original.lowLevel;
            removeOldFiles = original.removeOldFiles;
            removeOldMirrors = original.removeOldMirrors;
            addUtcDate = original.addUtcDate;
            type = original.type;
            enableMirroring = original.enableMirroring;
            failOnMirrorError = original.failOnMirrorError;
            CloudConfig = original.CloudConfig;
            AzureConfig = original.AzureConfig;
            // A new list, so adding or removing paths on the clone leaves the original's list
            // unchanged.
            paths = new List<string>(original.paths);
            if (original.lowlevels != null)
                LowLevels = new List<string>(original.LowLevels);
        }

        /// <summary>
        /// Must run inside the caller's transaction, because the path rows depend on the location
        /// id returned by the first procedure call. The parameter positions below are fixed: each
        /// value is assigned by index, so a new parameter must be added in the same slot in both
        /// places.
        /// </summary>
        internal void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameters.Add(new SqlParameter("@operation_id", DbType.Int32));
            parameters.Add(new SqlParameter("@location_type", DbType.Int32));
            parameters.Add(new SqlParameter("@archive_location", DbType.String));
            parameters.Add(new SqlParameter("@create_folder", DbType.Boolean));
            parameters.Add(new SqlParameter("@append_archive", DbType.Boolean));
            parameters.Add(new SqlParameter("@file_extension", DbType.String));
            parameters.Add(new SqlParameter("@delete_old_files", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_files_scalar", DbType.Int32));
            parameters.Add(new SqlParameter("@delete_old_files_timeframe", DbType.Int32));
            parameters.Add(new SqlParameter("@high_level", DbType.String));
            parameters.Add(new SqlParameter("@low_level", DbType.String));
            parameters.Add(new SqlParameter("@configuration_file_location", DbType.String));
            parameters.Add(new SqlParameter("@management_class", DbType.String));
            parameters.Add(new SqlParameter("@enableMirrors", DbType.Boolean));
            parameters.Add(new SqlParameter("@ignoreMirrorFailures", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_mirrors", DbType.Boolean));
            parameters.Add(new SqlParameter("@delete_old_mirrors_scalar", DbType.Int32));
            parameters.Add(new SqlParameter("@delete_old_mirrors_timeframe", DbType.Int32));
            parameters.Add(new SqlParameter("@cloud_storage_options", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_BackupURL", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_FileName", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_StorageAccount", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_AccessKey", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_SectorType", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_AuthType", DbType.String));
            parameters.Add(new SqlParameter("@azure_BLOB_SasToken", DbType.String));
            parameters.Add(new SqlParameter("@add_utc_date", DbType.Boolean));
            parameters.Add(new SqlParameter("@location_id", DbType.Int32));

            // The Type property is cast to int for storage, and Load casts the stored number back.
            parameters[0].Value = policyId;
            parameters[1].Value = operationId;
            parameters[2].Value = (int)Type;
            parameters[3].Value = archiveLocation;
            parameters[4].Value = createFolder;
            parameters[5].Value = appendArchive;
            // Bak files always store ".bak", whatever fileExtension holds. A Safe file stores the
            // configured extension. Any other file type leaves this parameter without a value.
            switch (operation.BackupFileType)
            {
                case BackupFileType.Safe:
                    parameters[6].Value = fileExtension;
                    break;
                case BackupFileType.Bak:
                    parameters[6].Value = ".bak";
                    break;
            }
            parameters[7].Value = removeOldFiles;
            parameters[8].Value = deleteOldFilesScalar;
            parameters[9].Value = (int)deleteOldFilesTimeframe;
            parameters[10].Value = highLevel;

            // For a TsmStriped location the low-level column holds every stripe name joined with
            // '|'. Example: LowLevels ["a", "b", "c"] is stored as "a|b|c", and Load splits it
            // back into three entries.
            if (Type == PolicyLocationType.TsmStriped)
            {
                string vdieLevels = string.Empty;
                // After Load, lowlevels is never null, so this branch that joins paths runs only
                // on an object that has not been loaded and whose LowLevels was never set.
                if(this.lowlevels == null)
                {
                    for (int i = 0; i < paths.Count; i++)
                    {
                        vdieLevels += paths[i];
                        if (i < paths.Count - 1)
                            vdieLevels += '|';
                    }
                }
                else
                {
                    for (int i = 0; i < this.LowLevels.Count; i++)
                    {
                        vdieLevels += this.LowLevels[i];
                        if (i < this.LowLevels.Count - 1)
                            vdieLevels += '|';
                    }
                }
                parameters[11].Value = vdieLevels;
            }
            else
                parameters[11].Value = this.lowLevel;

            parameters[12].Value = configurationFileLocation;
            parameters[13].Value = managementClass;
            parameters[14].Value = enableMirroring;
            parameters[15].Value = failOnMirrorError;
            parameters[16].Value = removeOldMirrors;
            parameters[17].Value = deleteOldMirrorsScalar;
            parameters[18].Value = (int)deleteOldMirrorsTimeframe;

            // The cloud options are stored as a single string, which Load turns back into a
            // CloudConfig with CreateFromString.
            parameters[19].Value = CloudConfig.ToString();
            parameters[20].Value = AzureConfig.ContainerName;
            parameters[21].Value = AzureConfig.FileName;
            parameters[22].Value = AzureConfig.StorageAccount;
            // The access key and SAS token are stored only in QuickEncrypt form; Load runs
            // QuickDecrypt on the same two columns.
            parameters[23].Value = EncryptionHelper.QuickEncrypt(AzureConfig.AccessKey);
            parameters[24].Value = AzureConfig.SectorType;
            parameters[25].Value = AzureConfig.AuthType;
            parameters[26].Value = EncryptionHelper.QuickEncrypt(AzureConfig.SasToken);
            parameters[27].Value = AddUtcDate;

            // The procedure reports the location's id through this output parameter. It is read
            // into id after the call and then keys the path rows.
            parameters[28].Value = 0;
            parameters[28].Direction = ParameterDirection.Output;

            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationLocation", parameters.ToArray()))
            {
                id = (int)parameters[28].Value;
            }

            // The same condition gates reading paths in Load; if the two drift apart, saved paths
            // are never read back, or Load throws for missing rows.
            if (enableMirroring || type == PolicyLocationType.DiskStriped)
            {
                parameters.Clear();
                parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
                parameters.Add(new SqlParameter("@operation_id", DbType.Int32));
                parameters.Add(new SqlParameter("@location_id", DbType.Int32));
                parameters.Add(new SqlParameter("@path", DbType.String));
                parameters[0].Value = policyId;
                parameters[1].Value = operationId;
                parameters[2].Value = id;

                // Makes one procedure call per path, reusing the same parameter array with only
                // @path changed each time.
                for (int i = 0; i < paths.Count;++i )
                {
                    string path = paths[i];
                    parameters[3].Value = path;
                    using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationLocationPath", parameters.ToArray())) { }
                }
            }
        }

        /// <summary>
        /// Overwrites every stored setting from the first row that is returned, and throws
        /// ApplicationException when no row exists. Path rows are loaded only when the loaded
        /// settings enable mirroring or the type is DiskStriped; otherwise paths keep their current
        /// contents.
        /// </summary>
        public void Load(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameters.Add(new SqlParameter("@operation_id", DbType.Int32));
            parameters[0].Value = policyId;
            parameters[1].Value = operationId;
            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationLocation", parameters.ToArray()))
            {
                // A missing row is logged at debug level and then treated as fatal for the caller.
                if (table == null || table.Rows.Count == 0)
                {
                    Logger.Debug("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
                    throw new ApplicationException("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
                }
                this.id = Convert.ToInt32(table.Rows[0]["location_id"]);
                this.type = (PolicyLocationType)Convert.ToInt32(table.Rows[0]["location_type"].ToString());
                this.archiveLocation = table.Rows[0]["archive_location"].ToString();
                this.createFolder = Convert.ToBoolean(table.Rows[0]["create_folder"].ToString());
                this.appendArchive = Convert.ToBoolean(table.Rows[0]["append_archive"].ToString());
                this.fileExtension = table.Rows[0]["file_extension"].ToString();
                this.removeOldFiles = Convert.ToBoolean(table.Rows[0]["delete_old_files"].ToString());
                this.deleteOldFilesScalar = Convert.ToInt32(table.Rows[0]["delete_old_files_scalar"].ToString());
                this.deleteOldFilesTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(table.Rows[0]["delete_old_files_timeframe"].ToString());
                this.highLevel = table.Rows[0]["high_level"].ToString();

                // LowLevels is replaced with an empty list on every load, so for non-TsmStriped
                // types it stays empty and never null.
                this.LowLevels = new List<string>();

                // Mirrors Save: a TsmStriped location splits the '|'-joined column into LowLevels,
                // and other types keep the whole string in lowLevel.
                if (this.Type == PolicyLocationType.TsmStriped)
                {
                    string[] vdiLevels = table.Rows[0]["low_level"].ToString().Split('|');
                    foreach (string vdiLevel in vdiLevels)
                        this.LowLevels.Add(vdiLevel);
                }
                else
                    this.lowLevel = table.Rows[0]["low_level"].ToString();

                this.configurationFileLocation = table.Rows[0]["configuration_file_location"].ToString();
                this.managementClass = table.Rows[0]["management_class"].ToString();
                this.enableMirroring = Convert.ToBoolean(table.Rows[0]["enable_mirrors"].ToString());
                this.failOnMirrorError = Convert.ToBoolean(table.Rows[0]["ignore_mirror_failures"].ToString());
                this.removeOldMirrors = Convert.ToBoolean(table.Rows[0]["delete_old_mirrors"].ToString());
                this.addUtcDate = Convert.ToBoolean(table.Rows[0]["add_utc_date"].ToString());
                this.deleteOldMirrorsScalar = Convert.ToInt32(table.Rows[0]["delete_old_mirrors_scalar"].ToString());
                this.deleteOldMirrorsTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(table.Rows[0]["delete_old_mirrors_timeframe"].ToString());
                // CloudConfig is replaced with a newly parsed object, but the Azure fields below
                // are written into the existing AzureConfig instance.
                this.CloudConfig = CloudConfig.CreateFromString(table.Rows[0]["cloud_storage_options"].ToString());

                // The column names mirror Save's parameters: the container name is read from
                // azure_BLOB_BackupURL, and both secrets are decrypted.
                AzureConfig.AccessKey = EncryptionHelper.QuickDecrypt(table.Rows[0]["azure_BLOB_AccessKey"].ToString());
                AzureConfig.ContainerName = table.Rows[0]["azure_BLOB_BackupURL"].ToString();
                AzureConfig.FileName = table.Rows[0]["azure_BLOB_FileName"].ToString();
                AzureConfig.StorageAccount = table.Rows[0]["azure_BLOB_StorageAccount"].ToString();
                AzureConfig.SectorType = table.Rows[0]["azure_BLOB_SectorType"].ToString();
                AzureConfig.AuthType = table.Rows[0]["azure_BLOB_AuthType"].ToString();
                AzureConfig.SasToken = EncryptionHelper.QuickDecrypt(table.Rows[0]["azure_BLOB_SasToken"].ToString());
            }


            // The id and type checked here are the values just loaded, not the values the object
            // held before the call.
            if (enableMirroring || type == PolicyLocationType.DiskStriped)
            {
                parameters.Add(new SqlParameter("@location_id", DbType.Int32));
                parameters[2].Value = id;
                using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationLocationPaths", parameters.ToArray()))
                {
                    // When mirroring is enabled or the type is DiskStriped, at least one path row
                    // must exist; an empty result throws.
                    if (table == null || table.Rows.Count == 0)
                    {
                        Logger.Debug("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + id);
                        throw new ApplicationException("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + id);
                    }

                    // Existing entries, including the two constructor defaults, are discarded, and
                    // the rows are added in the order they were returned.
                    this.paths.Clear();
                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        paths.Add(table.Rows[i]["path"].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Public, so callers can also fire the notification after changing paths, which does not
        /// raise it by itself.
        /// </summary>
        public void RaiseLocationChanged()
        {
            if (this.LocationChanged != null)
            {
                LocationChanged(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The copy is attached to the given parent operation rather than to this one.
        /// </summary>
        public BackupPolicyOperationLocation Clone(BackupPolicyOperation parent)
        {
            return new BackupPolicyOperationLocation(this, parent);
        }

        /// <summary>
        /// Two locations are equal when their paths match as collections and the listed scalar
        /// settings match. The Cloud and Azure settings and LowLevels take no part in the
        /// comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BackupPolicyOperationLocation))
                return false;

            BackupPolicyOperationLocation location = obj as BackupPolicyOperationLocation;
            // Differing path counts decide the result before any other field is checked.
            if (this.paths.Count != location.Paths.Count)
                return false;
            else
            {
                // Checks membership only, so order is ignored: ["a", "b"] equals ["b", "a"].
                if ((this.paths.TrueForAll(s => location.Paths.Contains(s))) == false)
                    return false;
            }


            // Strings are compared with ==, so null equals only null, and a null value never
            // matches an empty string.
            return (this.appendArchive == location.AppendArchive) &&
                   (this.archiveLocation == location.ArchiveLocation) &&
                   (this.configurationFileLocation == location.ConfigurationFileLocation) &&
                   (this.createFolder == location.CreateFolder) &&
                   (this.deleteOldFilesScalar == location.DeleteOldFilesScalar) &&
                   (this.deleteOldFilesTimeframe == location.DeleteOldFilesTimeframe) &&
                   (this.deleteOldMirrorsScalar == location.DeleteOldMirrorsScalar) &&
                   (this.deleteOldMirrorsTimeframe == location.DeleteOldMirrorsTimeframe) &&
                   (this.fileExtension == location.FileExtension) &&
                   (this.highLevel == location.HighLevel) &&
                   (this.lowLevel == location.LowLevel) &&
                   (this.managementClass == location.managementClass) &&
                   (this.removeOldFiles == location.RemoveOldFiles) &&
                   (this.removeOldMirrors == location.RemoveOldMirrors) &&
                   (this.addUtcDate == location.addUtcDate) &&
                   (this.type == location.Type) &&
            (this.enableMirroring == location.enableMirroring) &&
                   (this.failOnMirrorError == location.failOnMirrorError);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
