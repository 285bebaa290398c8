/*
 * Describes one scheduled step of a backup policy: its id, type, step text, schedule, policy and
 * backup kinds, operation, target server, instance and database, and connection settings.
 * Instances are serialized to XML, with the step text written as a CDATA section and the edit
 * state left out. Equals decides whether two steps match by id, type, step text and schedule.
 * Before the schedules are compared, the other side's start time is adjusted, so a local value can
 * be compared with one stored as UTC. The policy-level comparison and the scheduler both work on
 * these steps.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    using Melretro.SQLsafe.Shared.Service.Backup;

    [Serializable]
    public class JobStepInfo : IEquatable<JobStepInfo>
    {
        private int stepID;

        private string stepType;

        private string stepData;

        private PolicyOperationSchedule schedule;

        private PolicyType policyType;

        private BackupType backUpType;

        private JobStepInfo jobStepInfo;

        private PolicyConfigData config;

        private PolicyOperationType policyOperationType;

        private PolicyEditState editState;

        private string databaseName;

        private string serverName;

        private string instanceName;

        public int StepID
        {
            get { return this.stepID; }
            set { this.stepID = value; }
        }

        public string StepType
        {
            get { return this.stepType; }
            set { this.stepType = value; }
        }

        /// <summary>
        /// The getter wraps the stored text in a CDATA section from a new XmlDocument on every
        /// read, so XmlSerializer writes the text unescaped inside CDATA. The setter keeps only the
        /// section's Value, so the field itself holds a plain string.
        /// </summary>
        [XmlElement("StepData")]
        public XmlCDataSection StepData
        {
            get
            {
                XmlDocument stepDataDocument = new XmlDocument();
                return (stepDataDocument.CreateCDataSection(this.stepData));
            }

            set { this.stepData = value.Value; }
        }

        public PolicyOperationSchedule Schedule
        {
            get { return this.schedule; }
            set { this.schedule = value; }
        }

        public PolicyType PolicyType
        {
            get { return this.policyType; }
            set { this.policyType = value; }
        }

        public BackupType BackUpType
        {
            get { return this.backUpType; }
            set { this.backUpType = value; }
        }

        public PolicyConfigData Config
        {
            get { return this.config; }
            set { this.config = value; }
        }

        public PolicyOperationType PolicyOperationType 
        {
            get { return this.policyOperationType; }
            set { this.policyOperationType = value; }
        }

        public string DatabaseName
        {
            get { return this.databaseName; }
            set { this.databaseName = value; }
        }

        public string ServerName
        {
            get { return this.serverName; }
            // Null becomes an empty string here, and the InstanceName setter does the same. This
            // applies to steps filled through setters or by XML deserialization; the full
            // constructor writes the fields directly and skips it.
            set { this.serverName = value ?? string.Empty; }
        }

        public string InstanceName
        {
            get { return this.instanceName; }
            set { this.instanceName = value ?? string.Empty; }
        }

        /// <summary>
        /// Not written to XML, so after a round trip through XML the edit state is the enum's
        /// default value.
        /// </summary>
        [XmlIgnore]
        public PolicyEditState EditState
        {
            get { return this.editState; }
            set { this.editState = value; }
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. Every field other than Config
        /// keeps its default, so StepType, the step text and the names stay null until set.
        /// </summary>
        public JobStepInfo()
        {
            this.jobStepInfo = null;
            //Avoid NRE
            this.config = new PolicyConfigData();
        }

        /// <summary>
        /// Same as the full constructor with a fresh, empty PolicyConfigData, so Config is not null
        /// for steps built this way.
        /// </summary>
        public JobStepInfo(
            int id,
            string stepType,
            string stepData,
            PolicyOperationSchedule schedule,
            PolicyType policyType,
            BackupType backUpType,
            PolicyOperationType policyOperationType,
            PolicyEditState editState,
            string serverName,
            string instanceName,
            string databaseName)
            : this(id, stepType, stepData, schedule, policyType, backUpType, policyOperationType, editState, serverName, instanceName, databaseName, new PolicyConfigData())
        {
        }

        /// <summary>
        /// Copies every argument straight into its field, including null strings and a null
        /// configData; the null-to-empty rule of the ServerName and InstanceName setters does not
        /// apply here.
        /// </summary>
        public JobStepInfo(
            int id,
            string stepType,
            string stepData,
            PolicyOperationSchedule schedule,
            PolicyType policyType,
            BackupType backUpType,
            PolicyOperationType policyOperationType,
            PolicyEditState editState,
            string serverName,
            string instanceName,
            string databaseName,
            PolicyConfigData configData)
        {
            this.stepID = id;
            this.editState = editState;
            this.stepType = stepType;
            this.stepData = stepData;
            this.schedule = schedule;
            this.policyType = policyType;
            this.backUpType = backUpType;
            this.config = configData;
            this.policyOperationType = policyOperationType;
            this.databaseName = databaseName;
            this.instanceName = instanceName;
            this.serverName = serverName;
            this.jobStepInfo = this;
        }

        #region IEquatable<JobStepInfo> members

        /// <summary>
        /// First requires an equal StepID, StepType equal ignoring case, and step text equal
        /// ignoring case and surrounding whitespace; only then are the schedules compared.
        /// PolicyType, BackUpType, operation, edit state, names and Config are not compared here.
        /// </summary>
        public bool Equals(JobStepInfo other)
        {
            bool result = other != null &&
                   (this.StepID == other.StepID) &&
                   this.StepType.Equals(other.StepType, StringComparison.InvariantCultureIgnoreCase) &&
                   this.StepData.Value.Trim().Equals(other.StepData.Value.Trim(), StringComparison.InvariantCultureIgnoreCase);

            //check schedule info
            if (result)
            {
                Logger.Debug("Active Start Date in DB : " + this.Schedule.ActiveStartDate + "| Active Start Date in File : " + other.Schedule.ActiveStartDate);
                Logger.Debug("Active End Date in DB : " + this.Schedule.ActiveEndDate + "| Active End Date in File : " + other.Schedule.ActiveEndDate);

                DateTime otherStartDate = other.Schedule.ActiveStartDate;

                //check if passed in Start DateTime is still local due to not having been saved to XML in agent DataFileManager 
                //and switch to UTC in order to compare to passed in start DateTime after it has been saved as UTC in agent DataFileManager
                if (other.Schedule.ActiveStartDate.Kind == DateTimeKind.Local && other.Schedule.ActiveStartDate.Kind != this.Schedule.ActiveStartDate.Kind)
                {
                    Logger.Debug("Active Start Date is Local time therefore converting to UTC time");
                    otherStartDate = other.Schedule.ActiveStartDate.ToUniversalTime();
                }
                //in case of difference - check if the start date is today
                if (otherStartDate.Kind == DateTimeKind.Utc)
                {
                    DateTime localDateTime = DateTime.Now;
                    DateTime localDate = localDateTime.Date;

                    //start date is not today
                    if (!localDate.Equals(otherStartDate.Date))
                    {
                        Logger.Debug("If active start date is today, then preserve datetime, otherwise set start date to midnight");
                        otherStartDate = otherStartDate.Date;
                    }
                }

                if (other == null)
                {
                    return false;
                }

                // Frequency, Occurrence, end date and HasEndDate must match exactly. The start
                // times are compared as ToString text, so their Kind is ignored, and any part
                // finer than the default format shows, such as milliseconds, does not count.
                result = this.Schedule.Frequency.Equals(other.Schedule.Frequency) &&
                    this.Schedule.Occurrence.Equals(other.Schedule.Occurrence) &&
                    this.Schedule.ActiveEndDate.Equals(other.Schedule.ActiveEndDate) &&
                    this.Schedule.ActiveStartDate.ToString().Equals(otherStartDate.ToString())  &&
                    this.Schedule.HasEndDate.Equals(other.Schedule.HasEndDate);
            }

            return result;
        }

        #endregion
    }
}
