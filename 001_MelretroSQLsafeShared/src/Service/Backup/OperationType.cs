/*
 * Operation kinds numbered implicitly from Backup = 0; ObjectRestore is obsolete with an error,
 * but it still holds value 3, so InstantRestore stays 4 and later members keep their values.
 */
using System;
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public enum OperationType
    {
        //
        // Summary:
        //     Backup operation type.
        [Description("Backup")]
        Backup,
        //
        // Summary:
        //     Restore operation type.
        [Description("Restore")]
        Restore,
        //
        // Summary:
        //     Verify operation type.
        [Description("Verify")]
        Verify,
        //
        // Summary:
        //     Object Restore operation type.
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This operation type is no longer valid.", true)]
        ObjectRestore,
        [Description("Instant Restore")]
        InstantRestore,
        Hydrate,
        [Description("Virtual Database")]
        VirtualDatabase,
        [Description("Object Level Recovery")]
        ObjectLevelRecovery,
        /// <summary>
        /// None is 8, so default(OperationType) is Backup; None, the members after it, and Hydrate
        /// carry no Description.
        /// </summary>
        None,
        Details,
        CleanupOld,
        FileOrFilegroupRestore
    }
}
