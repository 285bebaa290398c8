/*
 * Holds the fixed values a SQL Server backup service shares across its code: COM interface
 * identifiers for the virtual device interface, limits and intervals, registry and DLL names,
 * user-facing and event-log message templates, and T-SQL text that reads and rewrites backup
 * history in msdb. Every member is internal and static, so the class keeps no per-operation state
 * and needs no call order. Most members are compile-time constants whose values are copied into
 * the code that uses them, while a few are static fields computed once when the type is first
 * used. Many strings are composite format templates whose {n} placeholders must be filled by
 * String.Format-style calls with at least as many arguments as the highest index plus one, or
 * formatting throws.
 */
using System;
using System.Linq;

namespace Melretro.SQLsafe.Service.Backup
{
	/// <summary>
	/// Static class, so it is never instantiated and members are read as
	/// BackupServiceConstants.Name. Const members are copied into calling code at compile time, so
	/// a changed value reaches only code compiled against it, while the static string fields are
	/// read at run time.
	/// </summary>
	internal static class BackupServiceConstants
	{
        #region COM GUIDs

        /// <summary>
        /// Interface identifiers are kept as strings rather than Guid values so they remain
        /// compile-time constants and can appear in attribute arguments; each must match exactly
        /// the identifier of the VDI COM interface named after Guid_, or requesting that interface
        /// fails.
        /// </summary>
        internal const string Guid_IClientVirtualDevice		= "40700424-0080-11d2-851f-00c04fc21759";
		internal const string Guid_IClientVirtualDeviceSet  = "40700425-0080-11d2-851f-00c04fc21759";
		/// <summary>
		/// The "2" interface set has its own identifier, separate from the base set's, because a
		/// COM interface identifier names one fixed contract and a newer version needs a new one.
		/// </summary>
		internal const string Guid_IClientVirtualDeviceSet2	= "d0e6eb07-7a62-11d2-8573-00c04fc21759";

        #endregion

        #region Backup Agent general

        // VDI
        internal const int VdiMaxNumberVirtualDevices       = 64;
        /// <summary>
        /// Caps how many times virtual device set initialization is tried, so a failing setup gives
        /// up instead of looping without end.
        /// </summary>
        internal const int VdiInitializeMaxRetries          = 5;
        internal const int VdiMaxTimeoutForRetry            = 600000;

        // VDI - virtual device names
        internal const string VdiVirtualDeviceNameRoot = "SQLsafe";

        // Backup Service
        internal const string BackupServiceDisplayName      = "SQLsafe Backup Service";

        // PreAnanke licensing registry path
        internal const string RegistryHivePreAnankeLicensing= "IDEBT526";
        internal const int RegistryHivePreAnankeLicensingStart  = 701;
        internal const string RegistryKeyPreAnankeLicensingData = "bdata";
        internal const string RegistryHiveLicenses          = "Licenses"; // (hklm trial & full)
        internal const string RegistryKeyRepeatTrialPrevention = "808"; // (hkcu trial)
        internal const string RegistryKeyLicensedFlag       = "Licensed"; // (hklm & hkcu - same value)
        internal const string LicenseKeywordTrial           = "trial";

        // Compression DLLs
        internal const string DllName_NRV                   = "Melretro_compression1.dll";
        /// <summary>
        /// The three compression library file names; each is also spliced into its matching
        /// not-found message further down, so renaming a DLL here changes that message too.
        /// </summary>
        internal const string DllName_Zlib                  = "Melretro_compression2.dll";
        internal const string DllName_Bzip2                 = "Melretro_compression4.dll";

        // Operation tracking in histories
        internal const int CompletedOperationLifetime        = 120; // 2 minutes

		// Decompression retry
		internal const int MaxDecompressionRetries = 0;

        // Shutdown total time = ShutdownWaitForAbortedOperationsTime * ShutdownWaitForAbortedOperationsIterations
        internal const int ShutdownWaitForAbortedOperationsTime         = 5; // 5 seconds
        /// <summary>
        /// With 5 seconds per iteration and 4 iterations, the formula above bounds the shutdown
        /// wait for aborted operations at 20 seconds.
        /// </summary>
        internal const int ShutdownWaitForAbortedOperationsIterations   = 4; // 4 iterations

        // Ananke Polling
        internal const int PollManagementServerInterval     = 30; 
        internal const int AnankeVersionMajor               = 4;

        // GC Flush Runner
        internal const int GCRunnerCollectInterval = 10;

        // Status events
        internal const int    DatabaseListStatusSenderInterval = 5;
        /// <summary>
        /// The cache file name already ends with the same text as TempFileSuffix, ".tmp".
        /// </summary>
        internal const string StatusCacheFileName              = "SQLsafeStatusCache.tmp";
        internal const string TempFileSuffix                   = ".tmp";

        #endregion

