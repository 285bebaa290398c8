/*
 * Holds the loaded backup policies and turns their schedules into queued tasks. A timer, started
 * as soon as the singleton is built, fires every twenty seconds. Each tick looks for steps whose
 * next run time falls between the previous tick and now, builds a task for each through
 * TaskFactory and hands it to JobQueueManager. ExecuteInstantPolicy instead matches one requested
 * step against a stored policy and queues it to run at once. Adds and clears take the threadSync
 * lock, and both readers walk a copy of the list taken under it.
 */
namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Timers;

    using Melretro.SQLsafe.Shared.Application.Policy;
    using Melretro.SQLsafe.Shared.Service.Backup;

    public class PolicyManager
    {
        private const int _AddPolicyForNextRunTimerPeriod = 20000;

        private static PolicyManager _instance;

        /// <summary>
        /// Start of the window the next tick checks; set at construction and at the end of every
        /// tick that is not skipped.
        /// </summary>
        private DateTime _lastExecutionTime;

        private List<SqlSafeAgentPolicyInfo> policyInfos;

        private System.Timers.Timer policyExecutionTimer;

        private bool _isAddPolicyForNextRunTimerExecuting;

        public static PolicyManager Instance
        {
            get 
            {
                if(_instance == null)
                {
                    _instance = new PolicyManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, and it is null until the first AddPolicyInfo; callers
        /// that walk it do so without the lock.
        /// </summary>
        public List<SqlSafeAgentPolicyInfo> PolicyInfos
        {
            get
            {
                return this.policyInfos;
            }
        }

        public object threadSync = new object();

        /// <summary>
        /// The timer runs from construction, so merely reading Instance starts scheduling, and the
        /// first window begins at construction time.
        /// </summary>
        private PolicyManager()
        {
            policyExecutionTimer = new System.Timers.Timer(_AddPolicyForNextRunTimerPeriod){ AutoReset = true};
            policyExecutionTimer.Elapsed += new ElapsedEventHandler(PolicyExecutionTimerrElapsed);
            _isAddPolicyForNextRunTimerExecuting = false;
            policyExecutionTimer.Start();
            _lastExecutionTime = DateTime.Now;
        }

        public void AddPolicyInfo(SqlSafeAgentPolicyInfo policyInfo)
        {
            // If the lock is not free within three seconds, the policy is not added and nothing is
            // logged.
            if(Monitor.TryEnter(threadSync, 3000))
            {
                try
                {
                if(policyInfos == null)
                {
                    policyInfos = new List<SqlSafeAgentPolicyInfo>();
                }

                bool isPolicyInfoExists = false;
                foreach(SqlSafeAgentPolicyInfo policy in policyInfos)
                {
                    // A policy is keyed by Guid, SQL server name and server name, compared
                    // ordinally ignoring case. An entry with the same key keeps its place, and the
                    // new object, with any changed steps, is ignored.
                    if (policy.PolicyGuid.Equals(policyInfo.PolicyGuid, System.StringComparison.OrdinalIgnoreCase)
                        && policy.SqlServerName.Equals(policyInfo.SqlServerName, System.StringComparison.OrdinalIgnoreCase)
                        && policy.ServerName.Equals(policyInfo.ServerName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        isPolicyInfoExists = true;
                        break;
                    }
                }

                if (!isPolicyInfoExists)
                {
                    Logger.Debug(String.Format("SQL Safe Back Up Agent {0} Policy Added.", policyInfo.PolicyName));

                    policyInfos.Add(policyInfo);
                }
                }
                finally
                {
                    Monitor.Exit(threadSync);
                }
            }
        }

        /// <summary>
        /// A copy of the list taken under the lock, so a walk over it is not broken by an add or
        /// clear on another thread.
        /// </summary>
        private List<SqlSafeAgentPolicyInfo> SnapshotPolicyInfos()
        {
            lock (threadSync)
            {
                // Requires policyInfos to be non-null, and both callers check that first. The copy
                // holds the same policy objects, so their steps are still shared.
                return new List<SqlSafeAgentPolicyInfo>(policyInfos);
            }
        }

        public void ClearPolicyInfo()
        {
            bool lockTaken = false;
            try
            {
                // Waits for the lock without a timeout, unlike AddPolicyInfo. The list object is
                // emptied rather than replaced, so a reference already taken from PolicyInfos sees
                // the clear.
                Monitor.Enter(threadSync, ref lockTaken);

                if (policyInfos != null && policyInfos.Count>0)
                {
                    policyInfos.Clear();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(threadSync);
                }
            }
        }

        private void PolicyExecutionTimerrElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that fires while the previous one is still running returns without touching
            // _lastExecutionTime, so the next completed tick covers the longer window and no run
            // time is lost.
            if(_isAddPolicyForNextRunTimerExecuting)
                return;
            
            _isAddPolicyForNextRunTimerExecuting = true;

            // Read once, so the end of this window and the start of the next are the same instant.
            DateTime now = DateTime.Now;
            try
            {
                if (policyInfos != null && policyInfos.Count > 0)
                {
                    string serverName;
                    string sqlServerName;

                    foreach (SqlSafeAgentPolicyInfo policyInfo in SnapshotPolicyInfos())
                    {

                        serverName = policyInfo.ServerName;
                        sqlServerName = policyInfo.SqlServerName;

                        // Policies without both a server and a SQL server name are skipped. Steps
                        // are skipped too unless their trimmed server and instance names equal the
                        // policy's, ignoring case.
                        if (!String.IsNullOrEmpty(serverName) && !String.IsNullOrEmpty(sqlServerName))
                        {
                            foreach (var jobInfo in policyInfo.JobSteps)
                            {
                                if (!String.IsNullOrEmpty(jobInfo.ServerName) && !String.IsNullOrEmpty(jobInfo.InstanceName) && serverName.Trim().Equals(jobInfo.ServerName.Trim(), StringComparison.OrdinalIgnoreCase) && sqlServerName.Trim().Equals(jobInfo.InstanceName.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    // Next run after the previous tick. For example, with ticks at
                                    // 10:00:00 and 10:00:20, a step due at 10:00:15 gives runTime
                                    // 10:00:15. That is after the window start and not after now,
                                    // so it is queued; a step due at 10:00:25 waits for the
                                    // following tick. DateTime.MinValue counts as no run.
                                    DateTime runTime = ScheduleHelper.GetNextRunDateTime(jobInfo.Schedule, _lastExecutionTime);

                                    bool willThisJobRun = runTime > _lastExecutionTime && runTime <= now;
                                    if (willThisJobRun && runTime != DateTime.MinValue)
                                    {
                                        // The task class comes from the step's StepType. The JobId
                                        // joins policy Guid, policy name, instance, server, policy
                                        // type, backup type, operation and step id with
                                        // underscores, so AddJob ignores the step while an earlier
                                        // run of it is still queued.
                                        BaseJobTask job = TaskFactory.GetTask(jobInfo.StepType);

                                        job.JobId = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}", policyInfo.PolicyGuid, policyInfo.PolicyName, jobInfo.InstanceName, jobInfo.ServerName, jobInfo.PolicyType, jobInfo.BackUpType, jobInfo.PolicyOperationType, jobInfo.StepID);

                                        job.NextRunTime = runTime;

                                        job.CurrentJobInfo = jobInfo;

                                        JobQueueManager.Instance.AddJob(job);

                                    }//end if

                                }//end serverName

                            }//end jobInfo
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Debug("PolicyExecutionTimerrElapsed Exception : ", ex);
            }
            finally
            {
                // Runs even after an exception, so the window moves on and steps not reached in
                // that tick are not retried for that window.
                _lastExecutionTime = now;
                _isAddPolicyForNextRunTimerExecuting = false;
            }
        }//end PolicyExecutionTimerrElapsed

        /// <summary>
        /// Returns true when a stored step matching the request was found and handed to AddJob.
        /// AddJob can still skip it as a duplicate id or on lock timeout.
        /// </summary>
        public bool ExecuteInstantPolicy(SqlSafeAgentPolicyInfo instantPolicyInfo)
        {
            bool isPolicyInstanceFound = false;
            bool isPolicyStepFound = false;
            bool executePolicy = false;

            JobStepInfo policyStepInfo = null;

            Logger.Debug(String.Format("Call to Execute SQL Safe Back Up Agent Instant Policy {0}.", instantPolicyInfo.PolicyName));

            try
            {
                // Nothing can match until a policy has been added.
                if (instantPolicyInfo != null && policyInfos != null)
                {
                    string serverName;
                    string sqlServerName;

                    foreach (SqlSafeAgentPolicyInfo policyInfo in SnapshotPolicyInfos())
                    {
                        serverName = policyInfo.ServerName;
                        sqlServerName = policyInfo.SqlServerName;

                        // The stored policy must have both names set and the same Guid, SQL server
                        // name and server name as the request, compared ordinally ignoring case.
                        // Unlike the timer, names here are not trimmed.
                        if (!String.IsNullOrEmpty(serverName) && !String.IsNullOrEmpty(sqlServerName) && policyInfo.PolicyGuid.Equals(instantPolicyInfo.PolicyGuid, System.StringComparison.OrdinalIgnoreCase) && policyInfo.SqlServerName.Equals(instantPolicyInfo.SqlServerName, System.StringComparison.OrdinalIgnoreCase) && policyInfo.ServerName.Equals(instantPolicyInfo.ServerName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            isPolicyInstanceFound = true;
                            foreach (JobStepInfo policyinstanceStepInfo in policyInfo.JobSteps)
                            {
                                if (!String.IsNullOrEmpty(policyinstanceStepInfo.ServerName) && !String.IsNullOrEmpty(policyinstanceStepInfo.InstanceName))
                                {
                                    if (serverName.Equals(policyinstanceStepInfo.ServerName, System.StringComparison.OrdinalIgnoreCase) && sqlServerName.Equals(policyinstanceStepInfo.InstanceName, System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A stored step is chosen when any requested step has the
                                        // same backup type and operation. For a log shipping
                                        // restore the database name must also match, ignoring
                                        // case; on a mismatch the scan goes on to the next
                                        // requested step.
                                        foreach (JobStepInfo instantStepInfo in instantPolicyInfo.JobSteps)
                                        {
                                            if (instantStepInfo.BackUpType == policyinstanceStepInfo.BackUpType && instantStepInfo.PolicyOperationType == policyinstanceStepInfo.PolicyOperationType)
                                            {
                                                if (instantStepInfo.PolicyType == PolicyType.LogShipping && instantStepInfo.PolicyOperationType == PolicyOperationType.Restore)
                                                {
                                                    if (instantStepInfo.DatabaseName.Equals(policyinstanceStepInfo.DatabaseName, System.StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        isPolicyStepFound = true;
                                                        policyStepInfo = policyinstanceStepInfo;

                                                        break;
                                                    }
                                                    else
                                                    {
                                                        continue;
                                                    }

                                                }
                                                else
                                                {
                                                    isPolicyStepFound = true;
                                                    policyStepInfo = policyinstanceStepInfo;

                                                    break;
                                                }
                                            }

                                        }//end foreach - jobInfo
                                    }

                                    // This break and the one below stop at the first matching step
                                    // of the first matching policy.
                                    if (isPolicyStepFound)
                                    {
                                        break;
                                    }

                                }//end serverName                                    
                            }

                            if (isPolicyInstanceFound)
                            {
                                if (isPolicyStepFound)
                                {
                                    break;
                                }
                            }

                        }//end serverName
                    }//end foreach - policyInfo

                    if (isPolicyInstanceFound)
                    {
                        if (isPolicyStepFound)
                        {
                            //If Matched Here - Then we can say we have found Policy which must be executed

                            executePolicy = true;

                            // Built directly as a SQLSafeCommandTask rather than through
                            // TaskFactory, whatever the step's StepType.
                            var sqlSafeCommandTask = new SQLSafeCommandTask();

                            if (!String.IsNullOrEmpty(policyStepInfo.DatabaseName))
                            {
                                // With a database name, the id gains a segment between operation
                                // and step id, with spaces turned into underscores. It then
                                // differs from the timer's id for the same step, so both can be
                                // queued together. Without one it has the timer's layout, but uses
                                // the requested policy's Guid and name.
                                sqlSafeCommandTask.JobId = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}_{8}", instantPolicyInfo.PolicyGuid, instantPolicyInfo.PolicyName, policyStepInfo.InstanceName, policyStepInfo.ServerName, policyStepInfo.PolicyType, policyStepInfo.BackUpType, policyStepInfo.PolicyOperationType, policyStepInfo.DatabaseName.Replace(' ', '_'), policyStepInfo.StepID);
                            }
                            else
                            {
                                sqlSafeCommandTask.JobId = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}", instantPolicyInfo.PolicyGuid, instantPolicyInfo.PolicyName, policyStepInfo.InstanceName, policyStepInfo.ServerName, policyStepInfo.PolicyType, policyStepInfo.BackUpType, policyStepInfo.PolicyOperationType, policyStepInfo.StepID);
                            }

                            // Due now; the queue's run pass does not look at NextRunTime when
                            // deciding what to execute.
                            sqlSafeCommandTask.NextRunTime = DateTime.Now;

                            sqlSafeCommandTask.CurrentJobInfo = policyStepInfo;

                            JobQueueManager.Instance.AddJob(sqlSafeCommandTask);

                        }//end if
                    }
                }//end if
            }//end try
            catch (Exception ex)
            {
                Logger.Debug("ExecuteInstantPolicy Exception : ", ex);
            }

            return executePolicy;

        }//end ExecuteInstantPolicy

        /// <summary>
        /// _lastExecutionTime is not reset here, so the first tick after a restart checks the whole
        /// span since the last completed tick.
        /// </summary>
        public void StartPolicyExecutionTimer()
        {
            if (policyExecutionTimer != null && !policyExecutionTimer.Enabled)
            {
                policyExecutionTimer.Start();
            }  
        }

        public void StopPolicyExecutionTimer()
        {
            // A tick already running finishes; stopping this timer leaves tasks already queued to
            // JobQueueManager's own timer.
            if (policyExecutionTimer.Enabled)
            {
                policyExecutionTimer.Stop();
            }
        }
    }
}
