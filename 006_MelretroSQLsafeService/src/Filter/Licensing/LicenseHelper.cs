using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Policy;

using Melretro.SQLsafe.Shared;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using Melretro.SQLsafe.Service.Filter.Licensing;
using Melretro.SQLSafe.Licensing;


namespace Melretro.SQLsafe.Service.Filter.Licensing {

    /// <summary>
    /// Keeps the licence state in LicenseInfo and takes mounted virtual databases offline or online
    /// to match it, both at startup and once a day.
    /// </summary>
    public class LicenseHelper {

        /// <summary>
        /// Guards loading the keys, updating database state and creating the refresh thread, so
        /// Initialize and RefreshNow never run at the same time.
        /// </summary>
        private static object m_lock = new object();
        private static Thread m_threadRefresh = null;
        /// <summary>
        /// Manual reset: once Cleanup sets it, it stays signalled, and every later wait ends at
        /// once so the refresh loop exits.
        /// </summary>
        private static EventWaitHandle m_whRefresh = new EventWaitHandle(false, EventResetMode.ManualReset);

        public static void Initialize() {
            lock (m_lock) {
                Logger.Info("Loading License Info...");
                LoadKeys();
                UpdateVirtualDatabaseState();

                // Only one refresh thread is ever created, because Refresh calls Initialize again
                // every cycle.
                if (m_threadRefresh == null) {
                    // create refresh thread
                    m_threadRefresh = new Thread(new ThreadStart(Refresh));
                    m_threadRefresh.Name = "LicenseHelper.Refresh()";
                    m_threadRefresh.Start();
                }
            }
        }

        /// <summary>
        /// Cleans up the license helper
        /// </summary>
        public static void Cleanup() {
            Logger.Debug("Clean up license helper");
            // Signals the refresh thread to stop. It does not wait for the thread to finish.
            m_whRefresh.Set();
        }

        /// <summary>
        /// Refresh thread logic for monitoring trial/beta expiration dates.
        /// </summary>
        private static void Refresh() {
            bool bShutdown = false;

            while (!bShutdown) {
                // Wakes one minute after the next local midnight. For example, at 22:30 the wait
                // is 1h30m + 1m = 1h31m. The extra minute makes sure the wake-up lands in the new
                // day.
                TimeSpan waitTime = (DateTime.Today.AddDays(1) - DateTime.Now) + TimeSpan.FromMinutes(1);
                Logger.DebugFormat("Next license refresh occurring in: {0}", waitTime);

                // sleep until next update or shutdown
                bShutdown = m_whRefresh.WaitOne(waitTime, false);

                if(!bShutdown) {
                    Initialize();
                    // Initialize has already updated the database state under the lock; this
                    // second call runs outside the lock.
                    UpdateVirtualDatabaseState();
                }
            }

            Logger.Debug("License helper refresh logic shutdown.");
        }

        /// <summary>
        /// Determines if a virtual database instance should be put offline or online based on SQLsafe licensing.
        /// If we need to put a database offline then we must have already mounted at least one database.
        /// If we need to bring a database online it's for any instances that are currently on the server.  (Check the operations manager for instances.)
        /// </summary>
        private static void UpdateVirtualDatabaseState() {
            // If a license is expiring or recently expired.
            // Find instances on the server, if the instance exists get the modelDistributionFiles.
            List<IRestartableOperation> operations = OperationManager.GetOperations().FindAll(
                delegate(IRestartableOperation item) {
                    return item is MountOperation;
                });

            foreach(MountOperation oper in operations) {
                // The whole LicenseInfo state comes from LoadKeys. If loading failed, it holds the
                // defaults (expired trial), so mounts go offline.
                if(LicenseInfo.IsExpired) {
                    // Brought offline as a result of expired license.  (We need to bring the database online when the license is renewed.)
                    if(oper.OperationConfig.MountStatusCode == MountedDatabaseStatusCode.Online) {
                        try {
                            using(SqlConnection distConn = SqlServerHelper.OpenConnection(oper.OperationConfig.GetConnectionInfo())) {
                                oper.SetDatabaseOnline(distConn, false);
                            }
                        } catch(Exception e) {
                            Logger.Debug("UpdateVirtualDatabaseState() SetOffline Exception: ", e);
                        }
                    }

                    // Mark the database as offline due to license.
                    oper.OperationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.LicenseExpired;
                } else if(MountedDatabaseStatusCode.LicenseExpired == oper.OperationConfig.MountStatusCode) {
                    // The status is set to Online before the SQL call, so a failed call is not
                    // retried on later passes.
                    oper.OperationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Online;
                    try {
                        SqlServerConnectionInfo connInfo = oper.OperationConfig.GetConnectionInfo();
                        using(SqlConnection distConn = SqlServerHelper.OpenConnection(connInfo)) {

                            oper.SetDatabaseOnline(distConn, true);
                        }
                    } catch(Exception e) {
                        Logger.Debug("UpdateVirtualDatabaseState() SetOffline Exception: ", e);
                    }
                }
            }
        }