        #region Backup Agent specific strings

        // Performance oriented compression controller warnings
        internal const string Warn_PIDDisabledPerfCounter = "The compression controller encountered an error while reading the CPU Usage performance counter.  This could be due to a corrupt performance counter database or permissions problems reading the counter.  The backup will continue using default compression settings, which might not be optimal.";
        /// <summary>
        /// Two warning levels: the first reports the compression controller switched off for the
        /// rest of the operation, the second reports it kept running on fail-safe settings;
        /// Error_PIDFailureGeneral below is the level at which the operation stops.
        /// </summary>
        internal const string Warn_PIDDisabledGeneral     = "Compression controller encountered an error and will be disabled for the remaining duration of the operation.  The backup will continue using default compression settings, which might not be optimal.";
        internal const string Warn_PIDFailureGeneral      = "Compression controller encountered an error but was able to continue with fail-safe settings.  See Windows Event Log for more details.";

        // Performance oriented compression controller errors
        internal const string Error_PIDFailureGeneral     = "Compression controller encountered an error that prevents the operation from continuing.";

        // Informational messages - for logging
        internal const string Info_FlushingStatusesComplete        = "Completed flushing status events to management service on {0}.";
        /// <summary>
        /// Two cancellation texts separate an operation the user cancelled directly from one
        /// cancelled because an earlier operation in the same run was cancelled or failed.
        /// </summary>
        internal const string Info_OperationAborted                = "Operation was cancelled by user.";
        internal const string Info_OperationAbortedNext            = "Operation was cancelled because a preceding operation was cancelled or did not complete successfully.";

        // "Target" (restore) security validation - Exceptions
        internal const string Info_PermissionVerify                = "Verify operation; don't need to check permissions.";
        /// <summary>
        /// Info_ texts record which rule granted access and Exception_ texts why it was refused;
        /// holding the DBCreator role covers both restoring to a new database and overwriting an
        /// existing one.
        /// </summary>
        internal const string Info_PermissionRestoreDbCreatorNew   = "User has DBCreator server role; able to restore to a new database.";
        internal const string Info_PermissionRestoreDbCreatorOverwrite = "User has DBCreator server role; able to overwrite database for restore";
        internal const string Exception_PermissionRestoreDbCreator = "User does not have DBCreator server role; not able to restore to a new database.";
        internal const string Exception_PermissionDatabaseDoesNotExist = "Database does not exist or is not accessible; cannot perform operation.";
        internal const string Info_PermissionDboOperation          = "User is the dbo; able to perform operation.";
        internal const string Info_PermissionDbOwnerOperation      = "User is a member of the db_owner role; able to perform operation.";
        /// <summary>
        /// {0} takes the database name; the text is informational only, even though it reports an
        /// owner SID that maps to no user.
        /// </summary>
        internal const string Info_PermissionDbOwnerInvalid        = "Creator of database {0} is no longer a valid user (sysdatabases.sid does not map to a user).  This message does not necessarily indicate a problem; it is for information purposes only.";
        internal const string Info_PermissionRestoreDbOwner         = "User is owner of this database; able to perform restore.";
        internal const string Exception_CouldNotValidateDbOwner    = "Could not retrieve database.Owner property.  Cannot validate owner of database.";

        // "Source" (backup) security validation - Exceptions
        internal const string Info_PermissionBackupOperator        = "User is database backup operator; able to perform backup operation";
        /// <summary>
        /// Three separate grounds allow a backup, backup operator membership or a BackupLog or
        /// BackupDatabase permission, and they share the single refusal text that follows.
        /// </summary>
        internal const string Info_PermissionBackupLog             = "User has BackupLog permission on database; able to perform backup operation";
        internal const string Info_PermissionBackupDatabase        = "User has BackupDatabase permission on database; able to perform backup operation";
        internal const string Exception_NoPermissionOperation      = "User does not have permission to perform operation on database";



        // Informational string for retries
        internal const string Warning_DecompressionRetry = "Retrying decompression of block...";

        // Prefix of messages
        internal const string ErrorMessagePrefix                   = "Server instance: {0}, Database: {1}";
        /// <summary>
        /// Extends the two-placeholder ErrorMessagePrefix with source and target objects; arguments
        /// ("SRV1", "Sales", "dbo.Orders", "dbo.Orders_r") give "Server instance: SRV1, Database:
        /// Sales, Source object: dbo.Orders, Target object: dbo.Orders_r".
        /// </summary>
        internal const string ErrorMessagePrefix_ObjectRestore     = "Server instance: {0}, Database: {1}, Source object: {2}, Target object: {3}";

