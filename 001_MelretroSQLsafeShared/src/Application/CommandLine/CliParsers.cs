/*
 * Holds one command-line parser per action name as static fields, plus a lookup that finds a
 * parser by that name. The private fields group options that several commands share: TSM settings,
 * SQL and Windows credentials, and policy account, schedule, mirroring and cloud settings. Public
 * fields pair an action-specific option array with some of those groups. TryGetParser reflects
 * over the public static CommandLineParser fields, so a field's name is the action name it answers
 * to. C# runs static initializers in textual order, so each group must stay above every public
 * field that passes it in.
 */
using System;
using System.Reflection;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	/// <summary>
	/// Everything here is static and built once, when the class is first touched. Callers never
	/// construct parsers; they ask TryGetParser for one by action name and get back the shared
	/// instance held in the matching field.
	/// </summary>
	public static class CliParsers
	{
		#region Options

		/// <summary>
		/// TSM connection and placement options, shared by Backup, Restore, Verify, RestoreLast,
		/// the four listing parsers, Browse, Expire, Extract and the three policy parsers. Because
		/// it is private, TryGetParser never returns it as an action of its own.
		/// </summary>
		private static readonly CommandLineParser TsmOptions = new CommandLineParser
		(
			'-', false, CliOption.TsmId, CliOption.TsmClientOwnerName, CliOption.TsmClientOwnerPassword,
			CliOption.EncryptedTsmClientOwnerPassword, CliOption.TsmConfigFile, CliOption.TsmHighLevel,
			CliOption.TsmLowLevel, CliOption.TsmManagementClass, CliOption.TsmTcpServerAddress, CliOption.TsmTcpPort
		);

		/// <summary>
		/// SQL login options: the security model plus a SQL user name and a password given in plain
		/// or encrypted form. It is passed as a group to any parser that connects to SQL Server
		/// under SQL authentication.
		/// </summary>
		private static readonly CommandLineParser SqlSecurityOptions = new CommandLineParser
		(
			'-', false,
			CliOption.SecurityModel, CliOption.SqlUsername, CliOption.SqlPassword, CliOption.EncryptedSqlPassword
		);

		/// <summary>
		/// Windows account options, with NoPrompt travelling alongside the user name and the plain
		/// or encrypted password. Parsers that take this group accept those options without listing
		/// them again.
		/// </summary>
		private static readonly CommandLineParser WindowsSecurityOptions = new CommandLineParser
		(
			'-', false,
			CliOption.NoPrompt, CliOption.WindowsUsername, CliOption.WindowsPassword, CliOption.EncryptedWindowsPassword
		);

		/// <summary>
		/// Account settings that a stored policy runs under. Only CreatePolicy, EditPolicy and
		/// CopyPolicy pass this group in.
		/// </summary>
		private static readonly CommandLineParser PolicyAccountSettings = new CommandLineParser
		(
			'-', false,
			CliOption.PolicyWindowsPassword, CliOption.PolicyWindowsUsername, CliOption.UseAgentAccount
		);

		/// <summary>
		/// Schedule options for a policy: day, start and end time and date, repeat interval,
		/// schedule kind, day of month and frequency. Only the three policy parsers include it.
		/// </summary>
		private static readonly CommandLineParser PolicyScheduleSettings = new CommandLineParser
		(
			'-',
			false,
			CliOption.Day,
			CliOption.StartTime,
			CliOption.EndTime,
			CliOption.StartDate,
			CliOption.EndDate,
			CliOption.Every,
			CliOption.Schedule,
			CliOption.MonthDay,
			CliOption.Frequency
		);

		private static readonly CommandLineParser PolicyScheduleDurationSettings = new CommandLineParser
		(
			'-',
			false,
			CliOption.StartDate,
			CliOption.EndDate
		);

		/// <summary>
		/// Amazon S3 settings stored with a policy. They are separate options from the Cloud
		/// options that Backup, Restore and Verify list directly. Only the three policy parsers
		/// take this group.
		/// </summary>
		private static readonly CommandLineParser PolicyAmazonS3CloudSettings = new CommandLineParser
		(
			'-',
			false,
			CliOption.PolicyCloudBucketName,
			CliOption.PolicyCloudAccessKey,
			CliOption.PolicyCloudSecretKey,
			CliOption.PolicyCloudRegion,
			CliOption.PolicyCloudFileSize,
			CliOption.PolicyCloudStorageClass
		);

		/// <summary>
		/// Mirroring settings stored with a policy. These Policy-prefixed options differ from the
		/// MirrorFile, DeleteMirror and FailOnMirrorError options that Backup and LogShipBackup
		/// list directly. Only the three policy parsers include this group.
		/// </summary>
		private static readonly CommandLineParser PolicyMirroringSettings = new CommandLineParser
		(
			'-',
			false,
			CliOption.PolicyDeleteMirror,
			CliOption.PolicyMirrorFile,
			CliOption.PolicyFailOnMirrorError,
			CliOption.EnableMirroring
		);

		/// <summary>
		/// Azure blob storage settings. The three policy parsers take them through this group,
		/// while Backup and Restore list the same Azure options one by one.
		/// </summary>
		private static readonly CommandLineParser PolicyAzureBlobSettings = new CommandLineParser
		(
			'-',
			false,
			CliOption.AzureAccessKey,
			CliOption.AzureContainerName,
			CliOption.AzureFileName,
			CliOption.AzureStorageAccountName,
			CliOption.AzureSectorType,
			CliOption.AzureSasToken,
			CliOption.AzureAuthType
		);

		#region all regular option names
		/// <summary>
		/// Options for the Backup action, reached through TryGetParser by the name "Backup" in any
		/// letter case. It is the widest list in the class: file, compression, encryption,
		/// mirroring, cloud, Azure, pre- and post-command options and more. It also accepts the
		/// SQL, Windows and TSM groups, all of which are declared above it so they are already
		/// built when this initializer runs.
		/// </summary>
		public static readonly CommandLineParser Backup = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.BackupAction,
				CliOption.FailOnMirrorError,
				CliOption.AdditionalBackupFile,
				CliOption.ArgsFile,
				CliOption.BackupDescription,
				CliOption.BackupFile,
				CliOption.BackupName,
				CliOption.BackupType,
				CliOption.BackupDestinationType,
				CliOption.Checksum,
				CliOption.CompressionLevel,
				CliOption.ContinueAfterError,
				CliOption.CopyOnly,
				CliOption.DatabaseFileGroup,
				CliOption.DatabaseFilename,
				CliOption.Delete,
				CliOption.DeleteMirror,
				CliOption.EncryptedBackupPassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.Exclude,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.Init,
				CliOption.InstanceName,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.MaxTransferSize,
				CliOption.MirrorFile,
				CliOption.NoBanner,
				CliOption.NoSkip,
				CliOption.NoStatus,
				CliOption.NoTruncate,
				CliOption.NoWait,
				CliOption.NoWrite,
				CliOption.NumBuffers,
				CliOption.Olr,
				CliOption.Overwrite,
				CliOption.Password,
				CliOption.ReadWriteFileGroups,
				CliOption.RecoveryMode,
				CliOption.RetryWrites,
				CliOption.Server,
				CliOption.Stat,
				CliOption.Threads,
				CliOption.TransferBlockSize,
				CliOption.UndoFile,
				CliOption.VDB,
				CliOption.Verbose,
				CliOption.Verify,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.CloudStorageClass,
				CliOption.Policy,
				CliOption.AzureContainerName,
				CliOption.AzureAccessKey,
				CliOption.AzureFileName,
				CliOption.AzureStorageAccountName,
				CliOption.AzureSectorType,
				CliOption.AzureSasToken,
				CliOption.AzureAuthType,
				CliOption.BackupFileType,
				CliOption.PartSize,
				CliOption.AddUtcDate,
				CliOption.PreCommandRun,
				CliOption.PreBackupDestination,
				CliOption.PostCommandRun,
				CliOption.PostBackupDestination,
				CliOption.QuitJobPreJobFail
			},
			SqlSecurityOptions, WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Options for the Restore action. It adds restore-only choices such as Move, Replace,
		/// StopAt and the marks, KeepReplication and KeepCDC, and cloud download settings. It takes
		/// the same three credential and TSM groups as Backup.
		/// </summary>
		public static readonly CommandLineParser Restore = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.RestoreAction,

				// General
				CliOption.AdditionalBackupFile,
				CliOption.After,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.BackupType,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilename,
				CliOption.DisconnectUsers,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.KeepReplication,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.Move,
				CliOption.NoBanner,
				CliOption.NoStatus,
				CliOption.Instant,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Replace,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.StopAt,
				CliOption.StopAtMark,
				CliOption.StopBeforeMark,
				CliOption.Threads,
				CliOption.UndoFile,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.AzureContainerName,
				CliOption.AzureAccessKey,
				CliOption.AzureFileName,
				CliOption.AzureStorageAccountName,
				CliOption.AzureSectorType,
				CliOption.AzureSasToken,
				CliOption.AzureAuthType,
				CliOption.BackupFileType,
				CliOption.DownloadFileFromCloud,
				CliOption.TempDownloadLocation,
				CliOption.KeepCDC,
				CliOption.Isvirtualdatabase,
				CliOption.Vdboperationtype,
                CliOption.PreCommandRun,
                CliOption.PreBackupDestination,
                CliOption.PostCommandRun,
                CliOption.PostBackupDestination,
                CliOption.QuitJobPreJobFail
            },
			SqlSecurityOptions, WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Options for the Verify action: reading and decrypting a backup, cloud and Azure sources,
		/// and threading. It takes the SQL, Windows and TSM groups.
		/// </summary>
		public static readonly CommandLineParser Verify = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.VerifyAction,

				// General
				CliOption.AdditionalBackupFile,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.BackupType,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilename,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.InstanceName,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.NoBanner,
				CliOption.NoStatus,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.Threads,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.CloudStorageClass,
				CliOption.BackupFileType,
				CliOption.BackupFileType,
				CliOption.AzureContainerName,
				CliOption.AzureStorageAccountName,
				CliOption.AzureAccessKey,
				CliOption.AzureFileName,
				CliOption.AzureSectorType,
				CliOption.AzureSasToken,
				CliOption.AzureAuthType,
				CliOption.PartSize
            },
			SqlSecurityOptions, WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Declared without an initializer, so its value stays null. TryGetParser stops at this
		/// field for its name and reports false with a null parser.
		/// </summary>
		public static readonly CommandLineParser ObjectRestore;

		/// <summary>
		/// Also has no initializer and stays null. A lookup of this name therefore ends in
		/// TryGetParser returning false.
		/// </summary>
		public static readonly CommandLineParser ObjectList;

		/// <summary>
		/// Each of the four listing parsers here and below carries its own action option plus
		/// BackupSet and NoBanner. It takes Windows credentials and TSM settings, but not the SQL
		/// login group.
		/// </summary>
		public static readonly CommandLineParser ListDatabaseFiles = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.ListDatabaseFilesAction,
                CliOption.BackupSet,

				// General
				CliOption.NoBanner
			},
			WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Same shape as ListDatabaseFiles. Only the action option differs, which is what tells the
		/// two commands apart once parsed.
		/// </summary>
		public static readonly CommandLineParser ListBackupSets = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.ListBackupSetsAction,
                CliOption.BackupSet,

				// General
				CliOption.NoBanner
			},
			WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Same option set as the other listing parsers, keyed by the RestoreHeaderOnly action
		/// option.
		/// </summary>
		public static readonly CommandLineParser RestoreHeaderOnly = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.RestoreHeaderOnlyAction,
                CliOption.BackupSet,

				// General
				CliOption.NoBanner
			},
			WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Same option set as the other listing parsers, keyed by the RestoreFileListOnly action
		/// option.
		/// </summary>
		public static readonly CommandLineParser RestoreFileListOnly = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.RestoreFileListOnlyAction,
                CliOption.BackupSet,

				// General
				CliOption.NoBanner
			},
			WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Browsing takes the TSM group and no credential group. Its own options are only the
		/// action, TsmIncludeInactive and NoBanner.
		/// </summary>
		public static readonly CommandLineParser Browse = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.BrowseAction,
				CliOption.TsmIncludeInactive,
				CliOption.NoBanner
            },
			TsmOptions
		);

		/// <summary>
		/// Expire takes an Age value and lists NoPrompt directly, because it includes the TSM group
		/// but not the Windows group that would otherwise supply NoPrompt.
		/// </summary>
		public static readonly CommandLineParser Expire = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.ExpireAction,
				CliOption.Age,
				CliOption.NoBanner,
				CliOption.NoPrompt
			},
			TsmOptions
		);

		/// <summary>
		/// Delete works by Age, with IncludeSubdirs widening the search. It takes Windows
		/// credentials and has no TSM group.
		/// </summary>
		public static readonly CommandLineParser Delete = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.DeleteAction,
				CliOption.Age,
				CliOption.IncludeSubdirs,
				CliOption.NoBanner,
				CliOption.NoPrompt
			},
			WindowsSecurityOptions
		);

		/// <summary>
		/// Uses the array form of the constructor with no groups after it, so only these three
		/// options belong to the License command.
		/// </summary>
		public static readonly CommandLineParser License = new CommandLineParser
		(
			'-', false,
			new[] { CliOption.LicenseAction, CliOption.ForceLocal, CliOption.NoBanner }
		);

		/// <summary>
		/// The four password-encryption parsers use the params form: the action option and NoBanner
		/// are their whole option set, with no groups.
		/// </summary>
		public static readonly CommandLineParser EncryptBackupPassword = new CommandLineParser
		(
			'-', false, CliOption.EncryptBackupPasswordAction, CliOption.NoBanner
		);

		/// <summary>
		/// Same form as EncryptBackupPassword, keyed by the restore-password action option.
		/// </summary>
		public static readonly CommandLineParser EncryptRestorePassword = new CommandLineParser
		(
			'-', false, CliOption.EncryptRestorePasswordAction, CliOption.NoBanner
		);

		/// <summary>
		/// Same form as the other encryption parsers, for the SQL password action.
		/// </summary>
		public static readonly CommandLineParser EncryptSqlPassword = new CommandLineParser
		(
			'-', false, CliOption.EncryptSqlPasswordAction, CliOption.NoBanner
		);

		/// <summary>
		/// Same form as the other encryption parsers, for the Windows password action.
		/// </summary>
		public static readonly CommandLineParser EncryptWindowsPassword = new CommandLineParser
		(
			'-', false, CliOption.EncryptWindowsPasswordAction, CliOption.NoBanner
		);

		/// <summary>
		/// Help lists nothing but its action option.
		/// </summary>
		public static readonly CommandLineParser Help = new CommandLineParser
		(
			'-', false, CliOption.HelpAction
		)
		{
			// This is the only parser in the class that sets IgnoreInvalidArguments. Every other
			// parser keeps the value CommandLineParser gives the property by default.
			IgnoreInvalidArguments = true
		};

        /// <summary>
        /// Extract accepts Dump and TargetBackupFile alongside its action. It takes the TSM and
        /// Windows groups.
        /// </summary>
        public static readonly CommandLineParser Extract = new CommandLineParser
		(
			'-', false, new[] { CliOption.ExtractAction, CliOption.Dump, CliOption.TargetBackupFile, CliOption.NoBanner },
			TsmOptions, WindowsSecurityOptions
		);

		/// <summary>
		/// Install options for the target server and instance, with Remove and HideWindow. It takes
		/// both the Windows and SQL credential groups.
		/// </summary>
		public static readonly CommandLineParser InstallXsp = new CommandLineParser
		(
			'-',
			false,
			new[]
			{
				CliOption.InstallXspAction,
				CliOption.InstanceName,
				CliOption.Server,
				CliOption.Remove,
				CliOption.HideWindow,
				CliOption.NoBanner
			},
			WindowsSecurityOptions,
			SqlSecurityOptions
		);

		/// <summary>
		/// Agent upgrade options: server, instance, management server, previousVersion and a mail
		/// recipient. It takes the Windows and SQL groups.
		/// </summary>
		public static readonly CommandLineParser UpgradeAgent = new CommandLineParser
		(
			'-',
			false,
			new[]
			{
				CliOption.InstallUpgradeAgentAction,
				CliOption.InstanceName,
				CliOption.Server,
				CliOption.ManagementServer,
				CliOption.WindowsUsername,
				CliOption.WindowsPassword,
                CliOption.previousVersion,
                CliOption.MailTo,
				CliOption.HideWindow,
				CliOption.NoBanner,
			},
			WindowsSecurityOptions,
			SqlSecurityOptions
		);

		/// <summary>
		/// Uses the params form, so there are no groups. It lists SecurityModel, SqlUsername and
		/// SqlPassword itself rather than taking SqlSecurityOptions, so EncryptedSqlPassword is not
		/// among its options.
		/// </summary>
		public static readonly CommandLineParser InstallerConfig = new CommandLineParser
		(
			'-',
			false,
			CliOption.InstallerConfigAction,
			CliOption.HideWindow,
			CliOption.NoPrompt,
			CliOption.NoBanner,
			CliOption.SecurityModel,
			CliOption.SqlUsername,
			CliOption.SqlPassword,
			CliOption.InstanceName,
			CliOption.DatabaseName
		);

		/// <summary>
		/// Log-shipping backup works from a BackupLocation and DatabaseName rather than a
		/// BackupFile. It takes the SQL and Windows groups, but not TSM.
		/// </summary>
		public static readonly CommandLineParser LogShipBackup = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.LogShipBackupAction,
				CliOption.BackupLocation,
				CliOption.BackupDestinationType,
				CliOption.CompressionLevel,
				CliOption.DatabaseName,
				CliOption.Delete,
				CliOption.DeleteMirror,
				CliOption.EncryptedBackupPassword,
				CliOption.EncryptionType,
				CliOption.InstanceName,
				CliOption.FailOnMirrorError,
				CliOption.MailTo,
				CliOption.MirrorFile,
				CliOption.Policy,
				CliOption.Threads,
				CliOption.RetryWrites,
                CliOption.PolicyLogFilesNewLocation,
                CliOption.PolicyDataFilesNewLocation
            },
			SqlSecurityOptions, WindowsSecurityOptions
		);

		/// <summary>
		/// Log-shipping restore adds LoadDelay, Move and RecoveryMode. Like LogShipBackup, it takes
		/// the SQL and Windows groups without TSM.
		/// </summary>
		public static readonly CommandLineParser LogShipRestore = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.LogShipRestoreAction,
				CliOption.DisconnectUsers,
				CliOption.BackupLocation,
				CliOption.DatabaseName,
				CliOption.EncryptedRestorePassword,
				CliOption.InstanceName,
				CliOption.LoadDelay,
				CliOption.MailTo,
				CliOption.Move,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Threads,
                CliOption.UndoFile,
                CliOption.PolicyLogFilesNewLocation,
                CliOption.PolicyDataFilesNewLocation
            },
			SqlSecurityOptions, WindowsSecurityOptions
		);

		/// <summary>
		/// RestoreLast accepts BackupLocation alongside BackupFile, plus LoadDelay, restore and
		/// cloud-download options. It takes all three of the SQL, Windows and TSM groups.
		/// </summary>
		public static readonly CommandLineParser RestoreLast = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.RestoreLastAction,
				CliOption.ArgsFile,
				CliOption.BackupLocation,
				CliOption.BackupFile,
				CliOption.BackupFileType,
				CliOption.ContinueAfterError,
				CliOption.DatabaseName,
				CliOption.DisconnectUsers,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.Instant,
				CliOption.KeepReplication,
				CliOption.KeepCDC,
				CliOption.LoadDelay,
				CliOption.MailTo,
				CliOption.Move,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Replace,
				CliOption.RetryReads,
				CliOption.Threads,
				CliOption.UndoFile,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.AzureStorageAccountName,
				CliOption.AzureContainerName,
                CliOption.DownloadFileFromCloud,
                CliOption.TempDownloadLocation,
                CliOption.PreCommandRun,
                CliOption.PreBackupDestination,
                CliOption.PostCommandRun,
                CliOption.PostBackupDestination,
                CliOption.QuitJobPreJobFail
            },
			SqlSecurityOptions, WindowsSecurityOptions, TsmOptions
		);

		/// <summary>
		/// Instant restore options, including Diff, Log, Wait and NoChecksum, which Restore does
		/// not list. It takes the SQL and Windows groups but not TSM.
		/// </summary>
		public static readonly CommandLineParser InstantRestore = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.InstantRestoreAction,
				CliOption.AdditionalBackupFile,
				CliOption.After,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilename,
				CliOption.Diff,
				CliOption.DisconnectUsers,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.KeepReplication,
				CliOption.KeepCDC,
				CliOption.Log,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.Move,
				CliOption.NoBanner,
				CliOption.NoChecksum,
				CliOption.NoStatus,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Replace,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.StopAt,
				CliOption.StopAtMark,
				CliOption.StopBeforeMark,
				CliOption.Threads,
				CliOption.UndoFile,
				CliOption.Wait,
                CliOption.BackupFileType,
                CliOption.Isvirtualdatabase,
                CliOption.Vdboperationtype
            },
			SqlSecurityOptions, WindowsSecurityOptions
		);

		/// <summary>
		/// Config, List, EnableIr, FileInfo and Cluster each use the array form with no groups, so
		/// only the options shown in each array are accepted.
		/// </summary>
		public static readonly CommandLineParser Config = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.ConfigAction,
				CliOption.ArgsFile
			}
		);

		/// <summary>
		/// Listing is scoped by server and instance, and ArgsFile is accepted as with most other
		/// parsers.
		/// </summary>
		public static readonly CommandLineParser List = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.ListAction,
				CliOption.ArgsFile,
				CliOption.InstanceName,
				CliOption.Server
			}
		);

		/// <summary>
		/// Takes ArgsFile and Server only, besides its action option.
		/// </summary>
		public static readonly CommandLineParser EnableIr = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.EnableIrAction,
				CliOption.ArgsFile,
				CliOption.Server
			}
		);

		/// <summary>
		/// Lists WindowsUsername and WindowsPassword directly instead of the Windows group. Its
		/// option set therefore has no encrypted Windows password and no NoPrompt.
		/// </summary>
		public static readonly CommandLineParser FileInfo = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.FileInfoAction,
				CliOption.ArgsFile,
				CliOption.InstanceName,
				CliOption.Server,
				CliOption.WindowsPassword,
				CliOption.WindowsUsername
			}
		);

		/// <summary>
		/// Takes only its action option and ArgsFile.
		/// </summary>
		public static readonly CommandLineParser Cluster = new CommandLineParser
		(
			'-', false,
			new[]
			{
				CliOption.ClusterAction,
				CliOption.ArgsFile
			}
		);

		/// <summary>
		/// Create options overlap heavily with InstantRestore and add cloud and Azure settings. It
		/// takes the SQL and Windows groups.
		/// </summary>
		public static readonly CommandLineParser Create = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.CreateAction,

				// General
				CliOption.AdditionalBackupFile,
				CliOption.After,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilename,
				CliOption.Diff,
				CliOption.DisconnectUsers,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.KeepReplication,
				CliOption.Log,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.Move,
				CliOption.NoBanner,
				CliOption.NoChecksum,
				CliOption.NoStatus,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Replace,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.StopAt,
				CliOption.StopAtMark,
				CliOption.StopBeforeMark,
				CliOption.Threads,
				CliOption.UndoFile,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.CloudRegion,
				CliOption.AzureContainerName,
				CliOption.AzureStorageAccountName,
				CliOption.AzureAccessKey,
				CliOption.AzureSectorType,
				CliOption.PartSize,
                CliOption.Isvirtualdatabase,
                CliOption.Vdboperationtype
            },
			SqlSecurityOptions, WindowsSecurityOptions
		);

		/// <summary>
		/// Remove takes server, instance and the virtual-database options, with only the SQL group
		/// added.
		/// </summary>
		public static readonly CommandLineParser Remove = new CommandLineParser
		(
			'-', false, new[] { CliOption.RemoveAction, CliOption.ArgsFile, CliOption.InstanceName, CliOption.Server,
                CliOption.Isvirtualdatabase, CliOption.Vdboperationtype }, SqlSecurityOptions
		);

		/// <summary>
		/// Cleanup uses the array form with no groups.
		/// </summary>
		public static readonly CommandLineParser Cleanup = new CommandLineParser
		(
			'-', false, new[] { CliOption.CleanupAction, CliOption.ArgsFile, CliOption.Server, CliOption.Isvirtualdatabase, CliOption.Vdboperationtype }
		);

		/// <summary>
		/// Map reads a backup with decryption, threading and Trace. It takes only the Windows
		/// group.
		/// </summary>
		public static readonly CommandLineParser Map = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.MapAction,

				// General
				CliOption.AdditionalBackupFile,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.EncryptionOptionType,
				CliOption.EncryptionOptionName,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.NoBanner,
				CliOption.NoStatus,
				CliOption.Password,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.Threads,
				CliOption.Trace
			},
			WindowsSecurityOptions
		);

		/// <summary>
		/// Its option array matches Create's entry for entry, including the CreateAction option.
		/// What separates the two is the field name TryGetParser matches, "MountVDB" versus
		/// "Create".
		/// </summary>
		public static readonly CommandLineParser MountVDB = new CommandLineParser
        (
            '-', false,
            new[]
            {
				// Specific
				CliOption.CreateAction,

				// General
				CliOption.AdditionalBackupFile,
				CliOption.After,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilename,
				CliOption.Diff,
				CliOption.DisconnectUsers,
				CliOption.EncryptedRestorePassword,
				CliOption.EncryptionType,
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.KeepReplication,
				CliOption.Log,
				CliOption.MailTo,
				CliOption.ManagementServer,
				CliOption.Move,
				CliOption.NoBanner,
				CliOption.NoChecksum,
				CliOption.NoStatus,
				CliOption.Password,
				CliOption.Policy,
				CliOption.RecoveryMode,
				CliOption.Replace,
				CliOption.RetryReads,
				CliOption.Server,
				CliOption.StopAt,
				CliOption.StopAtMark,
				CliOption.StopBeforeMark,
				CliOption.Threads,
				CliOption.UndoFile,
				CliOption.CloudAccessKey,
				CliOption.CloudSecretKey,
				CliOption.CloudBucketName,
				CliOption.CloudFileSize,
				CliOption.CloudRegion,
				CliOption.CloudRegion,
				CliOption.AzureContainerName,
				CliOption.AzureStorageAccountName,
				CliOption.AzureAccessKey,
				CliOption.AzureSectorType,
				CliOption.PartSize,
                CliOption.Isvirtualdatabase,
                CliOption.Vdboperationtype
            },
            SqlSecurityOptions, WindowsSecurityOptions
        );

        /// <summary>
        /// Same option array as Remove, with the Windows group passed as well as the SQL group.
        /// </summary>
        public static readonly CommandLineParser UnmountVDB = new CommandLineParser
        (
            '-', false, new[] { CliOption.RemoveAction, CliOption.ArgsFile, CliOption.InstanceName, CliOption.Server,
                CliOption.Isvirtualdatabase, CliOption.Vdboperationtype }, SqlSecurityOptions, WindowsSecurityOptions
        );
        /// <summary>
        /// Same option array as Cleanup, and it is reachable under the name "CleanupVDB".
        /// </summary>
        public static readonly CommandLineParser CleanupVDB = new CommandLineParser
        (
            '-', false, new[] { CliOption.CleanupAction, CliOption.ArgsFile, CliOption.Server, CliOption.Isvirtualdatabase, CliOption.Vdboperationtype }
        );

        #endregion


        /// <summary>
        /// Declared outside the region, but #region has no effect on reflection, so TryGetParser
        /// still finds it. Its options cover the backup source, temporary virtual database
        /// placement, RestoreAsName, and the per-kind object filters such as tables, views and
        /// procedures. It takes only the Windows group.
        /// </summary>
        public static readonly CommandLineParser ObjectLevelRecovery = new CommandLineParser
		(
			'-', false,
			new[]
			{
				// Specific
				CliOption.ObjectLevelRecoveryAction,
				CliOption.Async,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.BackupSet,
				CliOption.ContinueAfterError,
				CliOption.DatabaseFilesLocation,
				CliOption.DisconnectUsers,
				CliOption.VerifyOnly,

				// Control CliOptions
				CliOption.IncludeLogins,
				CliOption.ReportTLog,
				CliOption.InstanceName,
				CliOption.Server,
				CliOption.MailTo,
				CliOption.TemporaryVdbServerName,
				CliOption.TemporaryVdbLocation,
				CliOption.KeepReplication,
				CliOption.RestoreAsName,
				CliOption.Threads,
				CliOption.Password,
				CliOption.EncryptedPassword,

				// Filter options
				CliOption.SchemaObjects,
				CliOption.UserDefinedTypeObjects,
				CliOption.XmlCollectionObjects,
				CliOption.TableObjects,
				CliOption.FunctionObjects,
				CliOption.ViewObjects,
				CliOption.StoredProcedureObjects,
				CliOption.ConstraintObjects,
                CliOption.BackupFileType,
                CliOption.IncludeReferencedObject
            },
			WindowsSecurityOptions
		);

		/// <summary>
		/// The command line protocol for CreatePolicy command.
		/// </summary>
		public static readonly CommandLineParser CreatePolicy = new CommandLineParser
		(
			'-',
			false,
			new[]
			{
				CliOption.CreatePolicyAction,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.PolicyCompressionLevel,
				CliOption.Description,
				CliOption.PolicyDelete,
				CliOption.PolicyEncryptionType,
				CliOption.Exclude,
				CliOption.IncludeInstance,
				CliOption.IncludeDatabases,
				CliOption.MailTo,
				CliOption.SourceBackupPolicy,
				CliOption.PolicyRetryWrites,
				CliOption.PolicyThreads,
				CliOption.PolicyBackupType,
				CliOption.PolicyBackupEncryptionPassword,
				CliOption.PolicyCrossBlade,
				CliOption.PolicyChecksum,
				CliOption.PolicyCopyOnly,
				CliOption.PolicyContinueAfterError,
				CliOption.PolicyDisconnectUsers,
				CliOption.PolicyLocationType,
				CliOption.PolicyLogFilesNewLocation,
                CliOption.PolicyDataFilesNewLocation,
                CliOption.PolicyRecoveryMode,
				CliOption.PolicyIncludeLogins,
				CliOption.PolicyKeepReplication,
				CliOption.PolicyReadWriteFileGroups,
				CliOption.PolicyRestrictRun,
				CliOption.PolicyVerify,
				CliOption.PolicyTargetDatabase,
				CliOption.PolicyTargetInstance,
				CliOption.PolicyTargetServer,
				CliOption.PolicySourceDatabase,
				CliOption.PolicySourceInstance,
				CliOption.PolicySourceServer,
				CliOption.TruncateTransactionLog,
				CliOption.RestoreGracePeriod,
				CliOption.BackupGracePeriod,
				CliOption.NetworkPath,
				CliOption.SecondaryDatabase,
				CliOption.PolicyActionType,
				CliOption.PolicyDatabaseRestoreDelay,
				CliOption.PolicySecondaryDbInitializationType,
				CliOption.PolicySecondaryDbInitializationBackupFile,
				CliOption.PolicySecondaryDbRestoreLocation,
				CliOption.PolicyUndoFile,
                CliOption.PolicyOverwrite,
                CliOption.PartSize,
                CliOption.DownloadFileFromCloud,
                CliOption.TempDownloadLocation,
                CliOption.KeepCDC,
                CliOption.AddUtcDate,
                CliOption.PreCommandRun,
                CliOption.PreBackupDestination,
                CliOption.PostCommandRun,
                CliOption.PostBackupDestination,
                CliOption.QuitJobPreJobFail
            },
			PolicyAccountSettings,
			PolicyScheduleSettings,
			TsmOptions,
			PolicyMirroringSettings,
			PolicyAmazonS3CloudSettings,
			PolicyAzureBlobSettings
		);

		/// <summary>
		/// The command line protocol for EditPolicy command.
		/// </summary>
		public static readonly CommandLineParser EditPolicy = new CommandLineParser
		(
			'-',
			false,
			new[]
			{
				CliOption.EditPolicyAction,
				CliOption.AddDatabasePolicyAction,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.PolicyCompressionLevel,
				CliOption.Description,
				CliOption.PolicyDelete,
				CliOption.PolicyEncryptionType,
				CliOption.Exclude,
				CliOption.IncludeInstance,
				CliOption.IncludeDatabases,
				CliOption.PolicyNewName,
				CliOption.MailTo,
				CliOption.SourceBackupPolicy,
				CliOption.PolicyThreads,
				CliOption.PolicyRetryWrites,
				CliOption.PolicyBackupType,
				CliOption.PolicyBackupEncryptionPassword,
				CliOption.PolicyCrossBlade,
				CliOption.PolicyContinueAfterError,
				CliOption.PolicyCopyOnly,
				CliOption.PolicyChecksum,
				CliOption.PolicyDataFilesNewLocation,
				CliOption.PolicyDisconnectUsers,
				CliOption.PolicyLocationType,
				CliOption.PolicyLogFilesNewLocation,
				CliOption.PolicyReadWriteFileGroups,
				CliOption.PolicyRecoveryMode,
				CliOption.PolicyRestrictRun,
				CliOption.PolicyKeepReplication,
				CliOption.PolicyIncludeLogins,
				CliOption.PolicyVerify,
				CliOption.PolicySourceInstance,
				CliOption.PolicySourceServer,
				CliOption.PolicySourceDatabase,
				CliOption.PolicyTargetInstance,
				CliOption.PolicyTargetServer,
				CliOption.PolicyTargetDatabase,
				CliOption.TruncateTransactionLog,
				CliOption.RestoreGracePeriod,
				CliOption.BackupGracePeriod,
				CliOption.NetworkPath,
				CliOption.SecondaryDatabase,
				CliOption.PolicyActionType,
				CliOption.PolicyDatabaseRestoreDelay,
				CliOption.PolicySecondaryDbInitializationType,
				CliOption.PolicySecondaryDbInitializationBackupFile,
				CliOption.PolicySecondaryDbRestoreLocation,
				CliOption.PolicyUndoFile,
                CliOption.PolicyOverwrite,
                CliOption.PartSize,
                CliOption.DownloadFileFromCloud,
                CliOption.TempDownloadLocation,
                CliOption.KeepCDC,
                CliOption.AddUtcDate
            },
			PolicyAccountSettings,
			PolicyScheduleSettings,
			TsmOptions,
			PolicyMirroringSettings,
			PolicyAmazonS3CloudSettings,
			PolicyAzureBlobSettings
		);

		/// <summary>
		/// The command line protocol for CopyPolicy command.
		/// </summary>
		public static readonly CommandLineParser CopyPolicy = new CommandLineParser
		(
			'-',
			false,
			new[]
			{
				CliOption.CopyPolicyAction,
				CliOption.AddDatabasePolicyAction,
				CliOption.ArgsFile,
				CliOption.BackupFile,
				CliOption.PolicyCompressionLevel,
				CliOption.Description,
				CliOption.PolicyDelete,
				CliOption.PolicyEncryptionType,
				CliOption.Exclude,
				CliOption.IncludeInstance,
				CliOption.IncludeDatabases,
				CliOption.PolicyNewName,
				CliOption.MailTo,
				CliOption.SourceBackupPolicy,
				CliOption.PolicyThreads,
				CliOption.PolicyRetryWrites,
				CliOption.PolicyBackupType,
				CliOption.PolicyBackupEncryptionPassword,
				CliOption.PolicyCrossBlade,
				CliOption.PolicyContinueAfterError,
				CliOption.PolicyCopyOnly,
				CliOption.PolicyChecksum,
				CliOption.PolicyDataFilesNewLocation,
				CliOption.PolicyDisconnectUsers,
				CliOption.PolicyLocationType,
				CliOption.PolicyLogFilesNewLocation,
				CliOption.PolicyReadWriteFileGroups,
				CliOption.PolicyRecoveryMode,
				CliOption.PolicyRestrictRun,
				CliOption.PolicyKeepReplication,
				CliOption.PolicyIncludeLogins,
				CliOption.PolicyVerify,
				CliOption.PolicySourceInstance,
				CliOption.PolicySourceServer,
				CliOption.PolicySourceDatabase,
				CliOption.PolicyTargetInstance,
				CliOption.PolicyTargetServer,
				CliOption.PolicyTargetDatabase,
				CliOption.TruncateTransactionLog,
				CliOption.RestoreGracePeriod,
				CliOption.BackupGracePeriod,
				CliOption.NetworkPath,
				CliOption.SecondaryDatabase,
				CliOption.PolicyActionType,
				CliOption.PolicyDatabaseRestoreDelay,
				CliOption.PolicySecondaryDbInitializationType,
				CliOption.PolicySecondaryDbInitializationBackupFile,
				CliOption.PolicySecondaryDbRestoreLocation,
				CliOption.PolicyUndoFile,
                CliOption.PolicyOverwrite,
                CliOption.PartSize,
                CliOption.DownloadFileFromCloud,
                CliOption.TempDownloadLocation,
                CliOption.KeepCDC,
                CliOption.AddUtcDate
            },
			PolicyAccountSettings,
			PolicyScheduleSettings,
			TsmOptions,
			PolicyMirroringSettings,
			PolicyAmazonS3CloudSettings,
			PolicyAzureBlobSettings
		);

		#endregion

		/// <summary>
		/// Finds the parser whose public static field name equals actionName, ignoring case. For
		/// example, "restorelast" matches RestoreLast but not Restore, because the whole name is
		/// compared. The parser returned is the shared static instance, not a copy; the as cast
		/// proves CommandLineParser is a reference type, so any change made to it is seen by every
		/// later lookup.
		/// </summary>
		public static bool TryGetParser(string actionName, out CommandLineParser parser)
		{
			// Only public static fields are scanned. The private option groups, such as
			// TsmOptions, can never be returned for a lookup by their names.
			foreach (FieldInfo field in typeof(CliParsers).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				// The field type must be exactly CommandLineParser. The name must equal actionName
				// under a current-culture, case-insensitive comparison. A null or empty actionName
				// never equals a field name, so the loop runs to the end.
				if (field.FieldType != typeof(CommandLineParser)
					|| !field.Name.Equals(actionName, StringComparison.CurrentCultureIgnoreCase))
				{
					// Every non-matching field is skipped. Field names in a class are distinct, so
					// at most one field can reach the lines below.
					continue;
				}

				// GetValue takes null because the field is static. The as cast cannot fail here,
				// since the field type was checked above.
				parser = field.GetValue(null) as CommandLineParser;
				// Returns at the first matching field, even when its value is null. In that case
				// the result is false with a null parser, and no other field is tried.
				return parser != null;
			}

			// Reached when no field name matches. The out parameter must be assigned on this path
			// too, so it is set to null before returning false.
			parser = null;
			return false;
		}
	}
}
