/*
 * Static entry points for getting remoting proxies to the Filter Service and related backup
 * interfaces, for adding or removing the client channel under one fixed name, and for probing or
 * aborting work through the filter proxy. The filter, backup remotable and backup service manager
 * proxies all pass the same server name, host "." and port 0, and differ only in interface and
 * object name. The virtual database proxy uses another server name on a caller-chosen host.
 * IsReady and AbortFilterOperation swallow every exception, so callers see failure only as false
 * or as a debug log line.
 */
using System;


using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	public static class FilterServiceHelper
	{
		public static void RegisterClientRemotingChannel()
		{
			RemotingHelper.RegisterClientChannel("SQLsafeFilterClient");
		}

		public static void UnregisterClientRemotingChannel()
		{
			RemotingHelper.UnregisterClientChannel("SQLsafeFilterClient");
		}

		public static IFilterRemoting GetFilterRemotingObject()
		{
			return RemotingHelper.GetRemotingObject<IFilterRemoting>(SharedConstants.FilterServerRemotingName, ".", 0, "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting", true);
		}

		public static IFilterRemoting GetVirtualDbFilterRemotingObject(string hostName)
		{
			// A null or empty host falls back to ".", the same host the local proxies pass.
			hostName = String.IsNullOrEmpty(hostName) ? "." : hostName;
			bool clustered = new WmiHelper().IsClustered(hostName);
			// For clustered hosts, two extra flags go to RemotingHelper; what they change lies in
			// that helper.
			if (clustered)
			{
				return RemotingHelper.GetRemotingObject<IFilterRemoting>("SQLsafeOLRServer", hostName, 0, "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting", true, false, true);
			}
			return RemotingHelper.GetRemotingObject<IFilterRemoting>("SQLsafeOLRServer", hostName, 0, "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting", true);
		}

		public static IBackupRemotable GetBackupRemotableObject()
		{
			return RemotingHelper.GetRemotingObject<IBackupRemotable>(SharedConstants.FilterServerRemotingName, ".", 0, "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable", true);
		}

		public static IBackupServiceManager GetBackupServiceManagerObject()
		{
			return RemotingHelper.GetRemotingObject<IBackupServiceManager>(SharedConstants.FilterServerRemotingName, ".", 0, "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager", true);
		}

		/// <summary>
		/// No method is called on the returned proxy, so this checks only that a non-null proxy
		/// could be obtained without an exception.
		/// </summary>
		public static bool IsReady()
		{
			try
			{
				IFilterRemoting filterRemoting = GetFilterRemotingObject();
				if (filterRemoting != null)
					return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// A null proxy is skipped silently, and any failure is only logged at debug level, never
		/// rethrown.
		/// </summary>
		public static void AbortFilterOperation(Guid operationGuid)
		{
			try
			{
				IFilterRemoting filterRemoting = GetFilterRemotingObject();
				if (filterRemoting != null)
				{
					filterRemoting.AbortOperation(operationGuid);
				}
			}
			catch (Exception ex)
			{
				Logger.DebugFormat(DebugFlag.ServiceLevel2, "An error occured while attempting to abort a Filter Service hosted operation. {0}", ex);
			}
		}
	}
}
