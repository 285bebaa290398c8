using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of possible storage provider providers.
    /// </summary>
    [Serializable]
    public enum StorageDeviceProvider
    {
        /// <summary>
        /// Tivoli Storage Manager/IBM Spectrum Protect (TSM) provider.
        /// </summary>
        TSM
    }
}
