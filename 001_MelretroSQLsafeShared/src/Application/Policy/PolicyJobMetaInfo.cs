#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;

#endregion

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// The SQL Server Agent job itself (msdb's job row): its name and enabled flag.
    /// Its steps and schedule are <see cref="PolicyJobStepInfo"/> and <see cref="PolicyJobScheduleInfo"/>.
    /// </summary>
    [Serializable]
    public class PolicyJobMetaInfo : PolicyJobPart
    {
        #region Constants & Members

        /// <summary>
        /// Parameter names are also used as column names when reading the help procedure's result.
        /// </summary>
        private const string paramName = "name";
        private const string paramEnabled = "enabled";
        private const string paramServerName = "server_name";

        /// <summary>
        /// Target server name msdb gives the local server.
        /// </summary>
        private const string localServer = "(local)";

        private bool enabled;

        #endregion

        #region Construction & Destruction

        /// <summary>
        /// New jobs start enabled; the procedure names are kept so the base class can route help,
        /// add, update and delete calls.
        /// </summary>
        public PolicyJobMetaInfo(PolicyJobInfo parent)
            : base(parent)
        {
            enabled = true;
            spHelpCommand = "sp_help_job";
            spAddCommand = "sp_add_job";
            spUpdateCommand = "sp_update_job";
            spDeleteCommand = "sp_delete_job";
        }

        #endregion

        /// <summary>
        /// Adds the job under the owner's job id, a new one when the owner has none yet, and
        /// targets it at the local server so the agent runs it.
        /// </summary>
        protected override void SaveData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                Parent.JobId = Guid.NewGuid();
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(JobName, paramJobName);
            builder.AddParam(enabled, paramEnabled);
            builder.ExecuteStoredProcNonQuery(spAddCommand);

            builder.Clear();
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(localServer, paramServerName);
            builder.ExecuteStoredProcNonQuery("sp_add_jobserver");
        }

        protected override void UpdateData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot update job {0} on {1} because JobId id is empty.", JobName, ConnectionInfo.InstanceName));
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(JobName, paramNewName);
            builder.AddParam(enabled, paramEnabled);
            builder.ExecuteStoredProcNonQuery(spUpdateCommand);
        }

        /// <summary>
        /// Overwrites the enabled flag with the server's copy of the job, and
        /// throws when no row comes back.
        /// </summary>
        protected override void LoadData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot load job {0} on {1} because JobId id is empty.", JobName, ConnectionInfo.InstanceName));
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            using (DataTable table = builder.ExecuteStoredProc(spHelpCommand))
            {
                if (table == null || table.Rows.Count == 0)
                {
                    throw new ApplicationException("Unable to load job " + JobName + " on " + ConnectionInfo.InstanceName);
                }

                DataRow row = table.Rows[0];
                // The enabled column comes back as tinyint; only 1 counts as enabled.
                enabled = ReadColumn<byte>(paramEnabled, row) == 1;
            }
        }

        /// <summary>
        /// Deleting the job also deletes its steps and schedules.
        /// </summary>
        protected override void DeleteData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot delete job {0} on {1} because JobId id is empty.", JobName, ConnectionInfo.InstanceName));
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.ExecuteStoredProcNonQuery(spDeleteCommand);
        }

        /// <summary>
        /// Returns Exists, ExistsMismatch or NotExists, comparing the job's name and enabled flag
        /// with the server's copy.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                return PolicyJobExistenceType.NotExists;
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);

            try
            {
                using (DataTable table = builder.ExecuteStoredProc(spHelpCommand))
                {
                    if (table == null || table.Rows.Count == 0)
                    {
                        return PolicyJobExistenceType.NotExists;
                    }

                    DataRow row = table.Rows[0];

                    if (ReadColumn<string>(paramName, row) != JobName)
                    {
                        Logger.Debug(String.Format("PolicyJobMetaInfo.CheckExistence: name: {0}, {1}", ReadColumn<string>(paramName, row), JobName));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if ((ReadColumn<byte>(paramEnabled, row) == 1) != enabled)
                    {
                        Logger.Debug(String.Format("PolicyJobMetaInfo.CheckExistence: enabled: {0}, {1}", ReadColumn<byte>(paramEnabled, row), enabled));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                }
            }
            catch (SqlException e)
            {
                // The help procedure raises an error for a job id it does not know.
                Logger.Debug("PolicyJobMetaInfo.CheckExistenceData: Caught exception: " + e.Message);
                return PolicyJobExistenceType.NotExists;
            }

            return PolicyJobExistenceType.Exists;
        }

        /// <summary>
        /// Two job definitions are equal when job, name and enabled flag match.
        /// </summary>
        public override bool Equals<T>(T info)
        {
            PolicyJobMetaInfo other = info as PolicyJobMetaInfo;
            if (other == null)
            {
                return false;
            }

            return this.JobId == other.JobId &&
                   this.JobName == other.JobName &&
                   this.enabled == other.enabled;
        }

        #region PolicyJobObjBase methods

        public override PolicyJobDataType JobDataType
        {
            get { return PolicyJobDataType.JobMeta; }
        }

        public override string JobDataTypeString
        {
            get { return "Job definition"; }
        }

        #endregion
    }
}
