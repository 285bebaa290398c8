namespace Melretro.SQLsafe.Shared.Application.Policy
{

    /// <summary>
    /// An enumeration of job creation status.
    /// </summary>
    public enum JobCreationStatus
    {
        //
        // Summary:
        //     Working.
        Working = -100,
        //
        // Summary:
        //     Successful.
        Success = -101,
        //
        // Summary:
        //     Failure.
        Failed = -102,
        //
        // Summary:
        //     Job deleted
        Deleted = -103
    }
}
