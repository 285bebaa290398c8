using System;
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of operations SQLsafe can perform.
    /// </summary>
    [Serializable]
    public enum PrePostOperationType
    {
        // NOTE: Content of this enum is duplicated in the SQLsafe native engine.

        //
        // Summary:
        //     An operation to backup database(s).
        [Description("Backup")]
        Backup,
        //
        // Summary:
        //     An operation to restore database(s).
        [Description("Restore")]
        Restore,
        //
        // Summary:
        //     A verify operation.
        [Description("Verify")]
        Verify,
        //
        // Summary:
        //     Backup Policy operation.
        [Description("BackupPolicy")]
        BackupPolicy,
        //
        // Summary:
        //     Restore Policy operation.
        [Description("RestorePolicy")]
        RestorePolicy,
        //
        // Summary:
        //     LogShipping Policy operation by a primary server..
        [Description("PrimaryLogShippingPolicy")]
        PrimaryLogShippingPolicy,
        //
        // Summary:
        //     Edit Backup Policy operation.
        [Description("EditBackupPolicy")]
        EditBackupPolicy,
        //
        // Summary:
        //     Edit Restore Policy operation.
        [Description("EditRestorePolicy")]
        EditRestorePolicy,
        //
        // Summary:
        //     Edit LogShipping Policy operation.
        [Description("EditLogShippingPolicy")]
        EditLogShippingPolicy,
        //
        // Summary:
        //     LogShipping Policy operation by a secondary server.
        [Description("SecondaryLogShippingPolicy")]
        SecondaryLogShippingPolicy
    }
}
