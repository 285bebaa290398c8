using System;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Encapsulates a command line operation that asks the service to create a virtual database
    /// from backup archives.
    /// </summary>
    internal sealed class RestoreWorker : CliWorker
    {
        #region Nested Types

        /// <summary>
        /// The kind of restore the worker performs.
        /// </summary>
        internal enum RestoreType
        {
            /// <summary>
            /// A virtual database mounted by the filter service.
            /// </summary>
            Virtual
        }

        #endregion

        #region Fields

        /// <summary>
        /// The kind of restore this worker performs.
        /// </summary>
        private readonly RestoreType restoreType;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreWorker"/> class.
        /// </summary>
        internal RestoreWorker(RestoreType restoreType)
        {
            this.restoreType = restoreType;
        }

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
                return CliParsers.Create;
            }
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            CommandLineArgument createAction = args.GetFirst(CliOption.CreateAction);
            OperationConfig operationConfig;

            if (createAction == null || !OperationConfigHelper.TryCreateConfig(createAction, args, out operationConfig))
            {
                throw new InvalidOperationException(
                    String.Format(Resources.Exception_IncompleteArguments_1, CliOption.CreateAction));
            }

            InstantRestoreOperationConfig config = (InstantRestoreOperationConfig)operationConfig;

            using (var manager = new RemotingManager())
            {
                Version version;
                var backupAgent = manager.ConnectToBackupService(config.HostName,
                                                                 ServicePorts.Instance.BackupServerTcpPort,
                                                                 out version);

                if (backupAgent == null)
                {
                    return CliResult.Error;
                }

                CliHelper.FixRelativePaths(config);

                Exception error;
                if (CliHelper.AssertIncompatibleAgent(createAction, args, version, out error))
                {
                    Console.WriteLine();
                    ReportError(backupAgent, config, true, error.Message);
                    return CliResult.Error;
                }

                // The instance is asked for its database facts before the service is, so a
                // server that cannot be reached stops the run here.
                CliSqlServerHelper sqlServer;
                try
                {
                    sqlServer = new CliSqlServerHelper(config, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Resources.Info_ContactingSqlServer_Failure_1, ex.Message);
                    return CliResult.Error;
                }

                if (!sqlServer.TrySetDatabaseOptions(config, args, out error) ||
                    !CliHelper.TryProcessDatabaseFileMoves(backupAgent, config, args, out error))
                {
                    ReportError(backupAgent, config, true, Resources.Error_Error_1, error.Message);
                    return CliResult.Error;
                }

                Console.WriteLine(Resources.Info_CreatingVirtualDatabase_1, config.DatabaseName);

                try
                {
                    String output;
                    OperationStatusCode statusCode;
                    Boolean success = backupAgent.Restore(config, out output, out statusCode);

                    Console.WriteLine(success ? CliHelper.GetStatusAdjectiveString(statusCode) : Resources.Info_Failure);
                    if (!String.IsNullOrEmpty(output))
                    {
                        Console.WriteLine(output.Trim());
                    }
                    return success ? CliResult.Success : CliResult.Error;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Resources.Info_Failure);
                    Console.WriteLine(Resources.Error_ReferToSystemEventLog, ex.Message.Trim().TrimEnd('.'));
                    return CliResult.Error;
                }
            }
        }

        #endregion
    }
}
