/*
 * Prints header details of the data sets stored in one or more backup archive files named on the
 * command line. Execute fills a RestoreOperationConfig from the arguments, connects to the backup
 * service and asks it for the set headers of all the given files. It prints a file heading
 * whenever the archive name changes, then WriteFileInfo for each header. Any exception is caught
 * and reported as a failure that points to the system event log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal sealed class FileInfoWorker : CliWorker
    {
        internal override bool ShowBanner
        {
            get { return true; }
        }

        internal override CommandLineParser Parser
        {
            get { return CliParsers.FileInfo; }
        }

        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            CommandLineArgument actionArg = args.GetFirst(CliOption.FileInfoAction);
            RestoreOperationConfig config = new RestoreOperationConfig();
            if (actionArg == null)
            {
                // The FileInfo action option is required, since its values are the archive files
                // to inspect.
                throw new InvalidOperationException(string.Format(Resources.Exception_IncompleteArguments_1, CliOption.FileInfoAction));
            }
            OperationConfigHelper.PopulateConfig(config, actionArg, args);
            using (RemotingManager manager = new RemotingManager())
            {
                try
                {
                    IBackupRemotable agent = manager.ConnectToBackupService(config.HostName, ServicePorts.Instance.BackupServerTcpPort);
                    if (agent == null)
                    {
                        return CliResult.Error;
                    }
                    Console.WriteLine();
                    // All action values go to the agent in a single call, using the configured
                    // Windows credentials to reach the files.
                    IList<BackupSetHeaderWithArchive> results = agent.GetBackupSetMetadata(actionArg.Values, false, true,
                                                                                           config.WindowsUsername, config.WindowsPassword);

                    string lastFileWithResult = string.Empty;

                    foreach (BackupSetHeaderWithArchive header in results)
                    {
                        // The comparison ignores case. Only consecutive headers from the same
                        // archive share one heading, so a file that shows up again later gets a
                        // new heading.
                        if (string.Compare(lastFileWithResult, header.BackupArchiveFilename, true) != 0)
                        {
                            Console.WriteLine(string.Format("DataSet(s) for: {0}\n", header.BackupArchiveFilename));
                            lastFileWithResult = header.BackupArchiveFilename;
                        }
                        WriteFileInfo(header);
                    }

                    return CliResult.Success;
                }
                catch (Exception e)
                {
                    Console.WriteLine(Resources.Info_Failure);
                    // The message is trimmed and its trailing periods removed before it is put
                    // into the event-log hint.
                    Console.WriteLine(Resources.Error_ReferToSystemEventLog, e.Message.Trim().TrimEnd('.'));
                    return CliResult.Error;
                }
            }
        }

        /// <summary>
        /// Builds one block of "Name: value" lines for a header and prints it at once. Headers
        /// older than the Atlas assembly version produce an empty block, so nothing is printed for
        /// them.
        /// </summary>
        private void WriteFileInfo(BackupSetHeaderWithArchive header)
        {
            StringBuilder sb = new StringBuilder();

            if (header.AssemblyVersion >= SQLsafeVersion.Atlas)
            {
                // Uses the first SQL_CONFIG_INFO in the extended info, or null if there is none.
                // The null case is shown as MissingConfigInfo: True, with zero LSNs, version and
                // Guid.Empty below.
                SQL_CONFIG_INFO configInfo = (SQL_CONFIG_INFO)new List<ISQL_INFO>(header.SetHeader.ExtendedInfo).Find(isi => isi is SQL_CONFIG_INFO);
                // For an Atlas-version striped set the stripe-set id is shown. Any other case
                // shows the backup set GUID.
                if (header.AssemblyVersion == SQLsafeVersion.Atlas && header.NumberOfStripeChildren > 0)
                    sb.AppendFormat("MediaSetId: {0}\n", header.StripeSet);
                else
                    sb.AppendFormat("MediaSetId: {0}\n", header.SetHeader.BackupSetGuid);
                // Stripe values are stored zero-based and shown one-based. For example, 2 stripe
                // children with file number 0 print StripeFileCount: 3 and StripeSeqNo: 1.
                sb.AppendFormat("StripeFileCount: {0}\n", (header.NumberOfStripeChildren + 1));
                sb.AppendFormat("StripeSeqNo: {0}\n", (header.StripeFileNumber + 1));
                sb.AppendFormat("DataSet: {0}\n", header.SetHeader.BackupSetIndex);
                sb.AppendFormat("PasswordRequired: {0}\n", header.SetHeader.EncryptionTypeUsed != EncryptionType.None);
                sb.AppendFormat("MissingMaps: {0}\n", !header.SetHeader.MapsExist);
                sb.AppendFormat("MissingConfigInfo: {0}\n", (configInfo == null));
                sb.AppendFormat("BackupSetType: {0}\n", header.SetHeader.BackupType);
                sb.AppendFormat("Source: {0}\n", "Melretro");
                sb.AppendFormat("File: {0}\n", header.BackupArchiveFilename);
                sb.AppendFormat("Server: {0}\n", header.SetHeader.ServerInstanceName);
                sb.AppendFormat("ServerVersion: {0}\n", configInfo == null ? 0 : configInfo.ServerVersionInt);
                sb.AppendFormat("Database: {0}\n", header.SetHeader.Database);
                sb.AppendFormat("BackupStart: {0}\n", header.SetHeader.StartTime);
                sb.AppendFormat("FirstLSN: {0}\n", configInfo == null ? 0 : configInfo.FirstLsn);
                sb.AppendFormat("LastLSN: {0}\n", configInfo == null ? 0 : configInfo.LastLsn);
                sb.AppendFormat("CheckPointLSN: {0}\n", configInfo == null ? 0 : configInfo.CheckPointLsn);
                sb.AppendFormat("DifferentialBaseGUID: {0}\n", configInfo == null ? Guid.Empty : configInfo.LastFullDatabaseBackup);
                // The extra newline leaves a blank line between consecutive data sets.
                sb.AppendFormat("DifferentialBaseLSN: {0}\n\n", configInfo == null ? 0 : configInfo.DatabaseBackupLsn);
            }
            Console.Write(sb.ToString());
        }
    }
}