        // Exceptions
        internal const string Exception_GuidsDoNotMatch            = "Could not find backup set for requested restore operation in the backup archive file {0}";
        /// <summary>
        /// {0} and {1} take the source and target servers named in the text; the object-restore
        /// variant below uses the same two-argument order.
        /// </summary>
        internal const string Exception_CannotRestoreBackupSetToPreviousSqlServer = "Cannot restore a backup set from {0} to {1}.";
        internal const string Exception_CannotRestoreOLRToPreviousSqlServer = "Cannot restore an object from {0} to {1}.";
        internal const string Exception_BackupServiceNotLicensed   = "SQL Server instance {0} is not licensed for backup using SQLsafe.";
        internal const string Exception_InvalidSQLServerOSCombo    = "This is an unsupported SQL Server/OS combination; aborting operation";
        /// <summary>
        /// {0} receives the native library's return code, printed with the default format of
        /// whatever type the caller passes.
        /// </summary>
        internal const string Exception_Compression                = "Compression error, return code {0}";  
        internal const string Exception_Decompression              = "Decompression error, return code {0}";
        /// <summary>
        /// Built by const concatenation, which the compiler folds into one literal, so the message
        /// always names the same file as DllName_NRV; the Zlib and Bzip2 texts follow the same
        /// pattern.
        /// </summary>
        internal const string Exception_NRVDllNotFound             = DllName_NRV + " not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
        internal const string Exception_ZlibDllNotFound            = DllName_Zlib + " not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
        internal const string Exception_BzipDllNotFound            = DllName_Bzip2 + " not found.  This library must be in the path accessible by the SQLsafe Backup Agent.";
        internal const string Exception_SqlCommand                 = "There was an error in the SQL command for this operation: {0}";
        internal const string Exception_BackupArchiveType_SingleDevice = "This backup archive {0} was not originally striped and thus cannot be used within a striped backup set";
        internal const string Exception_BackupArchiveType_StripeMaster = "This backup archive file {0} was the first in a multi-file striped backup and must remain the first file when specifying this striped backup set";
        internal const string Exception_BackupArchiveType_StripeChild = "This backup archive file {0} was NOT the first in a multi-file striped backup and cannot be the first file when specifying this striped backup set";
        internal const string Exception_NullOrEmpty                = "{0} cannot be null or empty.";
        internal const string Exception_MissingEncryptionPasswordBackup = "This backup set could not be created because an encryption password was not provided.";
        internal const string Exception_MissingEncryptionPasswordRestore = "This backup set is encrypted.  To restore this backup set, specify the password used to encrypt it.";
        internal const string Exception_InvalidEncryptionPassword  = "The encryption password is not correct.  To restore this backup set, the specified password must match the password used to encrypt it.";
        
        /// <summary>
        /// {0} appears twice, so one argument fills both places: 3 gives "...using 3 files and
        /// going forward always requires 3 files".
        /// </summary>
        internal const string Exception_BackupArchive_IncorrectNumberOfStripeChildren = "This backup archive was created with a striped file configuration using {0} files and going forward always requires {0} files";
        internal const string Exception_BackupArchive_StripeChildOutOfOrder = "Striped backup files must remain in the original order and this stripe file set is specified out of order.  Please change the order.";
        /// <summary>
        /// {0} is the number of files needed and {1} the number given, e.g. 4 and 3 give "Files
        /// needed: 4, files specified: 3."
        /// </summary>
        internal const string Exception_InvalidNumberBackupArchives           = "An incorrect number of files were specified for this backup set.  Files needed: {0}, files specified: {1}.";
        /// <summary>
        /// A literal # precedes the placeholder, so passing 2 yields "file #2"; the duplicate-file
        /// text below uses the same form.
        /// </summary>
        internal const string Exception_MissingBackupArchive             = "Backup archive file #{0} for this stripped backup set was not specified.  Please locate each stripe file for this backup set and try again.";
        internal const string Exception_DuplicateBackupArchive           = "Backup archive file #{0} was specified twice.  Please locate each stripe file for this backup set and try again.";
        internal const string Exception_InvalidOperationGuid             = "Could not abort the operation with GUID: {0}";

        internal const string Exception_RestoreBadEncryptionPassword     = "Could not restore encrypted database; incorrect password or corrupted data.";
        internal const string Exception_NotPrivilegedForOperation        = "User {0} is not privileged to perform this operation on this database.";
        internal const string Exception_ManagementServiceContactedInvalidRepositoryVersion = "Management Service contacted, but the SQLsafe repository version is invalid.";

        internal const string Exception_InvalidOperation                 = "This operation is not currently running or in the operation queue";
        internal const string Exception_WriteBlockSizeNotMultipleOfSectorSize = "Write block size is not a multiple of the disk volume sector size";

