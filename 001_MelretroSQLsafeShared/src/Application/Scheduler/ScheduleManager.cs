/*
 * Drives policy scheduling with two timers. A scan timer reloads the policy files into the
 * PolicyManager singleton every minute. A monitor timer checks every three seconds and rebuilds
 * the scan timer when no scan has begun for two minutes. Start, Pause and Stop switch both timers
 * together with PolicyManager's execution timer, and Pause and Stop also clear the loaded
 * policies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public class ScheduleManager
    {
        #region Fields

        /// <summary>
        /// The first scan tick after a Stop only sets this and returns, so the files are reread
        /// from the tick after that.
        /// </summary>
        private static bool schedulerStart = false;

        /// <summary>
        /// Held for the whole folder scan so that overlapping ticks never scan at once; it is a
        /// different lock from PolicyScheduleHelper.threadSync.
        /// </summary>
        internal object ThreadSyncObject = new object();

        /// <summary>
        /// Starts empty, so the first scan always sees a changed folder and clears the
        /// PolicyManager before loading.
        /// </summary>
        private static string policyDataFileLocation = string.Empty;

        private const int _checkPolicyFolderInEveryInMs = 60000;

        private const int _checkPolicyFolderThreadWaitTimeout = 10 * 1000;

        private const int _checkScheduleManagerEveryInMs = 3000;

        /// <summary>
        /// Time the last scan began; it starts at DateTime.MinValue, so the monitor's first tick
        /// after Start rebuilds the scan timer.
        /// </summary>
        private static DateTime lastRunDate;

        #endregion

        #region Ctor

        private ScheduleManager()
        {
            InitilizeSchedulerMonitor();
            InitilizeScheduleManager();
        } 

        #endregion

        #region Init Schedulers

        private void InitilizeScheduleManager()
        {
            scheduleManager = new System.Timers.Timer(_checkPolicyFolderInEveryInMs) { AutoReset = true };
            scheduleManager.Elapsed += ScheduleManagerElapsed;
        }

        private void InitilizeSchedulerMonitor()
        {
            schedulerMonitor = new System.Timers.Timer(_checkScheduleManagerEveryInMs) { AutoReset = true };
            schedulerMonitor.Elapsed += SchedulerMonitorElapsed;
        }
        #endregion

        #region Functions
        private void ScheduleManagerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!schedulerStart)
            {
                schedulerStart = true;
                return;
            }

            // A tick that cannot get the lock within ten seconds is skipped instead of waiting
            // behind a running scan.
            if (Monitor.TryEnter(ThreadSyncObject, _checkPolicyFolderThreadWaitTimeout))
            {
                try
                {
                lastRunDate = DateTime.Now;
                string policyNewFolderPath = PolicyScheduleHelper.GetPolicyDataFolderPath();
                if (!policyDataFileLocation.Equals(policyNewFolderPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    policyDataFileLocation = policyNewFolderPath;
                    PolicyManager.ClearPolicyInfo();
                }
                List<string> filesInFolder = PolicyScheduleHelper.GetPolicyFiles(policyDataFileLocation);

                // Read the files
                foreach (string file in filesInFolder)
                {
                    try
                    {
                        // Every scan hands each file to AddPolicyInfo again; a file that fails to
                        // load is logged, and the rest are still read.
                        this.PolicyManager.AddPolicyInfo(PolicyScheduleHelper.ReadDataFromDisk(file));
                    }
                    catch (Exception ex) 
                    {
                        Logger.Debug("Add policy to policymanage exception : "+ex.Message,ex);
                    }
                }
                }
                finally
                {
                    Monitor.Exit(ThreadSyncObject);
                }
            }
           
        }
        private void SchedulerMonitorElapsed(object sender, ElapsedEventArgs e)
        {
            // lastRunDate is reset before the rebuild so that the following monitor ticks do not
            // rebuild again at once.
            if (DateTime.Now.Subtract(lastRunDate).TotalSeconds > 120)
            {
                lastRunDate = DateTime.Now;
                scheduleManager.Stop();
                scheduleManager.Dispose();
                InitilizeScheduleManager();
                scheduleManager.Start();
            }
        }
        #endregion

        #region Properties

        public PolicyManager PolicyManager
        {
            get { return Melretro.SQLsafe.Shared.Application.Scheduler.PolicyManager.Instance; }
        }

        private System.Timers.Timer scheduleManager;
        private System.Timers.Timer schedulerMonitor;
        #endregion

        #region Singleton
        private static ScheduleManager instance;

        public static ScheduleManager Instance
        {
            // Created lazily on first read; the constructor only builds the timers, which stay
            // stopped until Start.
            get { return instance ?? (instance = new ScheduleManager()); }
        }

        #endregion

        #region Start/Stop/Pause
        public void Start()
        {
            scheduleManager.Start();
            PolicyManager.StartPolicyExecutionTimer();
            Logger.Debug("scheduleManager.Start() Call : "+DateTime.Now.ToString());
            schedulerMonitor.Start();
        }
        /// <summary>
        /// Pause leaves schedulerStart as it is, so after Pause and then Start the next scan tick
        /// reads the folder at once.
        /// </summary>
        public void Pause()
        {
            if (PolicyManager != null)
            {
                PolicyManager.StopPolicyExecutionTimer();
                PolicyManager.ClearPolicyInfo();
            }
            scheduleManager.Stop();
            schedulerMonitor.Stop();
        }
        public void Stop()
        {
            if (PolicyManager != null)
            {
                PolicyManager.StopPolicyExecutionTimer();
                PolicyManager.ClearPolicyInfo();
            }
            schedulerStart = false;
            scheduleManager.Stop();
            schedulerMonitor.Stop();
        }
        #endregion
    }
}
