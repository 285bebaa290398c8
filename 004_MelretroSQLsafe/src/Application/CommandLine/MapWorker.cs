/*
 * Generates backup maps for a backup file from the command line by calling XBWrapper while
 * impersonating the given Windows user. Execute fills an instant-restore config from the map
 * action and its options, then checks that the backup's folder exists. Unless NoPrompt is given,
 * it also tests disk file access. It then impersonates again for the mapping call and prints
 * success or failure. The finally block undoes impersonation on every exit from the try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Security.Principal;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Service.Filter.XBlade;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal sealed class MapWorker : CliWorker
    {
        #region Fields

        private DateTime cutoff;
        private List<string> operationOutput;

        private InstantRestoreOperationConfig config;
        private IBackupRemotable agent;

        #endregion

        #region Properties

        internal override bool ShowBanner
        {
            get { return true; }
        }

        internal override CommandLineParser Parser
        {
            get { return CliParsers.Map; }
        }

        #endregion

        #region Worker Overrides

        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            // A missing map action throws before the try, so it reaches the caller instead of
            // being printed as a mapping failure.
            CommandLineArgument action = args.GetFirst(CliOption.MapAction);
            config = new InstantRestoreOperationConfig();
            WindowsImpersonationContext impContext = null;
            if ((action == null))
            {
                throw new InvalidOperationException(
                    String.Format(Resources.Exception_IncompleteArguments_1, CliOption.MapAction));
            }
            // Pass filtering options to the config object.
            OperationConfigHelper.PopulateConfig(config, action, args);

            CliHelper.FixRelativePaths(config);

            try
            {
                // NoPrompt skips the disk access test below; without it, a failed test reports
                // that test's exception message and stops.
                bool prompt = args.Contains(CliOption.NoPrompt) == false;
                // Only the backup file's folder is checked here, as the given Windows user, who
                // may be the only one that can reach a share; a missing folder is reported before
                // any access test.
                string directory = Path.GetDirectoryName(config.BackupFilename);
                // The third argument is true only when the backup path starts with a double
                // backslash; a null filename passes false.
                impContext = AuthenticationHelper.ImpersonateRemoteUser(
                    config.WindowsUsername, config.WindowsPassword, config.BackupFilename != null && config.BackupFilename.StartsWith("\\\\"));
                // For a null filename, Path.GetDirectoryName returns null and
                // Directory.Exists(null) is false, so the case is reported as a missing backup
                // location.
                bool directoryExists = Directory.Exists(directory);
                AuthenticationHelper.UndoImpersonation(ref impContext);

                if (directoryExists == false)
                {
                    ReportError(null, config, true, Resources.Error_BackupLocationDoesNotExist_1, config.BackupFilename);
                    return CliResult.Error;
                }

                Exception ex;
                if (prompt && CliHelper.TestDiskFileAccess(agent, config, false, OperationType.Restore, out ex) == false)
                {
                    ReportError(null, config, false, ex.Message);
                    return CliResult.Error;
                }

                // Impersonation is taken again for the mapping itself and held until the finally
                // block.
                impContext = AuthenticationHelper.ImpersonateRemoteUser(
                    config.WindowsUsername, config.WindowsPassword, config.BackupFilename != null && config.BackupFilename.StartsWith("\\\\"));

                Console.Write("MAPPING {0}...", config.BackupFilename);
                
                // With Trace, the XBlade service trace is written to SQLVDBCmd_XBlade.log in the
                // Log folder under the shared path before mapping starts.
                if(args.Contains(CliOption.Trace)) 
                {
                    string sqlSafeSharedPath = RegistrySettings.SharedPath;
                    string sqlSafeLogPath = System.IO.Path.Combine(sqlSafeSharedPath,"Log");
                    string sqlsafeXBladeLogfile = System.IO.Path.Combine(sqlSafeLogPath, "SQLVDBCmd_XBlade.log");
                    XBWrapper.SetServiceTracePath(sqlsafeXBladeLogfile);
                    XBWrapper.EnableServiceTrace(2);
                }
                XBWrapper.GenerateBackupMaps(config, config.WindowsUsername, config.WindowsPassword);

                Console.WriteLine(Resources.Info_Success);
                return CliResult.Success;
            }
            catch (Exception ex)
            {
                // A mapping error completes the pending "MAPPING ..." line with the failure text,
                // then prints the exception message after a blank line.
                Console.WriteLine(Resources.Info_Failure);
                Console.WriteLine();
                Console.WriteLine(ex.Message);
                return CliResult.Error;
            }

            finally
            {
                AuthenticationHelper.UndoImpersonation(ref impContext);
            }
        }

        #endregion
    }
}
