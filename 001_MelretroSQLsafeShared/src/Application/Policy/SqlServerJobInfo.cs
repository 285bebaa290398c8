/*
 * Tracks one SQL Server job created for a policy. The instance and backup type are fixed at
 * construction; the job's Guid, name, description and a creation status that starts as Working can
 * be set later. The Guid is exposed both as JobId and through the IPolicyJobOwner JobGuid member,
 * and both read and write the same field. Clone copies every value, and Matches decides whether
 * two records refer to the same job.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;

    using Melretro.SQLsafe.Shared.Service.Backup;

    [Serializable]
    public class SqlServerJobInfo : IPolicyJobOwner
    {
        private readonly string instanceName;

        private readonly BackupType backupType;

        private JobCreationStatus creationStatus = JobCreationStatus.Working;

        private string statusMessage = String.Empty;

        private Guid jobId = Guid.Empty;

        private string jobName = String.Empty;

        private string jobDescription = String.Empty;

        public SqlServerJobInfo(string instanceName, BackupType backupType)
        {
            this.instanceName = instanceName;
            this.backupType = backupType;
        }

        public JobCreationStatus CreationStatus
        {
            get { return this.creationStatus; }
            set { this.creationStatus = value;}
        }

        public string StatusMessage
        {
            get { return this.statusMessage; }
            set { this.statusMessage = value; }
        }

        public Guid JobId
        {
            get { return this.jobId; }
            set { this.jobId = value; }
        }

        public string InstanceName
        {
            get { return this.instanceName; }
        }

        public BackupType BackupType
        {
            get { return this.backupType; }
        }

        /// <summary>
        /// Short label for the backup type. Differential maps to "Diff", and any value not listed
        /// maps to an empty string.
        /// </summary>
        public string BackupTypeString
        {
            get
            {
                switch (backupType)
                {
                    case BackupType.Full:
                        return "Full";
                    case BackupType.Differential:
                        return "Diff";
                    case BackupType.Log:
                        return "Log";
                    case BackupType.File:
                        return "File";
                    default:
                        return String.Empty;
                }
            }
        }

        public string JobName
        {
            get { return this.jobName; }
            set { this.jobName = value ?? String.Empty; }
        }

        public string JobDescription
        {
            get { return this.jobDescription; }
            set { this.jobDescription = value ?? String.Empty; }
        }

        #region IPolicyJobOwner Members

        /// <summary>
        /// Explicit implementation, so it is reachable only through an IPolicyJobOwner reference;
        /// it reads and writes the same field as JobId.
        /// </summary>
        Guid IPolicyJobOwner.JobGuid
        {
            get
            {
                return this.jobId;
            }
            set
            {
                this.jobId = value;
            }
        }

        #endregion

        /// <summary>
        /// The readonly instance and backup type go through the constructor, and a null or empty
        /// status becomes an empty string. JobName and JobDescription pass through their
        /// null-to-empty setters.
        /// </summary>
        public SqlServerJobInfo Clone()
        {
            return new SqlServerJobInfo(this.instanceName, this.backupType){
                JobId = this.jobId,
                StatusMessage = String.IsNullOrEmpty(this.statusMessage) ? "" : String.Copy(this.statusMessage),
                CreationStatus = this.creationStatus,
                JobName = this.JobName,
                JobDescription = this.JobDescription
            };
        }

        /// <summary>
        /// Two records match when their Guids are equal, or else when instance, backup type and job
        /// name all agree, with names compared ignoring case under the current culture. Two records
        /// whose Guids are both still Guid.Empty therefore match on the first test.
        /// </summary>
        public bool Matches(SqlServerJobInfo other)
        {
            return other != null && (
                    other.jobId == this.jobId ||
                    (other.instanceName.Equals(this.instanceName, StringComparison.CurrentCultureIgnoreCase) && other.backupType.Equals(this.backupType) &&
                     other.jobName.Equals(this.jobName, StringComparison.CurrentCultureIgnoreCase))
                );
        }
    }
}
