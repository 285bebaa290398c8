using System;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Encapsulates a command line operation that drops a virtual database and has the service
    /// forget it.
    /// </summary>
    internal sealed class RemoveWorker : CliWorker
    {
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
                return CliParsers.Remove;
            }
        }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            CommandLineArgument removeAction = args.GetFirst(CliOption.RemoveAction);
            RestoreOperationConfig config = new RestoreOperationConfig();

            if (removeAction == null)
            {
                throw new InvalidOperationException(
                    String.Format(Resources.Exception_IncompleteArguments_1, CliOption.RemoveAction));
            }

            OperationConfigHelper.PopulateConfig(config, removeAction, args);

            using (var manager = new RemotingManager())
            {
                var backupAgent = manager.ConnectToBackupService(config.HostName, ServicePorts.Instance.BackupServerTcpPort);

                if (backupAgent == null)
                {
                    return CliResult.Error;
                }

                try
                {
                    Exception error;
                    if (!new CliSqlServerHelper(config, false).TryDropDatabase(config, out error))
                    {
                        Console.WriteLine(Resources.Info_Failure);
                        Console.WriteLine(Resources.Error_Error_1, error.Message);
                        return CliResult.Error;
                    }

                    Console.WriteLine(Resources.Info_Success);
                    return CliResult.Success;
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
