namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    ///     Common virtual device properties.
    /// </summary>
    public interface IVirtualDeviceConfig
    {
        /// <summary>
        ///     The number of virtual devices to use
        /// </summary>
        int NumberOfVirtualDevices { get; set; }
    }
}
