/*
 * Runs the filter service as one shared instance, from startup through reconfiguration to
 * shutdown. Initialize starts the driver and loads the configuration from the registry. It then
 * subscribes to registry changes, initializes the XBlade layer, and exposes the remoting endpoints
 * and licensing. Any later configuration assigned through ServiceConfig is compared with the
 * current one under a lock, and only the settings that differ are pushed to XBWrapper. Shutdown
 * raises the Stopping flag and then tears these pieces down in roughly reverse order.
 */
using System;
using System.Runtime.Remoting;
using System.Threading;
using Melretro.SQLsafe.Service.Filter.Licensing;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter
{
    sealed class FilterServer : IDisposable
    {
        /// <summary>
        /// The only instance, because the constructor is private; the registry change handlers
        /// write through it.
        /// </summary>
        public static readonly FilterServer Instance = new FilterServer();
        /// <summary>
        /// Kept so the filter-service key's change notifications can be paused and resumed later.
        /// </summary>
        RegistrySettings.IRegistryMonitor irSettingsMonitor;
        RegistrySettings.IRegistryMonitor safeSettingsMonitor;
        /// <summary>
        /// Current configuration; read and written only under serviceConfigLock, except by
        /// DumpConfigOnLoggerEnable.
        /// </summary>
        FilterServiceConfig serviceConfig;
        readonly object serviceConfigLock = new object();

        /// <summary>
        /// Volatile so that other threads reading Stopping see the value Shutdown writes, without
        /// taking a lock.
        /// </summary>
        volatile bool stopping;
        bool disposed;
        
        internal FilterServiceConfig ServiceConfig
        {
            get
            {
                lock (serviceConfigLock)
                {
                    // Lazy load on first read when nothing has been assigned yet.
                    if (serviceConfig == null)
                    {
                        try
                        {
                            serviceConfig = RegistrySettings.FilterService.FilterServiceConfig;
                        }
                        catch (Exception)
                        {
                            // A failed registry read falls back to a default configuration, which
                            // is cached, so the registry is not read again until the setter
                            // replaces it.
                            serviceConfig = new FilterServiceConfig();
                        }
                    }

                    return serviceConfig;
                }
            }
            set
            {
                lock (serviceConfigLock)
                {                   
                    // The value must not be null, since its Guid is read here; the old Guid is
                    // logged as "none" on the first assignment.
                    Logger.InfoEventFormat(Logger.EventID.Filter_ConfigChange, SharedResources.Info_ServiceConfigChanged_3,
                        serviceConfig != null ? serviceConfig.Guid.ToString("b") : "none",
                        value.Guid.ToString("b"),
                        value.ToString());
                    
                    // Each change flag is taken before the field is overwritten, because
                    // afterwards the comparison would be against the new value itself. While the
                    // field is still null, every flag is false and nothing is pushed to XBWrapper.
                    bool maxActiveHydrationsChanged = serviceConfig != null && serviceConfig.MaxActiveHydrations != value.MaxActiveHydrations;
                    bool numAsyncDriverThreadsChanged = serviceConfig != null && serviceConfig.NumAsyncDriverThreads != value.NumAsyncDriverThreads;
                    bool decompressedCacheSizeChanged = serviceConfig != null && serviceConfig.DecompressedCacheSize != value.DecompressedCacheSize;
                    bool activeIOTrackedByDriverChanged = serviceConfig != null && serviceConfig.ActiveIOTrackedByDriver != value.ActiveIOTrackedByDriver;
                    bool numLiveIOThreadsChanged = serviceConfig != null && serviceConfig.NumLiveIOThreads != value.NumLiveIOThreads;
                    bool nonSparseLogFileChanged = serviceConfig != null && serviceConfig.NonSparseLogFile != value.NonSparseLogFile;
                    bool xBladeTraceModeChanged = serviceConfig != null && serviceConfig.XBladeTraceMode != value.XBladeTraceMode;
                    bool driverTraceModeChanged = serviceConfig != null && serviceConfig.DriverTraceEnabled != value.DriverTraceEnabled;

                    // For example, if MaxActiveHydrations goes from 4 to 8 and nothing else
                    // differs, only SetMaxActiveHydrations(8) is called below.
                    serviceConfig = value;
                    // The SQL command timeout is applied on every assignment, whether or not it
                    // changed.
                    SqlServerHelper.DefaultCommandTimout = value.SqlQueryTimeout;

                    if (maxActiveHydrationsChanged)
                        XBWrapper.SetMaxActiveHydrations(serviceConfig.MaxActiveHydrations);

                    if (numAsyncDriverThreadsChanged)
                        XBWrapper.SetNumAsyncDriverThreads(serviceConfig.NumAsyncDriverThreads);

                    if (decompressedCacheSizeChanged)
                        XBWrapper.SetDecompressedCacheSize(serviceConfig.DecompressedCacheSize);

                    if (activeIOTrackedByDriverChanged)
                        XBWrapper.SetDriverNumActiveIOTracking(serviceConfig.ActiveIOTrackedByDriver);

                    if (numLiveIOThreadsChanged)
                        XBWrapper.SetNumLiveIOThreads(serviceConfig.NumLiveIOThreads);

                    if (nonSparseLogFileChanged)
                        XBWrapper.SetNonSparseLogFile(serviceConfig.NonSparseLogFile);

                    if (xBladeTraceModeChanged)
                        XBWrapper.EnableServiceTrace(serviceConfig.XBladeTraceMode);

                    // Driver tracing has separate enable and disable calls, so the new boolean
                    // picks which one is called.
                    if (driverTraceModeChanged)
                    {
                        if (serviceConfig.DriverTraceEnabled)
                            XBWrapper.EnableDriverTrace();
                        else
                            XBWrapper.DisableDriverTrace();
                    }
                }
            }
        }

        internal bool Stopping
        {
            get { return stopping; }
        }

        FilterServer()
        {}

        internal void Initialize()
        {
            // Names the calling thread "main".
            Thread.CurrentThread.Name = "main";
            RegistrySettings.SET_VDB_SKU();
            Logger.Initialize(Logger.EventApplication.SQLvdbFilterService,
                              SharedConstants.FilterServiceName,
                              true,
                              Environment.UserInteractive,
                              true);
            // Logging is set up before the try block so that any startup failure below can still
            // be reported.
            Logger.SetDebugMode(RegistrySettings.DebugMode, RegistrySettings.LogfileRecycleLimit, RegistrySettings.LogfileSizeLimitMB);
            // Lets the current configuration be written to the log whenever logging is switched
            // on.
            Logger.EnabledCallback = DumpConfigOnLoggerEnable;

            try
            {
                DriverHelper.StartDriver();
                RemotingHelper.TurnOffCustomErrors();
                // Goes through the setter so the configuration is logged and the SQL timeout is
                // applied. When the field is still null, no XBWrapper settings are pushed before
                // XBHelper.Initialize below receives the whole configuration.
                ServiceConfig = RegistrySettings.FilterService.FilterServiceConfig;
                // Hooked only after the first configuration is in place, so a change notification
                // replaces a loaded configuration.
                HookRegistryForConfigChanges();                         
					 BackupServiceHelper.RegisterClientRemotingChannel();
                 XBHelper.Initialize(ServiceConfig);
                 Melretro.SQLsafe.Shared.Service.ServiceHelper.RegisterServerChannel(Melretro.SQLsafe.Shared.SharedConstants.FilterServerRemotingName, 0);
                 // Each remotable type is registered under two URIs: the interface name and the
                 // same name with "+Open". SingleCall creates a new object for every remote call.
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.FilterRemoting), "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.FilterRemoting), "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting+Open", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.BackupRemotable), "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.BackupRemotable), "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable+Open", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.BackupRemotable), "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(Melretro.SQLsafe.Service.Filter.BackupRemotable), "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager+Open", System.Runtime.Remoting.WellKnownObjectMode.SingleCall);
                 Melretro.SQLsafe.Service.Filter.Licensing.LicenseHelper.Initialize();
                 // Logged only after every step above has succeeded.
                 Logger.InfoEventFormat(Logger.EventID.Filter_ServiceStart, "Service started at {0}", DateTime.Now);
           }
            catch (Exception ex)
            {
                Logger.FatalEvent(Logger.EventID.Filter_ServiceStartupFailure, "SQLsafe Filter Service could not startup!", ex);
                // Rethrown after the fatal event so the caller sees that startup failed.
                throw;
            }
        }

        internal void Shutdown()
        {
            // Set first, so code that checks Stopping sees it while the teardown below runs.
            stopping = true;
            Melretro.SQLsafe.Service.Filter.Licensing.LicenseHelper.Cleanup();
            // The server channel is removed before operations are halted, so remote callers can no
            // longer reach the remoted types.
            Melretro.SQLsafe.Shared.Service.ServiceHelper.UnregisterServerChannel(Melretro.SQLsafe.Shared.SharedConstants.FilterServerRemotingName);
            BackupServiceHelper.UnregisterClientRemotingChannel();
            OperationManager.HaltOperations();
            Logger.InfoEventFormat(Logger.EventID.Filter_ServiceStop, "Service stopped at {0}", DateTime.Now);
            // The logger is closed last, so the earlier steps can still log.
            Logger.Close();
        }

        /// <summary>
        /// Pauses only the filter-service key monitor; it does nothing before
        /// HookRegistryForConfigChanges has run.
        /// </summary>
        internal void HaltRegistryMonitor()
        {
            if (irSettingsMonitor != null)
            {
                irSettingsMonitor.Pause();
            }
        }
        /// <summary>
        /// Counterpart of HaltRegistryMonitor, and likewise does nothing if the monitor was never
        /// created.
        /// </summary>
        internal void ResumeRegistryMonitor()
        {
            if (irSettingsMonitor != null)
            {
                irSettingsMonitor.Resume();
            }
        }

        /// <summary>
        /// Both handlers re-read the filter service configuration and assign it through the
        /// singleton's setter. A change under either key therefore goes through the same locked
        /// diff and push logic.
        /// </summary>
        void HookRegistryForConfigChanges()
        {
            irSettingsMonitor = RegistrySettings.FilterService.NotifyOnChange((sender, e) =>
            {
                Instance.ServiceConfig = RegistrySettings.FilterService.FilterServiceConfig;
            }, false);
            safeSettingsMonitor = RegistrySettings.NotifyOnChange((sender, e) =>
            {
                Instance.ServiceConfig = RegistrySettings.FilterService.FilterServiceConfig;
            }, false);
        }

        /// <summary>
        /// Reads the field rather than the property, so turning logging on never triggers a
        /// registry load; it writes nothing until a configuration exists.
        /// </summary>
        void DumpConfigOnLoggerEnable()
        {
            if (serviceConfig != null)
            {
                Logger.DebugFormat(
                    "Writing current service configuration.  Diagnostic information follows.\n{0}",
                    serviceConfig);
            }
        }

        /// Use C# destructor syntax for finalization code.
        /// This destructor will run only if the Dispose method
        /// does not get called.
        ~FilterServer()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Runs the disposing path and then removes the object from the finalization queue, so the
        /// finalizer does not run again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
            }

            // Set after the check, so any later call, from Dispose or from the finalizer, finds
            // the instance already marked as disposed.
            disposed = true;
        }
    }
}
