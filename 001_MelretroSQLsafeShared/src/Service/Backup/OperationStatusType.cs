using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: Content of this file is duplicated in the SQLsafe native engine.
    //       Any changes to this file should be reflected in OperationStatusUpdateType.h

    /// <summary>
    /// An enumeration of the types of operations that determines the name of the stored procedure that is to be invoked in the history database
    /// </summary>
    [Serializable]
    public enum OperationStatusType
    {
        //
        // Summary:
        //     Queue operation.
        Queue,
        //
        // Summary:
        //     Start operation.
        Start,
        //
        // Summary:
        //     Update operation.
        Update,
        //
        // Summary:
        //     Progress operation.
        Progress,
        //
        // Summary:
        //     Alias for Progress.
        Progress2,
        //
        // Summary:
        //     End operation.
        End,
        //
        // Summary:
        //     Delete Backup Archives operation.
        DeleteBackupArchives,
        //
        // Summary:
        //     Backup History operation.
        BackupHistory,
        //
        // Summary:
        //     Instance Database List operation.
        InstanceDatabaseList,
        //
        // Summary:
        //     Simple progress operation.
        SimpleProgress,
        // This is used in an internal SQL procedure only (spRepo_CancelIncompleteOperations)
        CancelIncomplete
    }
}
