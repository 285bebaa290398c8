/*
 * Base for job parts that belong to a PolicyJobInfo parent. Connection settings, job name and id,
 * operation and backup types, and instance info are all read from that parent, so a part keeps
 * only its existence status. CheckExistence runs the subclass's existence query over a new
 * connection and stores the result, which ExistenceTypeString turns into display text.
 * GetSqlServerJobInfo packs the parent's server name and job identity into a SqlServerJobInfo.
 */
using System;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy {
  [Serializable]
  public abstract class PolicyJobPart : PolicyJobBase {

    public abstract PolicyJobDataType JobDataType {
      get;
    }

    public abstract String JobDataTypeString {
      get;
    }

        /// <summary>
        /// Setting this writes to the parent, so it changes what the parent and every other member
        /// reading from the parent see.
        /// </summary>
        public override SqlServerConnectionInfo ConnectionInfo {
            get { return parent.ConnectionInfo; }
            set { parent.ConnectionInfo = value; }
        }

        public PolicyJobInfo Parent {
            get { return parent; }
        }

        public PolicyJobExistenceType ExistenceType {
            get { return existenceType; }
            set { existenceType = value; }
        }

        /// <summary>
        /// A status outside the four listed cases gives an empty string.
        /// </summary>
        public String ExistenceTypeString {
            get {
                switch (existenceType) {
                    case PolicyJobExistenceType.Exists: return "Exists";
                    case PolicyJobExistenceType.ExistsMismatch: return "Does not match";
                    case PolicyJobExistenceType.NotExists: return "Does not exist";
                    case PolicyJobExistenceType.ExistsOtherPolicy: return "Exists, part of another policy";
                }

                return String.Empty;
            }
        }

        public String JobName {
            get { return parent.JobName; }
        }

        public Guid JobId {
            get { return parent.JobId; }
        }

        public PolicyOperationType OperationType {
            get { return parent.OperationType; }
        }

        public Service.Backup.BackupType BackupOperationType {
            get { return parent.BackupOperationType; }
        }

        public PolicyInstanceInfo InstanceInfo {
            get { return parent.InstanceInfo; }
        }

        private readonly PolicyJobInfo parent;
        private PolicyJobExistenceType existenceType;

        /// <summary>
        /// A new part counts as Exists until CheckExistence runs. The parent is stored as given,
        /// and almost every member reads through it.
        /// </summary>
        public PolicyJobPart(PolicyJobInfo parent) {
            this.parent = parent;
            existenceType = PolicyJobExistenceType.Exists;
        }

        /// <summary>
        /// A null ConnectionInfo still throws, but any failure inside the try is only logged at
        /// Debug. It is then reported as Exists, and existenceType keeps its earlier value.
        /// </summary>
        public PolicyJobExistenceType CheckExistence() {

            if (ConnectionInfo == null)
                throw new ApplicationException("PolicyJobInfo.CheckExistence(): connectionInfo cannot be null.");

            try {
                using (SqlConnection cnn = SqlServerHelper.OpenConnection(ConnectionInfo)) {
                    existenceType = CheckExistenceData(cnn);
                    return existenceType;
                }
            }
            catch (Exception ex) {
                Logger.Debug("PolicyJobInfo.CheckExistence: " + ex.Message);
                return PolicyJobExistenceType.Exists;
            }
        }

        /// <summary>
        /// The constructor takes the server name and backup type; the initializer then sets the job
        /// id and name.
        /// </summary>
        public SqlServerJobInfo GetSqlServerJobInfo() {
            return new SqlServerJobInfo(parent.InstanceInfo.SqlServerName, parent.BackupOperationType) {
                JobId = parent.JobId,
                JobName = parent.JobName
            };
        }
    }
}
