namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An enumeration indicating the type of ordinal.
    /// </summary>
    public enum SqlJobScheduleMonthlyOccurrenceOrdinalType
    {
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday
        Sunday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Monday
        Monday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Tuesday
        Tuesday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Wednesday
        Wednesday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Thursday
        Thursday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Friday
        Friday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Saturday
        Saturday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Day
        Day,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.Weekday
        Weekday,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinalType.WeekendDay
        WeekendDay
    }
}
