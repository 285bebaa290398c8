/*
 * Picks and builds a command-line worker from the first argument, mapping each recognized action
 * name to a concrete worker, some of them set up with a type value. A caller uses TryCreate, then
 * runs Execute with parsed arguments. Subclasses supply ShowBanner and Parser. Workers are
 * disposable, and a finalizer falls back to Dispose(false). ReportError formats a message and can
 * echo it to the console.
 */
using System;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.CommandLine
{
    internal abstract class CliWorker : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) on its first call, so later calls change nothing in this base
        /// class; volatile so a write made on the finalizer thread is visible to other threads.
        /// </summary>
        private volatile bool disposed;

        internal abstract bool ShowBanner { get; }

        internal abstract Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel.CommandLineParser Parser { get; }

        /// <summary>
        /// Finalizer path; passing false tells overrides that managed objects must not be touched
        /// here.
        /// </summary>
        ~CliWorker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only args[0] is inspected, and because the checks form an else-if chain, the first
        /// matching action wins. An empty array or an unrecognized action returns false with worker
        /// set to null, e.g. args {} gives false.
        /// </summary>
        internal static bool TryCreate(string[] args, out CliWorker worker)
        {
            if (args.Length == 0)
            {
                // No Args
                worker = null;
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.CreateAction.Name))
            {
                // The create action maps to a restore worker in Virtual mode.
                worker = new RestoreWorker(RestoreWorker.RestoreType.Virtual);
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.RemoveAction.Name))
            {
                worker = new RemoveWorker();
            }      
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.CleanupAction.Name))
            {
                worker = new CleanupWorker();
            }    
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.MapAction.Name))
            {
                worker = new MapWorker();
            }     
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.RestoreFileListOnlyAction.Name))
            {
                worker = new ListMetadataWorker(ListMetadataWorker.ListType.RestoreFileListOnly);
            }              
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.EncryptBackupPasswordAction.Name))
            {
                worker = new EncryptPasswordWorker(EncryptPasswordWorker.PasswordType.BackupPassword);
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.EncryptRestorePasswordAction.Name))
            {
                worker = new EncryptPasswordWorker(EncryptPasswordWorker.PasswordType.RestorePassword);
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.EncryptSqlPasswordAction.Name))
            {
                worker = new EncryptPasswordWorker(EncryptPasswordWorker.PasswordType.SqlPassword);
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.EncryptWindowsPasswordAction.Name))
            {
                worker = new EncryptPasswordWorker(EncryptPasswordWorker.PasswordType.WindowsPassword);
            }
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.HelpAction.Name))
            {
                worker = new HelpWorker();
            }   
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.ClusterAction.Name))
            {
                worker = new ConfigWorker(ConfigWorker.ConfigType.Cluster);
            }                
            else if (ArgumentHelper.AnyMatch(args[0], CliOption.FileInfoAction.Name))
            {
                worker = new FileInfoWorker();
            }                   
            else
            {
                worker = null;
            } 

            return (worker != null);
        }

        internal abstract CliResult Execute(CommandLineArgumentCollection args);

        #region -- Private / Protected / Internal Methods --
        /// <summary>
        /// When args is empty, format is appended verbatim, so "50% {done}" prints as-is instead of
        /// throwing FormatException; otherwise placeholders such as "{0}" are filled from args. The
        /// text reaches the console only when toConsole is true.
        /// </summary>
        protected internal void ReportError(IBackupRemotable backupAgent, OperationConfig operationConfig, bool toConsole, string format, params object[] args)
        {
            StringBuilder b = new StringBuilder();

            if (args.Length == 0)
            {
                b.Append(format);
            }
            else
            {
                b.AppendFormat(format, args);
            }

            if (toConsole)
            {
                Console.WriteLine(b);
            }
        }   
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running, since cleanup has already run with disposing set
            // to true.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!(this.disposed))
            {
                this.disposed = true;
            }
        }

        #endregion
    }
}
