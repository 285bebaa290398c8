using System;

namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// Gets TCP/IP port numbers for SQLsafe services
    /// </summary>
    public sealed class ServicePorts
    {
        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static readonly ServicePorts instance = new ServicePorts();

        /// <summary>
        /// Prevents a default instance of the <see cref="ServicePorts"/> class from being created.
        /// </summary>
        private ServicePorts()
        {
            // Defaults are set first so the fields hold usable ports even if reading configuration
            // throws partway through.
            backupServerTcpPort = 5164;
            managementServerTcpPort = 5162;
            try
            {
                // The backup port is read first; if the management read then throws, the catch
                // resets both ports, so the two are never mixed between configured and default.
                backupServerTcpPort = RegistrySettings.BackupServiceTcpPort;
                managementServerTcpPort = RegistrySettings.ManagementServerTcpPort;
            }
            catch (Exception ex)
            {
                // The failure is only logged at debug level and the defaults are used, so a bad
                // setting never stops the singleton from being created.
                Logger.Debug(ex);
                backupServerTcpPort = 5164;
                managementServerTcpPort = 5162;
            }
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static ServicePorts Instance
        {
            get { return instance; }
        }

        private int backupServerTcpPort;

        /// <summary>
        /// Gets the TCP/IP port used by the Backup Service to communicate with SQLsafe commander.
        /// </summary>
        /// <value>
        /// The TCP/IP port used by the Backup Service.
        /// </value>
        public int BackupServerTcpPort
        {
            get { return backupServerTcpPort; }
        }

        private int managementServerTcpPort;

        /// <summary>
        /// Gets the TCP/IP port used by the Management Service to communicate with SQLsafe Commander.
        /// </summary>
        /// <value>
        /// The TCP/IP port used by the Management Service.
        /// </value>
        public int ManagementServerTcpPort
        {
            get { return managementServerTcpPort; }
        }
    }
}
