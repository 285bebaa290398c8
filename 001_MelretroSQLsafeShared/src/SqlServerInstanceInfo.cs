using System;
using System.Data.SqlClient;
using System.Data.Sql;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Immutable description of one SQL Server instance. All fields are set once in the
	/// constructor.
	/// </summary>
	[Serializable]
	public sealed class SqlServerInstanceInfo
	{
		private readonly string serverName;
		private readonly string instanceName;
		private readonly string networkName;
		private readonly bool isClustered;
		private readonly SqlServerVersion version;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlServerInstanceInfo"/> class.
		/// </summary>
		/// <param name="serverName">Original name of the server-hosting SQL Server.</param>
		/// <param name="instanceName">Name of the instance.
		/// Use <see cref="string.Empty"/> for default instance.</param>
		/// <param name="isClustered">Indicates whether this instance is hosted on failover cluster.</param>
		/// <param name="version">SQL Server version this instance is running.</param>
		public SqlServerInstanceInfo( string serverName, string instanceName, bool isClustered, SqlServerVersion version )
			: this( serverName, instanceName, null, isClustered, version )
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlServerInstanceInfo"/> class.
		/// </summary>
		/// <param name="serverName">Name of the server-hosting SQL Server.</param>
		/// <param name="instanceName">Name of the instance.  Use <see cref="string.Empty"/> for a default instance.</param>
		/// <param name="networkName">Network name for server that is a member of a failover cluster.</param>
		/// <param name="isClustered">Indicates whether this instance is hosted on failover cluster.</param>
		/// <param name="version">SQL Server version this instance is running.</param>
		public SqlServerInstanceInfo( string serverName, string instanceName, string networkName, bool isClustered, SqlServerVersion version )
		{
			// Only the instance name may be empty (default instance). The network name is not
			// checked and may be null.
			ArgumentHelper.AssertNotNullOrEmpty( serverName, "serverName" );
			ArgumentHelper.AssertNotNull( instanceName, "instanceName" );
			ArgumentHelper.AssertNotNull( version, "version" );
			this.serverName = serverName;
			this.instanceName = instanceName;
			this.networkName = networkName;
			this.isClustered = isClustered;
			this.version = version;
		}

		/// <summary>
		/// Gets the name of the server-hosting SQL Server.
		/// </summary>
		/// <value>Server name.</value>
		public string ServerName
		{
			get
			{
				return this.serverName;
			}
		}

		/// <summary>
		/// Gets the name of the instance.
		/// Empty string is returned for default instances.
		/// </summary>
		/// <value>The name of the instance.</value>
		public string InstanceName
		{
			get
			{
				return instanceName;
			}
		}

        /// <summary>
        /// Gets the network name of the server.
        /// <remarks>Falls back to <see cref="SqlServerName"/> when no network name was given.</remarks>
        /// </summary>
        /// <value>Network name.</value>
        public string NetworkName
        {
            get
            {
                // A null network name, as the four-argument constructor always passes, makes this
                // follow SqlServerName.
                return networkName ?? SqlServerName;
            }
        }

		/// <summary>
		/// Gets the value that indicates whether this instance is deployed on a failover cluster.
		/// </summary>
		public bool IsClustered
		{
			get
			{
				return isClustered;
			}
		}

		/// <summary>
		/// Gets the version of this instance.
		/// </summary>
		public SqlServerVersion Version
		{
			get
			{
				return version;
			}
		}

        /// <summary>
        /// Gets the name used to reach the SQL Server instance.
        /// <remarks>Returns the instance name alone if the instance is clustered.</remarks>
        /// </summary>
        /// <value>Server name.</value>
		public string SqlServerName
		{
			get
			{
				if (!isClustered)
				{
					// Trim drops the separator left by an empty instance name, so ("srv", "")
					// gives "srv" and ("srv", "SQL1") gives "srv\SQL1". It also strips any leading
					// or trailing backslashes of the server name itself.
					return string.Format("{0}\\{1}", serverName, instanceName).Trim('\\');
				}
				else
				{
					// A clustered instance is reached by its instance name alone. An empty
					// instance name yields an empty string here.
					return instanceName.Trim('\\');
				}
			}
		}

		public override string ToString()
		{
			// The network name is not included.
			return string.Format("SqlServerInstanceInfo [ServerName={0}, InstanceName={1}, IsClustered={2}, Version={3}]",
				serverName, instanceName, isClustered, version);
		}
	}
}
