namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An enumeration indicating the ordinal of the day of the week or month(depending on schedule type)
    /// </summary>
    public enum SqlJobScheduleMonthlyOccurrenceOrdinal
    {
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinal.First
        First,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinal.Second
        Second,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinal.Third
        Third,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth
        Fourth,
        //
        // Summary:
        //     SqlJobScheduleMonthlyOccurrenceOrdinal.Last
        Last
    }
}
