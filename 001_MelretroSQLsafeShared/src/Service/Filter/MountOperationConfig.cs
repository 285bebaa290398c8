/*
 * Serializable record of one virtual-database mount, built from an instant-restore config and the
 * engine config of the restore operation that owns it. The constructor copies identity, instance,
 * credentials and media sets, and stores both passwords encrypted. It also precomputes one RESTORE
 * WITH option list per media set, so WithKeywords[i] belongs to MediaSets[i]. Status values sit in
 * Sync wrappers that callers update through Value. The deserialization hook restores the mount
 * status wrapper if it comes back null. GetConnectionInfo decrypts the SQL password again each
 * time it builds a master connection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	[Serializable]
	public class MountOperationConfig
	{
		protected readonly List<String> mailTo = new List<String>();
		protected readonly List<IMediaSetInfo> mediaSets = new List<IMediaSetInfo>();
		protected readonly Sync<OperationStatusCode> statusCode = new Sync<OperationStatusCode>(OperationStatusCode.None);
		protected readonly Sync<XBResults> xbStatusCode = new Sync<XBResults>(XBResults.XBLADE_SUCCESSFUL);
		protected readonly List<string> restoreWarningMessages = new List<string>();
		protected readonly List<string> restoreInfoMessages = new List<string>();
		/// <summary>
		/// Holds one option string per entry of mediaSets, in the same order; the constructor
		/// replaces this initial empty list.
		/// </summary>
		protected readonly List<string> withKeywords = new List<string>();
		protected Guid operationGuid;
		protected string instanceName;
		protected string instanceNameCanonical;
		protected string databaseName;
		protected string description;
		protected string windowsUsername;
		protected string windowsPassword;
		protected SecurityModel securityModel;
		protected string sqlServerUsername;
		protected string sqlServerPassword;
		protected DateTime startTime;
		protected Int32 utcOffset;
		protected Int32 sqlServerDatabaseId;
		protected Guid policyGuid;
		protected Boolean isInstanceCaseSensitive;
		protected Boolean sentStartStatus;
		protected Boolean databaseWasDeleted;
		protected Guid restoreOperationGuid;
		protected DateTime restoreOperationStartTime;
		protected DateTime restoreOperationEndTime;
		/// <summary>
		/// Readonly, so it is set only by the constructor from the instant-restore config.
		/// </summary>
		protected readonly Boolean restoreReplace;
		protected Sync<MountedDatabaseStatusCode> mountStatusCode = new Sync<MountedDatabaseStatusCode>(MountedDatabaseStatusCode.Unknown);
		protected Exception mountException;

		public MountOperationConfig(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig)
		{
			this.restoreOperationGuid = engineConfig.OperationGuid;
			// Only the start time is converted to UTC here; the end time is stored as callers set
			// it.
			this.restoreOperationStartTime = engineConfig.StartTime.ToUniversalTime();
			// A fresh guid for the mount itself, separate from the owning restore operation's guid
			// above.
			this.operationGuid = Guid.NewGuid();
			this.mediaSets.AddRange(config.GetAllMediaSets());
			this.databaseName = config.DatabaseName;
			this.description = config.VdbDescription;
			this.instanceName = config.SqlServerName;
			this.windowsUsername = config.WindowsUsername;
			// Assigned through the property so that its setter stores the value encrypted.
			this.WindowsPassword = config.WindowsPassword;
			// The SQL Server login the mount was requested with; the password is kept encrypted
			// as the Windows one is.
			this.securityModel = config.SecurityModel;
			this.sqlServerUsername = config.SqlServerUsername;
			this.sqlServerPassword = Encryption.EncryptionHelper.QuickEncrypt(config.SqlServerPassword);
			this.policyGuid = config.PolicyGuid;
			this.mailTo.AddRange(config.MailTo);
			this.instanceNameCanonical = engineConfig.SqlServerNameCanonical;
			this.utcOffset = TimeHelper.GetUtcOffsetHours();
			this.isInstanceCaseSensitive = engineConfig.IsInstanceCaseSensitive;
			this.databaseWasDeleted = false;
			// Must come after the media sets are copied in, because GetRestoreCommands walks
			// this.mediaSets; with no media sets it returns an empty list.
			this.withKeywords = this.GetRestoreCommands(config, engineConfig);
			this.restoreReplace = config.RestoreReplace;
			this.statusCode.Value = OperationStatusCode.None;
			this.xbStatusCode.Value = XBResults.XBLADE_SUCCESSFUL;
			this.mountStatusCode.Value = MountedDatabaseStatusCode.Unknown;
		}

		/// <summary>
		/// If mountStatusCode is absent from the serialized data and comes back null, it is reset
		/// to Unknown; the other Sync fields get no such repair.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (mountStatusCode == null)
			{
				mountStatusCode = new Sync<MountedDatabaseStatusCode>(MountedDatabaseStatusCode.Unknown);
			}
		}

		/// <summary>
		/// Overridable so derived configs can report another operation type.
		/// </summary>
		public virtual OperationType GetOperationType()
		{
			return OperationType.VirtualDatabase;
		}

		public Guid RestoreOperationGuid
		{
			get { return this.restoreOperationGuid; }
		}

		public DateTime RestoreOperationStartTime
		{
			get { return this.restoreOperationStartTime; }
			set { this.restoreOperationStartTime = value; }
		}

		public DateTime RestoreOperationEndTime
		{
			get { return this.restoreOperationEndTime; }
			set { this.restoreOperationEndTime = value; }
		}

		public List<String> RestoreWarningMessages
		{
			get { return this.restoreWarningMessages; }
		}

		public List<String> RestoreInfoMessages
		{
			get { return this.restoreInfoMessages; }
		}

		public Guid OperationGuid
		{
			get { return this.operationGuid; }
		}

		public String DatabaseName
		{
			get { return this.databaseName; }
		}

		public String Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public String InstanceName
		{
			get { return this.instanceName; }
		}

		public String InstanceNameCanonical
		{
			get { return this.instanceNameCanonical; }
		}

		public String HostName
		{
			// Derived from the instance name on every read; nothing is cached.
			get { return SqlServerHelper.GetHostName(this.instanceName); }
		}

		public String HostNameCanonical
		{
			get { return SqlServerHelper.GetHostName(this.instanceNameCanonical); }
		}

		public String WindowsUsername
		{
			get { return this.windowsUsername; }
		}

		public String WindowsPassword
		{
			// Only the ciphertext is kept; each read decrypts it again.
			get { return Encryption.EncryptionHelper.QuickDecrypt(this.windowsPassword); }
			set { this.windowsPassword = Encryption.EncryptionHelper.QuickEncrypt(value, true); }
		}

		/// <summary>
		/// Gets the connection to master on the mount's instance, with the login the mount was
		/// requested with.
		/// </summary>
		public SqlServerConnectionInfo GetConnectionInfo()
		{
			// Always targets master, whatever database is being mounted.
			return new SqlServerConnectionInfo(this.instanceName, "master", this.securityModel, this.sqlServerUsername, Encryption.EncryptionHelper.QuickDecrypt(this.sqlServerPassword));
		}

		public DateTime StartTime
		{
			get { return this.startTime; }
			set { this.startTime = value; }
		}

		/// <summary>
		/// Number of hours this time differs from Zulu (GMT) time.
		/// </summary>
		public Int32 UtcOffset
		{
			get { return this.utcOffset; }
			set { this.utcOffset = value; }
		}

		public Int32 SqlServerDatabaseId
		{
			get { return this.sqlServerDatabaseId; }
			set { this.sqlServerDatabaseId = value; }
		}

		public Guid PolicyGuid
		{
			get { return this.policyGuid; }
		}

		public List<IMediaSetInfo> MediaSets
		{
			get { return this.mediaSets; }
		}

		public Boolean IsInstanceCaseSensitive
		{
			get { return this.isInstanceCaseSensitive; }
		}

		public Sync<OperationStatusCode> StatusCode
		{
			get { return this.statusCode; }
		}

		public Sync<XBResults> XBResult
		{
			get { return this.xbStatusCode; }
		}

		public Sync<MountedDatabaseStatusCode> MountStatusCode
		{
			get { return this.mountStatusCode; }
		}

		public Boolean SentStartStatus
		{
			get { return this.sentStartStatus; }
			set { this.sentStartStatus = value; }
		}

		public List<String> MailTo
		{
			get { return this.mailTo; }
		}

		public List<String> WithKeywords
		{
			get { return this.withKeywords; }
		}

		public Boolean DatabaseWasDeleted
		{
			get { return this.databaseWasDeleted; }
			set { this.databaseWasDeleted = value; }
		}

		public Boolean RestoreReplace
		{
			get { return this.restoreReplace; }
		}

		public Exception MountException
		{
			get { return this.mountException; }
			set { this.mountException = value; }
		}

		/// <summary>
		/// Builds each media set's RESTORE options as a comma-separated list, without the WITH
		/// keyword, from the restore settings and the instance's major version.
		/// </summary>
		private List<String> GetRestoreCommands(InstantRestoreOperationConfig operationConfig, EngineOperationConfig engineConfig)
		{
			List<string> restoreCommands = new List<string>();
			for (int i = 0; i < this.mediaSets.Count; i++)
			{
				StringBuilder withClause = new StringBuilder();
				// Majors 9 and up can get CHECKSUM and CONTINUE_AFTER_ERROR; below 9 those flags
				// are ignored and SKIP is added instead.
				if ((int)engineConfig.SqlServerVersionMajor >= 9)
				{
					if (operationConfig.SqlChecksum)
					{
						withClause.Append(", CHECKSUM");
					}
					if (operationConfig.SqlContinueAfterError)
					{
						withClause.Append(", CONTINUE_AFTER_ERROR");
					}
				}

				RestoreOperationConfig restoreConfig = operationConfig;
				if ((int)engineConfig.SqlServerVersionMajor < 9)
				{
					withClause.Append(", SKIP");
				}
				// REPLACE is added only for full media sets, never for differential or log ones.
				if (this.mediaSets[i].BackupType == BackupType.Full && restoreConfig.RestoreReplace)
				{
					withClause.Append(", REPLACE");
				}
				// For log sets a STOPAT time wins. Marks are used only when no time is set, with
				// STOPATMARK taking precedence over STOPBEFOREMARK, and an AFTER time is added
				// only when one of the marks was written.
				if (this.mediaSets[i].BackupType == BackupType.Log)
				{
					if (restoreConfig.RestoreStopAt != DateTime.MinValue)
					{
						withClause.Append(", STOPAT = ");
						withClause.Append("'");
						// The sortable "s" format with T swapped for a space gives yyyy-MM-dd
						// HH:mm:ss inside the quotes.
						withClause.Append(restoreConfig.RestoreStopAt.ToString("s").Replace("T", " "));
						withClause.Append("'");
					}
					else
					{
						if (restoreConfig.RestoreStopAtMark != null)
						{
							withClause.Append(", STOPATMARK = ");
							withClause.Append("'");
							// Single quotes are doubled so the mark stays one SQL literal: a'b
							// becomes a''b.
							withClause.Append(restoreConfig.RestoreStopAtMark.Replace("'", "''"));
							withClause.Append("'");
						}
						else if (restoreConfig.RestoreStopBeforeMark != null)
						{
							withClause.Append(", STOPBEFOREMARK = ");
							withClause.Append("'");
							withClause.Append(restoreConfig.RestoreStopBeforeMark.Replace("'", "''"));
							withClause.Append("'");
						}
						if (restoreConfig.RestoreStopMarkAfterDate != DateTime.MinValue)
						{
							if (restoreConfig.RestoreStopAtMark != null || restoreConfig.RestoreStopBeforeMark != null)
							{
								withClause.Append(" AFTER ");
								withClause.Append("'");
								withClause.Append(restoreConfig.RestoreStopMarkAfterDate.ToString("s").Replace("T", " "));
								withClause.Append("'");
							}
						}
					}
				}
				// STANDBY goes only on full media sets, and only when the overall restore is not a
				// file restore and the recovery mode is Standby.
				if (this.mediaSets[i].BackupType == BackupType.Full && restoreConfig.BackupType != BackupType.File && restoreConfig.RecoveryMode == RecoveryMode.Standby)
				{
					withClause.Append(", STANDBY = ");
					withClause.Append("N'");
					withClause.Append(EscapeInvalidChars(restoreConfig.UndoFilename));
					withClause.Append("'");
				}
				// KEEP_REPLICATION is added to the last media set only.
				if (restoreConfig.KeepReplication && i == this.mediaSets.Count - 1)
				{
					withClause.Append(", KEEP_REPLICATION");
				}
				// Trim drops the leading ", ": for example ", CHECKSUM, REPLACE" becomes
				// "CHECKSUM, REPLACE", and a set with no options yields an empty string.
				restoreCommands.Add(withClause.ToString().Trim(',', ' '));
			}
			return restoreCommands;
		}

		/// <summary>
		/// Doubles single quotes and backslash-escapes double quotes; a null value throws from
		/// Replace.
		/// </summary>
		private static string EscapeInvalidChars(string theValue)
		{
			string retVal = theValue.Replace("'", "''").Replace("\"", "\\\"");
			return retVal;
		}

	}
}
