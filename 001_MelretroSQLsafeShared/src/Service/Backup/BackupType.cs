using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of backup operations that SQLsafe can perform.
    /// </summary>
    [Serializable]
    public enum BackupType
    {
        //
        // Summary:
        //     Full Database backup operation.
        Full,
        //
        // Summary:
        //     Differential Database backup operation.
        Differential,
        //
        // Summary:
        //     Transaction Log backup operation.
        Log,
        //
        // Summary:
        //     File backup operation.
        File,
        /// <summary>
        /// None has value 4, so default(BackupType) is Full, not None.
        /// </summary>
        None,
        DifferentialTransaction,
    }
}
