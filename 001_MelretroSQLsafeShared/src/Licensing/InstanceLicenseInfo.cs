using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// Represents an object describing information about what SQL Servers are
    /// licensed, where they are licensed, and what the licensing is capable of doing.
    /// </summary>
    [Serializable]
    public class InstanceLicenseInfo
    {
        /// <summary>
        /// A plain serializable data holder; the instance name is what GetInstanceLicenseInfo
        /// matches on.
        /// </summary>
        private string instanceName;
        private int instanceID;
        private bool licensed;
        private bool neverLicensed;
        private string dns;
        private string hostname;
        private bool isCluster;
        private string clusterName;

        /// <summary>
        /// The name of the SQL Server instance.
        /// </summary>
        public string InstanceName
        {
            get { return instanceName; }
            set { instanceName = value; }
        }

        /// <summary>
        /// The ID of the SQL Server instance.
        /// </summary>
        public int InstanceID
        {
            get { return instanceID; }
            set { instanceID = value; }
        }

        /// <summary>
        /// Gets or sets whether the instance is licensed.
        /// </summary>
        public bool Licensed
        {
            get { return licensed; }
            set { licensed = value; }
        }

        /// <summary>
        /// Gets or sets whether the instance has never been licensed.
        /// </summary>
        public bool NeverLicensed
        {
            get { return neverLicensed; }
            set { neverLicensed = value; }
        }

        /// <summary>
        /// The Internet fully-qualified domain name of the SQL Server instance.
        /// </summary>
        public string Dns
        {
            get { return dns; }
            set { dns = value; }
        }

        /// <summary>
        /// The hostname of the SQL Server instance.
        /// </summary>
        public string HostName
        {
            get { return hostname; }
            set { hostname = value; }
        }

        /// <summary>
        /// Indicates whether or not the sql server instance is a cluster
        /// </summary>
        public bool IsCluster
        {
            get { return isCluster; }
            set { isCluster = value; }
        }

        /// <summary>
        /// Cluster name of the sql server instance
        /// </summary>
        public string ClusterName
        {
            get { return clusterName; }
            set { clusterName = value; }
        }

        /// <summary>
        /// Initializes a new empty <see cref="InstanceLicenseInfo"/> instance.
        /// </summary>
        public InstanceLicenseInfo()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="InstanceLicenseInfo"/> instance.
        /// </summary>
        /// <param name="i">The instance license info to copy.</param>
        public InstanceLicenseInfo(InstanceLicenseInfo i)
        {
            // Fields are copied one by one; all are value types or strings, so the copy shares no
            // mutable state with the source.
            instanceID = i.instanceID;
            instanceName = i.instanceName;
            licensed = i.licensed;
            neverLicensed = i.neverLicensed;
            dns = i.Dns;
            hostname = i.hostname;
            isCluster = i.isCluster;
            ClusterName = i.ClusterName;
        }
    }

    /// <summary>
    /// Represents a collection of instance license information objects.
    /// </summary>
    [Serializable]
    public class InstanceLicenseInfoCollection : List<InstanceLicenseInfo>
    {
        /// <summary>
        /// Initializes a new empty instance of the <see cref="InstanceLicenseInfoCollection"/> class.
        /// </summary>
        public InstanceLicenseInfoCollection()
        {
        }

        /// <summary>
        /// Copies the specified collection of information objects to this collection.
        /// </summary>
        /// <param name="c">The collection to copy.</param>
        public InstanceLicenseInfoCollection(InstanceLicenseInfoCollection c)
        {
            // A null source gives an empty collection. Each entry is copied so the two collections
            // can be changed independently.
            if (c != null)
            {
                foreach (InstanceLicenseInfo info in c)
                {
                    this.Add(new InstanceLicenseInfo(info));
                }
            }
        }
    }
}
