namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Stores SQLsafe agent policy informaton
    /// </summary>
    [Serializable]
    public sealed class SqlSafeAgentPolicyInfo : ISqlSafeAgentPolicyInfo, IEquatable<SqlSafeAgentPolicyInfo>
    {
        /// <summary>
        /// Id of the policy
        /// </summary>
        private int policyId;

        /// <summary>
        /// Name of the policy
        /// </summary>
        private string policyName;

        /// <summary>
        /// pilicy guid
        /// </summary>
        private string policyGuid;

        /// <summary>
        /// Lists of jobs that are part of this policy
        /// </summary>
        private List<JobStepInfo> jobSteps;

        /// <summary>
        /// Flag to indiccate if the policy is enabled or not
        /// </summary>
        private bool enabled;

       
        /// <summary>
        /// Flag to indicate if the policy is modified
        /// </summary>
        private bool isPolicyModified;


        /// <summary>
        /// Together with PolicyGuid, these names identify a policy in PolicyManager. Steps run only
        /// when their own server and instance names match them.
        /// </summary>
        private string serverName;
        private string sqlServerName;

        /// <summary>
        /// Gets or sets ID of the policy
        /// </summary>
        [XmlIgnore]
        public int PolicyID
        {
            get { return this.policyId; }
            set { this.policyId = value; }
        }

        /// <summary>
        /// Gets or sets Name of the policy
        /// </summary>
        public string PolicyName
        {
            get
            {
                return this.policyName;
            }

            set
            {
                this.policyName = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets file name where the XML details of the policy are saved
        /// </summary>
        [XmlIgnore]
        public string PolicyFileName
        {
            get { return PolicyInfoHelper.GetPolicyFileName(this); }
        }

        /// <summary>
        /// Gets or sets list of jobs in the policy
        /// </summary>
        public List<JobStepInfo> JobSteps
        {
            get { return this.jobSteps; }
            set { this.jobSteps = value; }
        }

        public string PolicyGuid
        {
            get { return this.policyGuid; }
            set { this.policyGuid = value; }
        }

        [XmlIgnore]
        public bool IsPolicyModified
        {
            get { return this.isPolicyModified; }
            set { this.isPolicyModified = value; }
        }



        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Null is stored as empty, so string comparisons on this side do not throw.
        /// </summary>
        public string ServerName
        {
            get
            {

                return this.serverName;


            }

            set
            {

                this.serverName = value ?? string.Empty;
            }
        }

        public string SqlServerName
        {
            get
            {

                return this.sqlServerName;

            }

            set
            {

                this.sqlServerName = value ?? string.Empty;

            }
        }

        /// <summary>
        /// Equal when the scalar fields match and every step has a counterpart. Both JobSteps lists
        /// and this PolicyGuid must be non-null.
        /// </summary>
        public bool Equals(SqlSafeAgentPolicyInfo other)
        {
            bool result = false;
            int nEquals = 0;
            result = other != null &&
                    this.Enabled == other.Enabled &&
                    this.JobSteps.Count == other.JobSteps.Count &&
                    this.PolicyName.Equals(other.PolicyName, StringComparison.InvariantCultureIgnoreCase) &&
                    this.PolicyGuid.Equals(other.PolicyGuid, StringComparison.InvariantCultureIgnoreCase) &&
                    this.ServerName.Equals(other.ServerName, StringComparison.InvariantCultureIgnoreCase) &&
                    this.SqlServerName.Equals(other.SqlServerName, StringComparison.InvariantCultureIgnoreCase);

            if(result)
            {

                // Counts matching pairs, not distinct steps. With two steps on each side and each
                // matching one other step, nEquals is 2 and the result is true.
                foreach (JobStepInfo jobStepInfo in this.JobSteps)
                {
                    foreach (JobStepInfo otherStepInfo in other.JobSteps)
                    {
                        // Policy, backup and operation types are checked here because
                        // JobStepInfo.Equals does not compare them.
                        if (
                            otherStepInfo.PolicyType == jobStepInfo.PolicyType &&
                            otherStepInfo.BackUpType == jobStepInfo.BackUpType &&
                            otherStepInfo.PolicyOperationType == jobStepInfo.PolicyOperationType && jobStepInfo.Equals(otherStepInfo))
                        {
                            nEquals++;
                        }
                    }
                }

                result = nEquals == this.JobSteps.Count;
            }

            DebuggerHelper.DumpNotEqualObject(result, this, other);

            return result;
        }
    }//end class SqlSafeAgentPolicyInfo
}
