/*
 * Runs the cleanup command against the backup agent: Execute requires a cleanup action, fills a
 * RestoreOperationConfig from the arguments, connects through a RemotingManager, refuses agents
 * whose version cannot serve the action, and then asks the agent to clean up, printing success or
 * failure and the agent's output. The private helpers walk a directory tree collecting old
 * archives into the shared fields, list them sorted with a cap of 100, and delete them one by one.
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
    /// <summary>
    /// Encapsulates a command line operation that queries the service to clean up old mounts.
    /// </summary>
    internal sealed class CleanupWorker : CliWorker
    {
        #region Fields

        /// <summary>
        /// The cutoff date for archives to delete.
        /// </summary>
        private DateTime cutoff;

        /// <summary>
        /// The collected list of archives to delete.
        /// </summary>
        private List<String> operationOutput;

        /// <summary>
        /// The operation configuration.
        /// </summary>
        private RestoreOperationConfig config;

        /// <summary>
        /// The backup agent.
        /// </summary>
        private IBackupRemotable agent;

        #endregion

        #region CliWorker Members

        /// <summary>
        /// Gets a value indicating whether the CLI banner should be shown by the program startup routine.
        /// </summary>
        internal override Boolean ShowBanner { get { return true; } }

        /// <summary>
        /// Gets the command line argument parser this worker object uses.
        /// </summary>
        internal override CommandLineParser Parser
        {
            get
            {
                return CliParsers.Cleanup;
            }
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            // The cleanup action option is required; without it the method throws before any
            // connection is made.
            CommandLineArgument cleanupAction = args.GetFirst(CliOption.CleanupAction);
            config = new RestoreOperationConfig();

            if (cleanupAction == null)
            {
                throw new InvalidOperationException(
                    String.Format(Resources.Exception_IncompleteArguments_1, CliOption.CleanupAction));
            }

            // The config must be filled before connecting, because the connection below reads
            // config.HostName.
            OperationConfigHelper.PopulateConfig(config, cleanupAction, args);

            // Disposing the manager unregisters the client remoting channel once no other manager
            // is active.
            using (var manager = new RemotingManager())
            {
                Version version;
                var backupAgent = manager.ConnectToBackupService(config.HostName,
                                                                 ServicePorts.Instance.BackupServerTcpPort,
                                                                 out version);

                // A failed connection has already printed its own failure message, so only the
                // error code is returned here.
                if (backupAgent == null)
                {
                    return CliResult.Error;
                }

                // Relative paths are resolved only after a successful connection, ahead of the
                // version check and the remote call.
                CliHelper.FixRelativePaths(config);

                Exception incompatibleError;
                // A true result means this agent version cannot serve the action, so the error is
                // reported through ReportError and no cleanup runs.
                if (CliHelper.AssertIncompatibleAgent(cleanupAction, args, version, out incompatibleError))
                {
                    Console.WriteLine();
                    ReportError(backupAgent, config, true, incompatibleError.Message);
                    return CliResult.Error;
                }

                // The checked config is wrapped with the same backup set index, and this wrapped
                // object is what the agent receives.
                config = new InstantRestoreOperationConfig(true, config, config.BackupSetIndex);

                try
                {
                    String cmdOutput;
                    CliResult result = CliResult.Success;
                    // When the agent returns false, the result is CliResult.Error, but its output
                    // is still printed below.
                    if (backupAgent.Cleanup(config, out cmdOutput))
                    {
                        Console.WriteLine(Resources.Info_Success);
                    }
                    else
                    {
                        Console.WriteLine(Resources.Info_Failure);
                        result = CliResult.Error;
                    }

                    Console.WriteLine(cmdOutput.Trim());
                    return result;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Resources.Info_Failure);
                    // Any exception, whether remote or local, is shown as a failure with its
                    // message trimmed of whitespace and any trailing period.
                    Console.WriteLine(Resources.Error_ReferToSystemEventLog, ex.Message.Trim().TrimEnd('.'));
                    return CliResult.Error;
                }
            }
        }

        /// <summary>
        /// Recursively visits each subdirectory below sDir, but never sDir itself. For each one it
        /// asks the agent for the archives older than cutoff at the path built from that
        /// subdirectory and the backup file's name, and appends them to operationOutput. For
        /// example, C:\B\X with a backup file of D:\old\db.bak is queried as C:\B\X\db.bak.
        /// </summary>
        private void DirSearch(string sDir)
        {
            try
            {
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    var directoryPath = Path.Combine(d, Path.GetFileName(config.BackupFilename));
                    List<string> result;

                    if (agent.GetDeleteList(directoryPath, cutoff, config.WindowsUsername, config.WindowsPassword, out result))
                    {
                        operationOutput.AddRange(result);
                    }

                    DirSearch(d);
                }
            }
            catch (Exception ex)
            {
                // A failure while listing or querying stops the loop at this level only, and
                // results already appended are kept.
                Logger.DebugFormat("DirSearch: Caught exception of type {0}, message = {1}", ex.GetType(), ex.Message);
            }
        }

        /// <summary>
        /// Prints the sorted list, at most 100 entries, and returns whether anything was found;
        /// with 250 results, the first 100 in sorted order are printed, followed by a note giving
        /// the total of 250.
        /// </summary>
        private static bool ListDeleteOutput(List<String> results)
        {
            if (results == null || results.Count == 0)
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
                return false;
            }

            results.Sort();

            if (results.Count > 0)
            {
                Console.WriteLine("  {0}", "Filename");
                Console.WriteLine("  {0}", "--------------------------------------------");
            
                int i = 0;
                for (int pos = 0; pos < results.Count && i < 100; pos++)
                {
                    i++;
                    Console.WriteLine("  {0}", results[pos]);
                }

                if (i >= 100)
                    Console.WriteLine("\n{0} backup archives have been found to be deleted.  Only the first 100 have been listed.", results.Count);
            }
            else
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
            }

            return results.Count > 0;
        }

        /// <summary>
        /// Deletes each listed file in order and records each deletion in config.ExpiredArchives
        /// with the current UTC time. The first failure throws a SQLsafeException naming that file,
        /// so earlier files stay deleted and recorded while later ones are left untouched.
        /// </summary>
        private static void DeleteFiles(List<String> results, RestoreOperationConfig config)
        {
            if (results == null || results.Count == 0)
            {
                Console.WriteLine(Resources.Info_NoResultsFound);
                return;
            }

            for (int pos = 0; pos < results.Count; pos++)
            {
                try
                {
                    Logger.Debug("DeleteOldArchives: Deleting file = " + Path.GetFileName(results[pos]));
                    File.Delete(results[pos]);
                    Console.WriteLine(string.Format("Deleted {0}", results[pos]));
                    config.ExpiredArchives.Add(results[pos], DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    Logger.DebugFormat("DeleteFiles: Caught exception of type {0}, message = {1}", ex.GetType(), ex.Message);
                    throw new SQLsafeException(
                        String.Format("Failed to delete file {0}." + Environment.NewLine + "Reason:{1}", results[pos],ex.Message));
                }
            }
        }

        #endregion
    }
}
