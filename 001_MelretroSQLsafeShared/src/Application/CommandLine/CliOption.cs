/*
 * Holds, as static readonly fields of one class, the vocabulary of a command line: action tokens,
 * dash-prefixed option tokens, keyword strings, and small ValidRange bounds. Actions use a
 * six-argument CommandLineArgumentToken form, while options use four- or five-argument forms. Many
 * Policy* options reuse a base option's Name, so two tokens share one spelling but carry different
 * numbers. Keyword sets are string arrays, so one value can list several accepted spellings.
 * Several fields are built from earlier fields, such as another token's Name or an element of an
 * Args array, so they depend on C# running static field initializers in textual order.
 */
using System;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
	/// <summary>
	/// Available command-line arguments 
	/// verify tokens (actions), targets, and options for QuickshotCLI
	/// </summary>
	public static class CliOption
	{
		/// <summary>
		/// Acceptable actions
		/// </summary>
		public static readonly CommandLineArgumentToken BackupAction = new CommandLineArgumentToken("Backup", 2, Int32.MaxValue, 1, 1, 0);
		/// <summary>
		/// Restore takes the same numbers as Backup: 2, then Int32.MaxValue, then the 1, 1, 0
		/// ending shared by the top-level actions. Only the Name tells the two tokens apart.
		/// </summary>
		public static readonly CommandLineArgumentToken RestoreAction = new CommandLineArgumentToken("Restore", 2, Int32.MaxValue, 1, 1, 0);
		/// <summary>
		/// The pair 1, 1 after the name is shared by RestoreHeaderOnly, RestoreFileListOnly,
		/// ListDatabaseFiles, ListBackupSets, Browse, Expire, Delete, Extract, EnableIr, Map and
		/// the four Encrypt*Password actions. Copy one of these when adding an action of the same
		/// shape.
		/// </summary>
		public static readonly CommandLineArgumentToken RestoreHeaderOnlyAction = new CommandLineArgumentToken("RestoreHeaderOnly", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken RestoreFileListOnlyAction = new CommandLineArgumentToken("RestoreFileListOnly", 1, 1, 1, 1, 0);
		/// <summary>
		/// Verify and FileInfo pair 1 with Int32.MaxValue. Backup, Restore, InstantRestore, Cluster
		/// and ObjectLevelRecovery pair 2 with Int32.MaxValue instead.
		/// </summary>
		public static readonly CommandLineArgumentToken VerifyAction = new CommandLineArgumentToken("Verify", 1, Int32.MaxValue, 1, 1, 0);
		public static readonly CommandLineArgumentToken ListDatabaseFilesAction = new CommandLineArgumentToken("ListDatabaseFiles", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken ListBackupSetsAction = new CommandLineArgumentToken("ListBackupSets", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken BrowseAction = new CommandLineArgumentToken("Browse", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken ExpireAction = new CommandLineArgumentToken("Expire", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken DeleteAction = new CommandLineArgumentToken("Delete", 1, 1, 1, 1, 0);
		/// <summary>
		/// License and Config are the actions that pass the fixed pair 2, 2 after the name.
		/// </summary>
		public static readonly CommandLineArgumentToken LicenseAction = new CommandLineArgumentToken("License", 2, 2, 1, 1, 0);
		public static readonly CommandLineArgumentToken EncryptBackupPasswordAction = new CommandLineArgumentToken("EncryptBackupPassword", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken EncryptRestorePasswordAction = new CommandLineArgumentToken("EncryptRestorePassword", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken EncryptSqlPasswordAction = new CommandLineArgumentToken("EncryptSqlPassword", 1, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken EncryptWindowsPasswordAction = new CommandLineArgumentToken("EncryptWindowsPassword", 1, 1, 1, 1, 0);
		/// <summary>
		/// Help is the only action whose first two numbers are 0 then 1. Every other action here
		/// passes either 0, 0 or a first number of at least 1.
		/// </summary>
		public static readonly CommandLineArgumentToken HelpAction = new CommandLineArgumentToken("Help", 0, 1, 1, 1, 0);
		public static readonly CommandLineArgumentToken ExtractAction = new CommandLineArgumentToken("Extract", 1, 1, 1, 1, 0);
		/// <summary>
		/// InstallXsp passes 0, 0 after the name. So do UpgradeAgent, InstallerConfig,
		/// LogShipBackup, LogShipRestore, RestoreLast, List and CleanupVDB.
		/// </summary>
		public static readonly CommandLineArgumentToken InstallXspAction = new CommandLineArgumentToken("InstallXsp", 0, 0, 1, 1, 0);
		/// <summary>
		/// The field is called InstallUpgradeAgentAction, but the token's Name is "UpgradeAgent".
		/// Code that compares by Name sees only the string, not the field identifier.
		/// </summary>
		public static readonly CommandLineArgumentToken InstallUpgradeAgentAction = new CommandLineArgumentToken("UpgradeAgent", 0, 0, 1, 1, 0);
		public static readonly CommandLineArgumentToken InstallerConfigAction = new CommandLineArgumentToken("InstallerConfig", 0, 0, 1, 1, 0);
		/// <summary>
		/// LogShipBackup and LogShipRestore carry no numbers of their own beyond the 0, 0 pair and
		/// the common 1, 1, 0 ending. Their tokens differ from RestoreLast only by Name.
		/// </summary>
		public static readonly CommandLineArgumentToken LogShipBackupAction = new CommandLineArgumentToken("LogShipBackup", 0, 0, 1, 1, 0);
		public static readonly CommandLineArgumentToken LogShipRestoreAction = new CommandLineArgumentToken("LogShipRestore", 0, 0, 1, 1, 0);
		public static readonly CommandLineArgumentToken RestoreLastAction = new CommandLineArgumentToken("RestoreLast", 0, 0, 1, 1, 0);
		/// <summary>
		/// InstantRestore has exactly the same numbers as Backup and Restore: 2, Int32.MaxValue, 1,
		/// 1, 0.
		/// </summary>
		public static readonly CommandLineArgumentToken InstantRestoreAction = new CommandLineArgumentToken("InstantRestore", 2, Int32.MaxValue, 1, 1, 0);
		public static readonly CommandLineArgumentToken ConfigAction = new CommandLineArgumentToken("Config", 2, 2, 1, 1, 0);
		public static readonly CommandLineArgumentToken ListAction = new CommandLineArgumentToken("List", 0, 0, 1, 1, 0);
		public static readonly CommandLineArgumentToken EnableIrAction = new CommandLineArgumentToken("EnableIr", 1, 1, 1, 1, 0);
		/// <summary>
		/// FileInfo, Cluster and ObjectLevelRecovery keep Int32.MaxValue as the second number, like
		/// the other open-ended actions above.
		/// </summary>
		public static readonly CommandLineArgumentToken FileInfoAction = new CommandLineArgumentToken("FileInfo", 1, Int32.MaxValue, 1, 1, 0);
		public static readonly CommandLineArgumentToken ClusterAction = new CommandLineArgumentToken("Cluster", 2, Int32.MaxValue, 1, 1, 0);
		public static readonly CommandLineArgumentToken ObjectLevelRecoveryAction = new CommandLineArgumentToken("ObjectLevelRecovery", 2, Int32.MaxValue, 1, 1, 0);

		/// <summary>
		/// Acceptable action extension args to Policy action
		/// </summary>
		public static readonly CommandLineArgumentToken CreatePolicyAction = new CommandLineArgumentToken("Create-Policy", 2, 2, 0, 1, 0);
		/// <summary>
		/// The policy sub-actions differ from the top-level actions only in the ending. They pass
		/// 0, 1, 0 where top-level actions pass 1, 1, 0. Edit-Policy and Copy-Policy share 1, 1;
		/// Create-Policy uses 2, 2.
		/// </summary>
		public static readonly CommandLineArgumentToken EditPolicyAction = new CommandLineArgumentToken("Edit-Policy", 1, 1, 0, 1, 0);
		public static readonly CommandLineArgumentToken CopyPolicyAction = new CommandLineArgumentToken("Copy-Policy", 1, 1, 0, 1, 0);
		/// <summary>
		/// AddDatabase is the only action whose first two numbers are 2 and 4, so it sits between
		/// the fixed pairs and the open-ended ones. Its keywords are AddDatabasePolicyAction_Args
		/// further down.
		/// </summary>
		public static readonly CommandLineArgumentToken AddDatabasePolicyAction = new CommandLineArgumentToken("AddDatabase", 2, 4, 0, 1, 0);
        /// <summary>
        /// Although declared under the policy sub-action summary, MountVDB ends in 1, 1, 0 like the
        /// top-level actions. The field is CreateAction, but the Name is "MountVDB".
        /// </summary>
        public static readonly CommandLineArgumentToken CreateAction = new CommandLineArgumentToken("MountVDB", 2, 2, 1, 1, 0);
        /// <summary>
        /// RemoveAction carries the Name "UnmountVDB" and CleanupAction on the next line carries
        /// "CleanupVDB". In both, the field names and the command strings differ.
        /// </summary>
        public static readonly CommandLineArgumentToken RemoveAction = new CommandLineArgumentToken("UnmountVDB", 1, 1, 1, 1, 0);
        public static readonly CommandLineArgumentToken CleanupAction = new CommandLineArgumentToken("CleanupVDB", 0, 0, 1, 1, 0);
        public static readonly CommandLineArgumentToken MapAction = new CommandLineArgumentToken("Map", 1, 1, 1, 1, 0);

		/// <summary>
		/// Acceptable options
		/// </summary>
		public static readonly CommandLineArgumentToken FailOnMirrorError = new CommandLineArgumentToken("-FailOnMirrorError", 0, 0, Int32.MaxValue);
		/// <summary>
		/// PolicyFailOnMirrorError reads FailOnMirrorError.Name, so it must stay below that field.
		/// If it moved above, FailOnMirrorError would still be null when this initializer runs. The
		/// resulting NullReferenceException would surface as a TypeInitializationException the
		/// first time any CliOption member is used.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyFailOnMirrorError = new CommandLineArgumentToken(FailOnMirrorError.Name, 0, 1, 0, Int32.MaxValue);
		/// <summary>
		/// From here on, options use a four-argument form (name plus three numbers) or a
		/// five-argument form (name plus four numbers). Every option Name begins with a dash, while
		/// no action Name does.
		/// </summary>
		public static readonly CommandLineArgumentToken AdditionalBackupFile = new CommandLineArgumentToken("-AdditionalBackupFile", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken After = new CommandLineArgumentToken("-After", 1, 0, 1);
		/// <summary>
		/// Age is the only five-argument option whose third number is 1. Every other five-argument
		/// option in this class passes 0 there.
		/// </summary>
		public static readonly CommandLineArgumentToken Age = new CommandLineArgumentToken("-Age", 1, 2, 1, 1);
		public static readonly CommandLineArgumentToken ArgsFile = new CommandLineArgumentToken("-ArgsFile", 1, 0, 1);
		public static readonly CommandLineArgumentToken Async = new CommandLineArgumentToken("-Async", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken BackupDescription = new CommandLineArgumentToken("-BackupDescription", 1, 0, 1);
		public static readonly CommandLineArgumentToken BackupEncryptionPassword = new CommandLineArgumentToken("-BackupEncryptionPassword", 1, 0, 1);
		/// <summary>
		/// PolicyBackupEncryptionPassword keeps the base option's 1, 0 and replaces the final 1
		/// with Int32.MaxValue. PolicyEncryptionType, PolicyRecoveryMode, PolicyThreads,
		/// PolicyUndoFile, PolicyWindowsPassword and PolicyWindowsUsername follow the same rule.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyBackupEncryptionPassword = new CommandLineArgumentToken(BackupEncryptionPassword.Name, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken BackupFile = new CommandLineArgumentToken("-BackupFile", 1, 0, Int32.MaxValue);
		/// <summary>
		/// BackupLocation is one of three four-argument options whose middle number is 1; the
		/// others are DatabaseName and TargetBackupFile. Every other four-argument option passes 0
		/// there.
		/// </summary>
		public static readonly CommandLineArgumentToken BackupLocation = new CommandLineArgumentToken("-BackupLocation", 1, 1, 1);
		public static readonly CommandLineArgumentToken BackupName = new CommandLineArgumentToken("-BackupName", 1, 0, 1);
		public static readonly CommandLineArgumentToken BackupSet = new CommandLineArgumentToken("-BackupSet", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken BackupType = new CommandLineArgumentToken("-BackupType", 1, 0, 1);
		/// <summary>
		/// PolicyBackupType does not just change the last number of BackupType. It moves to the
		/// five-argument form with 1, 2, 0, 3, so it cannot be derived from the base token by
		/// copying its arguments.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyBackupType = new CommandLineArgumentToken(BackupType.Name, 1, 2, 0, 3);
		/// <summary>
		/// The Name here is the abbreviated "-BckDstType", not the field name
		/// BackupDestinationType. Its values are the single-digit strings in the
		/// BackupDestinationType_* arrays below.
		/// </summary>
		public static readonly CommandLineArgumentToken BackupDestinationType = new CommandLineArgumentToken("-BckDstType", 1, 2, 0, 1);
		public static readonly CommandLineArgumentToken BlobTempPath = new CommandLineArgumentToken("-BlobTempPath", 1, 0, 1);
		public static readonly CommandLineArgumentToken Checksum = new CommandLineArgumentToken("-Checksum", 0, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken PolicyChecksum = new CommandLineArgumentToken(Checksum.Name, 0, 1, 0, Int32.MaxValue);
		/// <summary>
		/// The field PolicyCrossBlade carries the Name "-GenerateMap". It uses the 0, 1, 0,
		/// Int32.MaxValue numbers shared by the policy flag options such as PolicyChecksum and
		/// PolicyCopyOnly.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyCrossBlade = new CommandLineArgumentToken("-GenerateMap", 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken CompressionLevel = new CommandLineArgumentToken("-CompressionLevel", 1, 2, 0, 1);
		/// <summary>
		/// PolicyCompressionLevel repeats the "-CompressionLevel" literal instead of reading
		/// CompressionLevel.Name. Changing one spelling therefore leaves the other unchanged. Only
		/// the last number differs: Int32.MaxValue versus 1.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyCompressionLevel = new CommandLineArgumentToken("-CompressionLevel", 1, 2, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken ContinueAfterError = new CommandLineArgumentToken("-ContinueAfterError", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyContinueAfterError = new CommandLineArgumentToken(ContinueAfterError.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken CopyOnly = new CommandLineArgumentToken("-CopyOnly", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCopyOnly = new CommandLineArgumentToken(CopyOnly.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken DatabaseFileGroup = new CommandLineArgumentToken("-DatabaseFileGroup", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken DatabaseFilename = new CommandLineArgumentToken("-DatabaseFilename", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken DatabaseFilesLocation = new CommandLineArgumentToken("-DatabaseFilesLocation", 1, 0, 1);
		public static readonly CommandLineArgumentToken DatabaseName = new CommandLineArgumentToken("-DatabaseName", 1, 1, 1);
		public static readonly CommandLineArgumentToken Delete = new CommandLineArgumentToken("-Delete", 1, 2, 0, 1);
		public static readonly CommandLineArgumentToken PolicyDelete = new CommandLineArgumentToken(Delete.Name, 1, 3, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken DeleteMirror = new CommandLineArgumentToken("-DeleteMirror", 1, 2, 0, 1);
		public static readonly CommandLineArgumentToken PolicyDeleteMirror = new CommandLineArgumentToken(DeleteMirror.Name, 1, 3, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Diff = new CommandLineArgumentToken("-Diff", 1, 0, 1);
		public static readonly CommandLineArgumentToken DisconnectUsers = new CommandLineArgumentToken("-DisconnectUsers", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyDisconnectUsers = new CommandLineArgumentToken(DisconnectUsers.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Dump = new CommandLineArgumentToken("-Dump", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken EncryptedBackupPassword = new CommandLineArgumentToken("-EncryptedBackupPassword", 1, 0, 1);
		/// <summary>
		/// EncryptedRestorePassword ends in Int32.MaxValue, while the other Encrypted*Password
		/// options end in 1. It is the only one of them with that ending.
		/// </summary>
		public static readonly CommandLineArgumentToken EncryptedRestorePassword = new CommandLineArgumentToken("-EncryptedRestorePassword", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken EncryptedSqlPassword = new CommandLineArgumentToken("-EncryptedSqlPassword", 1, 0, 1);
		public static readonly CommandLineArgumentToken EncryptedWindowsPassword = new CommandLineArgumentToken("-EncryptedWindowsPassword", 1, 0, 1);
		public static readonly CommandLineArgumentToken EncryptedTsmClientOwnerPassword = new CommandLineArgumentToken("-EncryptedTsmClientOwnerPassword", 1, 0, 1);
		/// <summary>
		/// EnableMirroring has no base counterpart. It still uses the 0, 1, 0, Int32.MaxValue
		/// numbers of the Policy* flag options.
		/// </summary>
		public static readonly CommandLineArgumentToken EnableMirroring = new CommandLineArgumentToken("-EnableMirroring", 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken EncryptionType = new CommandLineArgumentToken("-EncryptionType", 1, 0, 1);
		public static readonly CommandLineArgumentToken EncryptionOptionType = new CommandLineArgumentToken("-EncryptionOptionType", 1, 0, 1);
		public static readonly CommandLineArgumentToken EncryptionOptionName = new CommandLineArgumentToken("-EncryptionOptionName", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyEncryptionType = new CommandLineArgumentToken(EncryptionType.Name, 1, 0, Int32.MaxValue);
		/// <summary>
		/// Exclude, MailTo and IncludeDatabases use 1, Int32.MaxValue, 0, Int32.MaxValue, the only
		/// five-argument options open-ended in both the second and last positions.
		/// </summary>
		public static readonly CommandLineArgumentToken Exclude = new CommandLineArgumentToken("-Exclude", 1, Int32.MaxValue, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken FileWrite = new CommandLineArgumentToken("-FileWrite", 1, 0, 1);
		public static readonly CommandLineArgumentToken ForceLocal = new CommandLineArgumentToken("-ForceLocal", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken HideWindow = new CommandLineArgumentToken("-HideWindow", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken IncludeLogins = new CommandLineArgumentToken("-IncludeLogins", 0, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken ReportTLog = new CommandLineArgumentToken("-ReportTLog", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyIncludeLogins = new CommandLineArgumentToken(IncludeLogins.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken IncludeSubdirs = new CommandLineArgumentToken("-IncludeSubdirectories", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Init = new CommandLineArgumentToken("-Init", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken InstanceName = new CommandLineArgumentToken("-InstanceName", 1, 0, 1);
		public static readonly CommandLineArgumentToken Instant = new CommandLineArgumentToken("-Instant", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken KeepReplication = new CommandLineArgumentToken("-KeepReplication", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyKeepReplication = new CommandLineArgumentToken(KeepReplication.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken LoadDelay = new CommandLineArgumentToken("-LoadDelay", 1, 0, 1);
		public static readonly CommandLineArgumentToken Log = new CommandLineArgumentToken("-Log", 1, 0, Int32.MaxValue);
		/// <summary>
		/// MailTo's keyword strings are MailTo_Args and the MailTo_On* arrays near the end of the
		/// class.
		/// </summary>
		public static readonly CommandLineArgumentToken MailTo = new CommandLineArgumentToken("-MailTo", 1, Int32.MaxValue, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken ManagementServer = new CommandLineArgumentToken("-ManagementServer", 1, 0, 1);
		public static readonly CommandLineArgumentToken MaxTransferSize = new CommandLineArgumentToken("-MaxTransferSize", 1, 0, 1);
		/// <summary>
		/// MirrorFile is the only option that ends in 2. PolicyMirrorFile on the next line replaces
		/// that 2 with Int32.MaxValue.
		/// </summary>
		public static readonly CommandLineArgumentToken MirrorFile = new CommandLineArgumentToken("-MirrorFile", 1, 0, 2);
		public static readonly CommandLineArgumentToken PolicyMirrorFile = new CommandLineArgumentToken(MirrorFile.Name, 1, 0, Int32.MaxValue);
		/// <summary>
		/// Move is the only option whose first number is 2. RetryWrites, RetryReads and
		/// PolicyRetryWrites pass 3; every other option passes 0 or 1.
		/// </summary>
		public static readonly CommandLineArgumentToken Move = new CommandLineArgumentToken("-Move", 2, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyNewName = new CommandLineArgumentToken("-NewName", 1, 0, 1);
		public static readonly CommandLineArgumentToken NoBanner = new CommandLineArgumentToken("-NoBanner", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoChecksum = new CommandLineArgumentToken("-NoChecksum", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoPrompt = new CommandLineArgumentToken("-NoPrompt", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoSkip = new CommandLineArgumentToken("-NoSkip", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoStatus = new CommandLineArgumentToken("-NoStatus", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoTruncate = new CommandLineArgumentToken("-NoTruncate", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoWait = new CommandLineArgumentToken("-NoWait", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NoWrite = new CommandLineArgumentToken("-NoWrite", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NumBuffers = new CommandLineArgumentToken("-NumBuffers", 1, 0, 1);
		public static readonly CommandLineArgumentToken Olr = new CommandLineArgumentToken("-Olr", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Overwrite = new CommandLineArgumentToken("-Overwrite", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyOverwrite = new CommandLineArgumentToken(Overwrite.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Password = new CommandLineArgumentToken("-Password", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken EncryptedPassword = new CommandLineArgumentToken("-EncryptedPassword", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Policy = new CommandLineArgumentToken("-Policy", 1, 0, 1);
		/// <summary>
		/// The field PolicyLocationType has the Name "-Location" and ends in 3, as PolicyBackupType
		/// does. Its spellings are the PolicyLocationType_* arrays.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyLocationType = new CommandLineArgumentToken("-Location", 1, 0, 3);
		public static readonly CommandLineArgumentToken ReadWriteFileGroups = new CommandLineArgumentToken("-ReadWriteFileGroups", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyReadWriteFileGroups = new CommandLineArgumentToken(ReadWriteFileGroups.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken RecoveryMode = new CommandLineArgumentToken("-RecoveryMode", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyRecoveryMode = new CommandLineArgumentToken(RecoveryMode.Name, 1, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken PolicyRestrictRun = new CommandLineArgumentToken("-RestrictRun", 1, 0, 1);
		public static readonly CommandLineArgumentToken Remove = new CommandLineArgumentToken("-Remove", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Replace = new CommandLineArgumentToken("-Replace", 0, 0, Int32.MaxValue);
		/// <summary>
		/// RetryWrites and RetryReads pass 3 as their first number. Retry_Range further down also
		/// holds three ValidRange entries.
		/// </summary>
		public static readonly CommandLineArgumentToken RetryWrites = new CommandLineArgumentToken("-RetryWrites", 3, 0, 1);
		public static readonly CommandLineArgumentToken RetryReads = new CommandLineArgumentToken("-RetryReads", 3, 0, 1);
		public static readonly CommandLineArgumentToken RestoreAsName = new CommandLineArgumentToken("-RestoreAs", 1, 0, 1);
		/// <summary>
		/// RestoreReplace takes Replace.Name and the same 0, 0, Int32.MaxValue as Replace. The
		/// result is a separate instance with identical arguments, so it must stay below Replace.
		/// </summary>
		public static readonly CommandLineArgumentToken RestoreReplace = new CommandLineArgumentToken(Replace.Name, 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken SecurityModel = new CommandLineArgumentToken("-SecurityModel", 1, 0, 1);
		/// <summary>
		/// Server uses the five-argument form 1, 2, 0, 1, while PolicySourceServer later reuses its
		/// Name with the four-argument 1, 0, 1.
		/// </summary>
		public static readonly CommandLineArgumentToken Server = new CommandLineArgumentToken("-Server", 1, 2, 0, 1);
		public static readonly CommandLineArgumentToken SqlPassword = new CommandLineArgumentToken("-SqlPassword", 1, 0, 1);
		public static readonly CommandLineArgumentToken SqlUsername = new CommandLineArgumentToken("-SqlUsername", 1, 0, 1);
		public static readonly CommandLineArgumentToken Stat = new CommandLineArgumentToken("-Stat", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken StopAt = new CommandLineArgumentToken("-StopAt", 1, 0, 1);
		public static readonly CommandLineArgumentToken StopAtMark = new CommandLineArgumentToken("-StopAtMark", 1, 0, 1);
		public static readonly CommandLineArgumentToken StopBeforeMark = new CommandLineArgumentToken("-StopBeforeMark", 1, 0, 1);
		/// <summary>
		/// TargetBackupFile has the same Name as BackupFile, and
		/// PolicySecondaryDbInitializationBackupFile makes a third token with it. They differ only
		/// in the numbers: 1, 1, 1 here versus 1, 0, Int32.MaxValue.
		/// </summary>
		public static readonly CommandLineArgumentToken TargetBackupFile = new CommandLineArgumentToken("-BackupFile", 1, 1, 1);
        public static readonly CommandLineArgumentToken TemporaryVdbLocation = new CommandLineArgumentToken("-TemporaryVdbLocation", 1, 0, 1);
        public static readonly CommandLineArgumentToken TemporaryVdbServerName = new CommandLineArgumentToken("-TemporaryVdbServerName", 1, 0, 1);
		public static readonly CommandLineArgumentToken Threads = new CommandLineArgumentToken("-Threads", 1, 0, 1);
		public static readonly CommandLineArgumentToken TruncateTransactionLog = new CommandLineArgumentToken("-TruncateTransactionLog", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyThreads = new CommandLineArgumentToken(Threads.Name, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Trace = new CommandLineArgumentToken("-Trace", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken TransferBlockSize = new CommandLineArgumentToken("-TransferBlockSize", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmId = new CommandLineArgumentToken("-TsmId", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmClientOwnerName = new CommandLineArgumentToken("-TsmClientOwnerName", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmClientOwnerPassword = new CommandLineArgumentToken("-TsmClientOwnerPassword", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmConfigFile = new CommandLineArgumentToken("-TsmConfigFile", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmFileSpace = new CommandLineArgumentToken("-TsmFileSpace", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmHighLevel = new CommandLineArgumentToken("-TsmHighLevel", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmIncludeInactive = new CommandLineArgumentToken("-TsmIncludeInactive", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken TsmLowLevel = new CommandLineArgumentToken("-TsmLowLevel", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken TsmManagementClass = new CommandLineArgumentToken("-TsmManagementClass", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmTcpServerAddress = new CommandLineArgumentToken("-TsmTcpServerAddress", 1, 0, 1);
		public static readonly CommandLineArgumentToken TsmTcpPort = new CommandLineArgumentToken("-TsmTcpPort", 1, 0, 1);
		public static readonly CommandLineArgumentToken UndoFile = new CommandLineArgumentToken("-UndoFile", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyUndoFile = new CommandLineArgumentToken(UndoFile.Name, 1, 0, Int32.MaxValue);
        /// <summary>
        /// VDB takes one value; VDB_Args lists "Off" at index 0 and "On" at index 1.
        /// </summary>
        public static readonly CommandLineArgumentToken VDB = new CommandLineArgumentToken("-VDB", 1, 0, 1);
		public static readonly CommandLineArgumentToken Verbose = new CommandLineArgumentToken("-Verbose", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Verify = new CommandLineArgumentToken("-Verify", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyVerify = new CommandLineArgumentToken(Verify.Name, 0, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken VerifyOnly = new CommandLineArgumentToken("-VerifyOnly", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Virtual = new CommandLineArgumentToken("-Virtual", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken Wait = new CommandLineArgumentToken("-Wait", 0, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken WindowsPassword = new CommandLineArgumentToken("-WindowsPassword", 1, 0, 1);
		public static readonly CommandLineArgumentToken WindowsUsername = new CommandLineArgumentToken("-WindowsUsername", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyWindowsPassword = new CommandLineArgumentToken(WindowsPassword.Name, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyWindowsUsername = new CommandLineArgumentToken(WindowsUsername.Name, 1, 0, Int32.MaxValue);
		/// <summary>
		/// The eight *Objects options share 1, Int32.MaxValue, 0, 1. They are open-ended in the
		/// second number but end in 1, unlike Exclude and MailTo.
		/// </summary>
		public static readonly CommandLineArgumentToken SchemaObjects = new CommandLineArgumentToken("-SchemaObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken UserDefinedTypeObjects = new CommandLineArgumentToken("-UserDefinedTypeObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken XmlCollectionObjects = new CommandLineArgumentToken("-XmlCollectionObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken TableObjects = new CommandLineArgumentToken("-TableObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken FunctionObjects = new CommandLineArgumentToken("-FunctionObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken ViewObjects = new CommandLineArgumentToken("-ViewObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken StoredProcedureObjects = new CommandLineArgumentToken("-StoredProcedureObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken ConstraintObjects = new CommandLineArgumentToken("-ConstraintObjects", 1, Int32.MaxValue, 0, 1);
		public static readonly CommandLineArgumentToken BackupFileType = new CommandLineArgumentToken("-BackupFileType", 1, 0, 1);
		public static readonly CommandLineArgumentToken IncludeReferencedObject = new CommandLineArgumentToken("-IncludeReferencedObject", 1, 0, 1);
	    /// <summary>
	    /// DownloadFileFromCloud, TempDownloadLocation, PartSize and Description use 1, 1, 0, 1,
	    /// the same numbers as the non-policy cloud options further down.
	    /// </summary>
	    public static readonly CommandLineArgumentToken DownloadFileFromCloud = new CommandLineArgumentToken("-DownloadFileFromCloud", 1, 1, 0, 1);
	    public static readonly CommandLineArgumentToken TempDownloadLocation = new CommandLineArgumentToken("-TempDownloadLocation", 1, 1, 0, 1);
	    public static readonly CommandLineArgumentToken PartSize = new CommandLineArgumentToken("-PartSize", 1, 1, 0, 1);
	    /// <summary>
	    /// IncludeInstance pairs 1, 1 with an Int32.MaxValue ending, while IncludeDatabases on the
	    /// next line opens the second number to Int32.MaxValue as well.
	    /// </summary>
	    public static readonly CommandLineArgumentToken IncludeInstance = new CommandLineArgumentToken("-IncludeInstance", 1, 1, 0, Int32.MaxValue);
	    public static readonly CommandLineArgumentToken IncludeDatabases = new CommandLineArgumentToken("-IncludeDatabases", 1, Int32.MaxValue, 0, Int32.MaxValue);
	    public static readonly CommandLineArgumentToken Description = new CommandLineArgumentToken("-Description", 1, 1, 0, 1);
	    public static readonly CommandLineArgumentToken UseAgentAccount = new CommandLineArgumentToken("-UseAgentAccount", 0, 1, 0, Int32.MaxValue);

		/// <summary>
		/// Acceptable options to Log Shipping action
		/// </summary>
		public static readonly CommandLineArgumentToken PolicySourceInstance = new CommandLineArgumentToken(CliOption.InstanceName.Name, 1, 0, 1);
		/// <summary>
		/// PolicySourceServer reuses Server's Name but switches from Server's five-argument 1, 2,
		/// 0, 1 to the four-argument 1, 0, 1. PolicySourceDatabase likewise drops DatabaseName's
		/// middle 1 to 0.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicySourceServer = new CommandLineArgumentToken(CliOption.Server.Name, 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicySourceDatabase = new CommandLineArgumentToken(CliOption.DatabaseName.Name, 1, 0, 1);
		/// <summary>
		/// PolicyTargetInstance and PolicyTargetServer end in Int32.MaxValue, while
		/// PolicyTargetDatabase ends in 1.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyTargetInstance = new CommandLineArgumentToken("-TargetInstance", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyTargetServer = new CommandLineArgumentToken("-TargetServer", 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyTargetDatabase = new CommandLineArgumentToken("-TargetDatabase", 1, 0, 1);
		public static readonly CommandLineArgumentToken SourceBackupPolicy = new CommandLineArgumentToken("-SourceBackupPolicy", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyDataFilesNewLocation = new CommandLineArgumentToken("-DataLocation", 1, 0, 1);
		public static readonly CommandLineArgumentToken PolicyLogFilesNewLocation = new CommandLineArgumentToken("-LogLocation", 1, 0, 1);
		/// <summary>
		/// RestoreGracePeriod, BackupGracePeriod and PolicyDatabaseRestoreDelay share 1, 2, 0,
		/// Int32.MaxValue, the same numbers as PolicyCompressionLevel.
		/// </summary>
		public static readonly CommandLineArgumentToken RestoreGracePeriod = new CommandLineArgumentToken("-RestoreGracePeriod", 1, 2, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken BackupGracePeriod = new CommandLineArgumentToken("-BackupGracePeriod", 1, 2, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyDatabaseRestoreDelay = new CommandLineArgumentToken("-RestoreDelay", 1, 2, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken NetworkPath = new CommandLineArgumentToken("-NetworkPath", 1, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken SecondaryDatabase = new CommandLineArgumentToken("-SecondaryDatabase", 1, 2, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken PolicyActionType = new CommandLineArgumentToken("-ActionType", 1, 0, 1);
		/// <summary>
		/// The Name here is "-Initialization". Its spellings are
		/// PolicySecondaryDbInitializationType_Args and the arrays built from it.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicySecondaryDbInitializationType = new CommandLineArgumentToken("-Initialization", 1, 0, Int32.MaxValue);
		/// <summary>
		/// This token reads CliOption.BackupFile.Name, so "-BackupFile" becomes the Name of three
		/// tokens. This one keeps BackupFile's exact numbers, 1, 0, Int32.MaxValue.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicySecondaryDbInitializationBackupFile = new CommandLineArgumentToken(CliOption.BackupFile.Name, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicySecondaryDbRestoreLocation = new CommandLineArgumentToken("-SetRestoreLocation", 1, 0, Int32.MaxValue);
		/// <summary>
		/// PolicyRetryWrites keeps RetryWrites' first number 3 and replaces the final 1 with
		/// Int32.MaxValue, following the base/Policy pattern above.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyRetryWrites = new CommandLineArgumentToken(RetryWrites.Name, 3, 0, Int32.MaxValue);

	    /// <summary>
	    /// Pre backup script location option for policies
	    /// </summary>
        public static readonly CommandLineArgumentToken PreBackupDestination = new CommandLineArgumentToken("-PreBackupDestination", 1, 0, Int32.MaxValue);
        /// <summary>
        /// PostBackupDestination mirrors PreBackupDestination with 1, 0, Int32.MaxValue.
        /// PreCommandRun, PostCommandRun and QuitJobPreJobFail below take 0 as their first number,
        /// the same numbers as flag options such as Async and Trace.
        /// </summary>
        public static readonly CommandLineArgumentToken PostBackupDestination = new CommandLineArgumentToken("-PostBackupDestination", 1, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken PreCommandRun = new CommandLineArgumentToken("-PreCommandRun", 0, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken PostCommandRun = new CommandLineArgumentToken("-PostCommandRun", 0, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken QuitJobPreJobFail = new CommandLineArgumentToken("-QuitJobPreJobFail", 0, 0, Int32.MaxValue);
		
        /// <summary>
		/// Internal Acceptable command line arguments that are not allowed for customer to use
		/// </summary>
		public static readonly CommandLineArgumentToken previousVersion = new CommandLineArgumentToken("-previousVersion", 1, 0, Int32.MaxValue );

		/// <summary>
		/// Schedule - default schedule is Daily -- every day
		/// </summary>
		public static readonly CommandLineArgumentToken Schedule = new CommandLineArgumentToken("-Schedule", 1, 1, 0, Int32.MaxValue);
		// Valid Options:
		// Every - Day number or keyword
		public static readonly CommandLineArgumentToken Every = new CommandLineArgumentToken("-Every", 1, 1, 0, Int32.MaxValue);
		// Valid Options:
		// MonthDay - Day Number
		public static readonly CommandLineArgumentToken MonthDay = new CommandLineArgumentToken("-MonthDay", 1, 1, 0, Int32.MaxValue);
		// Valid Options:
		// Day - [Int32.MaxValue] daynum or Day Keyword, daynum = 1..31
		public static readonly CommandLineArgumentToken Day = new CommandLineArgumentToken("-Day", 1, 7, 0, Int32.MaxValue);
		// StartTime - 0..23:0..59
		public static readonly CommandLineArgumentToken StartTime = new CommandLineArgumentToken("-StartTime", 1, 1, 0, Int32.MaxValue);
		// Valid Options:
		// Frequency - [minutes or hours] value, 1..1440(1 day in minutes), Used with EndTime
		public static readonly CommandLineArgumentToken Frequency = new CommandLineArgumentToken("-Frequency", 1, 2, 0, Int32.MaxValue);
		// EndTime - 0..23:0..59
		public static readonly CommandLineArgumentToken EndTime = new CommandLineArgumentToken("-EndTime", 1, 1, 0, Int32.MaxValue);
		// StartDate - MM/dd/yyyy
		public static readonly CommandLineArgumentToken StartDate = new CommandLineArgumentToken("-StartDate", 1, 1, 0, Int32.MaxValue);
		// EndDate - MM/dd/yyyy
		public static readonly CommandLineArgumentToken EndDate = new CommandLineArgumentToken("-EndDate", 1, 1, 0, Int32.MaxValue);


        /// <summary>
        /// Restore arguments
        /// </summary>
        public static readonly CommandLineArgumentToken KeepCDC = new CommandLineArgumentToken("-KeepCDC", 0, 0, Int32.MaxValue);


        /// <summary>
        /// Isvirtualdatabase uses the same 0, 0, Int32.MaxValue numbers as the other flag options.
        /// Vdboperationtype on the next line uses the five-argument 1, 1, 0, 1.
        /// </summary>
        public static readonly CommandLineArgumentToken Isvirtualdatabase = new CommandLineArgumentToken("-Isvirtualdatabase", 0, 0, Int32.MaxValue);
        public static readonly CommandLineArgumentToken Vdboperationtype = new CommandLineArgumentToken("-Vdboperationtype", 1, 1, 0, 1);

		/// <summary>
		/// AddUtcDate is another flag option with 0, 0, Int32.MaxValue.
		/// </summary>
		public static readonly CommandLineArgumentToken AddUtcDate = new CommandLineArgumentToken("-AddUtcDate", 0, 0, Int32.MaxValue);

		/// <summary>
		/// Cloud storage options
		/// </summary>
		public static readonly CommandLineArgumentToken CloudBucketName = new CommandLineArgumentToken("-BucketName", 1, 1, 0, 1);
		/// <summary>
		/// CloudAccessKey and AzureAccessKey both carry "-AccessKey" with identical numbers 1, 1,
		/// 0, 1. PolicyCloudAccessKey adds a third token with that Name. They are distinct
		/// instances that differ only by field.
		/// </summary>
		public static readonly CommandLineArgumentToken CloudAccessKey = new CommandLineArgumentToken("-AccessKey", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken CloudSecretKey = new CommandLineArgumentToken("-SecretKey", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken CloudRegion = new CommandLineArgumentToken("-Region", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken CloudFileSize = new CommandLineArgumentToken("-FileSize", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken CloudStorageClass = new CommandLineArgumentToken("-StorageClass", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureContainerName = new CommandLineArgumentToken("-ContainerName", 1, 1, 0, 1);
		/// <summary>
		/// The Azure field names (ContainerName, FileName, StorageAccountName, SectorType) differ
		/// from their strings only by the missing "Azure" prefix. AzureSasToken and AzureAuthType
		/// keep the prefix in the Name.
		/// </summary>
		public static readonly CommandLineArgumentToken AzureFileName = new CommandLineArgumentToken("-FileName", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureStorageAccountName = new CommandLineArgumentToken("-StorageAccountName", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureAccessKey = new CommandLineArgumentToken("-AccessKey", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureSectorType = new CommandLineArgumentToken("-SectorType", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureSasToken = new CommandLineArgumentToken("-AzureSasToken", 1, 1, 0, 1);
		public static readonly CommandLineArgumentToken AzureAuthType = new CommandLineArgumentToken("-AzureAuthType", 1, 1, 0, 1);
		/// <summary>
		/// Each PolicyCloud* option repeats the literal of its non-policy counterpart and changes
		/// only the last number, from 1 to Int32.MaxValue.
		/// </summary>
		public static readonly CommandLineArgumentToken PolicyCloudBucketName = new CommandLineArgumentToken("-BucketName", 1, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCloudAccessKey = new CommandLineArgumentToken("-AccessKey", 1, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCloudSecretKey = new CommandLineArgumentToken("-SecretKey", 1, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCloudRegion = new CommandLineArgumentToken("-Region", 1, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCloudFileSize = new CommandLineArgumentToken("-FileSize", 1, 1, 0, Int32.MaxValue);
		public static readonly CommandLineArgumentToken PolicyCloudStorageClass = new CommandLineArgumentToken("-StorageClass", 1, 1, 0, Int32.MaxValue);

		/// <summary>
		/// Tsm request
		/// </summary>
		public static readonly string Tsm = "Tsm";
		/// <summary>
		/// Truncate-only request keyword to Backup action
		/// </summary>
		public static readonly string TruncateOnly = "TruncateOnly";
		/// <summary>
		/// Keywords for Actions and Options
		/// </summary>
		public static readonly string DatabaseKeyword_All = "{All}";
		/// <summary>
		/// The three database keywords are wrapped in braces, which keeps them apart from a
		/// database literally named All, AllUser or AllSystem.
		/// </summary>
		public static readonly string DatabaseKeyword_AllUser = "{AllUser}";
		public static readonly string DatabaseKeyword_AllSystem = "{AllSystem}";
		/// <summary>
		/// DeleteTimePeriod keywords
		/// </summary>
		public static readonly string DeleteTimePeriod_Minutes = "minutes";
		/// <summary>
		/// The DeleteTimePeriod keywords are lowercase plurals only. By contrast, Frequency_Minutes
		/// and Frequency_Hours further down list both singular and plural forms.
		/// </summary>
		public static readonly string DeleteTimePeriod_Hours = "hours";
		public static readonly string DeleteTimePeriod_Days = "days";
		public static readonly string DeleteTimePeriod_Weeks = "weeks";
		public static readonly string DeleteTimePeriod_Months = "months";
		/// <summary>
		/// Acceptable arguments for some options
		/// </summary>
		public static readonly string[] SecurityModel_Integrated = new string[2] { "Integrated", "Windows" };
		public static readonly string[] SecurityModel_User = new string[2] { "Sql", "User" };
		public static readonly string[] BackupType_Full = new string[1] { "Full" };
		/// <summary>
		/// BackupType_Diff accepts "Differential" or "Diff". Full, Log and File accept one spelling
		/// each, yet they are still arrays, so all four can be handled the same way.
		/// </summary>
		public static readonly string[] BackupType_Diff = new string[2] { "Differential", "Diff" };
		public static readonly string[] BackupType_Log = new string[1] { "Log" };
		public static readonly string[] BackupType_File = new string[1] { "File" };

		/// <summary>
		/// Every encryption type is a one-element array except TripleDES, which also accepts
		/// "3DES".
		/// </summary>
		public static readonly string[] EncryptionType_Rijndael = new string[1] { "Rijndael" };
		public static readonly string[] EncryptionType_RC2 = new string[1] { "RC2" };
		public static readonly string[] EncryptionType_DES = new string[1] { "DES" };
		public static readonly string[] EncryptionType_TripleDES = new string[2] { "TripleDES", "3DES" };
		public static readonly string[] EncryptionType_AES_FIPS = new string[1] { "AES" };
		public static readonly string[] EncryptionType_AES_128 = new string[1] { "AES128" };
		public static readonly string[] EncryptionType_AES_256 = new string[1] { "AES256" };
		/// <summary>
		/// The encryption option types accept "ServerCertificate" and "ServerAsymmetricKey". These
		/// are the values for the EncryptionOptionType option.
		/// </summary>
		public static readonly string[] EncryptionOptionTypeServerCertificate = new string[1] { "ServerCertificate" };
		public static readonly string[] EncryptionOptionTypeServerAsymmetricKey = new string[1] { "ServerAsymmetricKey" };

		/// <summary>
		/// The compression levels are two keywords, "ispeed" and "isize", plus the digits "0"
		/// through "4" held as strings. A level is therefore matched as text, not parsed as a
		/// number.
		/// </summary>
		public static readonly string[] CompressionLevel_ISpeed = new string[1] { "ispeed" };
		public static readonly string[] CompressionLevel_ISize = new string[1] { "isize" };
		public static readonly string[] CompressionLevel_0 = new string[1] { "0" };
		public static readonly string[] CompressionLevel_1 = new string[1] { "1" };
		public static readonly string[] CompressionLevel_2 = new string[1] { "2" };
		public static readonly string[] CompressionLevel_3 = new string[1] { "3" };
		public static readonly string[] CompressionLevel_4 = new string[1] { "4" };

		/// <summary>
		/// Destination types are single-digit strings, from "0" for Single to "7" for TsmStriped.
		/// These strings are the values that go with "-BckDstType".
		/// </summary>
		public static readonly string[] BackupDestinationType_Single = new string[1] { "0" };
		public static readonly string[] BackupDestinationType_Striped = new string[1] { "1" };
		public static readonly string[] BackupDestinationType_Mirrored = new string[1] { "2" };
		public static readonly string[] BackupDestinationType_Tsm = new string[1] { "3" };
		public static readonly string[] BackupDestinationType_DataDomain = new string[1] { "4" };
        public static readonly string[] BackupDestinationType_Cloud = new string[1] { "5" };
		public static readonly string[] BackupDestinationType_Azure = new string[1] { "6" };
        public static readonly string[] BackupDestinationType_TsmStriped = new string[1] { "7" };

		/// <summary>
		/// The three recovery modes each accept exactly one spelling.
		/// </summary>
		public static readonly string[] RecoveryMode_NoRecovery = new string[1] { "NoRecovery" };
		public static readonly string[] RecoveryMode_Standby = new string[1] { "Standby" };
		public static readonly string[] RecoveryMode_Recovery = new string[1] { "Recovery" };

		/// <summary>
		/// ValidRange bounds an int inclusively at both ends. Min and max are stored as given, with
		/// no check that min is not above max.
		/// </summary>
		public class ValidRange
		{
			/// <summary>
			/// MinValue and MaxValue are public fields. A static readonly ValidRange still lets any
			/// caller reassign them, and every later IsValid and ToString call would see the
			/// change.
			/// </summary>
			public int MinValue;
			public int MaxValue;
			public ValidRange(int min, int max) { MinValue = min; MaxValue = max; }
			/// <summary>
			/// With Threads_Range (1, 64), IsValid(1) and IsValid(64) return true, while IsValid(0)
			/// and IsValid(65) return false. If MinValue were above MaxValue, no value could pass.
			/// </summary>
			public bool IsValid(int value) { return (value >= MinValue && value <= MaxValue); }
			/// <summary>
			/// For Threads_Range this returns "1 through 64".
			/// </summary>
			public override string ToString() { return String.Format("{0} through {1}", MinValue, MaxValue); }
		}
		/// <summary>
		/// Retry_Range is indexed 0 to 2, and each entry is checked on its own. For example,
		/// IsValid(900) is true on entries 0 and 2 but IsValid(901) is false. Entry 1 accepts up to
		/// 9000.
		/// </summary>
		public static readonly ValidRange[] Retry_Range = new ValidRange[]
		{
			new ValidRange(1, 900),		// retry wait in seconds (15 min)
			new ValidRange(1, 9000),	// retry wait in centi-seconds (15 min)
			new ValidRange(1, 900),		// retry wait in seconds (15 min)
		};

		/// <summary>
		/// Threads Range of values
		/// </summary>
		public static readonly string[] Threads_Auto = new string[1] { "Auto" };
		/// <summary>
		/// Threads take either the keyword "Auto" from Threads_Auto or an integer that
		/// Threads_Range accepts, 1 to 64 inclusive.
		/// </summary>
		public static readonly ValidRange Threads_Range = new ValidRange(1, 64);

        public static readonly string[] VDB_Args = new string[2] { "Off", "On" };

		/// <summary>
		/// MailTo arguments
		/// </summary>
		public static readonly string[] MailTo_Args = new string[] { "OnSuccess", "OnError", "OnWarning", "OnCancel", "OnSkip", "OnAny", "NoWait" };
		/// <summary>
		/// Each MailTo_On* array pairs its own event with "OnAny", so "OnAny" matches all five
		/// events.
		/// </summary>
		public static readonly string[] MailTo_OnSuccess = new string[] { "OnSuccess", "OnAny" };
		public static readonly string[] MailTo_OnWarning = new string[] { "OnWarning", "OnAny" };
		public static readonly string[] MailTo_OnCancel = new string[] { "OnCancel", "OnAny" };
		public static readonly string[] MailTo_OnSkip = new string[] { "OnSkip", "OnAny" };
		public static readonly string[] MailTo_OnError = new string[] { "OnError", "OnAny" };
		/// <summary>
		/// This must stay below MailTo_Args. If it moved above, the array would still be null at
		/// initialization and indexing it would throw inside the static initializer.
		/// </summary>
		public static readonly string[] MailTo_NoWait = new string[] { CliOption.MailTo_Args[6] };
        /// <summary>
        /// The three notification frequencies each accept one spelling: "Never", "Once" or
        /// "Always".
        /// </summary>
        public static readonly string[] MailTo_Notif_Frequency_Never = new string[] { "Never" };
        public static readonly string[] MailTo_Notif_Frequency_Once = new string[] { "Once" };
        public static readonly string[] MailTo_Notif_Frequency_Always = new string[] { "Always" };

		/// <summary>
		/// Restore Move macros
		/// </summary>
		public static readonly string[] Move_DataMacro = new string[] { "{DataFiles}" };
		public static readonly string[] Move_LogMacro = new string[] { "{LogFiles}" };
		public static readonly string[] Move_AllMacro = new string[] { "{AllFiles}" };

		/// <summary>
		/// Policy Actions, refer to word automation
		/// For Policies, the dash is optional
		/// </summary>
		public static readonly string[] Backup_Policy_Type = new string[] { "Backup" };
		public static readonly string[] Restore_Policy_Type = new string[] { "Restore" };
		public static readonly string[] LogShip_Policy_Type = new string[] { "LogShipping", "Log_Shipping" };

		/// <summary>
		/// Indexes 0, 1 and 2 map to SqlAgent, SqlSafeBackupAgent and MonitorOnly. The three arrays
		/// below each copy one element, so reordering this array silently swaps their meanings.
		/// </summary>
		public static readonly string[] PolicyActionType_Args = new string[] { "SqlAgent", "SqlSafeBackupAgent", "MonitorOnly" };
		public static readonly string[] PolicyActionType_SqlAgent = new string[1] { PolicyActionType_Args[0] };
		public static readonly string[] PolicyActionType_SqlSafeBackupAgent = new string[1] { PolicyActionType_Args[1] };
		public static readonly string[] PolicyActionType_Monitoronly = new string[1] { PolicyActionType_Args[2] };

		/// <summary>
		/// Schedule arguments
		/// </summary>
		public static readonly string[] Schedule_Args = new string[] { "OnDemand", "Daily", "Weekly", "Monthly" };
		public static readonly string[] Schedule_OnDemand = new string[1] { Schedule_Args[0] };
		public static readonly string[] Schedule_Daily = new string[1] { Schedule_Args[1] };
		public static readonly string[] Schedule_Weekly = new string[1] { Schedule_Args[2] };
		public static readonly string[] Schedule_Monthly = new string[1] { Schedule_Args[3] };

		/// <summary>
		/// The month-day keywords are uppercase: FIRST to FOURTH at indexes 0 to 3, LAST at 4 and
		/// LASTDAY at 5.
		/// </summary>
		public static readonly string[] MonthDay_Args = new string[] { "FIRST", "SECOND", "THIRD", "FOURTH", "LAST", "LASTDAY" };
		public static readonly string[] MonthDay_First = new string[1] { MonthDay_Args[0] };
		public static readonly string[] MonthDay_Second = new string[1] { MonthDay_Args[1] };
		public static readonly string[] MonthDay_Third = new string[1] { MonthDay_Args[2] };
		public static readonly string[] MonthDay_Fourth = new string[1] { MonthDay_Args[3] };
		public static readonly string[] MonthDay_Last = new string[1] { MonthDay_Args[4] };
		/// <summary>
		/// MonthDay_LastDay reads index 5, "LASTDAY", a separate keyword from MonthDay_Last at
		/// index 4, "LAST".
		/// </summary>
		public static readonly string[] MonthDay_LastDay = new string[1] { MonthDay_Args[5] };

		/// <summary>
		/// Day_Args holds 25 entries. Index 0 is "*"; each weekday then takes three consecutive
		/// slots (full name, three-letter, two-letter) from Sunday at 1 to Saturday at 19 to 21.
		/// The last three indexes are DAY at 22, WEEKDAY at 23 and WEEKENDDAY at 24.
		/// </summary>
		public static readonly string[] Day_Args = new string[] { "*", "Sunday", "SUN", "SU", "Monday", "MON", "MO",
		    "Tuesday", "TUE", "TU", "Wednesday", "WED", "WE", "Thursday", "THU", "TH", "Friday", "FRI", "FR",
		    "Saturday", "SAT", "SA", "DAY", "WEEKDAY", "WEEKENDDAY" };
		/// <summary>
		/// Numeric days are accepted from 1 to 31 inclusive. For example, Day_Range.IsValid(31) is
		/// true and IsValid(32) is false.
		/// </summary>
		public static readonly ValidRange Day_Range = new ValidRange(1, 31);
		public static readonly string[] Day_Every = new string[] { Day_Args[0] };
		/// <summary>
		/// Day_Monday reads indexes 4, 5 and 6, giving "Monday", "MON" and "MO". It is declared
		/// before Day_Sunday, but only the indexes decide the contents.
		/// </summary>
		public static readonly string[] Day_Monday = new string[] { Day_Args[4], Day_Args[5], Day_Args[6] };
		public static readonly string[] Day_Sunday = new string[] { Day_Args[1], Day_Args[2], Day_Args[3] };
		public static readonly string[] Day_Tuesday = new string[] { Day_Args[7], Day_Args[8], Day_Args[9] };
		public static readonly string[] Day_Wednesday = new string[] { Day_Args[10], Day_Args[11], Day_Args[12] };
		public static readonly string[] Day_Thursday = new string[] { Day_Args[13], Day_Args[14], Day_Args[15] };
		public static readonly string[] Day_Friday = new string[] { Day_Args[16], Day_Args[17], Day_Args[18] };
		public static readonly string[] Day_Saturday = new string[] { Day_Args[19], Day_Args[20], Day_Args[21] };
		/// <summary>
		/// Day_Weekday reads index 23, "WEEKDAY", and Day_Weekendday reads index 24, "WEEKENDDAY".
		/// </summary>
		public static readonly string[] Day_Weekday = new string[] { Day_Args[23] };
		public static readonly string[] Day_Weekendday = new string[] { Day_Args[24] };
		/// <summary>
		/// Day_Keyword is a separate literal "Day" and is not read from Day_Args.
		/// </summary>
		public static readonly string[] Day_Keyword = new string[] { "Day" };

		/// <summary>
		/// Frequency units accept singular and plural forms, and Frequency_Once gives the keyword
		/// "Once".
		/// </summary>
		public static readonly string[] Frequency_Minutes = new string[] { "minute", "minutes" };
		public static readonly string[] Frequency_Hours = new string[] { "hour", "hours" };
		public static readonly string[] Frequency_Once = new string[] { "Once" };

		// Location Types
		public static readonly string[] PolicyLocationType_Disk = new string[] { "Disk", "Single", "Single_File", "SingleFile", "Single File" };
		public static readonly string[] PolicyLocationType_Tape = new string[] { "Tape", "Tivoli", "TSM", "Tivoli_Storage_Manager" };
		public static readonly string[] PolicyLocationType_DiskStriped = new string[] { "DiskStriped", "Disk_Striped", "Striped", "Striped_Files", "StripedFiles", "Striped Files" };
		public static readonly string[] PolicyLocationType_DataDomain = new string[] { "Data_Domain", "DataDomain", "Domain", "Data Domain" };
		/// <summary>
		/// The Amazon S3 spellings come with and without the "Amazon" prefix, in both underscore
		/// and space forms.
		/// </summary>
		public static readonly string[] PolicyLocationType_Amazon_S3_Cloud = new string[] { "Amazon_S3_Cloud", "S3_Cloud", "Amazon S3 Cloud", "S3 Cloud" };

		/// <summary>
		/// Options that are enabled or disabled, option is
		/// - not set if arg not specified
		/// - set with default arg when set:
		/// - set with user's arg when set and specified
		/// - unset when set:
		/// </summary>
		public static readonly string[] ArgumentOption_Enabled = new string[] { "yes", "y", "on" };
		public static readonly string[] ArgumentOption_Disabled = new string[] { "no", "n", "off" };

		/// <summary>
		/// Secondary Database Initialization Type
		/// </summary>
		public static readonly string[] PolicySecondaryDbInitializationType_Args = new string[] { "none", "latest_backup", "latest backup", "create_copyonly", "create copyonly", "selection" };
		public static readonly string[] PolicySecondaryDbInitializationType_None = new string[] { PolicySecondaryDbInitializationType_Args[0] };
		/// <summary>
		/// LatestBackup copies indexes 1 to 4, so it also contains both create_copyonly spellings.
		/// Any value in the Create_copyOnly array on the next line therefore matches this array
		/// too.
		/// </summary>
		public static readonly string[] PolicySecondaryDbInitializationType_LatestBackup = new string[] { PolicySecondaryDbInitializationType_Args[1], PolicySecondaryDbInitializationType_Args[2], PolicySecondaryDbInitializationType_Args[3], PolicySecondaryDbInitializationType_Args[4] };
		public static readonly string[] PolicySecondaryDbInitializationType_LatestBackup_Create_copyOnly = new string[] { PolicySecondaryDbInitializationType_Args[3], PolicySecondaryDbInitializationType_Args[4] };
		public static readonly string[] PolicySecondaryDbInitializationType_Selection = new string[] { PolicySecondaryDbInitializationType_Args[5] };

		/// <summary>
		/// These three ranges accept 1 to 128 inclusive. PolicyName_Range below is narrower and
		/// accepts 1 to 96.
		/// </summary>
		public static readonly ValidRange PolicyDatabaseName_Range = new ValidRange(1, 128);   // Database name
		public static readonly ValidRange PolicyInstanceName_Range = new ValidRange(1, 128);	// SQL Instance name
		public static readonly ValidRange PolicyServerName_Range = new ValidRange(1, 128);   // Physical host name

		public static readonly ValidRange PolicyName_Range = new ValidRange(1, 96);

		/// <summary>
		/// Wildcard symbol for all databases.
		/// </summary>
		public static readonly string[] ObjectLevelRecovery_SelectAll = new string[] { "*" };

        /// <summary>
        /// Add database args
        /// </summary>
        public static readonly string[] AddDatabasePolicyAction_Args = new string[] { "secondary", "primary" };
        /// <summary>
        /// AddDatabasePolicyAction_Args index 0 is "secondary" and index 1 is "primary". The two
        /// arrays below depend on that order.
        /// </summary>
        public static readonly string[] AddDatabasePolicyAction_Secondary = new string[] { AddDatabasePolicyAction_Args[0] };
        public static readonly string[] AddDatabasePolicyAction_Primary = new string[] { AddDatabasePolicyAction_Args[1] };

        /// <summary>
        /// Restore to Secondary Database options
        /// </summary>
		public static readonly string[] PolicySecondaryDbRestoreLocation_SameAsBackup = new string[] { "As Backup", "AsBackup", "As_Backup" };
	}
}
