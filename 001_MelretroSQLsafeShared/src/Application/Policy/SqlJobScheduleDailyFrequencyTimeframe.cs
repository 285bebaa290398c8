namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An enumeration indicating the timeframe metric for the subday (day based) frequency.
    /// </summary>
    public enum SqlJobScheduleDailyFrequencyTimeframe
    {
        //
        // Summary:
        //     SqlJobScheduleDailyFrequencyTimeframe.Minutes.
        Minutes,
        //
        // Summary:
        //     SqlJobScheduleDailyFrequencyTimeframe.Hours.
        Hours,
        //
        // Summary:
        //     SqlJobScheduleDailyFrequencyTimeframe.Days.
        Days
    }
}
