namespace Melretro.SQLsafe.Shared.Application.Policy
{
    //
    // Summary:
    //     An enumeration of types of operations.
    public enum PolicyOperationType
    {
        //
        // Summary:
        //     Backup operation.
        Backup,
        //
        // Summary:
        //     Restore operation.
        Restore
    }
}
