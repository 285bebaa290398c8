/*
 * Models one step of a SQL Server Agent job that a policy defines, and reads, writes, deletes and
 * checks that step on a server through the job step stored procedures named in the constructor.
 * The protected data methods each take an open SqlConnection and build their calls with
 * SqlCommandBuilder; all but CheckExistenceData throw when JobId is empty. Saving and updating
 * both clear every step of the job and then add this one. LoadData and CheckExistenceData record
 * the command the server already holds in existingCommand, and CheckExistenceData compares it with
 * the generated command through CommandsAreEqual, which ignores the path in front of the
 * SQLsafeCmd executable.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// Carries one job step's settings; the numeric action fields hold SQL Server Agent codes, as
    /// the constructor's defaults show, and Equals compares steps field by field.
    /// </summary>
    [Serializable]
    public class PolicyJobStepInfo : PolicyJobPart
    {
        #region constants

        /// <summary>
        /// Each name serves twice: as the stored procedure parameter name when writing, and as the
        /// result column name that ReadColumn looks up when LoadData and CheckExistenceData read
        /// the help procedure's first row.
        /// </summary>
        private const string paramStepId = "step_id";
        private const string paramStepName = "step_name";
        private const string paramSubsytem = "subsystem";
        private const string paramCommand = "command";
        private const string paramAdditionalParameters = "additional_parameters";
        private const string paramCmdExecSuccesCode = "cmdexec_success_code";
        private const string paramOnSuccessAction = "on_success_action";
        private const string paramOnSuccessStepId = "on_success_step_id";
        private const string paramOnFailAction = "on_fail_action";
        private const string paramOnFailStepId = "on_fail_step_id";
        private const string paramServer = "server";
        private const string paramDatabaseName = "database_name";
        private const string paramDatabaseUserName = "database_user_name";
        private const string paramRetryAttempts = "retry_attempts";
        private const string paramRetryInterval = "retry_interval";
        private const string paramOsRunPriority = "os_run_priority";
        private const string paramOutputFilename = "output_file_name";
        private const string paramFlags = "flags";

        #endregion

        #region fields

        /// <summary>
        /// Mirrors the step's settings on the server; only stepId through onFailStepId plus the
        /// retry pair are sent or read back by the data methods below, while the rest take part
        /// only in Equals.
        /// </summary>
        private int stepId;
        private string stepName;
        private string subsystem;
        private string command;
        private string additionalParameters;
        private int cmdExecSuccessCode;
        private int onSuccessAction;
        private int onSuccessStepId;
        private int onFailAction;
        private int onFailStepId;
        private string server;
        private string databaseName;
        private string databaseUserName;
        private int retryAttempts;
        private int retryInterval;
        private int osRunPriority;
        private string outputFilename;
        private int flags;

        /// <summary>
        /// Holds the command text last read from the server, kept apart from command so
        /// CheckExistenceData can compare the generated command against what the job already runs.
        /// </summary>
        private string existingCommand;
        /// <summary>
        /// Only stored and exposed through its property in this class; nothing here reads it.
        /// </summary>
        private bool keepExistingCommandPath;
        #endregion

        #region constructors/destructors

        /// <summary>
        /// Sets the defaults a new step starts with: step 1, the CMDEXEC subsystem, no retries, a
        /// one-unit retry interval, go to the next step on success and quit with failure on
        /// failure.
        /// </summary>
        public PolicyJobStepInfo(PolicyJobInfo parent)
            : base(parent)
        {
            this.stepId = 1;
            this.subsystem = "CMDEXEC";
            this.retryAttempts = 0;
            this.RetryInterval = 1;

            this.OnSuccessAction = 1;    // Goto next step
            this.onFailAction = 2;       // Quit, reporting failure
            
            // These inherited procedure names are what every data method below passes to
            // ExecuteStoredProcNonQuery or ExecuteStoredProc.
            this.spHelpCommand = "sp_help_jobstep";
            this.spAddCommand = "sp_add_jobstep";
            this.spUpdateCommand = "sp_update_jobstep";
            this.spDeleteCommand = "sp_delete_jobstep";
        }
        #endregion

        #region properties

        public int StepId
        {
            get { return this.stepId; }
            set { this.stepId = value; }
        }

        public string StepName
        {
            get { return this.stepName; }
            // The limit is applied after assignment, so the getter returns whatever EnforceLength
            // left in the field, which may differ from the value just set.
            set
            {
                this.stepName = value;
                PolicyJobBase.EnforceLength(ref this.stepName, 128, false);
            }
        }

        public string Subsystem
        {
            get { return this.subsystem; }
            set
            {
                this.subsystem = value;
                PolicyJobBase.EnforceLength(ref this.subsystem, 40, true);
            }
        }

        /// <summary>
        /// Unlike the neighbouring string properties, Command and AdditionalParameters apply no
        /// length limit.
        /// </summary>
        public string Command
        {
            get { return this.command; }
            set
            {
                this.command = value;
            }
        }

        public string AdditionalParameters
        {
            get { return this.additionalParameters; }
            set
            {
                this.additionalParameters = value;
            }
        }

        public int CmdExecSuccessCode
        {
            get { return this.cmdExecSuccessCode; }
            set { this.cmdExecSuccessCode = value; }
        }

        public int OnSuccessAction
        {
            get { return this.onSuccessAction; }
            set { this.onSuccessAction = value; }
        }

        public int OnSuccessStepId
        {
            get { return this.onSuccessStepId; }
            set { this.onSuccessStepId = value; }
        }

        public int OnFailAction
        {
            get { return this.onFailAction; }
            set { this.onFailAction = value; }
        }

        public int OnFailStepId
        {
            get { return this.onFailStepId; }
            set { this.onFailStepId = value; }
        }

        public string Server
        {
            get { return this.server; }
            set
            {
                this.server = value;
                PolicyJobBase.EnforceLength(ref this.server, 30, true);
            }
        }

        public string DatabaseName
        {
            get { return this.databaseName; }
            set
            {
                this.databaseName = value;
                PolicyJobBase.EnforceLength(ref this.databaseName, 128, true);
            }
        }

        public string DatabaseUserName
        {
            get { return this.databaseUserName; }
            set
            {
                this.databaseUserName = value;
                PolicyJobBase.EnforceLength(ref this.databaseUserName, 128, true);
            }
        }

        public int RetryAttempts
        {
            get { return this.retryAttempts; }
            set { this.retryAttempts = value; }
        }

        public int RetryInterval
        {
            get { return this.retryInterval; }
            set { this.retryInterval = value; }
        }

        public int OsRunPriority
        {
            get { return this.osRunPriority; }
            set { this.osRunPriority = value; }
        }

        public string OutputFilename
        {
            get { return this.outputFilename; }
            set
            {
                this.outputFilename = value;
                PolicyJobBase.EnforceLength(ref this.outputFilename, 200, true);
            }
        }

        public int Flags
        {
            get { return this.flags; }
            set { this.flags = value; }
        }

        public string ExistingCommand
        {
            // Returns an empty string while no command has been read, so callers can call string
            // methods on it; the field itself can still be null inside this class.
            get { return this.existingCommand ?? String.Empty; }
            set { this.existingCommand = value; }
        }

        public bool KeepExistingCommandPath
        {
            get { return this.keepExistingCommandPath; }
            set { this.keepExistingCommandPath = value; }
        }
        #endregion

        /// <summary>
        /// Adds this step to the server job identified by JobId, after first removing the job's
        /// existing steps.
        /// </summary>
        protected override void SaveData(SqlConnection connection)
        {
            if (this.JobId == Guid.Empty)
            {
                throw new ApplicationException(
                    string.Format("Cannot save job step {0} for job {1} on {2} because JobId id is empty.", this.stepName, this.JobName, this.ConnectionInfo.InstanceName));
            }

            // DeleteData passes step id 0, so this removes every step of the job, not only this
            // one; without it the add could collide with a step already holding the same id.
            DeleteData(connection);

            // Twelve values are sent; additionalParameters, server, databaseName,
            // databaseUserName, osRunPriority, outputFilename and flags are not passed to the
            // procedure.
            var commandBuilder = new SqlCommandBuilder(connection);

            // Add our required parameters
            commandBuilder.AddParam(this.JobId, paramJobId);
            commandBuilder.AddParam(this.stepId, paramStepId);
            commandBuilder.AddParam(this.stepName, paramStepName);
            commandBuilder.AddParam(this.subsystem, paramSubsytem);
            commandBuilder.AddParam(this.command, paramCommand);
            commandBuilder.AddParam(this.cmdExecSuccessCode, paramCmdExecSuccesCode);
            commandBuilder.AddParam(this.onSuccessAction, paramOnSuccessAction);
            commandBuilder.AddParam(this.onSuccessStepId, paramOnSuccessStepId);
            commandBuilder.AddParam(this.onFailAction, paramOnFailAction);
            commandBuilder.AddParam(this.onFailStepId, paramOnFailStepId);
            commandBuilder.AddParam(this.retryAttempts, paramRetryAttempts);
            commandBuilder.AddParam(this.retryInterval, paramRetryInterval);

            // Execute
            commandBuilder.ExecuteStoredProcNonQuery(this.spAddCommand);
        }

        /// <summary>
        /// Performs the same delete-all-then-add sequence as SaveData, passing spAddCommand, so an
        /// update recreates the step rather than editing it in place.
        /// </summary>
        protected override void UpdateData(SqlConnection connection)
        {
            if (this.JobId == Guid.Empty)
            {
                throw new ApplicationException(
                    string.Format("Cannot update job step {0} for job {1} on {2} because JobId id is empty.",
                                  this.stepName, this.JobName, this.ConnectionInfo.InstanceName));
            }

            DeleteData(connection);

            var commandBuilder = new SqlCommandBuilder(connection);

            // Add our required parameters
            commandBuilder.AddParam(this.JobId, paramJobId);
            commandBuilder.AddParam(this.stepId, paramStepId);
            commandBuilder.AddParam(this.stepName, paramStepName);
            commandBuilder.AddParam(this.subsystem, paramSubsytem);
            commandBuilder.AddParam(this.command, paramCommand);
            commandBuilder.AddParam(this.cmdExecSuccessCode, paramCmdExecSuccesCode);
            commandBuilder.AddParam(this.onSuccessAction, paramOnSuccessAction);
            commandBuilder.AddParam(this.onSuccessStepId, paramOnSuccessStepId);
            commandBuilder.AddParam(this.onFailAction, paramOnFailAction);
            commandBuilder.AddParam(this.onFailStepId, paramOnFailStepId);
            commandBuilder.AddParam(this.retryAttempts, paramRetryAttempts);
            commandBuilder.AddParam(this.retryInterval, paramRetryInterval);

            // Execute
            commandBuilder.ExecuteStoredProcNonQuery(this.spAddCommand);
        }

        /// <summary>
        /// Fills the step fields from the first row the help procedure returns for this JobId and
        /// stepId.
        /// </summary>
        protected override void LoadData(SqlConnection connection)
        {
            if (this.JobId == Guid.Empty)
            {
                throw new ApplicationException(
                    string.Format("Cannot load job step {0} for job {1} on {2} because JobId id is empty.", this.stepName, this.JobName, this.ConnectionInfo.InstanceName));
            }

            var commandBuilder = new SqlCommandBuilder(connection);

            // Add our required parameters
            commandBuilder.AddParam(this.JobId, paramJobId);
            commandBuilder.AddParam(this.stepId, paramStepId);

            // The table is disposed when the block ends, so every value needed is copied into
            // fields inside it.
            using (var dataTable = commandBuilder.ExecuteStoredProc(this.spHelpCommand))
            {
                // An empty result means the job or the step id is not on the server, which is
                // reported as an error here, whereas CheckExistenceData treats it as NotExists.
                if (dataTable == null || dataTable.Rows.Count == 0)
                {
                    throw new ApplicationException("Unable to load job step " + this.stepName + " for job " + this.JobName + " on " + this.ConnectionInfo.InstanceName);
                }

                DataRow row = dataTable.Rows[0];
                this.stepId = ReadColumn<int>(paramStepId, row);
                this.stepName = ReadColumn<string>(paramStepName, row);
                this.subsystem = ReadColumn<string>(paramSubsytem, row);
                this.command = ReadColumn<string>(paramCommand, row);

                // Snapshots the server's command so later comparisons know what the job currently
                // runs, even after Command is changed.
                this.existingCommand = this.command;

                this.cmdExecSuccessCode = ReadColumn<int>(paramCmdExecSuccesCode, row);
                // The action columns are read as byte and widened to int; reading them as int
                // would not match the column's type.
                this.onSuccessAction = ReadColumn<byte>(paramOnSuccessAction, row);
                this.onSuccessStepId = ReadColumn<int>(paramOnSuccessStepId, row);
                this.onFailAction = ReadColumn<byte>(paramOnFailAction, row);
                this.onFailStepId = ReadColumn<int>(paramOnFailStepId, row);
                this.retryAttempts = ReadColumn<int>(paramRetryAttempts, row);
                this.retryInterval = ReadColumn<int>(paramRetryInterval, row);
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            if (this.JobId == Guid.Empty)
            {
                throw new ApplicationException(
                    string.Format("Cannot delete job step {0} for job {1} on {2} because JobId id is empty.",
                                  this.stepName, this.JobName, this.ConnectionInfo.InstanceName));
            }

            var commandBuilder = new SqlCommandBuilder(connection);
            commandBuilder.AddParam(this.JobId, paramJobId);
            commandBuilder.AddParam(0, paramStepId);    // Delete all job steps
            
            commandBuilder.ExecuteStoredProcNonQuery(this.spDeleteCommand);
        }

        /// <summary>
        /// Classifies the server's copy of this step as missing, matching or differing, comparing
        /// the fields in a fixed order and returning ExistsMismatch at the first difference, after
        /// logging both values.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            // Without a job id there is nothing to look up, so the step counts as absent instead
            // of raising an error as the other data methods do.
            if (this.JobId == Guid.Empty)
            {
                return PolicyJobExistenceType.NotExists;
            }

            var commandBuilder = new SqlCommandBuilder(connection);

            // Add our required parameters
            commandBuilder.AddParam(this.JobId, paramJobId);
            commandBuilder.AddParam(this.stepId, paramStepId);

            // A SqlException from the lookup is treated as the step not existing; any other
            // exception is rethrown.
            try
            {
                using (var dataTable = commandBuilder.ExecuteStoredProc(this.spHelpCommand))
                {
                    if (dataTable == null || dataTable.Rows.Count == 0)
                    {
                        return PolicyJobExistenceType.NotExists;
                    }
                    else
                    {
                        // Only the first row is used; the server command is stored before any
                        // comparison, so existingCommand is updated even when a mismatch is
                        // returned.
                        DataRow row = dataTable.Rows[0];

                        // update stored current command
                        this.existingCommand = ReadColumn<string>(paramCommand, row);

                        // check this match
                        if (ReadColumn<int>(paramStepId, row) != this.stepId)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: stepId: {0}, {1}", ReadColumn<int>(paramStepId, row), this.stepId));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        // String fields are compared with the == operator, so a difference in case
                        // alone counts as a mismatch.
                        if (ReadColumn<string>(paramStepName, row) != this.stepName)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: stepName: {0}, {1}", ReadColumn<string>(paramStepName, row), this.stepName));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<string>(paramSubsytem, row) != this.subsystem)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: subsystem: {0}, {1}", ReadColumn<string>(paramSubsytem, row), this.subsystem));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        // Check command - PORTAUTO-360: command line step now has no path
                        if (!CommandsAreEqual(this.existingCommand.Replace(" -BackupFileType 0",String.Empty), this.command.Replace(" -BackupFileType 0",String.Empty)))
                        {

                            /* Check to see if the command from the Job and the command generated by the policy are not the same.
                             * The reasoning is that the commands are fundamentally different for Regular vs Log Shipping backups (JIRA CAT-278)
                             * The database in the Policy and the Job could possibly be the same, and this bypasses the check for db name
                             * because it was not recorded when the logshipping backup was created. Also, PORTAUTO-374
                             */
                            if (command.ToString() != null && command.ToString() != "")
                            {
                                // For log shipping commands, matched case-insensitively in the
                                // generated command, a differing command is tolerated when the
                                // server row's second column contains the log shipping marker
                                // text; otherwise it is a mismatch.
                                if (command.ToString().ToLower().Contains("logshipbackup") || command.ToString().ToLower().Contains("logshiprestore"))
                                {
                                    // Reads the column by position rather than by name.
                                    if (row[1].ToString() != null && row[1].ToString() != "" && row[1].ToString().ToLower().Contains("sqlsafe log shipping"))
                                    {
                                        // Returning here skips every remaining check, so the
                                        // success code, actions, step ids and retry values are not
                                        // compared for such steps.
                                        return PolicyJobExistenceType.Exists;
                                    }

                                    return PolicyJobExistenceType.ExistsMismatch;
                                }
                            }
                            // Reached for any command difference on a step that is not log
                            // shipping; " -BackupFileType 0" was stripped from both sides first,
                            // so "X -BackupFileType 0 -Y" and "X -Y" compare as equal.
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: command: {0}, {1}", ReadColumn<string>(paramCommand, row), this.command));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        // The remaining checks compare the numeric settings that SaveData writes,
                        // in the same order.
                        if (ReadColumn<int>(paramCmdExecSuccesCode, row) != this.cmdExecSuccessCode)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: cmdExecSuccessCode: {0}, {1}", ReadColumn<int>(paramCmdExecSuccesCode, row), this.cmdExecSuccessCode));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        // Reads the column as byte, as LoadData does, then compares it against the
                        // int field.
                        if (ReadColumn<byte>(paramOnSuccessAction, row) != this.onSuccessAction)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: onSuccessAction: {0}, {1}", ReadColumn<byte>(paramOnSuccessAction, row), this.onSuccessAction));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<int>(paramOnSuccessStepId, row) != this.onSuccessStepId)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: onSuccessStepId: {0}, {1}", ReadColumn<int>(paramOnSuccessStepId, row), this.onSuccessStepId));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<byte>(paramOnFailAction, row) != this.onFailAction)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: onFailAction: {0}, {1}", ReadColumn<byte>(paramOnFailAction, row), this.onFailAction));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<int>(paramOnFailStepId, row) != this.onFailStepId)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: onFailStepId: {0}, {1}", ReadColumn<int>(paramOnFailStepId, row), this.onFailStepId));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<int>(paramRetryAttempts, row) != this.retryAttempts)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: retryAttempts: {0}, {1}", ReadColumn<int>(paramRetryAttempts, row), this.retryAttempts));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }

                        if (ReadColumn<int>(paramRetryInterval, row) != this.retryInterval)
                        {
                            Logger.Debug(string.Format("PolicyJobStepInfo.CheckExistenceData: retryInterval: {0}, {1}", ReadColumn<int>(paramRetryInterval, row), this.retryInterval));
                            return PolicyJobExistenceType.ExistsMismatch;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only SqlException maps to NotExists; the catch also covers the comparisons
                // above, so other failures there are rethrown unchanged.
                if (e is SqlException)
                {
                    Logger.Debug("PolicyJobStepInfo.CheckExistenceData: Caught exception: " + e.Message);
                    return PolicyJobExistenceType.NotExists;
                }
                else
                    throw;
            }


            // Reached only when every compared field matched.
            return PolicyJobExistenceType.Exists;
        }

        /// <summary>
        /// Returns false for null or for any object that is not a PolicyJobStepInfo; otherwise
        /// compares JobId, JobName and eighteen step fields.
        /// </summary>
        public override bool Equals<T>(T info)
        {
            if (info == null || !(info is PolicyJobStepInfo))
            {
                return false;
            }

            PolicyJobStepInfo other = info as PolicyJobStepInfo;

            // existingCommand and keepExistingCommandPath are left out, so two steps with the same
            // settings compare equal whatever the server last held; strings compare ordinally and
            // case-sensitively.
            return this.JobId == other.JobId &&
                this.JobName == other.JobName &&
                this.additionalParameters == other.AdditionalParameters &&
                this.cmdExecSuccessCode == other.CmdExecSuccessCode &&
                this.command == other.Command &&
                this.databaseName == other.DatabaseName &&
                this.databaseUserName == other.DatabaseUserName &&
                this.flags == other.Flags &&
                this.onFailAction == other.OnFailAction &&
                this.onFailStepId == other.OnFailStepId &&
                this.onSuccessAction == other.OnSuccessAction &&
                this.onSuccessStepId == other.OnSuccessStepId &&
                this.osRunPriority == other.OsRunPriority &&
                this.outputFilename == other.OutputFilename &&
                this.retryAttempts == other.RetryAttempts &&
                this.retryInterval == other.RetryInterval &&
                this.server == other.Server &&
                this.stepId == other.StepId &&
                this.stepName == other.StepName &&
                this.subsystem == other.Subsystem;
        }

        /// <summary>
        /// Identifies this part as a job step to code that handles job parts by type.
        /// </summary>
        public override PolicyJobDataType JobDataType
        {
            get { return PolicyJobDataType.JobStep; }
        }

        public override string JobDataTypeString
        {
            get { return "Step definition"; }
        }

        /// <summary>
        /// Decides whether two command lines run SQLsafeCmd with the same arguments, ignoring
        /// whatever path precedes the executable name. Both null or empty count as equal; a job
        /// command that is null or empty never equals a non-empty one.
        /// </summary>
        private bool CommandsAreEqual(string jobCommandLine, string infoCommandLine)
        {
            if (string.IsNullOrEmpty(jobCommandLine))
            {
                return string.IsNullOrEmpty(infoCommandLine);
            }

            // Both searches ignore case; startOffset is the length of the executable name, 14, and
            // is used to cut the job command just after the name.
            int jobIndex = jobCommandLine.IndexOf("SQLsafeCmd.exe", StringComparison.OrdinalIgnoreCase);
            int infoIndex = infoCommandLine.IndexOf("SQLsafeCmd.exe", StringComparison.OrdinalIgnoreCase);
            int startOffset = "SQLsafeCmd.exe".Length;

            // When the job command lacks the ".exe" form, the bare name is searched instead and
            // the offset drops to 10, so "sqlsafecmd backup x" is cut after "sqlsafecmd"; the info
            // command is only ever searched for the ".exe" form.
            if (jobIndex < 0)
            {
                startOffset -= 4; // Exclude ".exe" extension
                jobIndex = jobCommandLine.IndexOf("sqlsafecmd", StringComparison.OrdinalIgnoreCase);
            }

            // Example: a job command "SQLsafeCmd.exe backup x" has index 0, while
            // "C:\P\SQLsafeCmd.exe backup x" has a positive index, so these two are unequal.
            if (jobIndex == 0 && infoIndex > 0)
            {
                // both are paths to the exe, but they don't match; no need to check the parameters
                return false;
            }

            // chop off path so the paths don't interfere with the match
            string jobParameters = (jobIndex > -1) ? jobCommandLine.Substring(jobIndex + startOffset) : jobCommandLine;
            // When the name is not found, the whole command line is kept as its parameter string.
            string infoParameters = (infoIndex > -1) ? infoCommandLine.Substring(infoIndex + "SQLsafeCmd.exe".Length) : infoCommandLine;

            // Parameters must start with a space so remove the foreslash from the existing command if found
            if (jobParameters.Length > 1 && !jobParameters.StartsWith(" "))
            {
                // Drops one leading character, such as the closing quote of a quoted path:
                // "\"C:\P\SQLsafeCmd.exe\" backup x" leaves "\" backup x", which becomes " backup
                // x"; a one-character remainder is left as it is.
                jobParameters = jobParameters.Substring(1);
            }

            if (infoParameters.Length > 1 && !infoParameters.StartsWith(" "))
            {
                infoParameters = infoParameters.Substring(1);
            }

            // The final comparison is ordinal and case-sensitive after trimming, so "backup x" and
            // "Backup x" are unequal.
            return jobParameters.Trim().Equals(infoParameters.Trim());
        }
    }
}
