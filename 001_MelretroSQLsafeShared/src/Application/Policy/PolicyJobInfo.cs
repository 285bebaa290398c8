/*
 * Holds the description of one policy job, split into meta, step and schedule parts that are each
 * built with a reference back to this object, and points its connection at the msdb database. The
 * base class's save, update and load hooks pass to those three parts in a fixed order, while
 * delete reaches only the meta part. The job Guid is not kept here but read and written through
 * the owner, so an owner must be present before JobId is used. Cloning copies the object through
 * serialization and then attaches a new owner, because the owner is left out of serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class PolicyJobInfo : PolicyJobBase
    {
        private SqlServerConnectionInfo connectionInfo;

        /// <summary>
        /// Excluded from serialization, so a serialized copy comes back without an owner until
        /// Clone assigns one.
        /// </summary>
        [NonSerialized]
        private IPolicyJobOwner owner;
        private PolicyJobMetaInfo jobMeta;
        private PolicyJobStepInfo jobStep;
        private PolicyJobScheduleInfo jobSchedule;

        private string jobName;
        private PolicyOperationType operationType;
        private Service.Backup.BackupType backupOperationType;
        PolicyInstanceInfo instanceInfo;

        public PolicyJobInfo(SqlServerConnectionInfo connectionInfo, IPolicyJobOwner owner)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNull(owner, "owner");

            this.connectionInfo = connectionInfo;
            // Forces the database name to msdb whatever the caller supplied.
            this.connectionInfo.DatabaseName = "msdb";

            this.owner = owner;
            jobMeta = new PolicyJobMetaInfo(this);
            jobStep = new PolicyJobStepInfo(this);
            jobSchedule = new PolicyJobScheduleInfo(this);

            // A new job starts out as a full backup until these properties are changed.
            this.operationType = PolicyOperationType.Backup;
            this.backupOperationType = Service.Backup.BackupType.Full;

        }

        public PolicyJobMetaInfo Meta
        {
            get 
            { 
                return jobMeta; 
            }
        }

        public PolicyJobStepInfo Step
        {
            get 
            { 
                return jobStep; 
            }
        }

        public PolicyJobScheduleInfo Schedule
        {
            get 
            { 
                return jobSchedule; 
            }
        }

        public string JobName
        {
            get
            {
                return jobName;
            }
            set
            {
                jobName = value;
                
                // The 128 limit is applied first and trailing whitespace is trimmed after it; a
                // null or empty name skips the trim.
                EnforceLength(ref jobName, 128, false);

                if (!String.IsNullOrEmpty(jobName))
                {
                    jobName = jobName.TrimEnd();
                }
            }
        }

        public Guid JobId
        {
            get { return this.owner.JobGuid; }
            set { this.owner.JobGuid = value; }
        }

        public PolicyOperationType OperationType
        {
            get 
            { 
                return operationType; 
            }
            set 
            { 
                this.operationType = value; 
            }
        }

        public string OperationTypeDescription
        {
            get
            {
                // A non-backup type yields its enum name in lower case, while a backup with
                // BackupType.Full yields "full backup".
                if (OperationType != PolicyOperationType.Backup)
                {
                    return this.OperationType.ToString().ToLower();
                }

                return this.BackupOperationType.ToString().ToLower() + " backup";
            }
        }

        public Shared.Service.Backup.BackupType BackupOperationType
        {
            get 
            { 
                return backupOperationType; 
            }
            set 
            { 
                this.backupOperationType = value; 
            }
        }

        public Shared.Service.Backup.DatabaseStatisticType StatType
        {
            get
            { 
                // The operation type fills the bits above the low four and the backup type is
                // added below them, so operation value 1 with backup value 2 gives 16 + 2 = 18.
                // Backup type values must stay below 16 or they spill into the operation bits. The
                // backup type is added even when the operation is not a backup.
                return (Shared.Service.Backup.DatabaseStatisticType)((((int)operationType)<<4)+((int)backupOperationType));
            }
                                               
        }

        public PolicyInstanceInfo InstanceInfo
        {
            get
            {
                return this.instanceInfo;
            }
            set
            {
                this.instanceInfo = value;
            }
        }

        /// <summary>
        /// Parts are saved meta first, then step, then schedule; the connection argument is not
        /// passed on to them.
        /// </summary>
        protected override void SaveData(System.Data.SqlClient.SqlConnection connection)
        {
            this.jobMeta.Save();
            this.jobStep.Save();
            this.jobSchedule.Save();
        }

        protected override void UpdateData(System.Data.SqlClient.SqlConnection connection)
        {
            this.jobMeta.Update();
            this.jobStep.Update();
            this.jobSchedule.Update();
        }

        protected override void LoadData(System.Data.SqlClient.SqlConnection connection)
        {
            this.jobMeta.Load();
            this.jobStep.Load();
            this.jobSchedule.Load();
        }

        /// <summary>
        /// Only the meta part is deleted; step and schedule are not called.
        /// </summary>
        protected override void DeleteData(System.Data.SqlClient.SqlConnection connection)
        {
            this.jobMeta.Delete();
        }

        public override SqlServerConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }
            set { connectionInfo = value; }
        }

        protected override PolicyJobExistenceType CheckExistenceData(System.Data.SqlClient.SqlConnection connection)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Equality rests only on the three parts; job name, operation types, instance info and
        /// connection are not compared, and an argument that is not a PolicyJobInfo gives false.
        /// </summary>
        public override bool Equals<T>(T info)
        {
            PolicyJobInfo infoLocal = info as PolicyJobInfo;

            if (infoLocal == null)
                return false;

            return 
                this.jobMeta.Equals(infoLocal.Meta) && 
                this.jobStep.Equals(infoLocal.Step) && 
                this.jobSchedule.Equals(infoLocal.Schedule);
        }

        public PolicyJobInfo Clone(IPolicyJobOwner newOwner)
        {
            ArgumentHelper.AssertNotNull(newOwner, "newOwner");

            // The owner is not serialized, so the copy needs the owner assigned on the next line
            // before JobId can be used.
            PolicyJobInfo info = ArgumentHelper.CloneSerializableObject(this);
            
            info.owner = newOwner;
            
            return info;
        }

        /// <summary>
        /// Runs lazily, giving meta, step and schedule for each info in turn; a null element fails
        /// only when the loop reaches it.
        /// </summary>
        public static IEnumerable<PolicyJobPart> EnumerateParts(IEnumerable<PolicyJobInfo> infos)
        {
            foreach (PolicyJobInfo info in infos)
            {
                yield return info.Meta;
                yield return info.Step;
                yield return info.Schedule;
            }
        }
    }
}