        internal const string Exception_CannotAppendToPre15Archive       = "This backup archive was created with a version of SQLsafe prior to 1.5.  Backup sets cannot be appended to this backup archive using this version of SQLsafe.";
        internal const string Exception_IrPre60ArchiveNotSupported       = "The backup archive {0} was created with a version of SQLsafe prior to 6.0, and cannot be used for Instant Restore.";
        internal const string Exception_DeleteArchivesDeletionFailureWithReason  = "DeleteOldArchives: Caught exception of type {0}, message = {1}";
        internal const string Exception_InvalidVirtualDeviceSet          = "No virtual device set available";
        internal const string Exception_ManagementServiceNotAvailable    = "Management service not available on {0}; caching status events locally until management service is available";
        internal const string Exception_DuplicateBackupArchiveFilenames  = "Duplicate backup archive filenames have been specified.";
        internal const string Exception_BackupSetIndexesDoNotMatch       = "Backup set indexes do not match";
        internal const string Exception_InvalidConfig                    = "Config is invalid";
        internal const string Exception_InvalidRPConfig                  = "Only full backups can be specified for Restore Policy operations.";
        /// <summary>
        /// The text states a lower bound of 1 for backup set indexes, so indexes in messages are
        /// counted from one.
        /// </summary>
        internal const string Exception_InvalidBackupSetIndex            = "The backup set index must be equal to or greater than 1.";
        internal const string Exception_InvalidDatabaseName              = "Database name is invalid";
        internal const string Exception_InvalidBackupFilename            = "Backup filename is invalid";
        internal const string Exception_InvalidOS                        = "Instant Restore is not supported on Windows 2000, Windows XP prior to SP2, or Windows 2003 prior to SP1.";
        internal const string Exception_InvalidBackupNoMap               = "Backup set {0} in file \"{1}\" does not contain backup set metadata.";
        
        /// <summary>
        /// {0} is the file name, shown inside literal quotes, and {1} the archive version that was
        /// found.
        /// </summary>
        internal const string Exception_InstantRestoreInvalidBackupVersion = "The backup file \"{0}\" is a version {1} archive, which is not supported by InstantRestore.  Version 7.0 or later archives are required.";
        internal const string Exception_CannotDisableIROperationExecuting = "SQLsafe Instant Restore cannot be disabled, while InstantRestore operations are executing.";
        internal const string Exception_InstantRestoreHasChecksums       = "The file \"{0}\" contains backup checksums, which cannot be validated by InstantRestore. Please rerun the operation using the NoChecksum option.";
        
        internal const string Exception_InvalidSqlUsername       = "Username is invalid, or the User (SQL) security model was not specified.";
        internal const string Exception_InvalidSqlPassword       = "Password is invalid, or the User (SQL) security model was not specified.";
        internal const string Exception_InvalidCompressionLevel  = "Invalid compression level";
        internal const string Exception_InvalidNumberVirtualDevices = "Invalid number of virtual devices.";
        internal const string Exception_UndoFile                 = "Undo file must be specified for standby recovery mode";
        internal const string Exception_InvalidDatabaseFiles     = "At least one database file must be specified when BackupType is File";
        internal const string Exception_NullBackupServer         = "Backup server must not be null";
        internal const string Exception_InvalidSqlServerInstanceName = "SQL server instance name cannot be empty";
        /// <summary>
        /// Reports a required order: the database name must be set before a virtual device set name
        /// can be built.
        /// </summary>
        internal const string Exception_ConstructVirtualDeviceSetName = "Database name must be set before virtual device set name can be constructed";
        internal const string Exception_PasswordSpecifiedWithoutEncryptionType = "A password cannot be specified without specifying an encryption type.";
        internal const string Exception_FilenameEmpty    = "Cannot read timestamp because filename is empty.";
        /// <summary>
        /// {0} is the directory path and {1} carries the underlying reason, appended after it.
        /// </summary>
        internal const string Exception_DirectoryDoesNotExist    = "Directory {0} does not exist and cannot be created. {1}";
        internal const string Info_ResultTextBackupLogTruncateOnly = "Truncate log for database {0} completed successfully.";
        internal const string Exception_VirtualDeviceSetConfigure = "Could not configure virtual device set.";
        internal const string Exception_DisconnectUsersNotSupported = "The disconnectusers option is not supported when restoring a database to a SQL Server 7.0 instance.";
        /// <summary>
        /// {0} names the feature that the limited edition does not support.
        /// </summary>
        internal const string Exception_LiteLimitation                = "SQLsafe Lite does not support {0}.";
        internal const string Exception_ObjectRestoreFromTapeNotSupported = "Object restore from non-disk devices is not supported.";
        internal const string Exception_ObjectRestoreToSystemDatabaseNotSupported = "Object restore to system database {0} not supported.";

