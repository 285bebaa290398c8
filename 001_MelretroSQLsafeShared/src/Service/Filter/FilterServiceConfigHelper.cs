using System;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	/// <summary>
	/// Service settings the Filter Service changes on itself and its driver.
	/// </summary>
	public static class FilterServiceConfigHelper
	{
		/// <summary>
		/// Service start value for a service started on demand.
		/// </summary>
		private const int StartDemand = 3;

		/// <summary>
		/// Service start value for a disabled service.
		/// </summary>
		private const int StartDisabled = 4;

		/// <summary>
		/// Enables (start on demand) or disables an installed service or driver, through its Start
		/// value under the services key of the registry. A service that is not installed has no
		/// such value and is left for the service controller to report.
		/// </summary>
		/// <param name="serviceName">Name of the service or driver.</param>
		/// <param name="enable"><c>true</c> to enable it; <c>false</c> to disable it.</param>
		public static void ChangeStartType(string serviceName, bool enable)
		{
			ArgumentHelper.AssertNotNullOrEmpty(serviceName, "serviceName");

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, true))
			{
				if (key == null)
				{
					Logger.DebugFormat("Service {0} is not installed; its start type is not changed.", serviceName);
					return;
				}

				key.SetValue("Start", enable ? StartDemand : StartDisabled, RegistryValueKind.DWord);
			}
		}
	}
}
