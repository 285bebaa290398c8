namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    ///     An enumeration that represents the time frame of the delete archive time.
    /// </summary>
    public enum DeleteArchiveTimeframe
    {
        //
        // Summary:
        //     Minutes.
        Minutes,
        //
        // Summary:
        //     Hours.
        Hours,
        //
        // Summary:
        //     Days.
        Days,
        //
        // Summary:
        //     Weeks.
        Weeks,
        //
        // Summary:
        //     Months.
        Months
    }
}