        internal const string Exception_OlrObjectNotFound = "Table {0}.{1} not found in this backup set or this is not a user table.";
        internal const string Exception_OlrMetadataMissingColumns = "Metadata for table {0}.{1} in this backup set is incomplete.  Column data is not available.";
        /// <summary>
        /// The target table is always shown under the dbo schema; {0} is the table, {1} the
        /// database and {2} the instance.
        /// </summary>
        internal const string Exception_OlrTargetTableExists = "The table dbo.{0} already exists in the database {1} in the instance {2}.";
        internal const string Exception_OlrNotEnabled = "This backup set is not object recoverable.";
        internal const string Exception_NotSupportedOlrPlatform = "Object recovery is not supported for SQL Server {0}.  This backup set is not object recoverable.";
        /// <summary>
        /// Object-recoverable backup sets accept neither striped archives nor any backup type other
        /// than Full, and each case has its own text.
        /// </summary>
        internal const string Exception_OlrStripedFilesNotSupported = "Striped backup archive files are not supported for an object-recoverable backup set.";
        internal const string Exception_OlrOnlyFullBackupTypeSupported = "Only Full backups are supported for an object-recoverable backup set.";
        internal const string Info_NoUserTablesExist = "No user tables exist in this database.  Object recovery is not possible with this backup set.";

        internal const string Info_OlrAbortedUserMessage = "A problem was encountered while collecting object recovery metadata.  Object recovery is not possible with this backup set.";
        internal const string Info_OlrDisabledSystemDatabase = "Object recovery has been disabled for this backup set because the database {0} is a system database.";

        /// <summary>
        /// {0} and {1} are joined by a dot to name the table, {2} is the column and {3} its type;
        /// ColumnType_ClrUserDefined is a ready-made text that can fill {3}.
        /// </summary>
        internal const string Info_ColumnTypeNotSupported = "The table {0}.{1} is not recoverable from this backup set because the column {2} of type {3} is unsupported for object recovery.";
        internal const string ColumnType_ClrUserDefined= "CLR User-Defined";

        internal const string Info_TimestampColumnResultsInaccurate = "Data values recovered for the column {0} will not match the original table because this column is a timestamp column.  Please consult the SQLsafe documentation for more details.";
        internal const string Info_SqlVariantLimitations = "A numeric value in the SqlVariant column {0} has a precision of 28 or higher, and this value could not be recovered.  Please consult the SQLsafe documentation for more details.";
        
        /// <summary>
        /// Meant for a case where the operation still succeeded; the text ends by announcing that
        /// an exception follows, so the exception detail is expected right after it.
        /// </summary>
        internal const string Exception_RetrieveBackupHistory             = "Could not retrieve backup history, so could not send backup history status.  However, operation was still successful.  The exception follows.";
        internal const string Exception_DatabaseDoesNotExist               = "Database {0} not found in SQL Server instance {1}.";
        internal const string Exception_DatabaseNotAccessible               = "Database {0} in SQL Server instance {1} is not accessible.";
        /// <summary>
        /// Static rather than const because Environment.NewLine is read at run time and cannot
        /// appear in a constant expression; {0:x} prints an integer COM error code in lowercase
        /// hexadecimal, e.g. 255 gives ff and -1 gives ffffffff, and {1} names the SQL Server
        /// instance.
        /// </summary>
        internal static string Exception_VDIInitialize_Security =
            "Could not initialize virtual device set.  (COM error code {0:x})" + System.Environment.NewLine +
            "This is most likely due to a security problem; make sure that the SQLsafe Backup Agent service user has sysadmin privileges on the SQL Server instance {1}.";
        /// <summary>
        /// Uses the same {0:x} code formatting as the security text; the numbered steps start with
        /// a tab and every line ends with Environment.NewLine, so the text keeps its layout when
        /// written out.
        /// </summary>
        internal static string Exception_VDIInitialize_ClassNotRegistered =
            "Could not initialize virtual device set.  (COM error code {0:x})" + System.Environment.NewLine +
            "This is most likely occurring because the SQL VDI COM objects have been unregistered. To rectify this issue:" + System.Environment.NewLine +
            "\t 1. Find the file sqlvdi.dll in your SQL Server installation." + System.Environment.NewLine +
            "\t 2. Open a command-line window in this directory." + System.Environment.NewLine +
            "\t 3. Execute the following command:  regsvr32 sqlvdi.dll" + System.Environment.NewLine +
            "The SQL VDI COM objects will now be registered, and the operation can be tried again.";

        /// <summary>
        /// Environment.NewLine puts the file name and the reason on separate lines; {0} is the file
        /// and {1} the reason text.
        /// </summary>
        internal static string Exception_FileDeleteFailureWithReason
            = "Failed to delete file {0}." + System.Environment.NewLine + "Reason:{1}";
        /// <summary>
        /// {0} is the directory being searched and {1} the reason, again on a line of its own.
        /// </summary>
        internal static string Exception_DeleteArchivesEnumerateFilesFailureWithReason
            = "Could not retrieved list of files to delete in {0}." + System.Environment.NewLine + "Reason: {1}";
        internal static string Exception_FilenameCouldNotReadTimestampWithReason
            = "Could not read timestamp from filename {0}." + System.Environment.NewLine + "Reason:{1}";

