using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the possible recovery modes.
    /// </summary>
    [Serializable]
    public enum RecoveryMode
    {
        //
        // Summary:
        //     Recovery enabled after the restore operation.
        Recovery,
        //
        // Summary:
        //     No recovery enabled after the restore operation, this is generally used during transaction log restore or differential restores.
        NoRecovery,
        //
        // Summary:
        //     Standby. For more information see the SQLsafe User Manual.
        Standby,
        //
        // Summary:
        //     No recovery mode given.
        None
    }
}
