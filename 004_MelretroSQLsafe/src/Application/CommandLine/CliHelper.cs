/*
 * Holds the command-line client's helper routines: console prompts, checks that backup files or
 * tape archives can be used before an operation runs, conversion of relative paths, status
 * wording, failure and deletion reports to the backup agent, agent-version feature checks, and
 * restore file move mappings. TestDiskFileAccess asks the agent, or BackupServiceHelper when no
 * agent is given, about each disk file. When access is refused, it prompts for credentials through
 * PromptUser and repeats the whole check, then writes the final credentials back into the config.
 * TryProcessDatabaseFileMoves can add move arguments to the caller's collection before reading
 * them back, so it changes both the arguments and the restore config. The two status senders drop
 * any failure from the agent call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal static class CliHelper
    {
        internal const string ApplicationName = "SQLvdb";
        internal const string ApplicationNameExt = "SQL virtual database";

        /// <summary>
        /// Read once, when the class is first initialized, from the simple name of the entry
        /// assembly, so it carries no path or file extension.
        /// </summary>
        internal static readonly string ApplicationExe = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;

        #region Helper Methods

        internal static string FormatErrorMessage(string message)
        {
            // Uses the same error resource format that TestDiskFileAccess applies when the agent's
            // test call throws, so both kinds of error read alike.
            return String.Format(Resources.Error_Error_1, message);
        }

        /// <summary>
        /// Reads a line from the console by prompting the user with the specified text.
        /// </summary>
        /// <param name="promptText">The text to display to the user.</param>
        /// <returns>The information that the user typed in response to the prompt.</returns>
        internal static string PromptUser(string promptText)
        {
            // The prompt is written without a newline, so the answer is typed on the same line.
            Console.Write(promptText);
            // ReadLine gives null at end of input, when no one is left to answer.
            return Console.ReadLine();
        }

        /// <summary>
        /// Reads a line from the console by prompting the user with the specified text.
        /// </summary>
        /// <param name="promptText">The text to display to the user.</param>
        /// <param name="passwordChar">The character to display in place of what the user types on the console.</param>
        /// <returns>The information that the user typed in response to the prompt.</returns>
        internal static string PromptUser(string promptText, char passwordChar)
        {
            // Works on the Windows console handle directly, because switching echo off needs the
            // console mode, which Console does not expose.
            IntPtr stdInHandle = NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE);

            UInt32 mode;
            // The original mode is kept so that the finally block can put back exactly what was
            // there, whatever happens while reading.
            NativeMethods.GetConsoleMode(stdInHandle, out mode);

            try
            {
                // Turn echo output off
                NativeMethods.SetConsoleMode(stdInHandle, mode & ~(NativeMethods.ENABLE_LINE_INPUT | NativeMethods.ENABLE_ECHO_INPUT));

                // The prompt is written only after echo is off, so nothing typed after it appears
                // as plain text.
                Console.Write(promptText);

                StringBuilder password = new StringBuilder();

                // With line input cleared, Console.Read hands back each key as it is pressed
                // rather than after Enter, so one mask character can be echoed per key.
                while (true)
                {
                    // A carriage return or the end of input (-1) ends the password. Backspace is
                    // stored as a character like any other.
                    int key = Console.Read();

                    if (key == '\r' || key == -1)
                    {
                        break;
                    }
                    else
                    {
                        password.Append((char)key);

                        // One mask character per stored character. TestDiskFileAccess passes a
                        // space, so the screen shows only blanks.
                        Console.Write(passwordChar);
                    }
                }

                // The Enter key was consumed without echo, so this moves the cursor past the
                // masked line.
                Console.WriteLine();

                return password.ToString();
            }
            finally
            {
                // Runs on every exit path, including an exception from Console.Read, so later
                // prompts echo normally again.
                NativeMethods.SetConsoleMode(stdInHandle, mode);
            }
        }

        internal static bool TestDiskFileAccess(IBackupRemotable backupAgent, OperationConfig config,
            out Exception exception)
        {
            // Passes forceDiskCheck as false, so only configs whose storage is disk get the
            // per-file test.
            return TestDiskFileAccess(backupAgent, config, false, out exception);
        }

        internal static bool TestDiskFileAccess(IBackupRemotable backupAgent, OperationConfig config,
            bool forceDiskCheck, out Exception exception)
        {
            // Tests as the config's own operation type. The full overload below lets a caller test
            // the same files as a different operation.
            return TestDiskFileAccess(backupAgent, config, forceDiskCheck, config.OperationType, out exception);
        }

        // Note: backupAgent is allowed to be null in the disk mode.
        internal static bool TestDiskFileAccess(IBackupRemotable backupAgent, OperationConfig config,
            bool forceDiskCheck, OperationType operationType, out Exception exception)
        {
            // Returns true when the operation may go ahead. It returns false, with exception set
            // and the message written to the console, when it may not. Disk storage, or any
            // storage when forceDiskCheck is set, tests every backup file; tape checks only
            // whether the archive already exists.
            ArgumentHelper.AssertNotNull(config, "config");

            // Cleared first, so every true return leaves exception null.
            exception = null;

            // forceDiskCheck sends even a tape config down the disk path, and the tape branch is
            // then skipped.
            if (config.StorageType == StorageDevice.Disk || forceDiskCheck)
            {
                // The primary file is first and the striped files follow in order; i + 1 is the
                // stripe number the macro uses, e.g. the second striped file is stripe 3 of 3.
                List<string> backupFilenames = new List<string>();
                backupFilenames.Add(config.BackupFilename);
                backupFilenames.AddRange(config.StripedBackupFiles);

                // Credentials start from the config and may be replaced by prompting. They are
                // saved back only after every file passes.
                string username = config.WindowsUsername;
                string password = config.WindowsPassword;

                #region Loop

                // When new credentials are entered, i is set back to -1, so the list is tested
                // from the start. The loop therefore ends only when every file passes in one run
                // under the same credentials, or when a check returns false.
                for (int i = 0; i < backupFilenames.Count; i++)
                {
                    string backupFilename = backupFilenames[i];
                    bool requireAuthentication = false;
                    // Used only in messages, to name the refused account when no username was
                    // supplied.
                    string currentUserName = string.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName);

                    TestFileAccessResult accessResult;

                    try
                    {
                        // A null agent is accepted only on this disk path: the test then runs here
                        // through BackupServiceHelper with the same arguments the agent would get.
                        if (backupAgent != null)
                        {
                            accessResult = backupAgent.TestFileAccess(operationType, backupFilename, StorageDevice.Disk,
                                username, password, 1, string.Empty, string.Empty);
                        }
                        else
                        {
                            accessResult = BackupServiceHelper.TestFileAccess(operationType, backupFilename,
                                 StorageDevice.Disk, username, password, 1, string.Empty, string.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure of the test call itself ends the whole check at once, without
                        // a prompt. The original exception is kept as the inner exception.
                        exception = new InvalidOperationException(String.Format(Resources.Error_Error_1, ex.Message), ex);
                        Console.WriteLine();
                        Console.WriteLine(exception.Message);
                        return false;
                    }

                    // Missing, unnamed, too long and in-use files end the check with false.
                    // Refused access and failed authentication set requireAuthentication and lead
                    // to a credential prompt. Any other result leaves the flag false and moves on
                    // to the next file.
                    if (accessResult == TestFileAccessResult.FileNotFound)
                    {
                        // The message shows the name with the macro applied for this stripe, while
                        // the exception's FileName keeps the raw name.
                        exception = new FileNotFoundException(
                            String.Format(Resources.Error_FileNotFound_1, config.ApplyFilenameMacro(backupFilename, i + 1, backupFilenames.Count)), backupFilename);
                        Console.WriteLine();
                        Console.WriteLine(exception.Message);
                        return false;
                    }
                    else if (accessResult == TestFileAccessResult.FileNotSpecified)
                    {
                        exception = new InvalidOperationException(
                            String.Format(Resources.Error_FileNotValid_1, backupFilename));
                        Console.WriteLine();
                        Console.WriteLine(exception.Message);
                        return false;
                    }
                    else if (accessResult == TestFileAccessResult.UnauthorizedAccess)
                    {
                        Console.WriteLine();
                        // This WriteLine overload fills the resource's placeholders with the
                        // refused account and the file name.
                        Console.WriteLine(Resources.Error_UserInsufficentRights_2,
                           username ?? currentUserName, backupFilename);

                        requireAuthentication = true;
                    }
                    else if (accessResult == TestFileAccessResult.SecurityError)
                    {
                        Console.WriteLine();
                        Console.WriteLine(Resources.Error_UserCouldNotAuthenticate_1, username ?? currentUserName);

                        requireAuthentication = true;
                    }
                    else if (accessResult == TestFileAccessResult.PathTooLong)
                    {
                        exception = new PathTooLongException(String.Format(Resources.Error_PathTooLong, backupFilename));
                        Console.WriteLine();
                        Console.WriteLine(exception.Message);
                        return false;
                    }
                    else if (accessResult == TestFileAccessResult.FileInUse)
                    {
                        exception = new IOException(String.Format(Resources.Error_FileInUse, backupFilename));
                        Console.WriteLine();
                        Console.WriteLine(exception.Message);
                        return false;
                    }
                    
                    if (requireAuthentication)
                    {
                        Console.WriteLine();
                        // Names the file that failed before asking for the account to retry with.
                        Console.WriteLine(Resources.Info_AuthenticationRequiredToAccessFile_1, backupFilename);

                        // PromptUser returns null only when input has ended.
                        string answer = PromptUser(Resources.Prompt_Username);

                        // At the end of input no new credentials can come, so the check fails
                        // instead of asking again.
                        if (answer == null)
                        {
                            exception = new UnauthorizedAccessException(
                                String.Format(Resources.Error_UserInsufficentRights_2, username ?? currentUserName, backupFilename));
                            return false;
                        }
                        username = answer;

                        // A username of only blanks, e.g. three spaces, clears both username and
                        // password. The retry then passes no credentials, and messages fall back
                        // to currentUserName.
                        if (username.Trim().Length == 0)
                        {
                            username = null;
                            password = null;
                        }
                        else
                        {
                            // The password is read with spaces as the mask, so nothing typed is
                            // visible.
                            password = PromptUser(Resources.Prompt_Password, ' ');
                        }

                        i = -1; // Will be incremented at the beginning of the next iteration to restart at 0.
                    }
                }

                #endregion

                // Reached only after a full pass with no failure, so the saved pair is the one
                // every file was last tested with, possibly null and null.
                config.WindowsUsername = username;
                config.WindowsPassword = password;

                return true;
            }
            else if (config.StorageType == StorageDevice.Tape)
            {
                // Tape tests go only through the agent, so here the agent must not be null.
                ArgumentHelper.AssertNotNull(backupAgent, "backupAgent");

                // We should allow configure if there is a chance the backup is deleting.  We don't pass enough to the tape
                //  test access call to really verify if the configure operation will delete, so we will be lenient.  
                if (operationType == OperationType.Backup)
                {
                    // Any Backup operation reaching this line must carry a BackupOperationConfig,
                    // or the cast throws InvalidCastException.
                    BackupOperationConfig backupOpConfig = (BackupOperationConfig)config;

                    // With deletion of old archives requested, the existence check is skipped and
                    // true is returned, without asking the user.
                    if (backupOpConfig.DeleteOldArchives)
                    {
                        return true;
                    }
                }

                try
                {
                    // An existing archive is accepted without a question for every operation but
                    // Backup. A missing archive is accepted for all of them.
                    if (backupAgent.TestFileExistsOnTape(config.StorageConfigOptions))
                    {
                        if (operationType == OperationType.Backup)
                        {
                            Console.WriteLine();
                            Console.WriteLine(Resources.Prompt_ArchiveAlreadyExistsOverwrite);

                            // Reads a single character and compares it, ignoring case, with the
                            // affirmative response text. Any other answer, including end of input,
                            // counts as a refusal.
                            bool overwrite = string.Compare(new string((char)Console.Read(), 1), Resources.Response_ArchiveAlreadyExists_Affirmative, true) == 0;

                            if (!overwrite)
                            {
                                exception = new InvalidOperationException(Resources.Exception_UserChoseToNotOverwrite);
                            }

                            // True lets the backup overwrite; false comes with the exception that
                            // says the user declined.
                            return overwrite;
                        }
                    }

                    return true;
                }
                catch (ProviderException ex)
                {
                    // Only ProviderException becomes a false result; other exceptions from the
                    // tape calls reach the caller.
                    Console.WriteLine();

                    exception = new InvalidOperationException(String.Format(Resources.Error_Error_1, ex.Message));
                    Console.WriteLine(exception.Message);

                    return false;
                }
            }
            else
            {
                // A storage type other than disk or tape throws instead of returning false, unless
                // forceDiskCheck already sent it down the disk path.
                throw new InvalidOperationException(
                    String.Format(Resources.Exception_InvalidValue_1, "StorageType"));
            }
        }

        internal static string GetHostName(string sqlServerName)
        {
            // Returns the trimmed text before the first backslash, e.g. "SRV01 \INST" gives
            // "SRV01". A name without a backslash comes back whole and untrimmed.
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            int instanceSeparatorIndex = sqlServerName.IndexOf('\\');

            string machineName = instanceSeparatorIndex > -1 ? sqlServerName.Substring(0, instanceSeparatorIndex).Trim() : sqlServerName;

            return machineName;
        }

        internal static string FixRelativePath(string path)
        {
            try
            {
                // Resolves a relative path against the process's current directory at call time,
                // e.g. "bak\db.bak" with current directory C:\work gives C:\work\bak\db.bak. For a
                // null path, Path.Combine throws, so null comes back through the catch.
                return Path.IsPathRooted(path) ? path : Path.Combine(Environment.CurrentDirectory, path);
            }
            catch (Exception)
            {
                // The path is invalid and cannot be fixed, so let downstream processing catch it.
                return path;
            }
        }

        internal static void FixRelativePaths(IList<string> paths)
        {
            // Entries are replaced in place in the caller's list; rooted entries stay as they are.
            for (int i = 0; i < paths.Count; i++)
            {
                try
                {
                    if (!Path.IsPathRooted(paths[i]))
                    {
                        paths[i] = Path.Combine(Environment.CurrentDirectory, paths[i]);
                    }
                }
                catch (Exception)
                {
                    // This path is invalid and cannot be fixed, so let downstream processing catch it.
                    //  We continue to go through the list just in case there is a valid path.
                }
            }
        }

        internal static void FixRelativePaths(OperationConfig config)
        {
            // Changes the config in place: the primary file, the striped files and, for backup
            // configs only, the mirror files.
            config.BackupFilename = FixRelativePath(config.BackupFilename);
            FixRelativePaths(config.StripedBackupFiles);

            if (config is BackupOperationConfig)
            {
                FixRelativePaths((config as BackupOperationConfig).MirrorBackupFiles);
            }
        }

        internal static string GetStatusAdjectiveString(OperationStatusCode statusCode)
        {
            // Several codes share one word: None and Queued read as queued, and Error and
            // Cancelled read as failure. Any code not listed here reads as success.
            switch (statusCode)
            {
                case OperationStatusCode.None:
                case OperationStatusCode.Queued:
                    return Resources.Info_Queued;
                case OperationStatusCode.Error:
                case OperationStatusCode.Cancelled:
                    return Resources.Info_Failure;
                case OperationStatusCode.Skipped:
                    return Resources.Info_Skipped;
                case OperationStatusCode.SuccessWithWarning:
                    return Resources.Info_SuccessWithWarning;
                default:
                    return Resources.Info_Success;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Some version of SQLsafe may not support sending back failure status.")]
        internal static void SendFailureStatus(IBackupRemotable backupAgent, OperationConfig operationConfig,
            string errorMessage)
        {
            // Reports an operation that never ran as a failed one by sending a start record and an
            // end record. Server, instance and database details that were never read are sent as
            // zero or empty.
            ArgumentHelper.AssertNotNull(backupAgent, "backupAgent");
            ArgumentHelper.AssertNotNull(operationConfig, "operationConfig");
            ArgumentHelper.AssertNotNullOrEmpty(errorMessage, "errorMessage");

            StartOperationStatus startStatus = new StartOperationStatus();

            #region Start Status

            // This one GUID links the start and end records; the backup set below gets a separate
            // new GUID.
            Guid operationGuid = Guid.NewGuid();

            // Both timestamps are UTC and taken moments apart, since nothing ran in between.
            startStatus.StartTime = DateTime.UtcNow;

            startStatus.ServerName = operationConfig.HostName;
            startStatus.ServerOS = string.Empty;
            startStatus.ServerNumCPUs = 0;
            startStatus.ServerMemoryAmount = 0;

            startStatus.InstanceName = operationConfig.InstanceName;
            startStatus.InstanceSecurityMode = operationConfig.SecurityModel;
            startStatus.InstanceState = 0;
            startStatus.InstanceVersion = string.Empty;

            startStatus.DatabaseName = operationConfig.DatabaseName;
            startStatus.DatabaseSize = 0;
            startStatus.DatabaseOwner = string.Empty;
            startStatus.DatabaseState = 0;

            foreach (DatabaseFile file in operationConfig.DatabaseFiles)
            {
                // Each config file is rebuilt as a new DatabaseFile from its names and type, so
                // the status list holds its own objects rather than the config's.
                string logicalFilegroup = null, logicalFilename = null, physicalFilename = null, movePhysicalFilename = null;

                if (file.LogicalFilegroup != null)
                {
                    logicalFilegroup = file.LogicalFilegroup;
                }
                if (file.LogicalFilename != null)
                {
                    logicalFilename = file.LogicalFilename;
                }
                if (file.PhysicalFilename != null)
                {
                    physicalFilename = file.PhysicalFilename;
                }
                if (file.MovePhysicalFilename != null)
                {
                    movePhysicalFilename = file.MovePhysicalFilename;
                }

                DatabaseFile dbFile = new DatabaseFile(logicalFilegroup, logicalFilename, physicalFilename,
                    movePhysicalFilename, file.Type);

                startStatus.DatabaseFiles.Add(dbFile);
            }

            // The reported name is the disk file name or, for tape, the high-level and low-level
            // options joined by a backslash. Any other storage type leaves it unset.
            if (operationConfig.StorageType == StorageDevice.Disk)
            {
                startStatus.BackupFilename = operationConfig.BackupFilename;
            }
            else if (operationConfig.StorageType == StorageDevice.Tape)
            {
                startStatus.BackupFilename = operationConfig.StorageConfigOptions[TSMOption.HighLevel] + "\\" +
                    operationConfig.StorageConfigOptions[TSMOption.LowLevel];
            }

            foreach (string file in operationConfig.StripedBackupFiles)
            {
                startStatus.StripedBackupFiles.Add(file);
            }
            // Mirror files exist only on backup configs, so other operation types report none.
            if (operationConfig is BackupOperationConfig)
            {
                startStatus.MirroredBackupFiles.AddRange((operationConfig as BackupOperationConfig).MirrorBackupFiles);
            }

            startStatus.BackupSetGuid = Guid.NewGuid();
            startStatus.BackupType = operationConfig.BackupType;
            startStatus.BackupSetName = string.Empty;
            startStatus.BackupSetDescription = string.Empty;
            // No archive was written, so the set is reported as set 1 with no name, compression or
            // encryption.
            startStatus.BackupSetIndex = 1;

            startStatus.OperationGuid = operationGuid;
            startStatus.CompressionLevelUsed = CompressionLevel.None;
            startStatus.EncryptionTypeUsed = EncryptionType.None;
            startStatus.Storage = operationConfig.StorageType;
            startStatus.StorageOptions = operationConfig.StorageConfigOptionsString;
            startStatus.OperationType = operationConfig.OperationType;
            startStatus.OperationUsername = string.Empty;
            // OperationConfig is sent as null, while the script produced by the config is sent
            // below.
            startStatus.OperationConfig = null;

            startStatus.UtcOffset = TimeHelper.GetUtcOffsetHours();

            startStatus.PolicyGuid = operationConfig.PolicyGuid;

            startStatus.Script = operationConfig.GetScript();

            #endregion

            EndOperationStatus endStatus = new EndOperationStatus();
            
            #region End Status

            endStatus.PolicyGuid = operationConfig.PolicyGuid;

            endStatus.MailTo.AddRange(operationConfig.MailTo);

            // The code is Error whatever went wrong; the reason shows only through errorMessage.
            endStatus.StatusCode = OperationStatusCode.Error;

            endStatus.OperationGuid = operationGuid;
            endStatus.EndTime = DateTime.UtcNow;

            endStatus.ResultText = errorMessage;

            #endregion

            try
            {
                // Start and end go in a single call, start first, matching the order of a real
                // operation.
                backupAgent.ReceiveStatus(new OperationStatus[] { startStatus, endStatus });
            }
            catch (Exception)
            {
                // We do not want to bubble this exception as it is not really critical if the product did not get the status.
                // The front end will see the job failure based on the exit code.
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Some version of SQLsafe may not support sending back deletion status.")]
        internal static void SendDeleteArchiveStatus(IBackupRemotable backupAgent, Dictionary<String, DateTime> expiredArchives)
        {
            ArgumentHelper.AssertNotNull(backupAgent, "backupAgent");
            ArgumentHelper.AssertNotNull(expiredArchives, "expiredArchives");

            // Copies each archive name with its date into one status record. Keys come from a
            // dictionary, so no name repeats; an empty dictionary still sends a record with no
            // entries.
            DeleteBackupArchivesStatus deleteStatus = new DeleteBackupArchivesStatus();

            foreach(KeyValuePair<String, DateTime> expiredArchive in expiredArchives)
            {
                deleteStatus.DeletedArchives.Add(expiredArchive.Key, expiredArchive.Value);
            }

            try
            {
                // As with the failure status, an error from the agent is dropped and the method
                // returns normally.
                backupAgent.ReceiveStatus(deleteStatus);
            }
            catch (Exception)
            {
                // Not a critical failure
            }
        }

        private static bool NewCompatibilityException(Version agentVersion, string featureDescription, out Exception error)
        {
            error = new Exception(string.Format("SQLsafe version {0} does not support {1}.", agentVersion,
                featureDescription));

            return true;
        }

        /// <summary>
        /// Pairs the parsed arguments with the agent's version, so that a series of feature checks
        /// can run against the same pair.
        /// </summary>
        internal sealed class CompatibilityTest
        {
            private CommandLineArgument actionArg;
            private CommandLineArgumentCollection args;
            private Version agentVersion;

            public CompatibilityTest(CommandLineArgumentCollection args, Version agentVersion)
            {
                this.args = args;
                this.agentVersion = agentVersion;
            }

            internal bool IsFeatureNotSupported(ProductFeature feature, string featureDescription,
                out Exception error, CommandLineArgumentToken featureArg, params CommandLineArgumentToken[] triggerArgs)
            {
                // Reports a problem only when the agent's version lacks the feature and featureArg
                // was given. With no trigger arguments that alone is enough; otherwise at least
                // one trigger must also be present. For example, the striped grooming check needs
                // Delete together with BackupFile or AdditionalBackupFile.
                if (!SQLsafeVersion.IsFeatureSupported(feature, agentVersion) && args.Contains(featureArg))
                {
                    if (triggerArgs.Length > 0)
                    {
                        foreach (CommandLineArgumentToken trigger in triggerArgs)
                        {
                            if (args.Contains(trigger))
                            {
                                error = new Exception(string.Format("SQLsafe version {0} does not support {1}.",
                                agentVersion, featureDescription));
                                return true;
                            }
                        }
                    }
                    else
                    {
                        error = new Exception(string.Format("SQLsafe version {0} does not support {1}.",
                        agentVersion, featureDescription));
                        return true;
                    }
                }

                // Reached whenever no problem is reported, including an unsupported feature whose
                // trigger arguments are all absent.
                error = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true, with error set, at the first requested option that the agent's version
        /// cannot handle. General options are checked first, then options for the backup action or
        /// the restore actions. A false result with error null means no incompatibility was found.
        /// </summary>
        internal static bool AssertIncompatibleAgent(CommandLineArgument actionArg, CommandLineArgumentCollection args, 
            Version agentVersion, out Exception error)
        {
            CompatibilityTest test = new CompatibilityTest(args, agentVersion);

            if (test.IsFeatureNotSupported(ProductFeature.Notifications, "alerting",
                out error, CliOption.MailTo))
            {
                return true;
            }
            if (test.IsFeatureNotSupported(ProductFeature.BackupNetworkRetry, "network retry",
                out error, CliOption.RetryWrites))
            {
                return true;
            }

            if (test.IsFeatureNotSupported(ProductFeature.RestoreNetworkRetry, "network retry",
                out error, CliOption.RetryReads))
            {
                return true;
            }
            // Backup-only options are checked only when the action argument's name matches the
            // backup action.
            if (CliOption.BackupAction.IsMatch(actionArg.Name))
            {
                if (test.IsFeatureNotSupported(ProductFeature.AncillaryFileGrooming, 
                    "grooming of mirror backup archives", out error, CliOption.DeleteMirror))
                {
                    return true;
                }
                if (test.IsFeatureNotSupported(ProductFeature.AncillaryFileGrooming,
                    "grooming of striped backup archives", out error, CliOption.Delete, CliOption.BackupFile, CliOption.AdditionalBackupFile))
                {
                    return true;
                }
                if (test.IsFeatureNotSupported(ProductFeature.Mirroring,
                    "mirroring backup archives", out error, CliOption.MirrorFile))
                {
                    return true;
                }

                if (test.IsFeatureNotSupported(ProductFeature.VirtualDatabase_,
                    "SQL virtual database metadata generation", out error, CliOption.VDB))
                {
                    return true;
                }
                if (test.IsFeatureNotSupported(ProductFeature.BackupLogWithStandyOrNoRecovery,
                    "recovery mode option for log backups", out error, CliOption.RecoveryMode))
                {
                    return true;
                }
            }

            // Restore and restore-last share the same set of restore option checks.
            if (CliOption.RestoreAction.IsMatch(actionArg.Name) || CliOption.RestoreLastAction.IsMatch(actionArg.Name))
            {
                if (test.IsFeatureNotSupported(ProductFeature.KeepReplicationSettings,
                    "the keep replication option for restores", out error, CliOption.KeepReplication))
                {
                    return true;
                }

                if (test.IsFeatureNotSupported(ProductFeature.InstantRestore,
                    "Instant Restore", out error, CliOption.Instant))
                {
                    return true;
                }

                if (test.IsFeatureNotSupported(ProductFeature.VirtualDatabase, 
                    "Virtual Database", out error, CliOption.Virtual))
                {
                    return true;
                }
            }

            // Here the action itself is the feature argument, so using the instant restore action
            // at all fails against an agent without InstantRestore.
            if (CliOption.InstantRestoreAction.IsMatch(actionArg.Name) &&
                test.IsFeatureNotSupported(ProductFeature.InstantRestore, 
                "Instant Restore", out error, CliOption.InstantRestoreAction))
            {
                return true;
            }

            error = null;
            return false;
        }

        /// <summary>
        /// Hacky method for processing database file moves and constructing appropriate metadata if needed for users. If
        /// it's a create operation, and users haven't specified any move file operations, default file locations/names will
        /// be created based on the database name.
        /// </summary>
        internal static bool TryProcessDatabaseFileMoves(IBackupRemotable backupAgent, CommonRestoreOperationConfig restoreConfig, 
            CommandLineArgumentCollection args, out Exception error)
        {
            // Returns false with error set rather than throwing. Files given a move target are
            // added to restoreConfig.DatabaseFiles, each at most once, and the file objects from
            // the backup headers are changed in place.
            CommandLineArgumentCollection moveArgs = args.GetAll(CliOption.Move);

            // If we don't have any move args and this is a create operation
            if (moveArgs.Count == 0 && args.GetFirst(CliOption.CreateAction.Name) != null)
            {
                // The create action's first value is taken as the new database's name and used to
                // build every generated file name.
                string restoredDbName = args.GetFirst(CliOption.CreateAction.Name).Values[0];

                // All generated targets go into the default move location read from the registry.
                string defaultFileDir = RegistrySettings.DefaultMoveLocation;

                // Build the database file move operations ourselves
                IList<BackupSetHeader> backupSetHeaders;

                // Get from disk or tape
                if (restoreConfig.StorageType == StorageDevice.Disk)
                {
                    backupSetHeaders = backupAgent.GetBackupSetMetadata(restoreConfig.BackupFilename, /* NOTE: Required so we can determine number of backup sets. */true,
                        restoreConfig.WindowsUsername, restoreConfig.WindowsPassword);
                }
                else // Tape
                {
                    // Tape yields just one header, built from the restore config.
                    backupSetHeaders = new BackupSetHeader[] { BackupSetHelper.GetMetadataFromTape(restoreConfig) };
                }

                // If the requested set is missing, nothing is added. The move list then stays
                // empty, the block below is skipped and the method returns true. When the set
                // exists, the files of every returned header get a move argument.
                if (backupSetHeaders.Count >= restoreConfig.BackupSetIndex)
                {
                    // Loop through each database file
                    foreach (BackupSetHeader bsh in backupSetHeaders)
                    {
                        foreach (DatabaseFile file in bsh.DatabaseFiles)
                        {
                            string newFilePath = String.Empty;

                            // Other files, such as secondary data files, keep their logical name
                            // and extension after the database name, so each gets a path of its
                            // own. Several .mdf files all map to the same name.
                            if (file.PhysicalFilename.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                            {
                                newFilePath = Path.Combine(defaultFileDir, String.Format("{0}.mdf", restoredDbName));
                            }
                            else if (file.PhysicalFilename.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase))
                            {
                                newFilePath = Path.Combine(defaultFileDir, String.Format("{0}_log.ldf", restoredDbName));
                            }
                            else
                            {
                                // E.g. for database Sales, a file named x.mdf becomes Sales.mdf,
                                // y.ldf becomes Sales_log.ldf, and z.ndf with logical name Archive
                                // becomes Sales_Archive.ndf, each in the default directory.
                                newFilePath = Path.Combine(defaultFileDir, String.Format("{0}_{1}{2}", restoredDbName, file.LogicalFilename, Path.GetExtension(file.PhysicalFilename)));
                            }

                            // Built with the logical name as the value and the new path as the
                            // second value. This is the shape the move handling below reads
                            // through arg.Value and arg.Values[1].
                            CommandLineArgument fileMoveArg =
                                new CommandLineArgument(CliOption.Move, file.LogicalFilename, newFilePath);

                            // Add it for later processing
                            args.Add(fileMoveArg);
                        }
                    }
                }

                // Re-get the move args
                moveArgs = args.GetAll(CliOption.Move);
            }

            // Handles user-given and generated moves alike. The headers are fetched again here
            // rather than reused from the block above.
            if (moveArgs.Count > 0)
            {
                try
                {
                    IList<BackupSetHeader> backupSetHeaders;

                    // Get from disk or tape
                    if (restoreConfig.StorageType == StorageDevice.Disk)
                    {
                        backupSetHeaders = backupAgent.GetBackupSetMetadata(restoreConfig.BackupFilename, /* NOTE: Required so we can determine number of backup sets. */true, 
                            restoreConfig.WindowsUsername, restoreConfig.WindowsPassword);
                    }
                    else // Tape
                    {
                        backupSetHeaders = new BackupSetHeader[] { BackupSetHelper.GetMetadataFromTape(restoreConfig) };
                    }

                    // BackupSetIndex is one-based: an index of 3 needs at least three headers and
                    // selects backupSetHeaders[2].
                    if (backupSetHeaders.Count < restoreConfig.BackupSetIndex)
                    {
                        error = new InvalidOperationException(
                            String.Format(Resources.Exception_InvalidBackupSetIndex_1, backupSetHeaders.Count));

                        return false;
                    }

                    // The selected set goes first. Macro moves look only at entry 0, while moves
                    // by logical name search every collected header in order.
                    List<BackupSetHeader> allBackupSetHeaders = new List<BackupSetHeader>();

                    // Figure out which backup file the logical file names are being mapped for based on index
                    allBackupSetHeaders.Add(backupSetHeaders[restoreConfig.BackupSetIndex - 1]);

                    if (restoreConfig.IsInstantRestoreOperation)
                    {
                        // Instant restore adds one header for each additional media set, chosen by
                        // that set's own one-based index. These headers are always read from disk
                        // through the agent.
                        foreach (IMediaSetInfo mediaSetInfo in ((InstantRestoreOperationConfig)restoreConfig).AdditionalMediaSets)
                        {
                            MediaSetInfo mediaSetInfoObj = (MediaSetInfo)mediaSetInfo;

                            backupSetHeaders = backupAgent.GetBackupSetMetadata(mediaSetInfoObj.BackupFilename, /* NOTE: Required so we can determine number of backup sets. */true,
                                restoreConfig.WindowsUsername, restoreConfig.WindowsPassword);

                            if (backupSetHeaders.Count < mediaSetInfoObj.BackupSetIndex)
                            {
                                error = new InvalidOperationException(
                                    String.Format(Resources.Exception_InvalidBackupSetIndex_1, backupSetHeaders.Count));

                                return false;
                            }

                            // Figure out which backup file the logical file names are being mapped for based on index
                            allBackupSetHeaders.Add(backupSetHeaders[mediaSetInfoObj.BackupSetIndex - 1]);
                        }
                    }
                    // ProcessAll hands each move argument to this delegate. An exception thrown
                    // inside it ends processing and is caught below.
                    moveArgs.ProcessAll(CliOption.Move, delegate(CommandLineArgument arg)
                    {
                        DatabaseFileType moveByType = DatabaseFileType.Unknown;
                        bool isMoveByAll = false;

                        // The value is tested against the all, data and log macros in that order.
                        // Anything else is taken as a logical file name.
                        if (ArgumentHelper.AnyMatch(CliOption.Move_AllMacro, arg.Value))
                        {
                            isMoveByAll = true;
                        }
                        else if (ArgumentHelper.AnyMatch(CliOption.Move_DataMacro, arg.Value))
                        {
                            moveByType = DatabaseFileType.Data;
                        }
                        else if (ArgumentHelper.AnyMatch(CliOption.Move_LogMacro, arg.Value))
                        {
                            moveByType = DatabaseFileType.Log;
                        }

                        // File moves by macro
                        if (moveByType != DatabaseFileType.Unknown || isMoveByAll)
                        {
                            // Performance Note: A dictionary will have better find performance
                            Dictionary<string, int> defaultFileTracker = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

                            // Sanitize the database name
                            string dbName = restoreConfig.DatabaseName;

                            // Kind of ugly but seems very rare in practice

                            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                            {
                                // Every character not allowed in a file name becomes a space, e.g.
                                // "A/B" becomes "A B", so the generated names are legal.
                                dbName = dbName.Replace(invalidChar, ' ');
                            }

                            // Names are counted case-insensitively per macro argument. The first
                            // file with a given name keeps the plain name; later ones get _2, _3
                            // and so on inserted right after the database name.
                            foreach (DatabaseFile file in allBackupSetHeaders[0].DatabaseFiles)
                            {
                                // Move all or moving file type matching appropriately
                                if (file.Type == moveByType || isMoveByAll)
                                {
                                    string fileExtension = Path.GetExtension(file.PhysicalFilename);

                                    StringBuilder newFilename = new StringBuilder(dbName);
                                    // Marks the end of the database name, the place where a
                                    // counter is inserted.
                                    int insertIndex = newFilename.Length;

                                    // Only data and log files get a suffix. Other types keep just
                                    // the database name and their original extension.
                                    switch (file.Type)
                                    {
                                        case DatabaseFileType.Data:
                                            newFilename.Append("_data");
                                            break;
                                        case DatabaseFileType.Log:
                                            newFilename.Append("_log");
                                            break;
                                    }

                                    newFilename.Append(fileExtension);

                                    string compareFilename = newFilename.ToString();

                                    // E.g. database Sales with two .ndf data files: the first
                                    // becomes Sales_data.ndf. The second finds that name, its
                                    // count rises to 2, and the inserts make it Sales_2_data.ndf.
                                    if (defaultFileTracker.ContainsKey(compareFilename))
                                    {
                                        // Increment numeric and insert
                                        newFilename.Insert(insertIndex, defaultFileTracker[compareFilename] += 1);
                                        // Inserted second at the same index, so the underscore
                                        // lands in front of the number.
                                        newFilename.Insert(insertIndex, '_');
                                    }
                                    else
                                    {
                                        defaultFileTracker.Add(compareFilename, 1);
                                    }

                                    // For macro moves the second value is a directory and the file
                                    // name is generated. For moves by name below, it is the full
                                    // target path.
                                    file.MovePhysicalFilename = Path.Combine(arg.Values[1], newFilename.ToString());

                                    // The header's file gets its new target before this check, so
                                    // the target is set even when the file is already listed or is
                                    // skipped below.
                                    if (!((restoreConfig)).DatabaseFiles.Contains(file))
                                    {
                                        switch (allBackupSetHeaders[0].BackupType)
                                        {
                                            case BackupType.Full:
                                            case BackupType.Differential:

                                                // For full and differential sets, a file that
                                                // IsNewDatabaseFile rejects is not added, and
                                                // continue moves straight on to the header's next
                                                // file.
                                                if (!allBackupSetHeaders[0].IsNewDatabaseFile(file))
                                                {
                                                    continue;
                                                }

                                                ((restoreConfig)).DatabaseFiles.Add(file);
                                                break;
                                            case BackupType.Log:
                                            case BackupType.DifferentialTransaction:
                                            // For log and any other backup type, every file
                                            // matching the macro is added.
                                            default:

                                                ((restoreConfig)).DatabaseFiles.Add(file);
                                                break;
                                        }
                                    }
                                }
                            }

                            // Leaves only the delegate, so ProcessAll goes on with the next move
                            // argument.
                            return;
                        }
                        else
                        {
                            DatabaseFile databaseFileMatch = null;

                            foreach (BackupSetHeader bsh in allBackupSetHeaders)
                            {
                                foreach (DatabaseFile file in bsh.DatabaseFiles)
                                {
                                    // The first file whose logical name matches wins. The selected
                                    // set is searched first, then each additional media set.
                                    if (ArgumentHelper.AnyMatch(file.LogicalFilename, arg.Value))
                                    {
                                        databaseFileMatch = file;
                                        break;
                                    }
                                    // For SQL 2000, value agent picks could contain sysft_ prefix that needs to be removed to 
                                    // provide expected results.
                                    else if(ArgumentHelper.AnyMatch(file.LogicalFilename, arg.Value.Replace("sysft_", String.Empty)))
                                    {
                                        // After a match with the prefix removed, the file takes
                                        // the argument's value, prefix included, as its logical
                                        // name.
                                        databaseFileMatch = file;

                                        // Need to update with actual logical file name to get the expected actceptance behavior
                                        databaseFileMatch.LogicalFilename = arg.Value;

                                        break;
                                    }
                                }

                                // Stops the outer search too, once any header has produced a
                                // match.
                                if (databaseFileMatch != null)
                                {
                                    break;
                                }
                            }

                            if (databaseFileMatch == null)
                            {
                                // Thrown inside the delegate and returned as error by the outer
                                // catch, so one unknown name ends all move processing. Moves
                                // applied before it stay applied.
                                throw new InvalidOperationException(
                                    String.Format(Resources.Exception_NoMatchingLogicalDatabaseFile_1, arg.Value));
                            }

                            // The second value is used as the complete target path for this single
                            // file.
                            databaseFileMatch.MovePhysicalFilename = arg.Values[1];

                            if (!((restoreConfig)).DatabaseFiles.Contains(databaseFileMatch))
                            {
                                ((restoreConfig)).DatabaseFiles.Add(databaseFileMatch);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Covers agent failures as well as errors from the delegate. DatabaseFiles may
                    // already hold files added before the failure.
                    error = ex;
                    return false;
                }
            }

            (restoreConfig).DatabaseFiles.TrimExcess();

            // Also reached when there were no move arguments at all, leaving the config's file
            // list as it was apart from trimming.
            error = null;
            return true;
        }

        #endregion Helper Methods
    }
}