        /// <summary>
        /// Licensing.dll is loaded in a throwaway AppDomain that is always unloaded in the finally
        /// block. Any failure is written to the event log, and null is returned.
        /// </summary>
        private static CombinedLicenseInfo GetLicenseInfo() {
            AppDomain licensingDomain = AppDomain.CreateDomain("tempLicensing");
            CombinedLicenseInfo licenseInfo = null;
            try {
                DllLoader dllLoader = (DllLoader)licensingDomain.CreateInstanceAndUnwrap(typeof(DllLoader).Assembly.FullName, typeof(DllLoader).FullName);

                string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                dllLoader.LoadAssembly(Path.Combine(installDir, "Licensing.dll"));
                // The result crosses the AppDomain boundary, so CombinedLicenseInfo must be
                // serializable or marshal-by-ref for this cast to succeed.
                var tempLicense = dllLoader.ExecuteStaticMethod("Melretro.SQLSafe.Licensing.LicenseHelper", "GetLicense") as CombinedLicenseInfo;
                licenseInfo = tempLicense;
            } catch(Exception ex) {
                System.Diagnostics.EventLog.WriteEntry(System.Windows.Forms.Application.ProductName, String.Format("Method: {0} Error:{1} \n StackTrace: {2}", MethodInfo.GetCurrentMethod().Name, ex.Message, ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
            } finally {
                AppDomain.Unload(licensingDomain);
            }


            return licenseInfo;
        }

        /// <summary>
        /// Loads the general LiteSpeed trial status info from LicenseInfo.
        /// </summary>
        private static void LoadKeys() {
            // Starts as an expired trial with 0 days left. Any failure to read the licence
            // therefore leaves the service treated as expired.
            LicenseInfo_s licenseStruct = GetInitializedLicenseInfo();
            try {
                var licenseInfo = GetLicenseInfo();
                if(null != licenseInfo) {
                    // Convert the installer union to license info union
                    licenseStruct.nDaysToExpire = licenseInfo.DaysToExpire;
                    licenseStruct.fIsExpired = licenseInfo.IsExpired;
                    licenseStruct.fIsPermanent = licenseInfo.IsPermanent;
                    licenseStruct.fIsActivated = licenseInfo.IsActivated;
                    licenseStruct.fIsTrial = licenseInfo.IsTrial;
                    licenseStruct.fIsBeta = licenseInfo.IsBeta;
                    licenseStruct.fIsUnlimited = licenseInfo.IsUnlimited;
                    licenseStruct.nLimit = licenseInfo.Limit;

                    // Only expired, trial or beta licences are logged; expiry takes precedence
                    // over beta, and beta over trial.
                    if(licenseStruct.fIsExpired ||(licenseStruct.fIsTrial || licenseStruct.fIsBeta)) {
                        if(licenseStruct.fIsExpired) {
                            Logger.ErrorEvent(Logger.EventID.FilterServiceSubSystemStartupFailure, "License has expired.");
                            Logger.Debug("License has expired.");
                        } else if(licenseStruct.fIsBeta) {
                            Logger.InfoEvent(Logger.EventID.FilterServiceSubSystemStartupSuccess, string.Format("Beta license will expire in {0} days.", licenseStruct.nDaysToExpire));
                            Logger.Info(string.Format("Beta license will expire in {0} days.", licenseStruct.nDaysToExpire));
                        } else if(licenseStruct.fIsTrial) {
                            Logger.InfoEvent(Logger.EventID.FilterServiceSubSystemStartupSuccess, string.Format("Trial license will expire in {0} days.", licenseStruct.nDaysToExpire));
                            Logger.Info(string.Format("Trial license will expire in {0} days.", licenseStruct.nDaysToExpire));
                        }
                    }
                }
            } catch(Exception e) {
                Logger.Debug("LoadKeys() Exception: ", e);
            } finally {
                // Always applied, even after an exception, so LicenseInfo holds either the loaded
                // values or the expired defaults.
                LicenseInfo.Init(licenseStruct);
            }
        }

        private static LicenseInfo_s GetInitializedLicenseInfo() {
            return new LicenseInfo_s() { fIsTrial = true, fIsExpired = true, nDaysToExpire = 0 };
        }

        /// <summary>
        /// Same load-and-update as Initialize, but it never starts the refresh thread.
        /// </summary>
        public static void RefreshNow() {
            lock (m_lock) {
                //load info
                LoadKeys();

                //update state
                UpdateVirtualDatabaseState();
            }
        }

    }

    //needed to Load a Licensing.dll in non-default appDomain to avoid Filter Server crash on receiving ProcessExit notification
    //Licensing.dll loads LicenseSDk3.dll and somehow the cleanup code in ProcessExit notification from LicenseSDK causes a crash of Filter Server. So load Licensing.dll in temp domain and unload the domain will avoid the crash

    internal class DllLoader : MarshalByRefObject {
        Assembly _assembly;

        /// <summary>
        /// A null lease keeps the proxy across the AppDomain from expiring while a licence call is
        /// in progress.
        /// </summary>
        public override object InitializeLifetimeService() {
            // Returning null here means that you want this object to live forever.
            return null;
        }

        public void LoadAssembly(string path) {
            // LoadAssembly must run before ExecuteStaticMethod, or _assembly is null.
            _assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
        }

        public object ExecuteStaticMethod(string typeName,
                                          string methodName,
                                          params object[] parameters) {
            Type type = _assembly.GetType(typeName);
            // Only public static methods are found; a missing type or method ends in a
            // NullReferenceException, which GetLicenseInfo catches.
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
            return method.Invoke(null, parameters);
        }
    }
}