        /// <summary>
        /// Ends with ": " and has no placeholder, so a reason that is already formatted, such as
        /// Info_NonPreferredReplica, is appended after it.
        /// </summary>
        internal const string Info_OperationSkipped                    = "The backup operation was skipped for the following reason: ";
        internal const string Info_NonPreferredReplica                 = "The database {0} is not the preferred replica.";
        internal const string Info_OperationSkipped_TransactionLogSimpleMode = "The database {0} has a recovery model of Simple so transaction log backups on this database are not supported by SQL Server.";
        internal const string Info_OperationSkipped_SnapshotDatabase   = "The database {0} is a database snapshot and cannot be backed up.";
        internal const string Info_OperationSkipped_DatabaseNotAccessible = "The database {0} is not accessible.";
        internal const string Info_Operation_CheckSumOption            = "Checksum error management options are not supported by the target SQL Server instance.";
        internal const string Info_OperationSkipped_CopyOnlyOption     = "Copy-only backups are not supported by the target SQL Server instance.";
        internal const string Info_OperationSkipped_ReadWriteOption    = "Read-write partial backups are not supported by the target SQL Server instance.";
        /// <summary>
        /// {0} is the database and {1} the name of the state that blocks the backup.
        /// </summary>
        internal const string Info_OperationSkipped_DatabaseBadState   = "The database {0} is in the {1} state.";
        /// <summary>
        /// {0} receives a backup type name, which begins the sentence.
        /// </summary>
        internal const string Info_OperationSkipped_InvalidBackupTypeForMaster = "{0} backups of master database are not supported by SQL Server.";
        
        /// <summary>
        /// These three texts state the archive layout rules: stripe files and mirror files are
        /// mutually exclusive, and each needs a disk storage device.
        /// </summary>
        internal const string Exception_StripesMirrorsCannotCoexist = "Stripe files and mirror files cannot be combined in a backup operation.";
        internal const string Exception_StripeFilesOnlyValidForDisk = "Striped backup archive files cannot be specified for a non-disk storage device.";
        internal const string Exception_MirrorFilesOnlyValidForDisk = "Mirror backup archive files cannot be specified for a non-disk storage device.";
        /// <summary>
        /// {0} is the file and {1} the underlying error message; the general file access text below
        /// takes the same two arguments.
        /// </summary>
        internal const string Exception_MirrorFileWriteFailure = "An error was encountered while writing to the mirror file {0}.  Error message: {1}";
        internal const string Exception_FileAccessFailure = "An error was encountered while accessing file {0}.  Error message: {1}";

        /// <summary>
        /// Stopping metadata collection on one thread makes the other threads stop as well; this
        /// text and the next describe the two sides of that.
        /// </summary>
        internal const string Exception_OlrAbortedOnAnotherThread      = "Object recovery metadata collection was suspended on another thread.  Metadata collection will be suspend on this thread as well.";
        internal const string Info_OlrIsBeingAborted                   = "An unexpected problem has been encountered while collecting object recovery metadata.  Backup operation will continue normally but metadata collection will be suspended.  Detail of error follows.";

        // Service Exceptions and Warnings
        internal const string Exception_RegistryAccessDenied = "The backup service could not save licensing information to the registry.";

        // Virtual Database Map Support Restrictions
        internal const string Info_VdbPartialBackupTypeNotSupported = "Virtual Database map generation is not supported for partial backups.";
        /// <summary>
        /// Together with the partial-backup text above, these cover the cases where no virtual
        /// database map is generated: partial backups, File backups and unsupported SQL Server
        /// versions.
        /// </summary>
        internal const string Info_VdbFileBackupTypeNotSupported = "Virtual Database map generation is not supported for File backup types.";
        internal const string Info_VdbNotSupported = "SQLsafe does not support Virtual Database map generation for this version of SQL Server.";

        // Event Log messages - these must remain unchanged because they are used by the SQLsafe installer during upgrades!
        internal const string EventLogBackupStarted_0   = "{0} backup of database {1} started at {2}";
        /// <summary>
        /// Starts with a space so it can be appended directly after EventLogBackupStarted_0; both
        /// pieces use {0} for different values, so each must be formatted on its own before the two
        /// are joined.
        /// </summary>
        internal const string EventLogBackupStarted_1   = " using backup archive file {0}";
        internal const string EventLogBackupSkipped     = "{0} backup of database {1} skipped at {2} for the following reason: ";

