/*
 * Base type for tasks in the job queue. A subclass supplies Execute and IsFinished; the queue uses
 * JobId to spot duplicates and IsStarted to avoid starting a task twice.
 */
namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    using System;

    using Melretro.SQLsafe.Shared.Application.Policy;

    public abstract class BaseJobTask : IComparable<BaseJobTask>, IEquatable<BaseJobTask>
    {
        public string JobId;

        public DateTime NextRunTime;

        public JobStepInfo CurrentJobInfo;

        public bool IsStarted;

        public abstract void Execute();

        public abstract bool IsFinished();

        // ReSharper disable VirtualMemberNeverOverriden.Global
        public virtual void Configure()
        {
        }

        // ReSharper restore VirtualMemberNeverOverriden.Global

        #region IComparable<BaseJobTask> Members
        public int CompareTo(BaseJobTask other)
        {
            // Orders tasks by NextRunTime, earliest first.
            return NextRunTime.CompareTo(other.NextRunTime);
        }

        #endregion

        #region IEquatable<BaseJobTask> Members

        public bool Equals(BaseJobTask other)
        {
            // Identity is JobId alone, compared ordinally.
            return JobId.Equals(other.JobId);
        }

        #endregion
    }
}
