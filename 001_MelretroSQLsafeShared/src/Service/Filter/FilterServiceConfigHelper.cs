using System;
using System.Management;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
    /// <summary>
    /// Configures the filter driver's Windows service entry.
    /// </summary>
    public static class FilterServiceConfigHelper
    {
        /// <summary>
        /// Sets the start type of a driver service through WMI: Manual when enabled, so that it can be
        /// started on demand, or Disabled. Throws when the driver is not installed or WMI refuses.
        /// </summary>
        /// <param name="serviceName">The driver's service name.</param>
        /// <param name="enable">True to enable the driver, false to disable it.</param>
        public static void ChangeStartType(string serviceName, bool enable)
        {
            using (ManagementObject driver = new ManagementObject(string.Format("Win32_SystemDriver.Name='{0}'", serviceName)))
            {
                uint result = (uint)driver.InvokeMethod("ChangeStartMode", new object[] { enable ? "Manual" : "Disabled" });

                if (result != 0)
                {
                    throw new InvalidOperationException(string.Format("Could not change the start type of {0}: WMI result {1}.", serviceName, result));
                }
            }
        }
    }
}
