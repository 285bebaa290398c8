namespace Melretro.SQLsafe.Shared.Application.Policy
{
    //
    // Summary:
    //     An enumeration of modes of database selection for backup operation.

    public enum DatabaseBackupMode
    {
        //
        // Summary:
        //     None.
        None,
        //
        // Summary:
        //     All (user and system) databases.
        All,
        //
        // Summary:
        //     User databases.
        User,
        //
        // Summary:
        //     System databases.
        System,
        //
        // Summary:
        //     Specific databases
        Specific,
    }
}
