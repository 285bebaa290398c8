/*
 * Static helpers that manage the management client channel and get remoting proxies to the status
 * receiver, license manager and service manager objects on a named server and port. The status
 * receiver and service manager getters also have overloads that fall back to
 * ServicePorts.Instance.ManagementServerTcpPort. An empty server name throws before any proxy is
 * requested. Every IsReady overload funnels into the five-argument form. That form asks the
 * service manager for its version and config, and fetches system metrics only when that version
 * supports them. Any exception comes back as false with every out value null.
 */
using System;


using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace Melretro.SQLsafe.Shared.Service.Management
{
	public static class ManagementServiceHelper
	{
		public static void RegisterClientRemotingChannel()
		{
			RemotingHelper.RegisterClientChannel("SQLsafeManagementClient");
		}
		public static void UnregisterClientRemotingChannel()
		{
			RemotingHelper.UnregisterClientChannel("SQLsafeManagementClient");
		}

		public static IStatusReceiver GetStatusReceiverObject(string remoteServer)
		{
			// Uses the default management port from ServicePorts.
			return GetStatusReceiverObject(remoteServer, ServicePorts.Instance.ManagementServerTcpPort);
		}

		public static IStatusReceiver GetStatusReceiverObject(string remoteServer, int mgmtServerTcpPort)
		{
			if (String.IsNullOrEmpty(remoteServer))
			{
				throw new SQLsafeException("Remote server is null or empty");
			}
			return RemotingHelper.GetRemotingObject<IStatusReceiver>("SQLsafeManagementServer", remoteServer, mgmtServerTcpPort, "Melretro.SQLsafe.Shared.Service.Management.Status.IStatusReceiver", false);
		}

		public static ILicenseManager GetLicenseManagerRemotableObject(string remoteServer, int managementServerTcpPort)
		{
			if (String.IsNullOrEmpty(remoteServer))
			{
				throw new SQLsafeException("Remote server is null or empty");
			}
			ILicenseManager licenseManager = RemotingHelper.GetRemotingObject<ILicenseManager>("SQLsafeManagementServer", remoteServer, managementServerTcpPort, "LicenseManager", false);
			return licenseManager;
		}

		public static IManagementServiceManager GetManagementServiceManagerRemotableObject(string remoteServer)
		{
			// The check here goes through ArgumentHelper, so an empty name fails there rather than
			// with the SQLsafeException of the two-argument overload.
			ArgumentHelper.AssertNotNullOrEmpty(remoteServer, "remoteServer");
			return GetManagementServiceManagerRemotableObject(remoteServer, ServicePorts.Instance.ManagementServerTcpPort);
		}

		public static IManagementServiceManager GetManagementServiceManagerRemotableObject(string remoteServer, int managementServerTcpPort)
		{
			if (String.IsNullOrEmpty(remoteServer))
			{
				throw new SQLsafeException("Remote server is null or empty");
			}
			IManagementServiceManager managementServiceManager = RemotingHelper.GetRemotingObject<IManagementServiceManager>("SQLsafeManagementServer", remoteServer, managementServerTcpPort, "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager", false);
			return managementServiceManager;
		}

		public static bool IsReady(string serverName)
		{
			return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort);
		}

		public static bool IsReady(string serverName, int port)
		{
			Version version;
			ManagementServiceConfig config;
			ManagementServiceSystemMetrics metrics;
			return IsReady(serverName, port, out version, out config, out metrics);
		}

		public static bool IsReady(string serverName, out Version version, out ManagementServiceConfig config)
		{
			ManagementServiceSystemMetrics metrics;
			return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
		}

		public static bool IsReady(string serverName, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
		{
			return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
		}

		/// <summary>
		/// Calls GetVersion before GetManagementServiceConfig and GetSystemMetrics, because the
		/// version decides whether metrics can be requested.
		/// </summary>
		public static bool IsReady(string serverName, int port, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
		{
			try
			{
				IManagementServiceManager managementServiceManager = GetManagementServiceManagerRemotableObject(serverName, port);
				if (managementServiceManager != null)
				{
					version = managementServiceManager.GetVersion();
					config = managementServiceManager.GetManagementServiceConfig();
					// Against a version without the metrics feature, this still returns true but
					// with metrics null.
					metrics = SQLsafeVersion.IsFeatureSupported(ProductFeature.ServiceSystemMetrics, version) ? managementServiceManager.GetSystemMetrics() : null;
					return true;
				}
				// A null proxy counts as not ready, with every out value cleared.
				version = null;
				config = null;
                metrics = null;
				return false;
			}
			catch (Exception)
			{
				// Any failure lands here, including the SQLsafeException for an empty server name,
				// so IsReady never throws.
				version = null;
				config = null;
                metrics = null;
                return false;
			}
		}
	}
}
