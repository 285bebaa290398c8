namespace Melretro.SQLsafe.Shared.Application.Policy
{

    //
    // Summary:
    //     An enumeration of the policy types.
    public enum PolicyType
    {
        //
        // Summary:
        //     A policy with an operation of a Backup type.
        Backup = 1,
        //
        // Summary:
        //     A policy with an operation of a LogShipping type.
        LogShipping,
        //
        // Summary:
        //     A policy with an operation of a Restore type.
        Restore
    }
}
