/*
 * Deletes backup archives found by the backup service, optionally searching subfolders and asking
 * for confirmation first. Execute fills a RestoreOperationConfig from the arguments and connects
 * to the service. It checks that the backup folder exists and, when prompting, that the path can
 * be reached. It then impersonates the configured Windows user for the rest of the run. The file
 * list comes from the agent, is grown by DirSearch, and is shown and deleted by the static
 * helpers. Deleted files collect in config.ExpiredArchives and are sent back to the service on
 * success or failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal sealed class DeleteWorker : CliWorker
    {
        /// <summary>
        /// Set once in Execute and reused by DirSearch, so every folder level is matched against
        /// the same moment.
        /// </summary>
        private DateTime cutoff;
        /// <summary>
        /// Shared list: the agent's first call creates it, and DirSearch appends to it. The listing
        /// and delete steps then read it.
        /// </summary>
        private List<string> operationOutput;
        private RestoreOperationConfig config;
        /// <summary>
        /// Set by Execute before DirSearch runs, because the recursive search queries the same
        /// connection.
        /// </summary>
        private IBackupRemotable agent;

        internal override bool ShowBanner
        {
            get { return true; }
        }

        internal override CommandLineParser Parser
        {
            get { return CliParsers.Delete; }
        }

        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            CommandLineArgument actionArg = args.GetFirst(CliOption.DeleteAction);
            config = new RestoreOperationConfig();
            if (actionArg == null)
            {
                // The action option is required, since PopulateConfig reads the backup path and
                // credentials from it.
                throw new InvalidOperationException(string.Format(Resources.Exception_IncompleteArguments_1, CliOption.DeleteAction));
            }
            OperationConfigHelper.PopulateConfig(config, actionArg, args);
            using (RemotingManager manager = new RemotingManager())
            {
                agent = manager.ConnectToBackupService(config.HostName, ServicePorts.Instance.BackupServerTcpPort);
                Console.WriteLine();
                if (agent == null)
                {
                    // Nothing is deleted or reported when no service connection can be made.
                    return CliResult.Error;
                }
                // Passing NoPrompt skips both the disk access test and the confirmation question,
                // so matching files are deleted at once.
                bool doPrompt = !args.Contains(CliOption.NoPrompt);

                System.Security.Principal.WindowsImpersonationContext originalIdentity = null;
                try
                {
                    string directory = Path.GetDirectoryName(config.BackupFilename);
                    // The folder is looked for as the given Windows user, who may be the only one
                    // that can reach a share.
                    originalIdentity = AuthenticationHelper.ImpersonateRemoteUser(config.WindowsUsername,
                        config.WindowsPassword, config.BackupFilename != null && config.BackupFilename.StartsWith(@"\\"));
                    bool directoryExists = Directory.Exists(directory);
                    AuthenticationHelper.UndoImpersonation(ref originalIdentity);
                    if (!directoryExists)
                    {
                        ReportError(agent, config, true, Resources.Error_BackupLocationDoesNotExist_1, config.BackupFilename);
                        return CliResult.Error;
                    }

                    // Check filesystem to see if we have access to the backup path
                    Exception fileAccessException;
                    if (doPrompt && !CliHelper.TestDiskFileAccess(agent, config, false, 
                            OperationType.None, out fileAccessException))
                    {
                        ReportError(agent, config, false, fileAccessException.Message);
                        return CliResult.Error;
                    }

                    // Impersonation for the run starts only after the access test, so the test runs
                    // under the caller's own identity and its prompt can change the user.
                    originalIdentity = AuthenticationHelper.ImpersonateRemoteUser(config.WindowsUsername,
                        config.WindowsPassword, config.BackupFilename != null && config.BackupFilename.StartsWith(@"\\"));

                    CliResult runStatus = CliResult.Success;
                    // The cutoff is the local time now minus ExpireTimePeriod. For example, a
                    // seven-day period at 10:00 gives 10:00 seven days earlier. It goes to the
                    // agent with the file pattern.
                    cutoff = DateTime.Now.Subtract(config.ExpireTimePeriod);

                    if (agent.GetDeleteList(config.BackupFilename, cutoff,
                        config.WindowsUsername, config.WindowsPassword, out operationOutput))
                    {
                        // Subfolders are searched only when the top folder produced a list,
                        // because DirSearch appends to operationOutput.
                        if (config.IncludeSubdirs)
                            DirSearch(Path.GetDirectoryName(config.BackupFilename));
                    }
                    else
                    {
                        Console.WriteLine(Resources.Info_NoResultsFound);
                        // The run goes on to the listing and delete steps, which print "no
                        // results" when the list is null or empty. It still ends with an error
                        // status.
                        runStatus = CliResult.Error;
                    }

                    if (doPrompt)
                    {
                        Console.WriteLine(@"The following backup archives will be deleted:
");
                        // Deletion only happens after a non-empty listing and a "y" answer in any
                        // case. Any other answer leaves every file in place and still returns
                        // runStatus.
                        if (ListDeleteOutput(operationOutput))
                        {
                            string response = CliHelper.PromptUser(@"
Would you like to proceed (Y or N)?");
                            if (string.Equals(response, "y", StringComparison.CurrentCultureIgnoreCase))
                            {
                                Console.WriteLine();
                                DeleteFiles(operationOutput, config);
                            }
                        }
                    }
                    else
                    {
                        DeleteFiles(operationOutput, config);
                    }

                    // Files deleted before a failure are reported here, or in the catch below when
                    // the failure throws.
                    if (config.ExpiredArchives.Count > 0)
                        CliHelper.SendDeleteArchiveStatus(agent, config.ExpiredArchives);

                    return runStatus;
                }
                catch (Exception e)
                {
                    if (config.ExpiredArchives.Count > 0)
                        CliHelper.SendDeleteArchiveStatus(agent, config.ExpiredArchives);
                    Console.WriteLine(Resources.Info_Failure);
                    Console.WriteLine(Resources.Error_ReferToSystemEventLog, e.Message.Trim().TrimEnd('.'));
                    return CliResult.Error;
                }
                finally
                {
                    // Undoes whichever impersonation is still active on every exit path, including
                    // the early returns above.
                    AuthenticationHelper.UndoImpersonation(ref originalIdentity);
                }
            }
        }

        /// <summary>
        /// Walks the folder tree depth-first below sDir, querying the agent once per subfolder with
        /// the file-name part of BackupFilename. For example, a backup path of D:\bak\x* searches
        /// D:\bak\sub\x*. Each result is appended to operationOutput. An exception stops the walk
        /// at that level and is only logged, so entries already gathered are kept.
        /// </summary>
        private void DirSearch(string sDir)
        {
            try
            {
                foreach (string directory in Directory.GetDirectories(sDir))
                {
                    string backupWildcard = Path.Combine(directory, Path.GetFileName(config.BackupFilename));
                    List<string> results;
                    if (agent.GetDeleteList(backupWildcard, cutoff,
                        config.WindowsUsername, config.WindowsPassword, out results))
                    {
                        operationOutput.AddRange(results);
                    }

                    DirSearch(directory);
                }
            }
            catch (Exception e)
            {
                Logger.DebugFormat("DirSearch: Caught exception of type {0}, message = {1}", e.GetType(), e.Message);
            }
        }

        /// <summary>
        /// Sorts the list in place, so the later deletes run in the same order as shown. At most
        /// the first 100 names are printed. Returns whether there is anything to delete.
        /// </summary>
        private static bool ListDeleteOutput(List<string> results)
        {
            if (results == null || results.Count == 0)
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
                return false;
            }

            results.Sort();
            if (results.Count > 0)
            {
                Console.WriteLine(@"  {0}", "Filename");
                Console.WriteLine(@"  {0}", @"--------------------------------------------");
                int i = 0;
                for (int f = 0; f < results.Count && i < 100; f++)
                {
                    i++;
                    Console.WriteLine(@"  {0}", results[f]);
                }
                if (i >= 100)
                {
                    // Shows the full count, because only 100 names were printed above.
                    Console.WriteLine(@"
{0} backup archives have been found to be deleted.  Only the first 100 have been listed.", results.Count);
                }
            }
            else
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
            }
            return results.Count > 0;
        }

        /// <summary>
        /// Deletes the files in order and records each success with its UTC time in
        /// config.ExpiredArchives. The first failure is logged and rethrown as an SQLsafeException
        /// naming the file. The remaining files stay untouched, and the ones already recorded are
        /// reported by Execute's catch.
        /// </summary>
        private static void DeleteFiles(List<string> results, RestoreOperationConfig config)
        {
            if (results == null || results.Count == 0)
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
                return;
            }

            for (int f = 0; f < results.Count; f++)
            {
                try
                {
                    Logger.Debug(@"DeleteOldArchives: Deleting file = " + Path.GetFileName(results[f]));
                    File.Delete(results[f]);
                    Console.WriteLine(string.Format(@"Deleted {0}", results[f]));
                    config.ExpiredArchives.Add(results[f], DateTime.UtcNow);
                }
                catch (Exception e)
                {
                    Logger.DebugFormat("DeleteFiles: Caught exception of type {0}, message = {1}", e.GetType(), e.Message);
                    throw new SQLsafeException(string.Format("Failed to delete file {0}.{2}Reason:{1}", results[f], e.Message,
                    		Environment.NewLine));
                }
            }
        }
    }
}
