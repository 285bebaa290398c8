using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of devices that we can tolerate.
    /// </summary>
    [Serializable]
    public enum StorageDevice
    {
        //
        // Summary:
        //     Disk.
        Disk,
        //
        // Summary:
        //     Tape.
        Tape,
        //
        // Summary:
        //     Cloud.
        Cloud,
        //
        // Summary:
        //     Azure.
        Azure
    }
}
