/*
 * Turns a policy schedule into the numeric fields of a PolicyJobScheduleInfo. Dates become
 * yyyyMMdd integers and times become HHmmss integers. The occurrence type picks the frequency type
 * and its interval fields, and the daily frequency picks the sub-day type and step. Clone returns
 * an independent copy through the base copy constructor, which clones the occurrence and frequency
 * objects.
 */
using System;
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public sealed class PolicyOperationSchedule : PolicySchedule, IPolicyOperationSchedule
    {
        public PolicyOperationSchedule()
        {
            // do not use 'this' constructor
        }

        private PolicyOperationSchedule(PolicyOperationSchedule original)
            : base(original)
        {}

        public void UpdateJobScheduleInfo(PolicyJobScheduleInfo info)
        {
            info.Name = "Melretro SQL Safe policy job schedule.";

            // Only the digits of the formatted text are kept: a start time of 14:30:05 gives
            // 143005, and dates give yyyyMMdd digits the same way.
            info.ActiveStartDate = int.Parse(activeStartDate.ToString("yyyyMMdd"));
            info.ActiveStartTime = int.Parse(frequency.StartTime.ToString("HHmmss"));

            // Without an end date, ActiveEndDate keeps whatever value the info already holds.
            if (hasEndDate)
            {
                info.ActiveEndDate = int.Parse(activeEndDate.ToString("yyyyMMdd"));
            }

            switch (occurrence.OccurrenceType)
            {
                case SqlJobScheduleOccurrenceType.Daily:
                    info.Frequencytype = 4; // daily
                    info.FrequencyInterval = occurrence.Every;
                    break;
                case SqlJobScheduleOccurrenceType.Weekly:
                    info.Frequencytype = 8; // weekly
                    // The DaysOfWeek value goes over as its raw integer.
                    info.FrequencyInterval = (int)occurrence.DaysOfWeek;
                    info.FrequencyRecurrenceFactor = occurrence.Every;
                    break;
                case SqlJobScheduleOccurrenceType.Monthly:
                    if (occurrence.UseSameDayPerMonth)
                    {
                        info.Frequencytype = 16; // monthly
                        info.FrequencyInterval = occurrence.DayOfMonth;
                        info.FrequencyRecurrenceFactor = occurrence.Every;
                    }
                    else
                    {
                        info.Frequencytype = 32; // monthly relative
                        // The ordinal type is shifted up by one, so enum value 0 becomes interval
                        // 1.
                        info.FrequencyInterval = (int)occurrence.MonthlyOccurrenceOrdinalType + 1;
                        info.FrequencyRecurrenceFactor = occurrence.Every;
                        // The relative interval is two to the power of the ordinal's value: value
                        // 0 gives 1, 1 gives 2 and 2 gives 4.
                        info.FrequencyRelativeInterval = Convert.ToInt32(Math.Pow(2, (int)occurrence.MonthlyOccurrenceOrdinal));
                    }
                    break;
                // Only the frequency type is set here; the interval fields keep their earlier
                // values.
                case SqlJobScheduleOccurrenceType.OnDemand:
                    info.Frequencytype = 0; // on demand
                    break;
            }

            // For repeated runs, the end time and step are set. For example, TimesPerDay 15 with
            // Minutes gives sub-day type 4 and interval 15. A Days timeframe matches neither case,
            // so it leaves the sub-day type unchanged.
            if (!frequency.OncePerDay)
            {
                info.ActiveEndTime = int.Parse(frequency.EndTime.ToString("HHmmss"));
                info.FrequencySubdayInterval = frequency.TimesPerDay;
                switch (frequency.TimesPerDayTimeframe)
                {
                    case SqlJobScheduleDailyFrequencyTimeframe.Minutes:
                        info.FrequencySubdayType = 4; // minutes
                        break;
                    case SqlJobScheduleDailyFrequencyTimeframe.Hours:
                        info.FrequencySubdayType = 8; // hours
                        break;
                }
            }
            else
            {
                // Once per day sets sub-day type 1, leaving the end time and sub-day interval
                // untouched.
                info.FrequencySubdayType = 1;
            }
        }

        #region IPolicyOperationSchedule Members

        public PolicyOperationSchedule Clone()
        {
            return new PolicyOperationSchedule(this);
        }

        #endregion
    }
}
