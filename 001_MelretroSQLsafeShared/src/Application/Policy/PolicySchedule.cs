/*
 * Holds a job schedule built from three parts: an occurrence pattern (daily, weekly, monthly or on
 * demand), a daily frequency (once, or repeated between a start and end time) and an active date
 * range. Save writes every field through one stored procedure, sending the active dates as UTC,
 * and the Load overloads read the same columns back from a query, a DataRow or a reader.
 * InOutagePeriod tells whether a moment lies outside the active dates or the daily time window,
 * and GetFrequencyTimeSpan gives the gap between runs. ToString and ToShortString describe the
 * schedule in words using the static lookup tables. The copy constructor clones the occurrence and
 * frequency objects, so a copy can change without touching the original.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

#endregion

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    [
    XmlInclude(typeof(PolicyOperationSchedule))
    ]
    public class PolicySchedule : IEquatable<PolicySchedule>, IPolicySchedule
    {
        /// <summary>
        /// Both dates go through the property setters. The start keeps the current time of day
        /// because it falls today, and the end becomes 23:59:59 today. The end is ignored in outage
        /// checks while hasEndDate is false.
        /// </summary>
        public PolicySchedule()
        {
            // default properties
            ActiveEndDate = DateTime.Now;
            ActiveStartDate = DateTime.Now;
            hasEndDate = false;

            // default object references
            // subclasses should override these to use specific subclass types
            frequency = new SqlJobScheduleFrequency();
            occurrence = new SqlJobScheduleOccurrence();
        }

        /// <summary>
        /// Dates and the flag are copied straight into the fields, bypassing the setters, so stored
        /// times are kept exactly.
        /// </summary>
        protected PolicySchedule(PolicySchedule original)
        {
            // default properties
            activeEndDate = original.activeEndDate;
            activeStartDate = original.activeStartDate;
            hasEndDate = original.hasEndDate;

            // default object references
            // subclasses should override these to use specific subclass types
            frequency = original.frequency.Clone();
            occurrence = original.occurrence.Clone();
        }

        /// <summary>
        /// Ordinal text used by ToString for relative monthly schedules; only First through Fourth
        /// and Last are mapped.
        /// </summary>
        protected static readonly Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string> monthlyOrdinals;

        /// <summary>
        /// These lookup tables feed ToString and ToShortString. Only Minutes, Hours and Days are
        /// mapped, so formatting any other timeframe throws KeyNotFoundException.
        /// </summary>
        static PolicySchedule()
        {
            monthlyOrdinals = new Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string>();
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.First, "1st");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Second, "2nd");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Third, "3rd");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth, "4th");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Last, "last");

            timeFrames = new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();
            timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "minute");
            timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hour");
            timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Days, "day");

            timeFramesShort = new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();
            timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "min");
            timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hr");
            timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Days, "day");
        }

        protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFrames;
        protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFramesShort;

        /// <summary>
        /// Protected so that PolicyOperationSchedule reads the fields directly, without going
        /// through the properties.
        /// </summary>
        protected SqlJobScheduleOccurrence occurrence;
        protected SqlJobScheduleFrequency frequency;
        protected Boolean hasEndDate;
        protected DateTime activeStartDate;
        protected DateTime activeEndDate;

        /// <summary>
        /// The setter stores the reference it is given. The object is then used by formatting,
        /// saving, loading and comparison, all of which dereference it.
        /// </summary>
        public SqlJobScheduleOccurrence Occurrence
        {
            get
            {
                return occurrence;
            }
            set
            {
                occurrence = value;
            }
        }

        public SqlJobScheduleFrequency Frequency
        {
            get
            {
                return frequency;
            }
            set
            {
                frequency = value;
            }
        }


        public bool HasEndDate
        {
            get
            {
                return hasEndDate;
            }
            set
            {
                hasEndDate = value;
            }
        }




        public DateTime ActiveStartDate
        {
            get
            {
                return activeStartDate;
            }
            // The time of day is kept only when the value falls on today's date; any other day is
            // cut to midnight. At 10:00, setting today 14:30 keeps 14:30, while tomorrow 14:30
            // becomes tomorrow 00:00.
            set
            {
                DateTime now = DateTime.Now;
                if (now.Date.Equals(value.Date))
                {
                    activeStartDate = value;
                }
                else
                {
                    activeStartDate = value.Date;
                }
            }
        }

        public DateTime ActiveEndDate
        {
            get
            {
                return activeEndDate;
            }
            // Any value becomes the last second of its day, so 14:30 on some day becomes 23:59:59
            // that day and the whole end day counts as active.
            set
            {
                activeEndDate = value.Date.AddDays(1).AddSeconds(-1);
            }
        }

        public bool InOutagePeriod()
        {
            return InOutagePeriod(DateTime.Now);
        }

        /// <summary>
        /// An outage means datetime falls before the start day, after the end (only when HasEndDate
        /// is set), or outside the daily window. The window comes from the frequency times moved
        /// onto datetime's date, so with 08:00 to 18:00, 07:59 is an outage and 12:00 is not.
        /// </summary>
        public bool InOutagePeriod(DateTime datetime)
        {
            DateTime fromDateTime = frequency.StartTime;
            DateTime toDateTime = frequency.EndTime;


            // Only the hour, minute and second of the frequency times are used; their date parts
            // are dropped.
            DateTime fromTime = new DateTime(datetime.Year, datetime.Month, datetime.Day, fromDateTime.Hour, fromDateTime.Minute, fromDateTime.Second);
            DateTime toTime = new DateTime(datetime.Year, datetime.Month, datetime.Day, toDateTime.Hour, toDateTime.Minute, toDateTime.Second);



            DateTime fromDate = ActiveStartDate;
            DateTime toDate = ActiveEndDate;

            // The start date is compared at midnight, because the start setter can keep a time of day
            // when the start is today. The end date is compared as stored.
            DateTime fromDateTrimmed = fromDate.Subtract(fromDate.TimeOfDay);
            DateTime toDateTrimmed = toDate;
            // outage if outside of date range
            if (fromDateTrimmed > datetime || (toDateTrimmed < datetime && HasEndDate))
            {
                return true;
            }


            // outage if outside of time range
            if (datetime < fromTime || datetime > toTime)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The current time is converted by TimeHelper.ConvertLocalTimeToNonLocal with utcOffset,
        /// and the converted clock time is checked against the schedule.
        /// </summary>
        public bool InOutagePeriod(int utcOffset)
        {
            return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(DateTime.Now, utcOffset));
        }

        public bool InOutagePeriod(DateTime datetime, int utcOffset)
        {
            return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(datetime, utcOffset));
        }

        /// <summary>
        /// returns the time span after which this schedule will run.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetFrequencyTimeSpan()
        {
            // A once-per-day schedule reports one day even for weekly or monthly occurrences,
            // because the occurrence pattern is not consulted. For repeated runs, TimesPerDay is
            // taken in the given unit, so 30 with Hours gives 30 hours.
            if (frequency.OncePerDay)
            {
                return TimeSpan.FromDays(1);
            }

            switch (frequency.TimesPerDayTimeframe)
            {
                case SqlJobScheduleDailyFrequencyTimeframe.Minutes:
                    return TimeSpan.FromMinutes(Convert.ToDouble(frequency.TimesPerDay));
                case SqlJobScheduleDailyFrequencyTimeframe.Hours:
                    return TimeSpan.FromHours(Convert.ToDouble(frequency.TimesPerDay));
                case SqlJobScheduleDailyFrequencyTimeframe.Days:
                    return TimeSpan.FromDays(Convert.ToDouble(frequency.TimesPerDay));
            }
            // Reached only for a timeframe value outside the three cases above.
            throw new InvalidOperationException("Invalid TimesPerDayTimeframe");
        }


        /// <summary>
        /// On demand takes priority over the frequency. For repeated runs, "s" is added unless
        /// TimesPerDay is 1, so 15 with Minutes gives "Every 15 mins, " followed by the start and
        /// end times in short time format.
        /// </summary>
        public string ToShortString()
        {
            StringBuilder result = new StringBuilder();
            if (occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
            {
                result.AppendFormat("On demand");
            }
            else if (frequency.OncePerDay)
            {
                result.AppendFormat("Once per day at {0}", frequency.StartTime.ToShortTimeString());
            }
            else
            {
                result.AppendFormat("Every {0} {1}{2}, {3} to {4}", frequency.TimesPerDay, timeFramesShort[frequency.TimesPerDayTimeframe],
                    frequency.TimesPerDay == 1 ? String.Empty : "s", frequency.StartTime.ToShortTimeString(), frequency.EndTime.ToShortTimeString());
            }

            return result.ToString();
        }


        /// <summary>
        /// Returns a PolicySchedule that will run at the same time in UTC as this schedule does locally, and will use the same DateTimes to schedule itself.
        /// (the caller knows this is happening and expects that the recipient of the schedule knows how to correctly use non-local timez)
        /// </summary>
        /// <param name="utcOffset">The offset to be used</param>
        /// <returns></returns>
        public PolicySchedule GetNonLocalSchedule(int utcOffset)
        {
            // Only the two active dates are shifted; the daily start and end times are copied
            // unchanged. The result is a plain PolicySchedule even when called on a
            // PolicyOperationSchedule.
            PolicySchedule result = new PolicySchedule(this);
            result.activeStartDate = TimeHelper.ConvertLocalTimeToNonLocal(result.activeStartDate, utcOffset);
            result.activeEndDate = TimeHelper.ConvertLocalTimeToNonLocal(result.activeEndDate, utcOffset);

            return result;
        }

        /// <summary>
        /// Parameters are filled by index, so the order of the Add calls must match the order of
        /// the Value assignments. The caller supplies the connection and transaction, and the
        /// procedure's result is disposed unread.
        /// </summary>
        public void Save(SqlConnection connection, SqlTransaction transaction, Int32 operationId, Int32 policyId)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@policy_id", DbType.Int32));
            sqlParams.Add(new SqlParameter("@operation_id", DbType.Int32));
            sqlParams.Add(new SqlParameter("@occurrence_type", DbType.Int32));
            sqlParams.Add(new SqlParameter("@every", DbType.Int32));
            sqlParams.Add(new SqlParameter("@days_of_week", DbType.Int32));
            sqlParams.Add(new SqlParameter("@use_same_day_per_month", DbType.Boolean));
            sqlParams.Add(new SqlParameter("@day_of_month", DbType.Int32));
            sqlParams.Add(new SqlParameter("@monthly_occurrence_ordinal", DbType.Int32));
            sqlParams.Add(new SqlParameter("@monthly_occurrence_ordinal_type", DbType.Int32));
            sqlParams.Add(new SqlParameter("@once_per_day", DbType.Boolean));
            sqlParams.Add(new SqlParameter("@start_time", DbType.DateTime));
            sqlParams.Add(new SqlParameter("@end_time", DbType.DateTime));
            sqlParams.Add(new SqlParameter("@times_per_day", DbType.Int32));
            sqlParams.Add(new SqlParameter("@times_per_day_timeframe", DbType.Int32));
            sqlParams.Add(new SqlParameter("@has_end_date", DbType.Boolean));
            sqlParams.Add(new SqlParameter("@active_start_date", DbType.DateTime));
            sqlParams.Add(new SqlParameter("@active_end_date", DbType.DateTime));

            sqlParams[0].Value = policyId;
            sqlParams[1].Value = operationId;
            sqlParams[2].Value = (Int32)occurrence.OccurrenceType;
            sqlParams[3].Value = occurrence.Every;
            sqlParams[4].Value = (Int32)occurrence.DaysOfWeek;
            sqlParams[5].Value = occurrence.UseSameDayPerMonth;
            sqlParams[6].Value = occurrence.DayOfMonth;
            sqlParams[7].Value = (int)occurrence.MonthlyOccurrenceOrdinal;
            sqlParams[8].Value = (int)occurrence.MonthlyOccurrenceOrdinalType;
            sqlParams[9].Value = frequency.OncePerDay;
            sqlParams[10].Value = frequency.StartTime;
            sqlParams[11].Value = frequency.EndTime;
            sqlParams[12].Value = frequency.TimesPerDay;
            sqlParams[13].Value = (Int32)frequency.TimesPerDayTimeframe;
            sqlParams[14].Value = hasEndDate;
            // ToUniversalTime treats a value of Unspecified kind as local time.
            sqlParams[15].Value = activeStartDate.ToUniversalTime();
            sqlParams[16].Value = activeEndDate.ToUniversalTime();

            using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationSchedule", sqlParams.ToArray()))
            { }
        }

        /// <summary>
        /// With no table or no rows, this logs at Debug and throws ApplicationException; when
        /// several rows come back, only the first is used.
        /// </summary>
        public void Load(SqlConnection connection, SqlTransaction transaction, Int32 operationId, Int32 policyId)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@policy_id", DbType.Int32));
            sqlParams.Add(new SqlParameter("@operation_id", DbType.Int32));
            sqlParams[0].Value = policyId;
            sqlParams[1].Value = operationId;

            using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationSchedule", sqlParams.ToArray()))
            {
                if (table == null || table.Rows.Count == 0)
                {
                    Logger.Debug("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
                    throw new ApplicationException("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
                }

                Load(table.Rows[0]);
            }
        }

        /// <summary>
        /// Values are written into the existing occurrence and frequency objects rather than new
        /// ones, so any other holder of those references sees the change. Each column is converted
        /// from its string form, so a DBNull, which becomes an empty string, makes Convert throw
        /// FormatException.
        /// </summary>
        public void Load(DataRow row)
        {
            ArgumentHelper.AssertNotNull(row, "row");

            // load occurence
            occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)Convert.ToInt32(row["occurrence_type"].ToString());
            occurrence.Every = Convert.ToInt32(row["every"].ToString());
            occurrence.DaysOfWeek = (DayOfWeek)Convert.ToInt32(row["days_of_week"].ToString());
            occurrence.UseSameDayPerMonth = Convert.ToBoolean(row["use_same_day_per_month"].ToString());
            occurrence.DayOfMonth = Convert.ToInt32(row["day_of_month"].ToString());
            occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)Convert.ToInt32(row["monthly_occurrence_ordinal"].ToString());
            occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)Convert.ToInt32(row["monthly_occurrence_ordinal_type"].ToString());

            frequency.OncePerDay = Convert.ToBoolean(row["once_per_day"].ToString());
            frequency.StartTime = DateTimaHelper.ConvertToDateTime(row["start_time"]);
            frequency.EndTime = DateTimaHelper.ConvertToDateTime(row["end_time"]);
            frequency.TimesPerDay = Convert.ToInt32(row["times_per_day"].ToString());
            frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)Convert.ToInt32(row["times_per_day_timeframe"].ToString());

            hasEndDate = Convert.ToBoolean(row["has_end_date"].ToString());
            activeStartDate = DateTimaHelper.ConvertToLocalDateTime(row["active_start_date"]);
            activeEndDate = DateTimaHelper.ConvertToLocalDateTime(row["active_end_date"]);
        }

        /// <summary>
        /// Direct casts require each column to come back with the exact type: int for every enum
        /// and Int32 field, bit for the flags and datetime for the times. A DBNull throws
        /// InvalidCastException, and the reader must already be positioned on a row.
        /// </summary>
        public void Load(SqlDataReader reader)
        {
            ArgumentHelper.AssertNotNull(reader, "reader");

            // load occurence
            occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)reader["occurrence_type"];
            occurrence.Every = (Int32)reader["every"];
            occurrence.DaysOfWeek = (DayOfWeek)reader["days_of_week"];
            occurrence.UseSameDayPerMonth = (Boolean)reader["use_same_day_per_month"];
            occurrence.DayOfMonth = (Int32)reader["day_of_month"];
            occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)reader["monthly_occurrence_ordinal"];
            occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)reader["monthly_occurrence_ordinal_type"];

            frequency.OncePerDay = (Boolean)reader["once_per_day"];
            frequency.StartTime = (DateTime)reader["start_time"];
            frequency.EndTime = (DateTime)reader["end_time"];
            frequency.TimesPerDay = (Int32)reader["times_per_day"];
            frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)reader["times_per_day_timeframe"];

            hasEndDate = (Boolean)reader["has_end_date"];
            // ToLocalTime reverses the ToUniversalTime in Save and treats a value of Unspecified
            // kind as UTC.
            activeStartDate = ((DateTime)reader["active_start_date"]).ToLocalTime();
            activeEndDate = ((DateTime)reader["active_end_date"]).ToLocalTime();
        }

        #region IEquatable<PolicySchedule> Members

        /// <summary>
        /// The as cast accepts subclasses, so a PolicyOperationSchedule can equal a PolicySchedule
        /// with the same field values.
        /// </summary>
        public override bool Equals(object obj)
        {
            PolicySchedule schedule = obj as PolicySchedule;
            if (schedule == null)
            {
                // if false then the other object is either a null refrence or it is not the same type as this object
                return false;
            }

            return Equals(schedule);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region ToString Overrides

        /// <summary>
        /// After the early return for on demand, the text is built in three parts: the occurrence,
        /// the time of day and the date range. Weekly with Every 2 starts "every 2 weeks on "
        /// followed by the DaysOfWeek value printed by its enum name.
        /// </summary>
        public override string ToString()
        {
            if (occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
            {
                return "Not Scheduled";
            }

            StringBuilder result = new StringBuilder();

            switch (occurrence.OccurrenceType)
            {
                case SqlJobScheduleOccurrenceType.Daily:
                    if (occurrence.Every == 1)
                    {
                        result.Append("every day, ");
                    }
                    else
                    {
                        result.AppendFormat("every {0} days, ", occurrence.Every);
                    }
                    break;
                case SqlJobScheduleOccurrenceType.Weekly:
                    if (occurrence.Every == 1)
                    {
                        result.AppendFormat("every week on {0}, ", occurrence.DaysOfWeek);
                    }
                    else
                    {
                        result.AppendFormat("every {0} weeks on {1}, ", occurrence.Every, occurrence.DaysOfWeek);
                    }
                    break;
                case SqlJobScheduleOccurrenceType.Monthly:
                    if (occurrence.UseSameDayPerMonth)
                    {
                        if (occurrence.Every == 1)
                        {
                            result.AppendFormat("every month on day {0} of that month, ", occurrence.DayOfMonth);
                        }
                        else
                        {
                            result.AppendFormat("every {0} months on day {1} of that month, ", occurrence.Every, occurrence.DayOfMonth);
                        }
                    }
                    else
                    {
                        if (occurrence.Every == 1)
                        {
                            result.AppendFormat("every month on the {0} {1} of that month, ", monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal],
                                occurrence.MonthlyOccurrenceOrdinalType);
                        }
                        else
                        {
                            result.AppendFormat("every {0} months on the {1} {2} of that month, ", occurrence.Every, monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal],
                                occurrence.MonthlyOccurrenceOrdinalType);
                        }
                    }
                    break;
            }

            // The timeFrames word is pluralised unless TimesPerDay is 1, giving "every 1 hour" but
            // "every 2 hours".
            if (frequency.OncePerDay)
            {
                result.AppendFormat("at {0}", frequency.StartTime.ToShortTimeString());
            }
            else
            {
                result.AppendFormat("every {0} {1}{2} between {3} and {4}", frequency.TimesPerDay, timeFrames[frequency.TimesPerDayTimeframe],
                    frequency.TimesPerDay == 1 ? String.Empty : "s", frequency.StartTime.ToShortTimeString(), frequency.EndTime.ToShortTimeString());
            }

            // The {0:d} format prints the short date pattern of the current culture.
            if (!hasEndDate)
            {
                result.AppendFormat(".  Schedule will be used starting on {0:d}.", activeStartDate);
            }
            else
            {
                result.AppendFormat(".  Schedule will be used between {0:d} and {1:d}.", activeStartDate, activeEndDate);
            }

            return result.ToString();
        }

        #endregion

        /// <summary>
        /// Frequency and occurrence are compared with their own Equals, the active dates to the
        /// tick, and the end-date flag as a bool. The end date is compared even when HasEndDate is
        /// false.
        /// </summary>
        public bool Equals(PolicySchedule other)
        {
            if (other == null)
            {
                return false;
            }

            return frequency.Equals(other.frequency)
                && occurrence.Equals(other.occurrence) && activeEndDate.Equals(other.activeEndDate)
                && activeStartDate.Equals(other.activeStartDate) && hasEndDate.Equals(other.hasEndDate);
        }
    }
}
