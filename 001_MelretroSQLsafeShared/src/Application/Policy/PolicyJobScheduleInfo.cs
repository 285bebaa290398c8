/*
 * Holds one SQL Server Agent job schedule for a policy job and keeps it in step with the server
 * through the stored procedure names set in the constructor. SaveData and UpdateData both clear
 * the job's schedules through DeleteData and then call the add procedure with every field.
 * LoadData fills the fields from the first row that sp_help_jobschedule returns.
 * CheckExistenceData compares that row field by field with the local values and reports Exists,
 * ExistsMismatch or NotExists. A frequency type of 0 stands for no schedule, which both saving and
 * the existence check treat specially.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Melretro.SQLsafe.Shared.Application.Policy;

#endregion

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// The int date and time fields hold packed numbers, dates as yyyyMMdd and times as HHmmss,
    /// which is the form the Enabled getter builds from the clock when it compares against them.
    /// </summary>
    [Serializable]
    public class PolicyJobScheduleInfo : PolicyJobPart
    {
        #region Constants & Members

        /// <summary>
        /// Each of these names serves twice: as the parameter name passed to AddParam and as the
        /// column name read back by ReadColumn from the help procedure's result. Renaming one
        /// breaks either the call or the load. The schedule name is the exception, since LoadData
        /// and CheckExistenceData use "schedule_name" instead.
        /// </summary>
        private const string paramName = "name";
        private const string paramEnabled = "enabled";
        private const string paramFrequencyType = "freq_type";				/* value of sysschedules.freq_type for this job */
        private const string paramFrequencyInterval = "freq_interval";		/* value of sysschedules.freq_interval for this job */
        private const string paramFrequencySubdayType = "freq_subday_type";	/* value of sysschedules.freq_subday_type for this job */
        private const string paramFrequencySubdayInterval = "freq_subday_interval";	/* value of sysschedules.freq_subday_interval for this job */
        private const string paramFrequencyRelativeInterval = "freq_relative_interval";    /* value of sysschedules.freq_relative_interval for this job */
        private const string paramFrequencyRecurrenceFactor = "freq_recurrence_factor";	/* value of sysschedules.freq_recurrence_factor for this job */
        private const string paramActiveStartDate = "active_start_date";	/* Start date */
        private const string paramActiveEndDate = "active_end_date";		/* Last day that job is to run */
        private const string paramActiveStartTime = "active_start_time";	/* When on any day between start and end date job is to start */
        private const string paramActiveEndTime = "active_end_time";		/* When on any day between start and end date job is to stop */

        private string name;
        private bool enabled;
        private int frequencytype;				/* value of sysschedules.freq_type for this job */
        private int frequencyInterval;		/* value of sysschedules.freq_interval for this job */
        private int frequencySubdayType;	/* value of sysschedules.freq_subday_type for this job */
        private int frequencySubdayInterval;	/* value of sysschedules.freq_subday_interval for this job */
        private int frequencyRelativeInterval;    /* value of sysschedules.freq_relative_interval for this job */
        private int frequencyRecurrenceFactor;	/* value of sysschedules.freq_recurrence_factor for this job */
        /// <summary>
        /// The defaults make an open window that starts at 0, never ends before 99991231, and
        /// covers the whole day from 0 to 235959 (23:59:59), so a new object is active until fields
        /// are set or loaded.
        /// </summary>
        private int activeStartDate = 0;	/* Start date */
        private int activeEndDate = 99991231;		/* Last day that job is to run */
        private int activeStartTime = 0;	/* When on any day between start and end date job is to start */
        private int activeEndTime = 235959; 		/* When on any day between start and end date job is to stop */

        #endregion

        #region Construction & Destruction

        public PolicyJobScheduleInfo(PolicyJobInfo parent)
            :base(parent)
        {
            // A new schedule starts with the flag on. The four procedure names are inherited
            // fields that the overrides below read when they talk to the server.
            enabled = true;
            spHelpCommand = "sp_help_jobschedule";
            spAddCommand = "sp_add_jobschedule";
            spUpdateCommand = "sp_update_jobschedule";
            spDeleteCommand = "sp_delete_jobschedule";
            
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return name; }
            set
            {
                // The value is stored first and then passed by ref to EnforceLength with a limit
                // of 128, so that call may rewrite the field that was just set.
                name = value;
                EnforceLength(ref name, 128, true);
            }
        }

        public bool Enabled
        {
            // True only while the flag is set and the end date and end time have not passed by the
            // local clock. The end time only counts on the end date itself; with the end date 99991231
            // any check before that day gives true. The result depends on when it is read.
            get 
            {                
                if(enabled)
                {
                    // Both sides are yyyyMMdd integers, so numeric order matches calendar order,
                    // and an end date of 99991231 passes this test on any earlier day.
                    if (activeEndDate >= Int32.Parse(DateTime.Now.ToString("yyyyMMdd")))
                    {
                        // Times are compared as HHmmss integers, and leading zeros vanish on both
                        // sides. On the end day, an end time of 235959 against a clock of 12:00:00
                        // gives 235959 >= 120000, which is true. An end time of 90000 against the
                        // same clock gives false.
                        if (activeEndDate > Int32.Parse(DateTime.Now.ToString("yyyyMMdd")) ||
                            activeEndTime >= Int32.Parse(DateTime.Now.ToString("HHmmss")))
                        {
                            return true;
                        }
                    }
                }             
                        
                // Reached when the flag is off or the end moment has passed. The active start date
                // and start time are never consulted, so a schedule that has not yet begun still
                // reads as enabled.
                return false;            
            }
            // Only the raw flag is written, and SaveData and UpdateData send this raw flag to the
            // server rather than the computed getter value.
            set { enabled = value; }
        }

        /// <summary>
        /// None of these schedule setters validate their input. Values go to the server unchanged
        /// on save and are compared as plain integers in CheckExistenceData.
        /// </summary>
        public int Frequencytype
        {
            get { return frequencytype; }
            set { frequencytype = value; }
        }

        public int FrequencyInterval
        {
            get { return frequencyInterval; }
            set { frequencyInterval = value; }
        }

        public int FrequencySubdayType
        {
            get { return frequencySubdayType; }
            set { frequencySubdayType = value; }
        }

        public int FrequencySubdayInterval
        {
            get { return frequencySubdayInterval; }
            set { frequencySubdayInterval = value; }
        }

        public int FrequencyRelativeInterval
        {
            get { return frequencyRelativeInterval; }
            set { frequencyRelativeInterval = value; }
        }

        public int FrequencyRecurrenceFactor
        {
            get { return frequencyRecurrenceFactor; }
            set { frequencyRecurrenceFactor = value; }
        }

        /// <summary>
        /// Packed as yyyyMMdd, matching the integer form the server procedures take and return.
        /// </summary>
        public int ActiveStartDate
        {
            get { return activeStartDate; }
            set { activeStartDate = value; }
        }

        public int ActiveEndDate
        {
            get { return activeEndDate; }
            set { activeEndDate = value; }
        }

        /// <summary>
        /// Packed as HHmmss, so 13:05:00 is held as 130500.
        /// </summary>
        public int ActiveStartTime
        {
            get { return activeStartTime; }
            set { activeStartTime = value; }
        }

        public int ActiveEndTime
        {
            get { return activeEndTime; }
            set { activeEndTime = value; }
        }
        #endregion

        protected override void SaveData(SqlConnection connection)
        {
            // Every schedule call is keyed by the parent job's id, so saving without one stops
            // here with the schedule name, job name and instance in the message.
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot save job schedule {0} for job {1} on {2} because JobId id is empty.", name, JobName, ConnectionInfo.InstanceName));
            }
            // DeleteData passes ALL as the schedule name, which sp_delete_jobschedule treats as
            // every schedule of the job. After a save, the job keeps at most this one schedule,
            // and any others are gone.
            DeleteData(connection);

            // A frequency type of 0 means no schedule. Saving then only clears the job's schedules
            // and adds nothing.
            if (frequencytype == 0)
            {
                return;
            }

            // Each value is bound under the sysschedules-style parameter names from the constants,
            // including the job id under the inherited paramJobId.
            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(name, paramName);
            // This is the stored flag, not the Enabled getter. A schedule whose end date has
            // passed is still sent as enabled if the flag is on.
            builder.AddParam(enabled, paramEnabled);
            builder.AddParam(frequencytype, paramFrequencyType);
            builder.AddParam(frequencyInterval, paramFrequencyInterval);
            builder.AddParam(frequencySubdayType, paramFrequencySubdayType);
            builder.AddParam(frequencySubdayInterval, paramFrequencySubdayInterval);
            builder.AddParam(frequencyRelativeInterval, paramFrequencyRelativeInterval);
            builder.AddParam(frequencyRecurrenceFactor, paramFrequencyRecurrenceFactor);
            builder.AddParam(activeStartDate, paramActiveStartDate);
            builder.AddParam(activeEndDate, paramActiveEndDate);
            builder.AddParam(activeStartTime, paramActiveStartTime);
            builder.AddParam(activeEndTime, paramActiveEndTime);
            // The schedule is created anew rather than edited in place. That is why the delete
            // above must run first, or a second schedule with the same settings would sit beside
            // any earlier one.
            builder.ExecuteStoredProcNonQuery(spAddCommand);
        }

        protected override void UpdateData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot udpate job schedule {0} for job {1} on {2} because JobId id is empty.", name, JobName, ConnectionInfo.InstanceName));
            }
            // This follows the same delete-then-add path as SaveData but has no frequency type
            // check, so a type of 0 is passed to the add procedure here instead of leaving the job
            // without a schedule.
            DeleteData(connection);

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(name, paramName);
            builder.AddParam(enabled, paramEnabled);
            builder.AddParam(frequencytype, paramFrequencyType);
            builder.AddParam(frequencyInterval, paramFrequencyInterval);
            builder.AddParam(frequencySubdayType, paramFrequencySubdayType);
            builder.AddParam(frequencySubdayInterval, paramFrequencySubdayInterval);
            builder.AddParam(frequencyRelativeInterval, paramFrequencyRelativeInterval);
            builder.AddParam(frequencyRecurrenceFactor, paramFrequencyRecurrenceFactor);
            builder.AddParam(activeStartDate, paramActiveStartDate);
            builder.AddParam(activeEndDate, paramActiveEndDate);
            builder.AddParam(activeStartTime, paramActiveStartTime);
            builder.AddParam(activeEndTime, paramActiveEndTime);
            builder.ExecuteStoredProcNonQuery(spAddCommand);
        }

        protected override void LoadData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot load job schedule {0} for job {1} on {2} because JobId id is empty.", name, JobName, ConnectionInfo.InstanceName));
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            // The help procedure is filtered by this object's current name under the parameter
            // "schedule_name", so the name must be set before loading.
            builder.AddParam(name, "schedule_name");
            using (DataTable table = builder.ExecuteStoredProc(spHelpCommand))
            {
                // A null table or no rows means the named schedule was not found for this job, and
                // loading fails with an exception rather than keeping the old field values.
                if (table == null || table.Rows.Count == 0)
                {
                    throw new ApplicationException("Unable to load job schedule " + name + " for job " + JobName + " on " + ConnectionInfo.InstanceName);
                }

                // Only the first row is read, even if the filter matches more than one schedule.
                DataRow row = table.Rows[0];
                name = ReadColumn<string>("schedule_name", row);
                // The enabled column is read as an int, and only 1 counts as true. Every other
                // value, including 0, clears the flag.
                enabled = ReadColumn<int>(paramEnabled, row) == 1;
                frequencytype = ReadColumn<int>(paramFrequencyType, row);
                frequencyInterval = ReadColumn<int>(paramFrequencyInterval, row);
                frequencySubdayType = ReadColumn<int>(paramFrequencySubdayType, row);
                frequencySubdayInterval = ReadColumn<int>(paramFrequencySubdayInterval, row);
                frequencyRelativeInterval = ReadColumn<int>(paramFrequencyRelativeInterval, row);
                frequencyRecurrenceFactor = ReadColumn<int>(paramFrequencyRecurrenceFactor, row);
                activeStartDate = ReadColumn<int>(paramActiveStartDate, row);
                activeEndDate = ReadColumn<int>(paramActiveEndDate, row);
                activeStartTime = ReadColumn<int>(paramActiveStartTime, row);
                activeEndTime = ReadColumn<int>(paramActiveEndTime, row);
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            if (JobId == Guid.Empty)
            {
                throw new ApplicationException(string.Format("Cannot delete job schedule {0} for job {1} on {2} because JobId id is empty.", name, JobName, ConnectionInfo.InstanceName));
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            // The literal ALL goes in place of this object's name, so the delete covers every
            // schedule of the job, not only the one this object describes.
            builder.AddParam("ALL", paramName);
            builder.ExecuteStoredProcNonQuery(spDeleteCommand);
        }

        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            // Unlike the other overrides, a missing job id is not an error here. It simply means
            // the schedule cannot exist yet.
            if (JobId == Guid.Empty)
            {
                return PolicyJobExistenceType.NotExists;
            }

            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(name, "schedule_name");

            try
            {
                using (DataTable table = builder.ExecuteStoredProc(spHelpCommand))
                {
                    // see if we actually found a job
                    if (table == null || table.Rows.Count == 0 || frequencytype == 0)
                    {
                        // A local frequency type of 0 returns NotExists even when the server has a
                        // matching row. A later save then only clears the schedules.
                        return PolicyJobExistenceType.NotExists;
                    }

                    // Only the first row is checked, and the ten schedule fields are compared in a
                    // fixed order. The first difference is logged, with the server value first and
                    // the local value second, and the check returns ExistsMismatch. The name and
                    // enabled flag are not compared, so changing only those still reports Exists.
                    DataRow row = table.Rows[0];

                    // compare the job to see if it is up to date

                    if (ReadColumn<int>(paramFrequencyType, row) != frequencytype)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencytype: {0}, {1}", ReadColumn<int>(paramFrequencyType, row), frequencytype));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }

                    if (ReadColumn<int>(paramFrequencyInterval, row) != frequencyInterval)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencyInterval: {0}, {1}", ReadColumn<int>(paramFrequencyInterval, row), frequencyInterval));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramFrequencySubdayType, row) != frequencySubdayType)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencySubdayType: {0}, {1}", ReadColumn<int>(paramFrequencySubdayType, row), frequencySubdayType));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramFrequencySubdayInterval, row) != frequencySubdayInterval)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencySubdayInterval: {0}, {1}", ReadColumn<int>(paramFrequencySubdayInterval, row), frequencySubdayInterval));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramFrequencyRelativeInterval, row) != frequencyRelativeInterval)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencyRelativeInterval: {0}, {1}", ReadColumn<int>(paramFrequencyRelativeInterval, row), frequencyRelativeInterval));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramFrequencyRecurrenceFactor, row) != frequencyRecurrenceFactor)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: frequencyRecurrenceFactor: {0}, {1}", ReadColumn<int>(paramFrequencyRecurrenceFactor, row), frequencyRecurrenceFactor));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramActiveStartDate, row) != activeStartDate)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: activeStartDate: {0}, {1}", ReadColumn<int>(paramActiveStartDate, row), activeStartDate));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramActiveEndDate, row) != activeEndDate)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: activeEndDate: {0}, {1}", ReadColumn<int>(paramActiveEndDate, row), activeEndDate));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramActiveStartTime, row) != activeStartTime)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: activeStartTime: {0}, {1}", ReadColumn<int>(paramActiveStartTime, row), activeStartTime));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                    if (ReadColumn<int>(paramActiveEndTime, row) != activeEndTime)
                    {
                        Logger.Debug(String.Format("PolicyJobscheduleInfo.CheckExistence: activeEndTime: {0}, {1}", ReadColumn<int>(paramActiveEndTime, row), activeEndTime));
                        return PolicyJobExistenceType.ExistsMismatch;
                    }
                }
            }
            catch (Exception e)
            {
                // Only SQL errors are turned into a result. Any other exception is rethrown
                // unchanged.
                if (e is SqlException)
                {
                    SqlException se = e as SqlException;
                    // SQL error 14262 is neither logged nor treated as a failure. With a local
                    // frequency type of 0 it counts as Exists, because no schedule is wanted and
                    // none is found. Any other frequency type, and every other SQL error number,
                    // ends as NotExists.
                    if (se.Number != 14262)
                    {
                        Logger.Debug("PolicyJobScheduleInfo.CheckExistenceData: Caught exception: " + e.Message);
                    }
                    else
                    {
                        if (frequencytype == 0)
                        {
                            return PolicyJobExistenceType.Exists;
                        }
                    }
                    return PolicyJobExistenceType.NotExists;
                }
                throw;
            }
            // Reached only when a row was found, the local frequency type is non-zero, and all ten
            // compared fields match.
            return PolicyJobExistenceType.Exists;
        }

        public override bool Equals<T>(T info)
        {
            // Null or any other type is never equal. Note that a null check on a generic T also
            // lets value types through to the type test, which then fails.
            if (info == null || !(info is PolicyJobScheduleInfo))
            {
                return false;
            }
            PolicyJobScheduleInfo other = info as PolicyJobScheduleInfo;
            // Uses the Enabled getter on both sides, so the result reads the clock. Two objects
            // that differ only in their raw flag compare equal once their shared end moment has
            // passed, because both getters then return false. The name comparison is an ordinal,
            // case-sensitive string equality.
            return this.JobId == other.JobId &&
                   this.JobName == other.JobName &&
                   this.activeEndDate == other.ActiveEndDate &&
                   this.activeEndTime == other.ActiveEndTime &&
                   this.activeStartDate == other.ActiveStartDate &&
                   this.activeStartTime == other.ActiveStartTime &&
                   this.Enabled == other.Enabled &&
                   this.frequencyInterval == other.FrequencyInterval &&
                   this.frequencyRecurrenceFactor == other.FrequencyRecurrenceFactor &&
                   this.frequencyRelativeInterval == other.FrequencyRelativeInterval &&
                   this.frequencySubdayInterval == other.FrequencySubdayInterval &&
                   this.frequencySubdayType == other.FrequencySubdayType &&
                   this.frequencytype == other.Frequencytype &&
                   this.name == other.Name;
        }

        #region PolicyJobObjBase methods

        public override PolicyJobDataType JobDataType
        {
            // Fixed tag that identifies this part as a job schedule to code that works through the
            // base type.
            get { return PolicyJobDataType.JobSchedule; }
        }

        public override string JobDataTypeString
        {
            get { return "Schedule definition"; }
        }

        #endregion
    }
}