        internal const string EventLogRestoreStarted_0  = "{0} restore of database {1} started at {2}";
        internal const string EventLogVerifyStarted_0   = "{0} verify of database {1} started at {2}";
        internal const string EventLogInstantRestoreStarted_0  = "InstantRestore of database {0} started at {1}";
        /// <summary>
        /// Restore-side suffix with a leading space, where {0} is the backup set and {1} the
        /// archive file, appended after a restore, verify or Instant Restore start text.
        /// </summary>
        internal const string EventLogRestoreStarted_1  = " using backup set {0} in backup archive file {1}";
        /// <summary>
        /// Has no placeholders and ends with a space, so it introduces a list of striped file names
        /// appended after it.
        /// </summary>
        internal const string EventLogOperationStarted_2 = " and striped backup archive files ";

        /// <summary>
        /// Five placeholders in order: type, database, time, compression ratio and compressed size;
        /// the text of {3} and {4} depends on how the caller formats those values.
        /// </summary>
        internal const string EventLogBackupComplete    = "{0} backup of database {1} completed successfully at {2} with a compression ratio of {3} and a compressed size of {4}";
        internal const string EventLogRestoreComplete   = "{0} restore of database {1} completed successfully at {2}";
        internal const string EventLogVerifyComplete    = "{0} verify of database {1} completed successfully at {2}";
        internal const string EventLogInstantRestoreComplete  = "InstantRestore restore of database {0} completed successfully at {1}";
        
        /// <summary>
        /// Failure texts take database, time and cause, in that order, and unlike the start texts
        /// have no leading type placeholder.
        /// </summary>
        internal const string EventLogBackupError       = "Backup of database {0} failed at {1} due to {2}";
        internal const string EventLogVerifyError       = "Verify of database {0} failed at {1} due to {2}";
        internal const string EventLogRestoreError      = "Restore of database {0} failed at {1} due to {2}";
        internal const string EventLogInstantRestoreError = "InstantRestore of database {0} failed at {1} due to {2}";
        
        /// <summary>
        /// {0} is the time the service started or stopped; these texts have no other fields.
        /// </summary>
        internal const string EventLogBackupServiceStarted = "Service started at {0}";
        internal const string EventLogBackupServiceShutdown= "Service stopped at {0}";
        internal const string EventLogBackupServiceConfigPending = "Backup service configuration change is pending, and will be applied when service is idle.";

        #endregion

        #region Melretro T-SQL Script

        internal const string QueryBackupHistory = @"                               
	            -- Query the MSDB tables
	            SELECT msdb.dbo.backupset.[name], 
		            msdb.dbo.backupset.description, 
		            msdb.dbo.backupset.[user_name], 
		            software_major_version, 
		            software_minor_version,
		            time_zone, 
		            first_lsn, 
		            last_lsn, 
		            checkpoint_lsn, 
		            database_backup_lsn,
		            backup_start_date,
		            backup_finish_date,
		            [type]
	            FROM msdb.dbo.backupset WITH (NOLOCK), msdb.dbo.backupmediafamily WITH (NOLOCK)
	            WHERE msdb.dbo.backupset.media_set_id = msdb.dbo.backupmediafamily.media_set_id
		            AND msdb.dbo.backupmediafamily.physical_device_name = @physical_device_name;
            ";

        /* Special for Instant Restore.  Last checkpoint query.
         */
        internal const string QueryBackupHistory2 = @"-- Query the MSDB tables
			SELECT TOP 1 first_lsn, last_lsn, checkpoint_lsn, database_backup_lsn, backup_start_date, backup_finish_date, bs.media_set_id
			FROM msdb.dbo.backupset bs WITH (NOLOCK)
			INNER JOIN msdb.dbo.backupmediafamily bmf ON bs.media_set_id = bmf.media_set_id AND bmf.physical_device_name = @physical_device_name
			WHERE bs.type = @type
			ORDER BY backup_start_date DESC
			OPTION (MAXDOP 1)";

        /// <summary>
        /// Looks up one backup set by backup_set_uuid and returns the same LSN and date columns as
        /// the Instant Restore query plus media_set_id, the key that the media_set_id-based updates
        /// below accept.
        /// </summary>
        internal const string QueryBackupHistory3 = @"-- Query the MSDB tables
			SELECT first_lsn, last_lsn, checkpoint_lsn, database_backup_lsn, backup_start_date, backup_finish_date, bs.media_set_id
			FROM msdb.dbo.backupset bs WITH (NOLOCK)
			WHERE bs.backup_set_uuid = @backup_set_uuid;";

        /// <summary>
        /// Sets the software name, name and description on the media set that owns the given
        /// device; the scalar subquery must return at most one row, since SQL Server raises an
        /// error when an = subquery yields several, and a device with no match updates nothing.
        /// </summary>
        internal const string UpdateBackupMediaSetSoftwareName = @"UPDATE msdb.dbo.backupmediaset 
				SET software_name = @software_name, name = @name, description = @description
                WHERE media_set_id = (SELECT media_set_id FROM msdb.dbo.backupmediafamily WITH (NOLOCK) WHERE physical_device_name = @physical_device_name);";

