using System;
using System.Runtime.Remoting.Channels.Tcp;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Core.Service
{
    public class ServiceHelper
    {
        private ServiceHelper() { }   

        public static bool IsConnected()
        {
            try
            {
                // Reading Configuration connects on first use and throws when the service cannot
                // be reached; that exception is logged and reported as not connected.
                if (ServiceInterface.Configuration != null) return true;
            }
            catch (Exception ex)
            {
                Logger.Debug("ServiceHelper.IsConnected(): ", ex);
            }            

            return false;
        }
 
    }

    /// <summary>
    /// Encapsulates and abstracts access to the remoted objects on the SQLvdb services located on a specific computer.
    /// </summary>
    public class ServiceInterface
    {

        # region fields

        /// <summary>
        /// The default is the local machine name in upper case, which SetServer falls back to and
        /// IsLocal compares against.
        /// </summary>
        private static readonly string _DEFAULT_SERVER = System.Environment.MachineName.ToUpper();
        private static readonly string _DEFAULT_PORT = "5303";

        private static string _server = _DEFAULT_SERVER;
        /// <summary>
        /// Guards _server and the cached remote objects; both getters and SetServer take it.
        /// </summary>
        private static object _lock = new object();

        private static System.Runtime.Remoting.Channels.Tcp.TcpChannel _tcpChannel = null;

        // used to track to see if the registering of remoting channels occurs only once
        private static bool bInitialized = false;

        #endregion fields

        #region properties

        /// <summary>
        /// Provides access to the remoted object that encapsulates the creation, access, and saving 
        /// of  backup definitions (SQLsafe.Shared.BackupDefinition) as well as the saved configuration
        /// of the Filter Service (SQLsafe.Shared.ServiceConfiguration).
        /// </summary>
        public static IBackupRemotable Configuration
        {
            get { return ServiceInterface.GetBackupRemotableObject(); }
        }

        static private Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable backupConfig = null;


        /// <summary>
        /// Provides access to remote object that encapsulates the functionality of the Filter Service such as starting and 
        /// stopping backup operations, starting and stopping the backup filter hooks,
        /// obtaining progress, etc.   This is how the console application controls the SQLvdb Filter Service.
        /// </summary>
        public static IFilterRemoting FilterService
        {
            get { return ServiceInterface.GetFilterRemotingObject(); }
        }

        static private IFilterRemoting filterConfig = null;
        
        /// <summary>
        /// Gets the name of the computer to which the console application is currently connected.
        /// </summary>
        /// <remarks>
        /// The console application can only be connected to one computer at a time.
        /// </remarks>
        public static string Server
        {
            get { return _server; }
        }


        /// <summary>
        /// Returns true if the console application is connected to a SQLvdb Filter Service running on the local computer.
        /// </summary>
        /// <returns>True if the console is connected to the local computer; false otherwise.</returns>
        public static bool IsLocal()
        {
            // The comparison ignores case, so "srv01" matches a default of "SRV01". Only the
            // machine name counts as local, so "localhost" or an IP address is treated as remote.
            return 0 == String.Compare(_server, _DEFAULT_SERVER, true);
        }

        #endregion properties

        #region methods

        #region public methods

        /// <summary>
        /// Returns the cached object after the first success; a failed lookup is retried on the
        /// next call.
        /// </summary>
        public static IBackupRemotable GetBackupRemotableObject()
        {
            lock (_lock)
            {
                InitializeRemoting();

                if (null == backupConfig)
                {
                    backupConfig = FilterServiceHelper.GetBackupRemotableObject();
                }

                // Throwing here means callers of Configuration never receive null.
                if (null == backupConfig)
                {
                    throw new ApplicationException("Unable to connect to SQLvdb Filter Service.");
                }

                return backupConfig;
            }
        }

        public static IFilterRemoting GetFilterRemotingObject()
        {

            lock (_lock)
            {
                // Must stay inside the lock, because InitializeRemoting has no lock of its own and
                // relies on this one to register channels only once.
                InitializeRemoting();

                if (null == filterConfig)
                {
                    filterConfig = FilterServiceHelper.GetFilterRemotingObject();
                }

                if (null == filterConfig)
                {
                    throw new ApplicationException("Unable to connect to SQLvdb Filter Service.");
                }

                return filterConfig;
            }
        }


        private static void InitializeRemoting()
        {
            if (!bInitialized)
            {
                RemotingHelper.TurnOffCustomErrors();
                BackupServiceHelper.RegisterClientRemotingChannel();
                FilterServiceHelper.RegisterClientRemotingChannel();
                // Set only after all three steps succeed; if one throws, the next call repeats all
                // of them.
                bInitialized = true;
            }
            
        }

        public static void CleanupRemoting()
        {
            BackupServiceHelper.UnregisterClientRemotingChannel();
            FilterServiceHelper.UnregisterClientRemotingChannel();
        }

        /// <summary>
        /// Sets the server to which the console is to connect.
        /// </summary>
        /// <param name="server">The name of the computer onto which the SQLvdb Filter Service 
        /// has been installed.</param>
        public static void SetServer(string server)
        {
            lock (_lock)
            {
                // Null or empty selects the local machine.
                if (string.IsNullOrEmpty(server))
                {
                    _server = _DEFAULT_SERVER;
                }
                else
                {
                    _server = server;
                }

                backupConfig = null;
                filterConfig = null;
            }
        }

        #endregion public methods
        #endregion methods
    }

}
