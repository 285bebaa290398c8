/*
 * Holds the settings of one backup operation in a policy and moves them between memory, the
 * database and the backup engine. The settings cover its type, compression, encryption,
 * credentials, checksum and pre/post command options, plus a location and a schedule. Save writes
 * the operation row through a stored procedure, reads back the operation id and then has the
 * location and schedule save their own rows under that id; Load reads the row and then loads the
 * location and schedule with the id it found. CreateConfig merges these settings with instance
 * details into a BackupOperationConfig, branching on the location type for paths, mirrors,
 * stripes, cloud or TSM options and retention spans. Secrets stay in plain form in memory and pass
 * through EncryptionHelper only on the way to and from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    // this represents a full or differential or log operation of a given type
    [Serializable()]
    public class BackupPolicyOperation : Service.Backup.IBackupConfig
    {
        #region Fields

        /// <summary>
        /// Set by the constructors, and written directly by Load and
        /// GenerateFullBackupForDiffOrLog; several setters read it to turn off options that do not
        /// apply to the type.
        /// </summary>
        private BackupType backupType;

        private bool enabled;
        private bool verifyBackupIntegrityOnComplete;
        private bool useObjectLevelRecovery;
        private bool useCrossBlade;

        private CompressionLevel compressionLevel;
        private string encryptionOptionName;
        /// <summary>
        /// Plain text while in memory; Save encrypts it with EncryptionHelper.QuickEncrypt and Load
        /// decrypts it with QuickDecrypt, and the constructor starts it as empty rather than null.
        /// </summary>
        private string encryptionPassword;

        /// <summary>
        /// Built with this operation as its owner, which is why the copy constructor clones it with
        /// the new instance passed in.
        /// </summary>
        private BackupPolicyOperationLocation location;
        private PolicyOperationSchedule schedule;

        private bool truncateTransactionLog;
        private int threadCount;
        private bool useChecksums;
        private bool ignoreChecksumErrors;
        private bool copyOnly;
        private bool openedForCopy;
        private bool readWriteFilegroups;

        private PolicyOperationCredentialType credentialType;
        /// <summary>
        /// Save stores it whenever it is non-null, but Load rebuilds it and CreateConfig reads it
        /// only when credentialType is WindowsAccount.
        /// </summary>
        private NetworkCredential windowsCredential;

        /// <summary>
        /// Starts as Create for new operations; it is copied by the copy constructor and takes part
        /// in Equals.
        /// </summary>
        private PolicyEditState editState;
        /// <summary>
        /// Read through the IoRetrySettings property elsewhere in the class, so a null here behaves
        /// as IoErrorRetrySettings.Disabled.
        /// </summary>
        private IoErrorRetrySettings ioRetrySettings;
        /// <summary>
        /// The IncludeLogins setter keeps true only for Full operations.
        /// </summary>
        private bool includeLogins = false;
        /// <summary>
        /// The ReportTLogSuccess setter keeps true only for Log operations.
        /// </summary>
        private bool reportTLogSuccess = false;
        
        /// <summary>
        /// These pre/post command settings are stored by Save, read by Load, and copied into the
        /// engine config at the end of CreateConfig.
        /// </summary>
        private bool prePostBackupCmd;
        private bool quitJobIfFail;
        private string preBackupDestination;
        private string postBackupDestination;
        private bool beforeBackupCmdRun;
        private bool afterBackupCmdRun;
        #endregion Fields

        #region Constructor

        /// <summary>
        /// Builds a new operation of the given type with defaults: default compression, no
        /// encryption, an empty schedule, service-account credentials, default I/O retry settings,
        /// log truncation on, and quitting the job when the pre-backup command fails.
        /// </summary>
        public BackupPolicyOperation(BackupType backupType)
        {
            this.backupType = backupType;

            compressionLevel = CompressionLevel.DEFAULT;
            EncryptionType = EncryptionType.None;
            encryptionPassword = string.Empty;

            location = new BackupPolicyOperationLocation(this);
            schedule = new PolicyOperationSchedule();

            threadCount = 0;
            UseObjectLevelRecovery = false;
            // Goes through the setter, so a File operation starts with cross-blade off while every
            // other type starts with it on.
            UseCrossBlade = true;
            truncateTransactionLog = true;
            editState = PolicyEditState.Create;
            credentialType = PolicyOperationCredentialType.ServiceAccount;
            ioRetrySettings = IoErrorRetrySettings.Default;
            includeLogins = false;
            reportTLogSuccess = false;
            BackupFileType = BackupFileType.Safe;
            prePostBackupCmd = false;
            quitJobIfFail = true;
            preBackupDestination = string.Empty;
            postBackupDestination = string.Empty;
            beforeBackupCmdRun = false;
            afterBackupCmdRun = false;
        }

        /// <summary>
        /// Used by Clone and GenerateFullBackupForDiffOrLog; fields are assigned directly, so
        /// type-dependent setter rules are not reapplied, and the location, schedule and Windows
        /// credential are rebuilt rather than shared.
        /// </summary>
        private BackupPolicyOperation(BackupPolicyOperation original)
        {
            backupType = original.backupType;

            editState = original.editState;
            compressionLevel = original.compressionLevel;
            copyOnly = original.copyOnly;
            openedForCopy = original.openedForCopy;
            enabled = original.enabled;

            // Null or empty becomes empty; otherwise string.Copy gives the copy its own string
            // instance.
            encryptionPassword = string.IsNullOrEmpty(original.encryptionPassword) ? string.Empty : string.Copy(original.encryptionPassword);
            EncryptionType = original.EncryptionType;
            EncryptionOptionType = original.EncryptionOptionType;
            encryptionOptionName = original.encryptionOptionName;

            ignoreChecksumErrors = original.ignoreChecksumErrors;
            readWriteFilegroups = original.readWriteFilegroups;
            threadCount = original.threadCount;
            truncateTransactionLog = original.truncateTransactionLog;
            useChecksums = original.useChecksums;
            useObjectLevelRecovery = original.useObjectLevelRecovery;
            useCrossBlade = original.useCrossBlade;
            verifyBackupIntegrityOnComplete = original.verifyBackupIntegrityOnComplete;

            reportTLogSuccess = original.reportTLogSuccess;

            credentialType = original.credentialType;
            // A new NetworkCredential is built from user name, password and domain, so later
            // changes to one instance's credential object do not reach the other.
            this.windowsCredential = (original.windowsCredential != null) ? new NetworkCredential(original.windowsCredential.UserName, original.windowsCredential.Password, original.windowsCredential.Domain) : null;

            // Clone(this) gives the cloned location the new operation as owner; ioRetrySettings
            // below is assigned without a Clone call.
            location = original.location.Clone(this);
            schedule = original.schedule.Clone();
            ioRetrySettings = original.ioRetrySettings;
            includeLogins = original.includeLogins;
            BackupFileType = original.BackupFileType;
            prePostBackupCmd = original.PrePostBackupCmd;
            quitJobIfFail = original.QuitJobIfFail;
            preBackupDestination = original.preBackupDestination;
            postBackupDestination = original.PostBackupDestination;
            beforeBackupCmdRun = original.BeforeBackupCmdRun;
            afterBackupCmdRun = original.AfterBackupCmdRun;
        }
        #endregion Constructor


        #region Properties

        /// <summary>
        /// Starts as Safe, is read from the database by Load and is passed to the engine config by
        /// CreateConfig.
        /// </summary>
        public Enums.BackupFileType BackupFileType
        {
            get;
            set;
        }
         /// <summary>
         /// Read-only from outside; only Load and GenerateFullBackupForDiffOrLog change the type
         /// after construction.
         /// </summary>
         public BackupType BackupType
        {
            get { return backupType; }
        }

        /// <summary>
        /// Used in messages such as the Save failure text; a type outside the four named cases
        /// yields an empty string.
        /// </summary>
        public string BackupTypeString
        {
            get
            {
                switch (backupType)
                {
                    case BackupType.Full:
                        return "Full";
                    case BackupType.Differential:
                        return "Differential";
                    case BackupType.Log:
                        return "Log";
                    case BackupType.File:
                        return "File";
                    default:
                        return string.Empty;
                }
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public bool VerifyBackupIntegrityOnComplete
        {
            get { return verifyBackupIntegrityOnComplete; }
            set { verifyBackupIntegrityOnComplete = value; }
        }

        public bool UseObjectLevelRecovery
        {
            get { return useObjectLevelRecovery; }
            // Only Full operations can turn object-level recovery on; setting true on a Log
            // operation stores false.
            set { useObjectLevelRecovery = (backupType == BackupType.Full) ? value : false; }
        }

        public bool UseCrossBlade
        {
            get { return useCrossBlade; }
            // File operations always store false; every other type stores the given value.
            set { useCrossBlade = (backupType == BackupType.File) ? false : value; }
        }

        public CompressionLevel CompressionLevel
        {
            get { return compressionLevel; }
            set { compressionLevel = value; }
        }

        public EncryptionType EncryptionType
        {
            get;
            set;
        }

        public EncryptionOptionType EncryptionOptionType
        {
            get;
            set;
        }

        public string EncryptionOptionName
        {
            get { return encryptionOptionName; }
            set { encryptionOptionName = value; }
        }

        // this is the actual passphrase
        public string EncryptionPassword
        {
            get { return encryptionPassword; }
            set { encryptionPassword = value; }
        }

        public BackupPolicyOperationLocation Location
        {
            get { return location; }
            set { location = value; }
        }

        public PolicyOperationSchedule Schedule
        {
            get { return schedule; }
            set { schedule = value; }
        }

        public bool TruncateTransactionLog
        {
            get { return truncateTransactionLog; }
            set { truncateTransactionLog = value; }
        }

        // this is value we send to backup engine
        public int ThreadCount
        {
            // Also reached through IBackupConfig.NumberOfVirtualDevices and copied to
            // cfg.NumberOfVirtualDevices in CreateConfig; the constructor default is 0.
            get { return threadCount; }
            set { threadCount = value; }
        }

        public bool UseChecksums
        {
            get { return useChecksums; }
            set { useChecksums = value; }
        }

        public bool IgnoreChecksumErrors
        {
            get { return ignoreChecksumErrors; }
            set { ignoreChecksumErrors = value; }
        }

        public bool CopyOnly
        {
            get { return copyOnly; }
            set { copyOnly = value; }
        }

        public bool OpenedForCopy
        {
            get { return openedForCopy; }
            set { openedForCopy = value; }
        }

        public bool ReadWriteFilegroups
        {
            get { return readWriteFilegroups; }
            set { readWriteFilegroups = value; }
        }

        public PolicyOperationCredentialType CredentialType
        {
            get { return (credentialType); }
            set { credentialType = value; }
        }

        public NetworkCredential WindowsCredential
        {
            get { return (windowsCredential); }
            set { windowsCredential = value; }
        }

        public PolicyEditState EditState
        {
            get { return editState; }
            set { editState = value; }
        }

        public IoErrorRetrySettings IoRetrySettings
        {
            // Null is replaced by Disabled on both read and write, so Save's ToInt64 call and the
            // Equals comparison never see null, though the constructor itself starts from Default.
            get { return ioRetrySettings ?? IoErrorRetrySettings.Disabled; }
            set { ioRetrySettings = value ?? IoErrorRetrySettings.Disabled; }
        }

        public bool IncludeLogins
        {
            get { return includeLogins; }
            // Kept only on Full operations; any other type stores false regardless of the value
            // given.
            set { includeLogins = (backupType == BackupType.Full) ? value : false; }
        }

        public bool ReportTLogSuccess
        {
            get { return reportTLogSuccess; }
            // Kept only on Log operations; Full, Differential and File operations store false.
            set { reportTLogSuccess = (backupType == BackupType.Log) ? value : false; }
        }
        
        public bool PrePostBackupCmd
        {
            get { return prePostBackupCmd; }
            set { prePostBackupCmd = value; }
        }
        public bool QuitJobIfFail
        {
            get { return quitJobIfFail; }
            set { quitJobIfFail = value; }
        }
        public string PreBackupDestination
        {
            get { return preBackupDestination; }
            set { preBackupDestination = value; }
        }
        public string PostBackupDestination
        {
            get { return postBackupDestination; }
            set { postBackupDestination = value; }
        }
        public bool BeforeBackupCmdRun
        {
            get { return beforeBackupCmdRun; }
            set { beforeBackupCmdRun = value; }
        }
        public bool AfterBackupCmdRun
        {
            get { return afterBackupCmdRun; }
            set { afterBackupCmdRun = value; }
        }
        
        #endregion Properties

        #region Methods

        public void Save(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            // -1 means no id came back; if it stays negative, Save throws before touching the
            // location or schedule.
            int operationId = -1;
            
            using (DataTable result = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperation",
                            SqlServerHelper.NewParameter("@policy_id", SqlDbType.Int, policyId),
                            SqlServerHelper.NewParameter("@operation_type", SqlDbType.Int, backupType),
                            SqlServerHelper.NewParameter("@verify_integrity", System.Data.SqlDbType.Bit, verifyBackupIntegrityOnComplete),
                            SqlServerHelper.NewParameter("@compression_type", SqlDbType.Int, compressionLevel),
                            SqlServerHelper.NewParameter("@encrytpion_type", SqlDbType.Int, EncryptionType),
                            SqlServerHelper.NewParameter("@encryption_option_type", SqlDbType.Int, EncryptionOptionType),
                            SqlServerHelper.NewParameter("@encryption_option_name", SqlDbType.NVarChar, encryptionOptionName ?? string.Empty),
                            SqlServerHelper.NewParameter("@password", SqlDbType.NVarChar, -1, string.IsNullOrEmpty(encryptionPassword) ? "" : EncryptionHelper.QuickEncrypt(encryptionPassword)),
                            SqlServerHelper.NewParameter("@truncate_log", SqlDbType.Bit, truncateTransactionLog),
                            SqlServerHelper.NewParameter("@thread_count", SqlDbType.Int, threadCount),
                            SqlServerHelper.NewParameter("@use_checksums", System.Data.SqlDbType.Bit, useChecksums),
                            SqlServerHelper.NewParameter("@ignore_checksum_errors", System.Data.SqlDbType.Bit, ignoreChecksumErrors),
                            SqlServerHelper.NewParameter("@copy_only", SqlDbType.Bit, copyOnly),
                            SqlServerHelper.NewParameter("@read_write_filegroups", SqlDbType.Bit, readWriteFilegroups),
                            SqlServerHelper.NewParameter("@olr_enabled", SqlDbType.Bit, useObjectLevelRecovery),
                            SqlServerHelper.NewParameter("@crossblade_enabled", SqlDbType.Bit, useCrossBlade),
                SqlServerHelper.NewParameter("@operation_type2", SqlDbType.Int, credentialType),
                SqlServerHelper.NewParameter("@constraint1", SqlDbType.NVarChar, -1, (windowsCredential == null) ? string.Empty : EncryptionHelper.QuickEncrypt(windowsCredential.Domain + "\\" + windowsCredential.UserName)),
                SqlServerHelper.NewParameter("@constraint2", SqlDbType.NVarChar, -1, (windowsCredential == null) ? string.Empty : EncryptionHelper.QuickEncrypt(windowsCredential.Password)),
                SqlServerHelper.NewParameter("@retry_settings", SqlDbType.BigInt, IoRetrySettings.ToInt64()),
                SqlServerHelper.NewParameter("@include_logins", SqlDbType.Bit, includeLogins),
                SqlServerHelper.NewParameter("@report_tlog", SqlDbType.Bit, reportTLogSuccess),
                SqlServerHelper.NewParameter("@pre_post_command", SqlDbType.Bit, prePostBackupCmd),
                SqlServerHelper.NewParameter("@execute_before_command", SqlDbType.Bit, beforeBackupCmdRun),
                SqlServerHelper.NewParameter("@execute_before_destination", SqlDbType.NVarChar, preBackupDestination),
                SqlServerHelper.NewParameter("@execute_after_command", SqlDbType.Bit, afterBackupCmdRun),
                SqlServerHelper.NewParameter("@execute_after_destination", SqlDbType.NVarChar, postBackupDestination),
                SqlServerHelper.NewParameter("@quitejob_precommand_fail", System.Data.SqlDbType.Bit, QuitJobIfFail)
                ))
            {
                // Only the first cell of the first row is read, parsed from its string form, so a
                // non-numeric value makes Convert.ToInt32 throw.
                if (result != null && result.Rows.Count > 0)
                {
                    operationId = Convert.ToInt32(result.Rows[0][0].ToString());
                }
            }

            // A Log operation whose row fails produces, for example, "Failed to save Log operation
            // location " followed by the archive location.
            if (operationId < 0)
            {
                throw new ApplicationException("Failed to save " + BackupTypeString + " operation location " + location.ArchiveLocation);
            }
           
            // Location first, then schedule, both on the same connection and transaction and keyed
            // by the new operation id and the policy id.
            location.Save(connection, transaction, operationId, policyId);
            schedule.Save(connection, transaction, operationId, policyId);
        }

        /// <summary>
        /// Finds the row by policy id and this instance's current backup type, then overwrites the
        /// fields from it, backupType included. Fields are assigned directly, so setter rules such
        /// as the Full-only flags are not applied to stored values. Throws ApplicationException
        /// when no row comes back; the location and schedule are loaded afterwards with the
        /// operation id from the row.
        /// </summary>
        public void Load(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            int operationId;
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@policy_id", DbType.Int32));
            parameters.Add(new SqlParameter("@operation_type", DbType.Int32));
            // Values are set by index, so the order of the Add calls decides which value binds to
            // which parameter.
            parameters[0].Value = policyId;
            // The enum is cast to int to match the Int32 parameter.
            parameters[1].Value = (int)backupType;

            using (DataTable result = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperation", parameters.ToArray()))
            {
                if (result == null || result.Rows.Count == 0)
                {
                    Logger.Debug("Failed to load operation for policy id = " + policyId);
                    throw new ApplicationException("Failed to load operation for policy id = " + policyId);
                }

                // Most columns go through ToString before Convert, so a bit column arrives as
                // "True" or "False" and parses with Convert.ToBoolean.
                operationId = Convert.ToInt32(result.Rows[0]["operation_id"].ToString());
                backupType = (BackupType)Convert.ToInt32(result.Rows[0]["operation_type"].ToString());
                verifyBackupIntegrityOnComplete = Convert.ToBoolean(result.Rows[0]["verify_integrity"].ToString());
                BackupFileType = (BackupFileType)Convert.ToInt32(result.Rows[0]["backup_file_type"]);
                compressionLevel = (CompressionLevel)Convert.ToInt32(result.Rows[0]["compression_type"].ToString());
                EncryptionType = (EncryptionType)Convert.ToInt32(result.Rows[0]["encryption_type"].ToString());
                EncryptionOptionType = (EncryptionOptionType)Convert.ToInt32(result.Rows[0]["encryption_option_type"]);
                encryptionOptionName = result.Rows[0]["encryption_option_name"].ToString();
                encryptionPassword = result.Rows[0]["password"].ToString();
                truncateTransactionLog = Convert.ToBoolean(result.Rows[0]["truncate_log"].ToString());
                threadCount = Convert.ToInt32(result.Rows[0]["thread_count"].ToString());
                useChecksums = Convert.ToBoolean(result.Rows[0]["use_checksums"].ToString());
                ignoreChecksumErrors = Convert.ToBoolean(result.Rows[0]["ignore_checksum_errors"].ToString());
                copyOnly = Convert.ToBoolean(result.Rows[0]["copy_only"].ToString());
                readWriteFilegroups = Convert.ToBoolean(result.Rows[0]["read_write_filegroups"].ToString());
                useObjectLevelRecovery = Convert.ToBoolean(result.Rows[0]["olr_enabled"].ToString());
                useCrossBlade = Convert.ToBoolean(result.Rows[0]["crossblade_enabled"].ToString());

                credentialType = (PolicyOperationCredentialType)Convert.ToInt32(result.Rows[0]["operation_type2"].ToString());
                ioRetrySettings = IoErrorRetrySettings.FromInt64(Convert.ToInt64(result.Rows[0]["retry_settings"].ToString()));
                includeLogins = Convert.ToBoolean(result.Rows[0]["include_logins"].ToString());
                reportTLogSuccess = Convert.ToBoolean(result.Rows[0]["report_tlog"].ToString());
                PrePostBackupCmd = Convert.ToBoolean(result.Rows[0]["pre_post_command"]);
                BeforeBackupCmdRun = Convert.ToBoolean(result.Rows[0]["execute_before_command"]);
                preBackupDestination = Convert.ToString(result.Rows[0]["execute_before_destination"]);
                AfterBackupCmdRun = Convert.ToBoolean(result.Rows[0]["execute_after_command"]);
                postBackupDestination = Convert.ToString(result.Rows[0]["execute_after_destination"]);
                QuitJobIfFail = Convert.ToBoolean(result.Rows[0]["quitejob_precommand_fail"]);
                
                // An empty stored password stays empty; anything else is decrypted, reversing the
                // QuickEncrypt applied in Save.
                if (!string.IsNullOrEmpty(encryptionPassword))
                {
                    encryptionPassword = EncryptionHelper.QuickDecrypt(encryptionPassword);
                }

                // Only WindowsAccount rebuilds the credential; for other credential types
                // windowsCredential keeps whatever it held before Load.
                if (credentialType == PolicyOperationCredentialType.WindowsAccount)
                {
                    string temp = EncryptionHelper.QuickDecrypt(result.Rows[0]["constraint1"].ToString());
                    string password = EncryptionHelper.QuickDecrypt(result.Rows[0]["constraint2"].ToString());

                    // Save stores Domain + "\" + UserName, so an empty domain comes back as
                    // "\svc"; trimming the leading backslash leaves "svc", one part, giving an
                    // empty domain and user svc, while "DOM\svc" gives domain DOM and user svc.
                    string domainAndUsername = temp.TrimStart(new char[] { '\\' });
                    string[] parts = domainAndUsername.Split(new char[] { '\\' });
                    string domain = parts.Length > 1 ? parts[0] : string.Empty;
                    string username = parts.Length > 1 ? parts[1] : parts[0];

                    windowsCredential = new NetworkCredential(username, password, domain);
                }
            }

            // Runs after the result table is disposed, using the operationId read from the row;
            // location then schedule.
            location.Load(connection, transaction, operationId, policyId);
            schedule.Load(connection, transaction, operationId, policyId);
        }

        /// <summary>
        /// Delegates to the copy constructor, so the result has its own location, schedule and
        /// credential objects.
        /// </summary>
        public BackupPolicyOperation Clone()
        {
            return new BackupPolicyOperation(this);
        }

        /// <summary>
        /// Depends only on backupMode and no field of this instance; Specific gets the generic step
        /// name and any unlisted mode returns an empty string.
        /// </summary>
        public string GetJobStepName(DatabaseBackupMode backupMode)
        {
            switch (backupMode)
            {
                case DatabaseBackupMode.All:
                    return "Melretro SQLsafe DB backup job for all databases";
                case DatabaseBackupMode.User:
                    return "Melretro SQLsafe DB backup job for all user databases";
                case DatabaseBackupMode.System:
                    return "Melretro SQLsafe DB backup job for all system databases";
                case DatabaseBackupMode.Specific:
                    return "Melretro SQLsafe backup job step";
                default:
                    return string.Empty;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BackupPolicyOperation))
            {
                return false;
            }

            BackupPolicyOperation other = obj as BackupPolicyOperation;
            if (!location.Equals(other.Location))
            {
                return false;
            }
            if (!schedule.Equals(other.Schedule))
            {
                return false;
            }

            // Rejects the case where exactly one side has a credential; both null falls through to
            // the field comparison.
            if ((windowsCredential == null && other.windowsCredential != null) || (windowsCredential != null && other.windowsCredential == null))
            {
                return false;
            }

            if (windowsCredential != null && other.windowsCredential != null)
            {
                string thisDomain = windowsCredential.Domain + "\\" + windowsCredential.UserName;
                string otherDomain = other.windowsCredential.Domain + "\\" + other.windowsCredential.UserName;
                if (string.Compare(thisDomain, otherDomain, true) != 0)
                {
                    return false;
                }
                if (windowsCredential.Password != other.windowsCredential.Password)
                {
                    return false;
                }
            }

            // IoRetrySettings is read through the property on both sides, so a null on either side
            // compares as Disabled.
            return (backupType == other.BackupType && 
                compressionLevel == other.CompressionLevel &&
                copyOnly == other.CopyOnly &&
                credentialType == other.CredentialType &&
                editState == other.EditState &&
                enabled == other.enabled &&
                encryptionPassword == other.EncryptionPassword &&
                EncryptionType == other.EncryptionType &&
                ignoreChecksumErrors == other.IgnoreChecksumErrors &&
                readWriteFilegroups == other.ReadWriteFilegroups &&
                threadCount == other.ThreadCount &&
                truncateTransactionLog == other.TruncateTransactionLog &&
                useChecksums == other.UseChecksums &&
                useObjectLevelRecovery == other.UseObjectLevelRecovery &&
                useCrossBlade == other.UseCrossBlade &&
                verifyBackupIntegrityOnComplete == other.VerifyBackupIntegrityOnComplete &&
                reportTLogSuccess == other.ReportTLogSuccess &&
                IoRetrySettings.Equals(other.IoRetrySettings) &&
                includeLogins == other.IncludeLogins &&
                prePostBackupCmd == other.PrePostBackupCmd &&
                beforeBackupCmdRun == other.BeforeBackupCmdRun &&
                preBackupDestination == other.PreBackupDestination &&
                afterBackupCmdRun == other.AfterBackupCmdRun &&
                postBackupDestination == other.PostBackupDestination &&
                quitJobIfFail == other.QuitJobIfFail);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Builds the engine config for one run. It copies the scalar options, maps encryption to a
        /// type compatible with the minimum supported backup policy version and the FIPS flag, and
        /// fills in the Windows and SQL credentials. It then adds the location-specific file or
        /// storage settings and the retention spans. The instance itself is not changed.
        /// instanceInfo and its AuthToken must be non-null, and WindowsCredential must be set when
        /// CredentialType is WindowsAccount.
        /// </summary>
        public Melretro.SQLsafe.Shared.Service.Backup.BackupOperationConfig CreateConfig(PolicyInstanceInfo instanceInfo, Guid policyGuid, string policyName, bool fipsEnabled)
        {
            BackupOperationConfig cfg = new BackupOperationConfig();
            cfg.InternalFipsEncryptionRequired = fipsEnabled;
            cfg.PolicyGuid = policyGuid;
            // The enum is formatted by name, so a Full operation in policy "Nightly" gets "Full
            // backup for policy Nightly".
            cfg.BackupSetName = string.Format("{0} backup for policy {1}", BackupType, policyName);
            cfg.BackupSetDescription = string.Empty;
            cfg.BackupType = BackupType;
            cfg.VerifyBackup = VerifyBackupIntegrityOnComplete;
            cfg.ReportTLog = ReportTLogSuccess;
            cfg.StorageType = GetStorageType();
            cfg.InitBackupArchive = false;
            cfg.InstanceName = instanceInfo.InstanceName;
            cfg.SqlServerCaseSensitive = instanceInfo.IsCaseSensitive;

            cfg.NumberOfVirtualDevices = ThreadCount;

            // Overrides the false assigned above: when the location appends to an existing
            // archive, the archive is not initialised.
            cfg.InitBackupArchive = !Location.AppendArchive;
            // Cross-blade is forced off only for Cloud storage; Azure, Disk and Tape keep the
            // operation's setting.
            cfg.CrossBladeEnabled = (cfg.StorageType != StorageDevice.Cloud) ? UseCrossBlade : false;
            cfg.CompressionLevel = CompressionLevel;
            // The engine receives the result of GetCompatibleEncryptionType rather than the raw
            // EncryptionType; the passphrase check further down tests this mapped value.
            cfg.EncryptionType = OperationConfig.GetCompatibleEncryptionType(EncryptionType, SQLsafeVersion.MinimumSupportedBackupPolicy, true, fipsEnabled);
            cfg.EncryptionOptionType = EncryptionOptionType;
            cfg.EncryptionOptionName = encryptionOptionName;
            cfg.SecurityModel = instanceInfo.AuthToken.SecurityModel;
            cfg.HostName = instanceInfo.ServerName;
            cfg.DeleteOldArchives = Location.RemoveOldFiles;
            cfg.AddUtcDate = location.AddUtcDate;
            cfg.SqlChecksum = UseChecksums;
            cfg.SqlContinueAfterError = IgnoreChecksumErrors;
            cfg.SqlCopyOnlyBackup = CopyOnly;
            cfg.SqlReadWriteFilegroups = ReadWriteFilegroups;
            cfg.IoRetrySettings = IoRetrySettings;
            cfg.IncludeLogins = IncludeLogins;
            cfg.BackupFileType = BackupFileType;

            // When SqlServerName contains a comma, no instance name is known, and HostName itself
            // has no comma, the text after the first comma becomes the instance name, so "srv,X"
            // gives InstanceName "X"; any later comma parts are ignored.
            if (instanceInfo.SqlServerName.Split(new char[] { ',' }).Length > 1 && string.IsNullOrEmpty(instanceInfo.InstanceName))
            {
                if (cfg.HostName.Split(new char[] { ',' }).Length <= 1)
                {
                    cfg.InstanceName = instanceInfo.SqlServerName.Split(new char[] { ',' })[1];
                }
            }

            if (CredentialType == PolicyOperationCredentialType.WindowsAccount)
            {
                NetworkCredential windowsAccount = WindowsCredential;
                string domainAndUserName = string.Empty;
                if (string.IsNullOrEmpty(windowsAccount.Domain))
                {
                    domainAndUserName = windowsAccount.UserName;
                }
                else
                {
                    domainAndUserName = string.Format("{0}\\{1}", windowsAccount.Domain, windowsAccount.UserName);
                }
                string windowsPassword = windowsAccount.Password;
                cfg.WindowsUsername = domainAndUserName;
                cfg.WindowsPassword = windowsPassword;
            }
            else
            {
                cfg.WindowsUsername = null;
                cfg.WindowsPassword = null;
            }

            // The passphrase is attached only when the mapped encryption type is not None.
            if (cfg.EncryptionType != EncryptionType.None)
            {
                cfg.EncryptionPrivateKey = EncryptionPassword;
            }

            // Only Log operations map the truncation flag, inverted, so TruncateTransactionLog
            // true sends BackupLogNoTruncate false; other types leave the config's own value.
            if (BackupType == BackupType.Log)
            {
                cfg.BackupLogNoTruncate = !TruncateTransactionLog;
            }
            
            // SQL Server login details come from the auth token only under the User security
            // model.
            if (cfg.SecurityModel == SecurityModel.User)
            {
                cfg.SqlServerUsername = instanceInfo.AuthToken.Username;
                cfg.SqlServerPassword = instanceInfo.AuthToken.Password;
            }

            // Disk and DataDomain use ArchiveLocation plus optional mirrors, DiskStriped splits
            // Paths, Cloud and AzureBLOB attach their configs, and every other location type is
            // handled as TSM.
            switch (Location.Type)
            {
                case PolicyLocationType.Disk :
                {
                    cfg.BackupFilename = Location.ArchiveLocation;
                    if (Location.EnableMirroring)
                    {
                        for (int i = 0; i < Location.Paths.Count; ++i)
                        {
                            // Entries are trimmed and blank ones skipped, so paths {" X ", "  "}
                            // add only "X" as a mirror.
                            string mirror = Location.Paths[i].Trim();
                            if (!string.IsNullOrEmpty(mirror))
                            {
                                cfg.MirrorBackupFiles.Add(mirror);
                            }
                        }
                    }
                    cfg.FailOnMirrorError = Location.FailOnMirrorError;
                    cfg.DeleteOldMirrors = Location.RemoveOldMirrors;
                }
                break;
                case PolicyLocationType.DiskStriped :
                {
                    // Paths[0] is the primary file and each later entry becomes a stripe, so three
                    // paths give one primary and two striped files; Paths must hold at least one
                    // entry.
                    cfg.BackupFilename = Location.Paths[0];
                    for (int i = 1; i < Location.Paths.Count; ++i)
                    {
                        cfg.StripedBackupFiles.Add(Location.Paths[i]);
                    }
                }
                break;
                case PolicyLocationType.DataDomain:
                    {
                        cfg.BackupFilename = Location.ArchiveLocation;
                        if (Location.EnableMirroring)
                        {
                            for (int i = 0; i < Location.Paths.Count; ++i)
                            {
                                string mirror = Location.Paths[i].Trim();
                                if (!string.IsNullOrEmpty(mirror))
                                {
                                    cfg.MirrorBackupFiles.Add(mirror);
                                }
                            }
                        }
                        cfg.FailOnMirrorError = Location.FailOnMirrorError;
                        cfg.DeleteOldMirrors = Location.RemoveOldMirrors;
                    }
                break;
                case PolicyLocationType.Cloud :
                    {
                        cfg.BackupFilename = Location.ArchiveLocation;
                        cfg.CloudConfig = Location.CloudConfig;
                        cfg.BackupDestinationType = BackupDestinationType.Cloud;
                    }
                break;
                case PolicyLocationType.AzureBLOB :
                    {
                        cfg.BackupFilename = Location.ArchiveLocation;
                        cfg.AzureConfig = Location.AzureConfig;
                        cfg.BackupDestinationType = BackupDestinationType.AzureBlob;
                    }
                break;
                default :
                {
                    // then it must be tsm
                    cfg.StorageConfigOptions.Add(TSMOption.ConfigFile, Location.ConfigurationFileLocation);
                    cfg.StorageConfigOptions.Add(TSMOption.HighLevel, Location.HighLevel);
                    cfg.StorageConfigOptions.Add(TSMOption.LowLevel, Location.LowLevel);

                    // For striped TSM, an explicit LowLevels list is used when present; otherwise
                    // each entry in Paths becomes a striped low level.
                    if (Location.Type == PolicyLocationType.TsmStriped)
                    {
                        if (Location.LowLevels == null)
                        {
                            for (int i = 0; i < Location.Paths.Count; ++i)
                            {
                                cfg.TsmStripedLowLevels.Add(Location.Paths[i]);
                            }
                        }
                        else
                        {
                            cfg.TsmStripedLowLevels = Location.LowLevels;
                        }
                    }

                    // The management class option is added only when one is configured.
                    if (!string.IsNullOrEmpty(Location.ManagementClass))
                    {
                        cfg.StorageConfigOptions.Add(TSMOption.ManagementClass, Location.ManagementClass);
                    }
                }
                break;
            }

            // The scalar and timeframe become a TimeSpan: minutes, hours and days map directly,
            // weeks multiply by seven (3 weeks gives 21 days), and months are measured on the
            // calendar from now. Run on 15 March with 1 month, the span is 28 days, or 29 in a
            // leap year. Any other timeframe leaves a zero span.
            if (cfg.DeleteOldArchives)
            {
                TimeSpan deleteArchivesTimespan = new TimeSpan();
                int deleteScalar = Location.DeleteOldFilesScalar;
                DeleteArchiveTimeframe timeframe = Location.DeleteOldFilesTimeframe;
                switch (timeframe)
                {
                    case DeleteArchiveTimeframe.Minutes:
                        deleteArchivesTimespan = new TimeSpan(0, deleteScalar, 0);
                        break;
                    case DeleteArchiveTimeframe.Hours:
                        deleteArchivesTimespan = new TimeSpan(deleteScalar, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Days:
                        deleteArchivesTimespan = new TimeSpan(deleteScalar, 0, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Weeks:
                        deleteArchivesTimespan = new TimeSpan(deleteScalar * 7, 0, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Months:
                        deleteArchivesTimespan = DateTime.Now - DateTime.Now.AddMonths(-deleteScalar);
                        break;
                }
                cfg.DeleteTimePeriod = deleteArchivesTimespan;
                cfg.DeleteArchiveScalar = deleteScalar;
                cfg.DeleteArchiveTimeframe = Location.DeleteOldFilesTimeframe;
            }

            // Same conversion for mirrors, using the mirror scalar and timeframe; DeleteOldMirrors
            // is set only in the Disk and DataDomain branches.
            if (cfg.DeleteOldMirrors)
            {
                TimeSpan deleteMirrorsTimespan = new TimeSpan();
                int deleteScalar = Location.DeleteOldMirrorsScalar;
                DeleteArchiveTimeframe timeframe = Location.DeleteOldMirrorsTimeframe;
                switch (timeframe)
                {
                    case DeleteArchiveTimeframe.Minutes:
                        deleteMirrorsTimespan = new TimeSpan(0, deleteScalar, 0);
                        break;
                    case DeleteArchiveTimeframe.Hours:
                        deleteMirrorsTimespan = new TimeSpan(deleteScalar, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Days:
                        deleteMirrorsTimespan = new TimeSpan(deleteScalar, 0, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Weeks:
                        deleteMirrorsTimespan = new TimeSpan(deleteScalar * 7, 0, 0, 0);
                        break;
                    case DeleteArchiveTimeframe.Months:
                        deleteMirrorsTimespan = DateTime.Now - DateTime.Now.AddMonths(-deleteScalar);
                        break;
                }
               
                cfg.DeleteMirrorTimePeriod = deleteMirrorsTimespan;
                cfg.DeleteMirrorScalar = deleteScalar;
                cfg.DeleteMirrorTimeframe = Location.DeleteOldMirrorsTimeframe;
            }
            // The pre/post command settings and the quit-on-failure flag are copied last, after
            // all storage and retention settings.
            cfg.BeforebackupCmdRun = BeforeBackupCmdRun;
            cfg.AfterbackupCmdRun = AfterBackupCmdRun;
            cfg.QuitJobIfFail = QuitJobIfFail;
            cfg.PreBackupDestination = preBackupDestination;
            cfg.PostBackupDestination = postBackupDestination;
            return cfg;
        }

        /// <summary>
        /// Disk, DiskStriped and DataDomain map to Disk, Cloud to Cloud and AzureBLOB to Azure;
        /// every other location type is Tape, which matches the TSM default branch in CreateConfig.
        /// </summary>
        private StorageDevice GetStorageType()
        {
            if (Location.Type == PolicyLocationType.Disk || Location.Type == PolicyLocationType.DiskStriped || Location.Type == PolicyLocationType.DataDomain)
            {
                return StorageDevice.Disk;
            }

            if (Location.Type == PolicyLocationType.Cloud)
            {
                return StorageDevice.Cloud;
            }

            if (Location.Type == PolicyLocationType.AzureBLOB)
            {
                return StorageDevice.Azure;
            }            

            return StorageDevice.Tape;
        }

        /// <summary>
        /// Computes each schedule's first start from its ActiveStartDate through PolicyHelper and
        /// returns the operation that starts earlier; on a tie the first argument is returned. Both
        /// arguments must be non-null.
        /// </summary>
        public static BackupPolicyOperation Earliest(BackupPolicyOperation first, BackupPolicyOperation second)
        {
            PolicyOperationSchedule f = first.Schedule;
            PolicyOperationSchedule s = second.Schedule;
            DateTime dt1 = PolicyHelper.GetPolicyDatabaseOperationStartDate(f, f.ActiveStartDate);
            DateTime dt2 = PolicyHelper.GetPolicyDatabaseOperationStartDate(s, s.ActiveStartDate);

            if (dt1 > dt2)
            {
                return second;
            }
            else
            {
                return first;
            }
        }

        /// <summary>
        /// Derives a Full operation that runs just before a differential or log operation. It
        /// copies the source, sets backupType on the field directly, and edits the cloned schedule
        /// in place through the nested initializer while replacing its Frequency with a new
        /// once-a-day one. A log starting daily at 02:00:00 yields a full whose start time is
        /// 01:58:30 and end time 02:00:00. Its active window ends at the log's active start date
        /// and begins 80 seconds earlier. Copied flags such as IncludeLogins keep their source
        /// values.
        /// </summary>
        public static BackupPolicyOperation GenerateFullBackupForDiffOrLog(BackupPolicyOperation o)
        {
            BackupPolicyOperation fullBackupForLog = new BackupPolicyOperation(o)
            {
                backupType = BackupType.Full,
                Schedule =
                {
                    ActiveEndDate = o.Schedule.ActiveStartDate,
                    ActiveStartDate = o.Schedule.ActiveStartDate.AddSeconds(-80d),
                    Frequency = new SqlJobScheduleFrequency()
                    {
                        OncePerDay = true,
                        EndTime = o.Schedule.Frequency.StartTime,
                        StartTime = o.Schedule.Frequency.StartTime.AddSeconds(-90d),
                        TimesPerDay = 1,
                        TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours
                    },
                    HasEndDate = true,
                    Occurrence = o.Schedule.Occurrence
                }
            };
            return fullBackupForLog;
        }
        #endregion Methods


        #region IBackupConfig Members

        /// <summary>
        /// Exposes ThreadCount under the interface name, so reads and writes through IBackupConfig
        /// change the same value.
        /// </summary>
        int IBackupConfig.NumberOfVirtualDevices
        {
            get { return ThreadCount; }
            set { ThreadCount = value; }
        }

        #endregion
    }
}
