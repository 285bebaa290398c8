/*
 * Keeps the single process-wide list of pending job tasks and runs them from a timer. AddJob and
 * DeleteJob change the list while holding ThreadSyncObject. A timer firing every five seconds is
 * started when a job is added and stopped when the list empties. On each tick it takes the same
 * lock, drops finished tasks and calls Execute on those not yet started. Tasks are identified by
 * JobId, so a second task with an id already in the list is ignored.
 */
namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Timers;

    public class JobQueueManager
    {
        #region Constants
        private const int _jobQueueProcessingTimerPeriod = 5000;

        private const int _jobQueueProcessingThreadWaitTimeout = 2000;
        #endregion

        private static JobQueueManager _instance;

        private List<BaseJobTask> _jobQueue;

        private readonly System.Timers.Timer _jobExecutionTimer;

        /// <summary>
        /// Set while a tick runs, so a tick that fires during a slow pass returns at once.
        /// </summary>
        private bool _isJobExecutionTimerExecuting;

        public List<BaseJobTask> JobQueue
        {
            get
            {
                return _jobQueue ?? (_jobQueue = new List<BaseJobTask>());
            }
        }

        public object ThreadSyncObject = new object();

        /// <summary>
        /// AddJob waits up to 15 seconds for the lock; if it cannot get it, the job is not added
        /// and nothing is logged.
        /// </summary>
        private int _addJobThreadWaitTimeout = 15000;

        private JobQueueManager()
        {
            _jobExecutionTimer = new System.Timers.Timer(_jobQueueProcessingTimerPeriod) { AutoReset = true };
            _jobExecutionTimer.Elapsed += JobExecutionTimerElapsed;
            _isJobExecutionTimerExecuting = false;
        }

        private static bool IsJobFinished(BaseJobTask jobTask)
        {
            var result = jobTask.IsFinished();
            if (result)
            {
                Logger.Debug(
                    String.Format("SQL Safe Back Up Agent {0} job Finished.", jobTask.JobId));
            }

            return result;
        }

        private void JobExecutionTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_isJobExecutionTimerExecuting)
                return;
            
            try
            {
                _isJobExecutionTimerExecuting = true;

                // If the lock is not free within two seconds, this tick does nothing and the next
                // tick tries again.
                if (Monitor.TryEnter(ThreadSyncObject, _jobQueueProcessingThreadWaitTimeout))
                {
                    try
                    {
                    // Finished tasks are removed before the run pass, so IsFinished is checked on
                    // every tick for every queued task.
                    JobQueue.RemoveAll(IsJobFinished);

                    foreach (BaseJobTask job in JobQueue)
                    {
                        try
                        {
                            // IsStarted is not set here: a task is executed again on each tick
                            // until it sets IsStarted itself or reports finished. Execute runs
                            // while the lock is held, so AddJob and DeleteJob wait for it.
                            if (!job.IsStarted)
                            {
                                job.Execute();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing task is logged and the loop moves on to the next one; the
                            // failing task stays queued.
                            Logger.Debug("Error while executing : "+job.JobId);
                            Logger.Debug(ex);
                        }
                    }

                    }
                    finally
                    {
                        Monitor.Exit(ThreadSyncObject);
                    }
                }
            }
            finally
            {
                _isJobExecutionTimerExecuting = false;
            }
        }

        public static JobQueueManager Instance
        {
            get
            {
                return _instance ?? (_instance = new JobQueueManager());
            }
        }

        public void AddJob(BaseJobTask jobInfo)
        {
            if (Monitor.TryEnter(ThreadSyncObject, _addJobThreadWaitTimeout))
            {
                try
                {
                    bool isJobAlreadyExists = false;
                    foreach (BaseJobTask job in JobQueue)
                    {
                        // Ids are compared with ordinal string equality.
                        if (job.JobId == jobInfo.JobId)
                        {
                            //job already added in queue
                            isJobAlreadyExists = true;
                            break;

                        }
                    }

                    if (!isJobAlreadyExists)
                    {
                        //adding job
                        Logger.Debug(
                            String.Format("SQL Safe Back Up Agent {0} job scheduled at {1} Added at {2}.",
                                          jobInfo.JobId,
                                          jobInfo.NextRunTime.ToString(), DateTime.Now.ToString()));

                        JobQueue.Add(jobInfo);
                    }
                    else
                    {
                        Logger.Debug(
                            String.Format("SQL Safe Back Up Agent {0} job scheduled at {1} already in Job Queue at {2}.",
                                          jobInfo.JobId,
                                          jobInfo.NextRunTime.ToString(), DateTime.Now.ToString()));

                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex);
                }
                finally
                {
                    // Runs even when an exception was caught, so after any call that got the lock,
                    // a non-empty queue has its timer running.
                    if (JobQueue.Count > 0 && !_jobExecutionTimer.Enabled)
                    {
                        _jobExecutionTimer.Start();
                    }

                    Monitor.Exit(ThreadSyncObject);
                }

            }//end if
        }



        /// <summary>
        /// With lockOperation false the list is changed without taking ThreadSyncObject, so such
        /// callers must already hold it (Monitor is reentrant) or otherwise keep other threads off
        /// the list. Remove drops the first task whose JobId equals the given one, through the
        /// IEquatable implementation.
        /// </summary>
        public void DeleteJob(BaseJobTask jobInfo, bool lockOperation)
        {
            if (lockOperation)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(ThreadSyncObject, ref lockTaken);

                    Logger.Debug(
                        String.Format("SQL Safe Back Up Agent {0} job Finished.",
                                      jobInfo.JobId));

                    JobQueue.Remove(jobInfo);

                    // Stopping at zero keeps the timer idle until AddJob starts it again.
                    if (JobQueue.Count <= 0 && _jobExecutionTimer.Enabled)
                    {
                        _jobExecutionTimer.Stop();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(ThreadSyncObject);
                    }
                }
            }
            else
            {
                JobQueue.Remove(jobInfo);

                Logger.Debug(
                    String.Format("SQL Safe Back Up Agent {0} job Finished.",
                                  jobInfo.JobId));

                if (JobQueue.Count <= 0 && _jobExecutionTimer.Enabled)
                {
                    _jobExecutionTimer.Stop();
                }
            }
        }
    }//end class JobQueueManager
}
