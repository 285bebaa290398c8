namespace Melretro.SQLsafe.Shared.Application.Policy
{

    /// <summary>
    /// An enumeration of job existence types.
    /// </summary>
    public enum PolicyJobExistenceType
    {
        //
        // Summary:
        //     Exists.
        Exists,
        //
        // Summary:
        //     Exists mismatch.
        ExistsMismatch,
        //
        // Summary:
        //     Not exists.
        NotExists,
        //
        // Summary:
        //     Exists by other policy
        ExistsOtherPolicy
    }
}
