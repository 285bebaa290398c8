using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of maintenance job types.
    /// </summary>
    [Serializable]
    public enum MaintenanceJobType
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
        File
    }
}
