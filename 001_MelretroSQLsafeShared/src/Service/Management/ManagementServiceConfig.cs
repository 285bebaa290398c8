/*
 * Serializable Management Service settings on top of the ServiceConfig base. They cover the
 * repository instance, database and login, query timeout, alerting choices and policy refresh
 * interval. The SQL password is stored encrypted and decrypted on each read, and an internal
 * property exposes the raw ciphertext. Fields marked OptionalField may be absent from serialized
 * data; the deserialization hook then supplies a new guid, default SMTP settings and the default
 * refresh interval. Copy duplicates the settings with a new guid. TryGetRepositoryConnectionInfo
 * builds a connection only when the settings are complete enough.
 */
using System;
using System.IO;

using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management
{
	[Serializable]
	public sealed class ManagementServiceConfig : ServiceConfig
	{
		/// <summary>
		/// Seconds; also the fallback when the stored interval is zero.
		/// </summary>
		public const int DefaultPolicyRefreshInterval = 60;

		private string serverInstance;
		private string databaseName;

		private SecurityModel securityModel;
		private string sqlUsername;
		private string sqlPassword;

		private Int32 sqlQueryTimeout;

		[System.Runtime.Serialization.OptionalField]
		private Guid guid;

		[System.Runtime.Serialization.OptionalField]
		private SmtpNotificationSettings smtpSettings;
		[System.Runtime.Serialization.OptionalField]
		private Boolean notifyToWindowsEventLog;

		[System.Runtime.Serialization.OptionalField]
		private Int32 policyRefreshInterval; // seconds

		#region Constructors

		public ManagementServiceConfig()
		{
			// Every new instance gets its own guid.
			this.guid = Guid.NewGuid();
			this.StatusCacheDir = @"StatusCache\ManagementService\";
			this.sqlQueryTimeout = 120;
			this.smtpSettings = new SmtpNotificationSettings();
			this.notifyToWindowsEventLog = false;
			this.policyRefreshInterval = DefaultPolicyRefreshInterval;
		}

		private ManagementServiceConfig(ManagementServiceConfig original)
		{
			// CopyTo is called on original with this as the target, so base fields of the new
			// instance are populated from original.
			original.CopyTo(this);

			this.serverInstance = original.serverInstance;
			this.databaseName = original.databaseName;

			this.securityModel = original.securityModel;
			this.sqlUsername = original.sqlUsername;
			this.sqlPassword = original.sqlPassword;
			this.sqlQueryTimeout = original.sqlQueryTimeout;

			// A copy gets a new guid rather than the original's, while the SMTP settings are
			// copied through their own Copy.
			this.guid = Guid.NewGuid();
			this.smtpSettings = original.smtpSettings.Copy();
			this.notifyToWindowsEventLog = original.notifyToWindowsEventLog;
			this.policyRefreshInterval = original.policyRefreshInterval;
		}

		#endregion Constructors

		public Guid Guid
		{
			get { return this.guid; }
		}
		/// <summary>
		/// If instance is clustered, then this value should be Cluster Server and Instance Name (e.g., "MyCluster\inst2')
		/// </summary>
		public string ServerInstance
		{
			get { return this.serverInstance; }
			set { this.serverInstance = value; }
		}

		public string DatabaseName
		{
			get { return this.databaseName; }
			set { this.databaseName = value; }
		}

		public SecurityModel SecurityModel
		{
			get { return this.securityModel; }
			set { this.securityModel = value; }
		}

		/// <summary>
		/// Required if SecurityModel = User
		/// </summary>
		public string SqlUsername
		{
			get { return this.sqlUsername; }
			set { this.sqlUsername = value; }
		}

		/// <summary>
		/// Required if SecurityModel = User
		/// </summary>
		public string SqlPassword
		{
			get
			{
				// Null or empty storage reads as null, so this never returns an empty string.
				return string.IsNullOrEmpty(this.sqlPassword)
					? null
					: EncryptionHelper.QuickDecrypt(this.sqlPassword);
			}
			set
			{
				// An empty or null value clears the field instead of encrypting an empty string.
				if (!string.IsNullOrEmpty(value))
				{
					this.sqlPassword = EncryptionHelper.QuickEncrypt(value, false);
				}
				else
				{
					this.sqlPassword = null;
				}
			}
		}

		/// <summary>
		/// Reads and writes the stored ciphertext directly, with no encryption or decryption step.
		/// </summary>
		internal string SqlPasswordEncrypted
		{
		get { return this.sqlPassword; }
		set { this.sqlPassword = value; }
		}

		public Int32 SqlQueryTimeout
		{
			get { return this.sqlQueryTimeout; }
			set { this.sqlQueryTimeout = value; }
		}

		public SmtpNotificationSettings SmtpSettings
		{
			get { return this.smtpSettings; }
			set
			{
				// Rejecting null keeps smtpSettings non-null, which ToString and the copy
				// constructor dereference.
				ArgumentHelper.AssertNotNull(value, "SmtpSettings");
				this.smtpSettings = value;
			}
		}

		public	Boolean NotifyWindowsEventLog
		{
			get{ return this.notifyToWindowsEventLog;}
			set
			{
				this.notifyToWindowsEventLog = value;
			}
		}

		/// <summary>
		/// Seconds Management Service should wait in between requests to the repository for its policies, from 15 to 300.
		/// Default is 60.
		/// </summary>
		public Int32 PolicyRefreshInterval
		{
			// The setter clamps to 15..300, so 10 is stored as 15 and 500 as 300. The getter maps
			// a stored 0 to 60 and raises any other value below 15, such as one read from
			// serialized data, to 15.
			get { return this.policyRefreshInterval == 0 ? DefaultPolicyRefreshInterval : Math.Max(this.policyRefreshInterval, 15); }
			set { this.policyRefreshInterval = Math.Min(Math.Max(value, 15), 300); }
		}

		public ManagementServiceConfig Copy()
		{
			return new ManagementServiceConfig(this);
		}

		public bool TryGetRepositoryConnectionInfo(out SqlServerConnectionInfo connectionInfo)
		{
			// Settings count as incomplete if the instance or database is empty, or if the User
			// model has no username; an empty password is allowed.
			if (string.IsNullOrEmpty(this.serverInstance) || string.IsNullOrEmpty(this.databaseName) ||
				(this.securityModel == SecurityModel.User && String.IsNullOrEmpty(this.sqlUsername)))
			{
				connectionInfo = null;
				return false;
			}

			// A null username or password is passed on as an empty string.
			connectionInfo = new SqlServerConnectionInfo(this.ServerInstance, this.DatabaseName, this.SecurityModel, this.SqlUsername ?? string.Empty, this.SqlPassword ?? string.Empty);
			return true;
		}

		public override string ToString()
		{
			using (var writer = new StringWriter())
			{
				String equalSigns = new string('*', 80);
                String dashSigns = new string('-', 80);
				writer.WriteLine(equalSigns);
				writer.WriteLine("\tManagement Service Configuration Summary");
				writer.WriteLine(dashSigns);
				writer.WriteLine("\tPrevalence Flush After Command ......... {0}", this.PrevalenceFlushAfterCommand ? "Yes" : "No");
				writer.WriteLine("\tRepository SQL Server .................. {0}", this.serverInstance);
				writer.WriteLine("\tRepository Database .................... {0}", this.databaseName);
				// Any model other than Integrated is printed as "SQL".
				writer.WriteLine("\tRepository Connection Security Model ... {0}", this.securityModel == SecurityModel.Integrated ? "Integrated" : "SQL");
				if (this.securityModel == SecurityModel.User)
				{
					writer.WriteLine("\tRepository Connection Username ......... {0}", this.sqlUsername);
				}
				writer.WriteLine("\tWindows Event Log Alerting ............. {0}", this.notifyToWindowsEventLog ? "Enabled" : "Disabled");
				writer.WriteLine("\tSMTP Alerting .......................... {0}", this.smtpSettings.SmtpEnabled ? "Enabled" : "Disabled");
				if (this.smtpSettings.SmtpEnabled)
				{
					writer.WriteLine("\tSMTP Message Sender Name ............... {0}", this.smtpSettings.MessageSenderName);
					writer.WriteLine("\tSMTP Reply-To Address .................. {0}", this.smtpSettings.MessageReplyToAddress);
					writer.WriteLine("\tSMTP Message Priority .................. {0}", this.smtpSettings.MessagePriority);					
					writer.WriteLine("\tSMTP Server Address .................... {0}", this.smtpSettings.ServerAddress);
					writer.WriteLine("\tSMTP Server Port ....................... {0}", this.smtpSettings.ServerPort);
					writer.WriteLine("\tSMTP SSL Encryption .................... {0}", this.smtpSettings.ServerSSL ? "Enabled" : "Disabled");
					writer.WriteLine("\tSMTP Authentication .................... {0}", this.smtpSettings.ServerAuthEnabled ? "Enabled" : "Disabled");
					if (this.smtpSettings.ServerAuthEnabled)
					{
						writer.WriteLine("\tSMTP Authentication Username ........... {0}", this.smtpSettings.ServerAuthUsername);
					}
				}
				writer.WriteLine(dashSigns);
				// Each non-trusted port is shown as the trusted port plus one, so trusted P pairs
				// with non-trusted P+1.
				writer.WriteLine("\tBackup Agent TCP Port .................. {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.BackupServerTcpPort, ServicePorts.Instance.BackupServerTcpPort + 1);
				writer.WriteLine("\tManagement Service TCP Port ............ {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.ManagementServerTcpPort, ServicePorts.Instance.ManagementServerTcpPort + 1);
				writer.WriteLine(equalSigns);

				return writer.ToString();
			}
		}

		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
		{
			// These defaults cover the OptionalField members when they come back empty from
			// deserialization.
			if (guid == Guid.Empty)
			{
				guid = Guid.NewGuid();
			}
			if (smtpSettings == null)
			{
				smtpSettings = new SmtpNotificationSettings();
			}
			if (policyRefreshInterval == 0)
			{
				policyRefreshInterval = DefaultPolicyRefreshInterval;
			}
		}
	}
}
