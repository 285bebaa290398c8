namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An enumeration of the types of job data.
    /// </summary>
    public enum PolicyJobDataType
    {
        //
        // Summary:
        //     Job meta.
        JobMeta,
        //
        // Summary:
        //     Job step.
        JobStep,
        //
        // Summary:
        //     Job Schedule.
        JobSchedule
    }
}
