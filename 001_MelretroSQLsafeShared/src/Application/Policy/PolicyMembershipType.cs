namespace Melretro.SQLsafe.Shared.Application.Policy
{
    //
    // Summary:
    //     An enumeration of types of database membership for a database policy.
    public enum PolicyMembershipType
    {
        //
        // Summary:
        //     Databases included in policy.
        Included,
        //
        // Summary:
        //     Databases excluded from policy.
        Excluded
    }
}
