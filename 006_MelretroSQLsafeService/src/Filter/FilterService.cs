/*
 * Hosts the filter server as a Windows service, or as a console program when run interactively.
 * Main picks the mode, and both modes go through OnStart, which hooks a process-wide handler for
 * unhandled exceptions and initializes the FilterServer singleton, and OnStop, which shuts that
 * singleton down. Machine shutdown is routed through Stop so it ends the same way.
 */
using System;
using System.ServiceProcess;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter
{
    internal sealed class FilterService : ServiceBase
    {
        #region Constructors...

        internal FilterService() : base()
        {
            InitializeComponent();
        }

        #endregion Constructors...

        #region Privates...

        private static void Main()
        {
            // Either condition alone selects console mode; only a non-interactive session with
            // redirected input is handed to the service control manager.
            bool isInteractive = Environment.UserInteractive || !Console.IsInputRedirected;

            using (FilterService service = new FilterService())
            {
                // Environment.UserInteractive is true when launched from a console or debugger (under Mono,
                // where it is always false, a console is told by its input not being redirected).
                // ServiceBase.Run only works under the service control manager.
                if (isInteractive)
                {
                    service.RunFromConsole();
                }
                else
                {
                    ServiceBase.Run(service);
                }
            }
        }

        #endregion Privates...

        #region Internals...

        internal void RunFromConsole()
        {
            // Console mode drives the same start and stop overrides the service manager would,
            // passing no arguments.
            OnStart(null);

            Console.WriteLine("\nStarted...(hit key to exit)");
            Console.ReadKey();

            OnStop();
        }

        #endregion Internals...

        #region Overrides...

        private void InitializeComponent()
        {
            ServiceName = SharedConstants.FilterServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // handle unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            FilterServer.Instance.Initialize();
        }

        protected override void OnStop()
        {
            // A thread's name can be set only once, so an already named thread keeps its name.
            if (System.Threading.Thread.CurrentThread.Name == null)
            {
                System.Threading.Thread.CurrentThread.Name = "Shutdown";
            }
            try
            {
                // Errors from Shutdown are logged and not rethrown, so the stop itself still
                // completes.
                FilterServer.Instance.Shutdown();
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override void OnShutdown()
        {
            // Stop runs OnStop, so a machine shutdown performs the same server shutdown as a
            // normal stop.
            Stop();
        }

        #endregion Overrides...

        #region Events...

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only a terminating exception writes a crash dump and halts the running operations;
            // any other is written to the event log.
            if (e.IsTerminating)
            {
                // log it!
                Logger.FatalCrashDump(Logger.EventApplication.FilterService, SharedConstants.FilterServiceName, e.ExceptionObject);
                // quit (SQL)...
                OperationManager.HaltOperations();
            }
            else
            {
                Logger.ErrorEventFormat(Logger.EventID.UnhandledExceptionOccurred, "An unhandled exception occured in the Filter Service.  Diagnostic information follows.\n{0}", e.ExceptionObject);
            }
            // keep going (presumably)...
        }

        #endregion Events...
    }
}
