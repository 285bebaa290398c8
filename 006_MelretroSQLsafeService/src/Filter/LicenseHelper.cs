/*
 * Loads the license state into the process-wide LicenseInfo snapshot and brings mounted virtual
 * databases in line with it. Initialize and RefreshNow both run LoadKeys then
 * UpdateVirtualDatabaseState under one lock; Initialize also starts, once, a thread that repeats
 * the load shortly after every midnight. LoadKeys asks CheckLicense.GetInfo silently and always
 * publishes a result, defaulting to expired. UpdateVirtualDatabaseState then takes online mounts
 * offline when the license has expired, and brings back those it marked LicenseExpired once the
 * license is valid again. Cleanup signals the refresh thread to stop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLSafe.Licensing;

namespace Melretro.SQLsafe.Service.Filter
{
    public class LicenseHelper
    {
        /// <summary>
        /// Serializes Initialize and RefreshNow so a load and a database update never interleave
        /// with another.
        /// </summary>
        private static object m_lock = new object();
        private static Thread m_threadRefresh = null;

        /// <summary>
        /// Manual reset: once Cleanup sets it, it stays signalled, so the refresh loop's next wait
        /// returns at once and the loop ends.
        /// </summary>
        private static EventWaitHandle m_whRefresh = new EventWaitHandle(false, EventResetMode.ManualReset);

        internal static void Initialize()
        {
            lock (m_lock)
            {
                Logger.Debug("Loading License Info...");

                // load the license info.

                LoadKeys();

                // updates the database.

                UpdateVirtualDatabaseState();

                // start the refresh thread to handle the midnight refresh logic.
                // this code will wake at the stroke of midnight (rounded up to
                // the nearest minute) to reload the license.

                if (null == m_threadRefresh)
                {
                    // The thread is not marked as background, so it keeps running until Cleanup
                    // signals the handle.
                    m_threadRefresh = new Thread(new ThreadStart(Refresh));
                    m_threadRefresh.Name = "LicenseHelper.Refresh()";
                    m_threadRefresh.Start();
                }
            }
        }

        internal static void Cleanup()
        {
            Logger.Debug("Clean up license helper");

            // signal the refresh thread to shut down.

            m_whRefresh.Set();
        }

        private static void Refresh()
        {
            bool fShutdown = false;
            // Each pass recomputes the delay from the clock; at 23:30:00 it is midnight minus now
            // (30 minutes) plus 1 minute, so the wait ends at 00:01.
            while (!fShutdown)
            {
                // wake up 1 minute after midnight.

                TimeSpan dtWake = 
                    DateTime.Today.AddDays(1.0) - 
                    DateTime.Now + 
                    TimeSpan.FromMinutes(1);

                Logger.DebugFormat("Next license refresh occurring in: {0}", dtWake);

                // WaitOne returns true only when the handle is signalled, and false when the delay
                // runs out, which leads to the reload.
                if ((fShutdown = m_whRefresh.WaitOne(dtWake, false)))
                    break;

                // Initialize reloads the keys and already updates the databases, so the database
                // state is updated twice per pass; the thread already exists, so no second one is
                // started.
                Initialize();
                UpdateVirtualDatabaseState();
            }

            Logger.Debug("License helper refresh logic shutdown.");
        }

        private static void UpdateVirtualDatabaseState()
        {
            // Only mount operations have a database to put online or offline; all other operations
            // are left alone.
            List<IRestartableOperation> operations = OperationManager.GetOperations().FindAll(
                // find the operations that are mounts.

                delegate(IRestartableOperation e)
                {
                    return e is MountOperation;
                }
            );

            foreach (MountOperation operation in operations)
            {
                // The expired branch marks every mount LicenseExpired, whether or not it was
                // online and whether or not taking it offline worked.
                if (LicenseInfo.IsExpired)
                {
                    if ((MountedDatabaseStatusCode)operation.OperationConfig.MountStatusCode == MountedDatabaseStatusCode.Online)
                    {
                        // try to put the database offline.
                        try
                        {
                            // Each operation opens its own connection to master on its own
                            // instance and disposes it afterwards.
                            using (System.Data.SqlClient.SqlConnection oConn = SqlServerHelper.OpenConnection(
                                                            new SqlServerConnectionInfo(operation.OperationConfig.InstanceName, "master")))
                            {
                                operation.SetDatabaseOnline(oConn, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("UpdateVirtualDatabaseState() SetOffline Exception: ", ex);
                        }
                    }

                    // set it after we've called the SetDatabaseOnline method. 
                    operation.OperationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.LicenseExpired;                    
                    continue;
                }
                else
                {
                    // Only mounts this code marked LicenseExpired are restored; mounts offline for
                    // any other status are left as they are.
                    if ((MountedDatabaseStatusCode)operation.OperationConfig.MountStatusCode == MountedDatabaseStatusCode.LicenseExpired)
                    {
                       
                        // the license is valid again.
                        operation.OperationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Online;
                                                
                        // The status is already Online here, so if bringing the database online
                        // fails it is only logged and the mount is not marked expired again.
                        try
                        {
                            SqlServerConnectionInfo info = new SqlServerConnectionInfo(operation.OperationConfig.InstanceName, "master");
                            using (System.Data.SqlClient.SqlConnection oConn = SqlServerHelper.OpenConnection(info))
                            {
                                operation.SetDatabaseOnline(oConn, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("UpdateVirtualDatabaseState() SetOffline Exception: ", ex);
                        }

                    }
                }
                
            }
        }

        private static void LoadKeys()
        {
            // A new struct starts with every flag false and every number zero; only the expired
            // flag is set, so a failure publishes an expired license with nothing else set.
            LicenseInfo_s stCurrentInfo;
            stCurrentInfo = new LicenseInfo_s();

            // default to true incase something happens.
            stCurrentInfo.fIsExpired = true;

            // GetInfo(false) shows no forms and raises no LicenseRefresh event.
            try
            {
                // the CheckLicense class will store the in-memory DeployLX license
                // in which case we will be set to not expired.

                CombinedLicenseInfo oInfo = CheckLicense.GetInfo(false);

                stCurrentInfo.nDaysToExpire = oInfo.DaysToExpire;
                stCurrentInfo.fIsExpired = oInfo.IsExpired;
                stCurrentInfo.fIsPermanent = oInfo.IsPermanent;
                stCurrentInfo.fIsActivated = oInfo.IsActivated;
                stCurrentInfo.fIsTrial = oInfo.IsTrial;
                stCurrentInfo.fIsBeta = oInfo.IsBeta;
                stCurrentInfo.fIsUnlimited = oInfo.IsUnlimited;
                stCurrentInfo.nLimit = oInfo.Limit;

                // Only one message is written, in order of precedence: expired, then beta, then
                // trial; permanent licenses log nothing.
                if (stCurrentInfo.fIsExpired || stCurrentInfo.fIsTrial || stCurrentInfo.fIsBeta)
                {
                    if (stCurrentInfo.fIsExpired)
                    {
                        Logger.ErrorEvent(Logger.EventID.LicenseExpired, "License has expired.");
                        Logger.Debug("License has expired.");
                    }
                    else if (stCurrentInfo.fIsBeta)
                    {
                        Logger.InfoEvent(Logger.EventID.ConsolidatedTTL, string.Format("Beta license will expire in {0} days.", stCurrentInfo.nDaysToExpire));
                        Logger.Info(string.Format("Beta license will expire in {0} days.", stCurrentInfo.nDaysToExpire));
                    }
                    else if (stCurrentInfo.fIsTrial)
                    {
                        Logger.InfoEvent(Logger.EventID.ConsolidatedTTL, string.Format("Trial license will expire in {0} days.", stCurrentInfo.nDaysToExpire));
                        Logger.Info(string.Format("Trial license will expire in {0} days.", stCurrentInfo.nDaysToExpire));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; the finally block still publishes whatever was
                // copied so far.
                Logger.Debug("LoadKeys() Exception: ", ex);
            }
            finally
            {
                // be sure to initialize it even if there was an exception so
                // its not uninitialized.

                LicenseInfo.Init(stCurrentInfo);
            }
        }

        /// <summary>
        /// Reloads on demand like Initialize, but does not start the refresh thread.
        /// </summary>
        internal static void RefreshNow()
        {
            lock (m_lock)
            {
                LoadKeys();

                // update the database state.

                UpdateVirtualDatabaseState();
            }
        }
    }
}
