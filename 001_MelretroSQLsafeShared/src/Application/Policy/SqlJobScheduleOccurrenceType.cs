namespace Melretro.SQLsafe.Shared.Application.Policy
{

    /// <summary>
    /// An enumerator that indicated how often the schedule occurs.
    /// </summary>
    public enum SqlJobScheduleOccurrenceType
    {
        //
        // Summary:
        //     Daily schedule.
        Daily,
        //
        // Summary:
        //     Weekly schedule.
        Weekly,
        //
        // Summary:
        //     Monthly schedule.
        Monthly,
        //
        // Summary:
        //     Demand based schedule.
        OnDemand
    }
}
