using System;
using System.Security.Principal;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Encapsulates remoting helper operations for use by individual features in the Command Line application.
    /// </summary>
    internal sealed class RemotingManager : IDisposable
    {
        #region Static Members

        /// <summary>
        /// The number of active remoting managers.
        /// </summary>
        private static volatile Int32 managerCount;

        #endregion


        #region Fields

        /// <summary>
        /// A flag indicating whether this instance is disposed.
        /// </summary>
        private volatile Boolean disposed;

        #endregion


        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RemotingManager"/> class.
        /// </summary>
        internal RemotingManager()
        {
            // Counts live managers so the shared client channel is registered once per process use
            // and unregistered only when the last manager is disposed.
            managerCount++;

            // Custom errors are turned off before the channel is registered, so later remote calls
            // in this process report the full remote exception.
            RemotingHelper.TurnOffCustomErrors();
            BackupServiceHelper.RegisterClientRemotingChannel();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects to the backup service.
        /// </summary>
        internal IBackupRemotable ConnectToBackupService(String backupServer, Int32 backupServerTcpPort)
        {
            Version version;
            // The agent version is discarded here; callers that must check agent compatibility use
            // the overload with the out parameter.
            return ConnectToBackupService(backupServer, backupServerTcpPort, out version);
        }

        /// <summary>
        /// Connects to the backup server.
        /// </summary>
        internal IBackupRemotable ConnectToBackupService(
            String backupServer,
            Int32 backupServerTcpPort,
            out Version version)
        {
            return ConnectToBackupService(backupServer, backupServerTcpPort, false, out version);
        }

        /// <summary>
        /// Connects to the backup server.
        /// </summary>
        internal IBackupRemotable ConnectToBackupService(
            String backupServer,
            Int32 backupServerTcpPort,
            Boolean forceTcp,
            out Version version)
        {
            // After dispose the shared channel may already be unregistered, so connecting again is
            // refused.
            if (disposed)
                throw new ObjectDisposedException("RemotingManager");

            Console.Write(Resources.Info_ContactingBackupAgent_1, backupServer);
            // The host name and port are only written to the console; the remotable object comes
            // from the filter service helper. A null result means the agent could not be reached,
            // and version is then null as well.
            IBackupRemotable backupAgent = FilterServiceHelper.GetBackupRemotableObject();

            if (backupAgent != null)
            {
                version = backupAgent.GetVersion();
                Console.WriteLine(Resources.Info_ContactingBackupAgent_Success_1, version);
            }
            else
            {
                version = null;
                Console.WriteLine(Resources.Info_ContactingBackupAgent_Failure);
            }

            return backupAgent;
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// Releases the unmanaged resources used by this Melretro.SQLsafe.Application.CommandLine.RemotingManager and,
        /// optionally, releases the managed resources.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (!disposed)
            {
                disposed = true;

                // The count is clamped at zero, so an unbalanced dispose cannot leave a negative
                // count that would stop a later manager from unregistering the channel.
                --managerCount;
                if (managerCount <= 0)
                {
                    managerCount = 0;

                    Melretro.SQLsafe.Shared.Service.Backup.BackupServiceHelper.UnregisterClientRemotingChannel();
                }
            }
        }

        #endregion
    }
}