        /* Special for Instant Restore */
        internal const string UpdateBackupMediaSetSoftwareName2 = @"UPDATE msdb.dbo.backupmediaset 
				SET software_name = @software_name, name = @name, description = @description
                WHERE media_set_id = @media_set_id;";

        /// <summary>
        /// Evaluated once, when the class is first used, from the running assembly's version, so
        /// the text changes with every build version. Version.ToString gives the dotted parts, e.g.
        /// "Melretro SQLsafe " followed by Major.Minor.Build.Revision.
        /// </summary>
        internal static string BackupMediaSetSoftwareName
            = "Melretro SQLsafe " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Renames a single media family row; matching on both the old physical name and
        /// family_sequence_number lets each stripe of a set be renamed separately, e.g. only the
        /// family with sequence 2.
        /// </summary>
        internal const string UpdateBackupMediaFamilyPhysicalDeviceName = @"UPDATE msdb.dbo.backupmediafamily 
				SET logical_device_name = @new_logical_name, physical_device_name = @new_physical_name
				WHERE physical_device_name = @old_physical_name AND family_sequence_number = @seq";

        /// <summary>
        /// Rewrites every family of one media set at once; REPLACE turns each forward slash into a
        /// backslash, so "C:/bak/db.safe" becomes "C:\bak\db.safe". In the C# verbatim string '\'
        /// is a single backslash, and T-SQL does not treat it as an escape.
        /// </summary>
        internal const string UpdateBackupMediaFamilyPhysicalDeviceName2 = @"UPDATE msdb.dbo.backupmediafamily 
				SET logical_device_name = @new_logical_name, physical_device_name = REPLACE(physical_device_name, '/', '\')
				WHERE media_set_id = @media_set_id";

        /// <summary>
        /// Same media_set_id scope as the previous statement, but sets only the logical name and
        /// leaves physical_device_name unchanged.
        /// </summary>
        internal const string UpdateBackupMediaFamilyPhysicalDeviceName2LogicalOnly = @"UPDATE msdb.dbo.backupmediafamily 
				SET logical_device_name = @new_logical_name
				WHERE media_set_id = @media_set_id";
        #endregion

        #region 64-Bit Logic

        /// <summary>
        /// Five names: SQL Server's four system databases plus distribution, the replication
        /// distribution database; the array is created once during type initialization and shared
        /// by every reader.
        /// </summary>
        internal static string[] SystemDatabaseNames
            = new string[] { "master", "msdb", "model", "tempdb", "distribution" };

        #endregion

        #region Informational Constants

        /// <summary>
        /// Regular string, so \n is a newline character that starts the text on a fresh line before
        /// the Y/N prompt; {0} is the existing file's name.
        /// </summary>
        internal const string Info_OverwriteExistingFile = "\nA file already exists with the name {0}.  Overwrite this file (Y/N)?";

        internal const string Info_ConvertCancelled = "Conversion cancelled.";

        #endregion

        #region OLR

        /// <summary>
        /// Connection pool bounds for the target database: at least 1 connection and at most 64,
        /// the same ceiling as VdiMaxNumberVirtualDevices.
        /// </summary>
        internal const int TargetDatabaseMinConnPoolSize = 1;
        internal const int TargetDatabaseMaxConnPoolSize = 64;

        internal const int OlrSqlBulkCopyTimeout = 300;
        /// <summary>
        /// The temp file, identity column and temp table all use the olr_{0} pattern, so one
        /// argument such as 7 gives olr_7.tmp for the file and olr_7 for both the column and the
        /// table.
        /// </summary>
        internal const string OlrBlobTempFile = "olr_{0}.tmp";
        internal const string OlrBlobTempIdentityColumnName = "olr_{0}";

        internal const string OlrTempTable = "olr_{0}";

        /// <summary>
        /// Six placeholders; {4} is the record count and {5:F3} shows elapsed seconds with three
        /// decimals, e.g. 2.5 becomes 2.500. Static rather than const because of
        /// Environment.NewLine.
        /// </summary>
        internal static string Info_ObjectRestoreSuccess = 
            "Table {0}.{1} was successfully restored to new object dbo.{2} in database {3}." + System.Environment.NewLine +
            "{4} records were recovered in {5:F3} seconds.";

        #endregion

        /// <summary>
        /// Declared static readonly, unlike the other NewLine-based texts, so it cannot be
        /// reassigned once the type is initialized; {0} receives the verify operation's result on
        /// its own line.
        /// </summary>
        internal static readonly string Error_BackupWithVerifyFailure =
            "VERIFY BACKUP failed for this backup.  The integrity of this backup has not been verified.  Result of the verify operation: " +
            System.Environment.NewLine + "{0}";

    }
}
