/*
 * Holds the in-day timing of a job schedule: whether it runs once a day, its start and end times,
 * and a repeat count with its time unit. Equality compares all five fields and the hash mixes the
 * same five, so equal objects hash alike; Clone copies them through the private constructor.
 */
using System;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class SqlJobScheduleFrequency : IEquatable<SqlJobScheduleFrequency>
    {
        #region members
        private bool oncePerDay;
        private DateTime startTime;
        private DateTime endTime;
        private int timesPerDay;
        private SqlJobScheduleDailyFrequencyTimeframe timesPerDayTimeframe;
        #endregion

        #region constructors

        /// <summary>
        /// Defaults to a whole-day window on today's date, 00:00:00 to 23:59:59, running once a
        /// day; because the date parts are today's, defaults made on different days are not equal.
        /// </summary>
        public SqlJobScheduleFrequency()
        {
            DateTime scheduledStartDate = DateTime.Now;
           this.endTime = new DateTime(scheduledStartDate.Year, scheduledStartDate.Month, scheduledStartDate.Day, 23, 59, 59);
            oncePerDay = true;
            this.startTime = new DateTime(scheduledStartDate.Year, scheduledStartDate.Month, scheduledStartDate.Day, 0, 0, 0);
            timesPerDay = 1;
            timesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours;
        }

        private SqlJobScheduleFrequency(SqlJobScheduleFrequency original)
        {
            endTime = original.endTime;
            oncePerDay = original.oncePerDay;
            startTime = original.startTime;
            timesPerDay = original.timesPerDay;
            timesPerDayTimeframe = original.timesPerDayTimeframe;
        }
        #endregion

        #region properties

        public bool OncePerDay
        {
            get { return oncePerDay; }
            set { oncePerDay = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public int TimesPerDay
        {
            get { return timesPerDay; }
            set { timesPerDay = value; }
        }

        public SqlJobScheduleDailyFrequencyTimeframe TimesPerDayTimeframe
        {
            get { return timesPerDayTimeframe; }
            set { timesPerDayTimeframe = value; }
        }
        #endregion

        #region methods

        public SqlJobScheduleFrequency Clone()
        {
            return new SqlJobScheduleFrequency(this);
        }

        public override bool Equals(object obj)
        {
            // Null or any other type yields false.
            var other = obj as SqlJobScheduleFrequency;
            if(other == null) return false;

            return Equals(other);
        }
        public override int GetHashCode()
        {
            // The hash is computed from the same field values that Equals compares.
            unchecked
            {
                // Fields are mutable, so an object's hash changes when a property is set;
                // unchecked lets the 17/31 mixing wrap on overflow.
                int hash = 17;
                hash = hash * 31 + endTime.GetHashCode();
                hash = hash * 31 + oncePerDay.GetHashCode();
                hash = hash * 31 + startTime.GetHashCode();
                hash = hash * 31 + timesPerDay.GetHashCode();
                hash = hash * 31 + timesPerDayTimeframe.GetHashCode();
                return hash;
            }
        }

        public bool Equals(SqlJobScheduleFrequency other)
        {
            if (other == null) return false;
            // DateTime.Equals compares ticks only, so times differing just in Kind are equal.
            return     endTime.Equals(other.EndTime) &&
                       oncePerDay.Equals(other.OncePerDay) &&
                       startTime.Equals(other.StartTime) &&
                       timesPerDay.Equals(other.TimesPerDay) &&
                       timesPerDayTimeframe.Equals(other.TimesPerDayTimeframe);
        }
        #endregion
    }
}
