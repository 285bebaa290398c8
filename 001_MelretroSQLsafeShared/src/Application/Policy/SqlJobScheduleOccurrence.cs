/*
 * Holds the repeat rule of a SQL job schedule: the occurrence type, an interval, a weekday for
 * weekly runs, and either a fixed day of month or an ordinal weekday for monthly runs. All seven
 * fields are value types, so Clone gives a fully independent copy. Equality and the hash code both
 * cover all seven fields, whichever ones the occurrence type actually uses.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;

    [Serializable]
    public class SqlJobScheduleOccurrence : IEquatable<SqlJobScheduleOccurrence>
    {
        private SqlJobScheduleOccurrenceType occurrenceType;

        // Used for Occurrence.DAILY, Occurrence.WEEKLY, Occurrence.MONTHLY
        private int every;

        // Weekly
        private DayOfWeek daysOfWeek;

        // Monthly
        private bool useSameDayPerMonth;

        // Monthly + useSameDayPerMonth
        private int dayOfMonth;

        // Monthly - !useSameDayPerMonth
        private SqlJobScheduleMonthlyOccurrenceOrdinal monthlyOccurrenceOrdinal;

        // Monthly - !useSameDayPerMonth
        private SqlJobScheduleMonthlyOccurrenceOrdinalType monthlyOccurrenceOrdinalType;

        /// <summary>
        /// Defaults describe a weekly schedule that runs every 1 week on Sunday. The monthly fields
        /// are preset to day 1 and to first Sunday, so a schedule switched to monthly already has
        /// values.
        /// </summary>
        public SqlJobScheduleOccurrence()
        {
            this.occurrenceType = SqlJobScheduleOccurrenceType.Weekly;
            this.every = 1;
            this.daysOfWeek = DayOfWeek.Sunday;
            this.useSameDayPerMonth = true;
            this.dayOfMonth = 1;
            this.monthlyOccurrenceOrdinal = SqlJobScheduleMonthlyOccurrenceOrdinal.First;
            this.monthlyOccurrenceOrdinalType = SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday;
        }

        /// <summary>
        /// Private copy constructor behind Clone. It copies all seven fields, so later changes to
        /// either object do not affect the other.
        /// </summary>
        private SqlJobScheduleOccurrence(SqlJobScheduleOccurrence original)
        {
            this.dayOfMonth = original.dayOfMonth;
            this.daysOfWeek = original.daysOfWeek;
            this.every = original.every;
            this.monthlyOccurrenceOrdinal = original.monthlyOccurrenceOrdinal;
            this.monthlyOccurrenceOrdinalType = original.monthlyOccurrenceOrdinalType;
            this.occurrenceType = original.occurrenceType;
            this.useSameDayPerMonth = original.useSameDayPerMonth;
        }

        public SqlJobScheduleOccurrenceType OccurrenceType
        {
            get { return occurrenceType; }
            set { occurrenceType = value; }
        }

        public int Every
        {
            get { return every; }
            set { every = value; }
        }

        public DayOfWeek DaysOfWeek
        {
            get { return daysOfWeek; }
            set { daysOfWeek = value; }
        }

        public bool UseSameDayPerMonth
        {
            get { return useSameDayPerMonth; }
            set { useSameDayPerMonth = value; }
        }
 
        public int DayOfMonth
        {
            get { return dayOfMonth; }
            set { dayOfMonth = value; }
        }
 
        public SqlJobScheduleMonthlyOccurrenceOrdinal MonthlyOccurrenceOrdinal
        {
            get { return monthlyOccurrenceOrdinal; }
            set { monthlyOccurrenceOrdinal = value; }
        }
 
        public SqlJobScheduleMonthlyOccurrenceOrdinalType MonthlyOccurrenceOrdinalType
        {
            get { return monthlyOccurrenceOrdinalType; }
            set { monthlyOccurrenceOrdinalType = value; }
        }

        public SqlJobScheduleOccurrence Clone()
        {
            return new SqlJobScheduleOccurrence(this);
        }

        /// <summary>
        /// Any object that is not a SqlJobScheduleOccurrence, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            SqlJobScheduleOccurrence so = obj as SqlJobScheduleOccurrence;
            if(so == null)
                return false;

            return this.Equals(so);
        }

        /// <summary>
        /// XOR of each field's hash, shifted by 0, 4, 8, 12, 16, 20 and 24 bits; in C# shifts bind
        /// tighter than XOR. For the defaults the first three terms give 1 ^ (0 &lt;&lt; 4) ^ (1
        /// &lt;&lt; 8) = 257 before the remaining terms are mixed in. Values wide enough to reach
        /// the next shift share bits, which only adds collisions; Equals still decides.
        /// </summary>
        public override int GetHashCode()
        {
            return dayOfMonth.GetHashCode() ^
                daysOfWeek.GetHashCode() << 4 ^
                every.GetHashCode() << 8 ^
                monthlyOccurrenceOrdinal.GetHashCode() << 12 ^
                monthlyOccurrenceOrdinalType.GetHashCode() << 16 ^
                occurrenceType.GetHashCode() << 20 ^
                useSameDayPerMonth.GetHashCode() << 24;
        }

        #region IEquatable<SqlJobScheduleOccurrence> members

        /// <summary>
        /// Compares all seven fields, including ones the occurrence type does not use, so two daily
        /// schedules that differ only in DayOfMonth are unequal. The fields match those mixed into
        /// GetHashCode, so equal objects get equal hashes.
        /// </summary>
        public bool Equals(SqlJobScheduleOccurrence other)
        {
            if(other == null)
                return false;

            return this.dayOfMonth.Equals(other.DayOfMonth) &&
                this.daysOfWeek.Equals(other.DaysOfWeek) &&
                this.every.Equals(other.Every) &&
                this.monthlyOccurrenceOrdinal.Equals(other.MonthlyOccurrenceOrdinal) &&
                this.monthlyOccurrenceOrdinalType.Equals(other.MonthlyOccurrenceOrdinalType) &&
                this.occurrenceType.Equals(other.OccurrenceType) &&
                this.useSameDayPerMonth.Equals(other.UseSameDayPerMonth);
        }

        #endregion 
    }
}
