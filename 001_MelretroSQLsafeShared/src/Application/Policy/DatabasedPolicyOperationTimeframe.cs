namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    ///     An enumeration indicating the timeframe metric for the Transaction Log Backup frequency.
    /// </summary>
    public enum DatabasedPolicyOperationTimeframe
    {
        /// <summary>
        /// Implicit values 0 to 4; reordering members changes every stored number.
        /// </summary>
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
    }
}
