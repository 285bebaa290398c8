/*
 * Enables and starts, or stops and disables, the filter driver Windows service named by
 * SharedConstants.FilterDriverName. StartDriver changes the start type before starting, since a
 * disabled service cannot start. StopDriver stops first and changes the start type last. Both wait
 * up to ten seconds for the target state and wrap any failure in a new Exception that carries the
 * driver name.
 */
using System;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Shared.Service
{
    public static class DriverHelper
    {
        /// <summary>
        /// Starts the filter driver service unless it is already running or starting.
        /// </summary>
        private static void StartDriverService(ref ServiceController service)
        {
            // Replaces the caller's controller through the ref parameter, so StartDriver can wait
            // on this same instance.
            service = new ServiceController(SharedConstants.FilterDriverName);

            // Skips Start when the service is already running or pending, because Start on a
            // running service throws.
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                service.Start();
            }
        }

        public static void StartDriver()
        {
            try
            {
                ServiceController service = null;

                //enable and start the driver
                FilterServiceConfigHelper.ChangeStartType(SharedConstants.FilterDriverName, true);

                StartDriverService(ref service);

                // WaitForStatus throws a timeout exception after ten seconds, and the general
                // catch wraps it.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }
            catch (NotImplementedException)
            {
                // Mono has no service control manager or WMI: the driver there is the XBlade stand-in library, started by XBHelper.
                Logger.Info("No service control manager on this host; " + SharedConstants.FilterDriverName + " is not started as a service.");
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error enabling or starting {0}: {1}", SharedConstants.FilterDriverName, ex));
            }
        }

        public static void StopDriver()
        {
            try
            {
                ServiceController service = new ServiceController(SharedConstants.FilterDriverName);

                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                {
                    service.Stop();
                }

                // Also waits when the service was already stopping, so disabling happens only
                // after it has stopped.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));

                FilterServiceConfigHelper.ChangeStartType(SharedConstants.FilterDriverName, false);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error stopping or disabling {0}: {1}", SharedConstants.FilterDriverName, ex));
            }
        }
    }
}
