/*
 * Installs, upgrades, removes or checks a set of backup extended stored procedures on the SQL
 * Server instances of one host. Each public operation builds a fresh InstallSettings and passes an
 * ordered array of task methods to ExecuteTasks. The tasks share that settings object: earlier
 * tasks fill the instance list, local path and remote paths that later tasks read. An instance
 * that cannot be reached, has an unreadable version or has no known location is dropped from the
 * list, with a warning in Messages, rather than failing the whole run. When SQL Server rejects a
 * login, the SqlAuthRequest event lets a handler supply new credentials, and the step is retried
 * with them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Works against the host in HostName through the base class's wmi helper and an admin-share
    /// path for file copies. Per-instance results are reported through Messages rather than
    /// exceptions.
    /// </summary>
    public sealed class XspInstaller : InstallerBase
    {
        /// <summary>
        /// Base file name shared by every DLL variant below. The installed copy is always named
        /// FILE_XSP_DLL, whichever variant was the source.
        /// </summary>
        private const string FILE_XSP_BASE = "SQLsafe_ExtendedStoredProc";
        private const string FILE_XSP_DLL = FILE_XSP_BASE + ".dll";
        /// <summary>
        /// Source file used only for major version 7 on an x86 processor, as chosen by
        /// GetXspDllName.
        /// </summary>
        private const string FILE_XSP_DLL_70 = FILE_XSP_BASE + "70.dll";
        /// <summary>
        /// Same name as the target FILE_XSP_DLL, so for x86 the source and destination file names
        /// match.
        /// </summary>
        private const string FILE_XSP_DLL_X86 = FILE_XSP_BASE + ".dll";
        private const string FILE_XSP_DLL_X64 = FILE_XSP_BASE + "-x64.dll";
        private const string FILE_XSP_DLL_IA64 = FILE_XSP_BASE + "-ia64.dll";

        /// <summary>
        /// {0} is filled with the DLL name without extension, giving "DBCC
        /// SQLsafe_ExtendedStoredProc (free)", which asks SQL Server to unload that DLL so the file
        /// on disk can be replaced or deleted.
        /// </summary>
        private const string TSQL_UNLOAD_XSP = "DBCC {0} (free)";

        /// <summary>
        /// Drops the named procedure from master only if it exists there as an extended procedure,
        /// so running it for a procedure that is not registered does nothing rather than failing.
        /// </summary>
        private const string TSQL_UNREGISTER_XSP =
            "use master if exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_dropextendedproc '{0}'";
        /// <summary>
        /// The procedures handled as one set: the verification treats the set as installed only
        /// when every name exists, and CopyAndInstallXsp drops and registers each name in this
        /// order.
        /// </summary>
        private static readonly string[] TSQL_XSP_NAMES = new[]
            {
                "xp_ss_backup",
                "xp_ss_restore",
                "xp_ss_verify",
                "xp_ss_list",
                "xp_ss_listfiles",
                "xp_ss_objectrestore",
                "xp_ss_objectlist",
                "xp_ss_browse",
                "xp_ss_extract",
                "xp_ss_restoreheaderonly",
                "xp_ss_restorefilelistonly",
                "xp_ss_expire",
                "xp_ss_delete",
                "xp_ss_restorelast",
                "xp_ss_instantrestore",
                "xp_ss_vdboperation",
            };
        /// <summary>
        /// Registers {0} against the DLL file name {1} only when it is not already an extended
        /// procedure. {1} is the bare file name, matching the copy placed in the instance's BINN
        /// folder.
        /// </summary>
        private const string TSQL_REGISTER_XSP =
            "use master if not exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_addextendedproc '{0}', '{1}'";

        /// <summary>
        /// Credential given to every InstanceInfo created by this installer. It starts as
        /// integrated security and is replaced by the setter or by an accepted SqlAuthRequest.
        /// </summary>
        private SqlServerAuthToken sqlAuthToken;
        /// <summary>
        /// Warnings from the last public operation. The install task's worker threads add to it as
        /// well as the calling thread.
        /// </summary>
        private readonly List<string> messages;

        /// <summary>
        /// Creates an instance of the <see cref="XspInstaller"/> class.
        /// </summary>
        /// <param name="hostName">Host name of the target host.</param>
        public XspInstaller(string hostName) : base(hostName)
        {
            // Default credential: integrated security with empty user and password.
            this.sqlAuthToken = new SqlServerAuthToken(string.Empty, string.Empty, SecurityModel.Integrated);
            this.messages = new List<string>();
        }

        /// <summary>
        /// Gets or sets the SQL Server authentication credential.
        /// </summary>
        public SqlServerAuthToken SqlAuthToken
        {
            get
            {
                return this.sqlAuthToken;
            }
            set
            {
                // Null is refused here, so a caller cannot clear the credential through this
                // property.
                if (value == null)
                {
                    throw new ArgumentNullException("SqlAuthToken");
                }
                this.sqlAuthToken = value;
            }
        }

        /// <summary>
        /// Gets a list containing the most-recent set of warning messages from the last operation.
        /// </summary>
        public IList<string> Messages
        {
            get
            {
                return this.messages;
            }
        }

        /// <summary>
        /// Occurs when authentication to SQL Server is needed to proceed.
        /// </summary>
        public event EventHandler<InstallerSqlAuthRequestEventArgs> SqlAuthRequest;

        ///<summary>
        /// Invokes the <see cref="SqlAuthRequest"/> event. 
        ///</summary>
        ///<param name="instanceName">Name of the instance.</param>
        ///<param name="token">The authentication token.</param>
        ///<param name="newToken">If the request to obtain a new token is successful, the new authentication token.</param>
        ///<returns>True if a new SQL authentication token is available, otherwise false.</returns>
        private bool OnSqlAuthRequest(string instanceName, SqlServerAuthToken token,
                                      out SqlServerAuthToken newToken)
        {
            // Both arguments are checked before any handler runs.
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(token, "token");

            // With no subscribers the method returns false with a null token, so callers treat the
            // login failure as final.
            if (this.SqlAuthRequest != null)
            {
                InstallerSqlAuthRequestEventArgs args = new InstallerSqlAuthRequestEventArgs(instanceName, token);
                this.SqlAuthRequest(this, args);

                // Only an accepted request replaces the installer-wide credential, so instances
                // created afterwards start with the new token.
                if (!args.Cancel)
                {
                    this.sqlAuthToken = args.NewAuthToken;
                }
                // The handler's token is passed back even when the request was cancelled; the
                // return value alone tells whether to use it.
                newToken = args.NewAuthToken;

                return !args.Cancel;
            }

            newToken = null;
            return false;
        }

        ///<summary>
        /// Installs or upgrades Backup Agent Extended Stored Procedures on all SQL Server instances.
        ///</summary>
        ///<exception cref="InvalidOperationException">Thrown when the operation is not successful.</exception>
        public override void Install()
        {
            // Warnings from any earlier operation are discarded first.
            messages.Clear();

            InstallSettings settings = new InstallSettings();

            // Order matters: the agent check and local source come first, enumeration fills the
            // empty instance list, verification prunes unreachable instances and reads versions,
            // location lookup sets BINN paths, and only then does the install step copy and
            // register.
            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    DetectBackupServiceTask,
                    DetectLocalDllLocationTask,
                    EnumerateSqlServerInstancesTask,
                    VerifySqlServerInstancesTask,
                    DetectRemoteDllLocationTask,
                    InstallXspToInstancesTask
                };

            Exception error;
            // Any task failure is wrapped with the host name; per-instance problems do not reach
            // here because the tasks turn them into Messages.
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}", HostName,
                                  error.Message), error);
            }
        }

        /// <summary>
        /// Uninstalls Backup Agent Extended Stored Procedures from all SQL Server instances.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown when the operation is not successful.</exception>
        public void Uninstall()
        {
            messages.Clear();

            InstallSettings settings = new InstallSettings();
            // DropOnly makes the install task delete the DLL and drop the procedures instead of
            // copying and registering.
            settings.DropOnly = true;

            // No backup agent check here, so removal does not need the agent to be present.
            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    DetectLocalDllLocationTask,
                    EnumerateSqlServerInstancesTask,
                    VerifySqlServerInstancesTask,
                    DetectRemoteDllLocationTask,
                    InstallXspToInstancesTask
                };

            Exception error;
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}", HostName,
                                  error.Message), error);
            }
        }

        ///<summary>
        /// Installs or upgrades Backup Agent Extended Stored Procedures on a specific SQL Server instance.
        ///</summary>
        ///<param name="sqlServerName">SQL instance.</param>
        ///<exception cref="InvalidOperationException">Thrown when the operation is not successful.</exception>
        public void Install(string sqlServerName)
        {
            messages.Clear();

            InstallSettings settings = new InstallSettings();

            // A single instance is queued against master with the current credential. Enumeration
            // is left out, and it would do nothing anyway because the list is not empty.
            settings.Instances.Add(new InstanceInfo(new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"), sqlAuthToken)));

            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    DetectBackupServiceTask,
                    DetectLocalDllLocationTask,
                    VerifySqlServerInstancesTask,
                    DetectRemoteDllLocationTask,
                    InstallXspToInstancesTask
                };

            Exception error;
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}", HostName,
                                  error.Message), error);
            }
        }

        ///<summary>
        /// Uninstalls Backup Agent Extended Stored Procedures on a specific SQL Server instance.
        ///</summary>
        ///<param name="sqlServerName">SQL instance.</param>
        ///<exception cref="InvalidOperationException">Thrown when the operation is not successful.</exception>
        public void Uninstall(string sqlServerName)
        {
            messages.Clear();

            InstallSettings settings = new InstallSettings();
            settings.DropOnly = true;
            // Targets one instance only; the same drop sequence as Uninstall() follows without
            // enumeration.
            settings.Instances.Add(new InstanceInfo(new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"), sqlAuthToken)));

            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    DetectLocalDllLocationTask,
                    VerifySqlServerInstancesTask,
                    DetectRemoteDllLocationTask,
                    InstallXspToInstancesTask
                };

            Exception error;
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}", HostName,
                                  error.Message), error);
            }
        }

        ///<summary>
        /// Determines whether Backup Agent Extended Stored Procedures are installed on a SQL Server instance.
        ///</summary>
        ///<param name="sqlServerName">SQL instance.</param>
        ///<returns>
        /// 	<c>true</c> if the extended stored procs are installed; otherwise, <c>false</c>.
        ///</returns>
        ///<exception cref="InvalidOperationException">Thrown when the target instance cannot be reached.</exception>
        public bool IsInstalled(string sqlServerName)
        {
            messages.Clear();

            InstallSettings settings = new InstallSettings();

            settings.Instances.Add(new InstanceInfo(new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"), sqlAuthToken)));

            // Only verification runs. It sets XspInstalled or, if the instance cannot be verified,
            // removes it and records a message.
            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    VerifySqlServerInstancesTask
                };

            Exception error;
            // ExecuteTasks fails only if the task itself throws; an unreachable instance is pruned
            // instead and reported as false below.
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}", HostName, error.Message), error);
            }

            // An empty list means verification removed the instance, for example because its
            // version could not be read, so the answer is false.
            if (settings.Instances.Count > 0)
            {
                return settings.Instances[0].XspInstalled;
            }
            return false;
        }

        ///<summary>
        /// Determines whether the Backup Agent Extended Stored Procedures installed on a SQL Server instance can be upgraded.
        ///</summary>
        ///<param name="sqlServerName">SQL instance.</param>
        ///<returns>
        /// 	<c>true</c> if the extended stored procs can be upgraded; otherwise, <c>false</c>.
        ///</returns>
        public bool IsUpgradable(string sqlServerName)
        {
            // Convenience overload that discards the installed version.
            Version installedVersion;
            return IsUpgradable(sqlServerName, out installedVersion);
        }


        ///<summary>
        /// Determines whether the Backup Agent Extended Stored Procedures installed on a SQL Server instance can be upgraded.
        ///</summary>
        ///<param name="sqlServerName">SQL instance.</param>
        ///<param name="installedVersion">If non-null, the current version of the installed Backup Agent extended stored procedures.</param>
        ///<returns>
        /// 	<c>true</c> if the extended stored procs can be upgraded; otherwise, <c>false</c>.
        ///</returns>
        public bool IsUpgradable(string sqlServerName, out Version installedVersion)
        {
            messages.Clear();

            InstallSettings settings = new InstallSettings();

            SqlServerDatabaseToken token = new SqlServerDatabaseToken(sqlServerName, "master");
            // The local reference is kept so its DllVersion can be read even if a task removes the
            // instance from the list.
            InstanceInfo instanceInfo = new InstanceInfo(new SqlServerConnectionInfo(token, sqlAuthToken));
            settings.Instances.Add(instanceInfo);

            // Verification supplies the SqlServerVersion needed to choose the local DLL variant,
            // and location lookup supplies the BINN path, before both versions are compared.
            InstallTask<InstallSettings>[] installTasks = new InstallTask<InstallSettings>[]
                {
                    DetectLocalDllLocationTask,
                    VerifySqlServerInstancesTask,
                    DetectRemoteDllLocationTask,
                    DetectRemoteDllVersionTask,
                    DetectRemoteDllUpgradeabilityTask
                };

            Exception error;
            if (!ExecuteTasks(settings, installTasks, out error))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}", HostName, error.Message), error);
            }

            // A missing version is reported as 0.0 rather than null.
            installedVersion = instanceInfo.DllVersion ?? new Version(0, 0);

            if (settings.Instances.Count > 0)
            {
                // False when the instance was pruned, when no remote DLL version was found, or
                // when the remote version is not lower.
                return settings.Instances[0].DllUpgradable;
            }
            return false;
        }

        /// <summary>
        /// State for one instance, filled in step by step: XspInstalled and SqlServerVersion by
        /// verification, both DLL paths by the location task, and DllVersion and DllUpgradable by
        /// the two version tasks.
        /// </summary>
        private sealed class InstanceInfo
        {
            public bool XspInstalled = false;
            public readonly SqlServerConnectionInfo ConnectionInfo;
            public SqlServerVersion SqlServerVersion;
            public string DllTargetLocalPath;
            public string DllTargetRemotePath;
            public Version DllVersion;
            public bool DllUpgradable;

            public InstanceInfo(SqlServerConnectionInfo connectionInfo)
            {
                this.ConnectionInfo = connectionInfo;
            }

            public bool IsDefaultInstance
            {
                get
                {
                    // True when SqlServerHelper.GetInstanceName yields an empty name. That selects
                    // the MSSQLServer registry layout instead of the per-instance key in
                    // DetectRemoteDllLocationTask.
                    return this.ConnectionInfo != null && SqlServerHelper.GetInstanceName(this.ConnectionInfo.InstanceName) == string.Empty;
                }
            }
        }

        /// <summary>
        /// Runs on its own worker thread for one instance. It unloads the DLL, copies or deletes
        /// the file through the admin share, then drops and, unless DropOnly, re-registers every
        /// procedure. Each failure it handles ends this instance's work with a message; other
        /// exceptions reach the thread delegate.
        /// </summary>
        private void CopyAndInstallXsp(InstallSettings settings, int instanceIndex)
        {
            InstanceInfo instanceInfo = settings.Instances[instanceIndex];
            using (SqlConnection connection = SqlServerHelper.OpenConnection(instanceInfo.ConnectionInfo))
            {
                string message;
                // The folder is checked by its local path on the host through wmi, while the
                // message and the copy use the UNC form of the same folder.
                if (!wmi.DirectoryExists(HostName, instanceInfo.DllTargetLocalPath))
                {
                    message = string.Format("The installation of {0} appears to be damaged, the folder '{1}' does not exist.", instanceInfo.ConnectionInfo.InstanceName, instanceInfo.DllTargetRemotePath);
                    messages.Add(message);
                    Logger.Debug(message);
                    return;
                }

                try
                {
                    // The DLL is unloaded before the file step, because a loaded DLL can block the
                    // copy or delete. A failure here is only logged and the file step is still
                    // attempted.
                    string tsql = string.Format(TSQL_UNLOAD_XSP, Path.GetFileNameWithoutExtension(FILE_XSP_DLL));
                    SqlServerHelper.ExecuteNonQuery(connection, tsql);
                }
                catch (Exception error)
                {
                    Logger.Debug(
                        string.Format(
                            "Failed to unload XSP from memory on {0}.\n\nReason: {1}",
                            instanceInfo.ConnectionInfo.InstanceName, error.Message), error);
                }

                // The source variant depends on the instance's version and processor, while the
                // target name is fixed. For example, a 64-bit source
                // "SQLsafe_ExtendedStoredProc-x64.dll" is written as
                // "SQLsafe_ExtendedStoredProc.dll", the name that TSQL_REGISTER_XSP registers.
                string srcFilePath = Path.Combine(settings.DllLocalPath,
                                                  GetXspDllName(instanceInfo.SqlServerVersion));
                string targetFilePath = Path.Combine(instanceInfo.DllTargetRemotePath, FILE_XSP_DLL);
                try
                {
                    // Up to five attempts, one second apart, retrying only on IOException. The
                    // fifth IOException and any other exception go to the outer catch, so at most
                    // about four seconds are spent waiting.
                    for (int attempt = 1; attempt <= 5; attempt++)
                    {
                        try
                        {
                            if (settings.DropOnly)
                            {
                                // For removal the target file is deleted instead of overwritten.
                                File.Delete(targetFilePath);
                                break;
                            }
                            // The last argument overwrites an existing DLL in place.
                            File.Copy(srcFilePath, targetFilePath, true);
                            break;
                        }
                        catch (IOException ioError)
                        {
                            if (attempt == 5)
                            {
                                throw;
                            }
                            Logger.DebugFormat(
                                "Error occured while servicing XSP DLL \"{0}\".  {1}.  Another attempt will be made in 1 second.",
                                targetFilePath, ioError.Message);
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception error)
                {
                    // A failed file step leaves the procedure registrations untouched for this
                    // instance.
                    message = string.Format("Could not copy {0} to '{1}' because: {2}", FILE_XSP_DLL, instanceInfo.DllTargetRemotePath, error.Message);
                    messages.Add(message);
                    Logger.Debug(message, error);
                    return;
                }

                // Repeats only after a fresh credential is accepted; every other outcome breaks,
                // returns or throws.
                while (true)
                {
                    try
                    {
                        // The connection was closed if a previous pass swapped credentials, so it
                        // is reopened here.
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }

                        // Every procedure is dropped first, because the register statement skips
                        // names that already exist; dropping guarantees they are registered again
                        // against the DLL just copied.
                        foreach (string xspName in TSQL_XSP_NAMES)
                        {
                            string tsql = string.Format(TSQL_UNREGISTER_XSP, xspName);
                            SqlServerHelper.ExecuteNonQuery(connection, tsql);
                        }
                        if (!settings.DropOnly)
                        {
                            foreach (string xspName in TSQL_XSP_NAMES)
                            {
                                string tsql = string.Format(TSQL_REGISTER_XSP, xspName, FILE_XSP_DLL);
                                SqlServerHelper.ExecuteNonQuery(connection, tsql);
                            }
                        }
                        break;
                    }
                    catch (SqlException error)
                    {
                        // A login failure prompts for new credentials. If that is declined, the
                        // instance is reported and left as is.
                        if (SqlServerHelper.IsAuthException(error))
                        {
                            if (!GetNewSqlAuthToken(instanceInfo.ConnectionInfo))
                            {
                                message = string.Format("Could not access {0}. {1}",
                                                        instanceInfo.ConnectionInfo.InstanceName, error.Message);
                                messages.Add(message);
                                Logger.Debug(message, error);
                                return;
                            }

                            connection.Close();
                            // The connection string is rebuilt because GetNewSqlAuthToken applied
                            // the new token to the connection info, not to this connection.
                            connection.ConnectionString = SqlServerHelper.BuildConnectionString(instanceInfo.ConnectionInfo);
                            continue;
                        }
                        // Any other SQL error propagates to the thread delegate, which turns it
                        // into a message.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the local DLL variant from the major version and the lowercased processor text;
        /// the first match among "x86", "x64" and "ia-64", checked in that order, wins. For
        /// example, Major 13 with processor "X64" returns the "-x64" file. Major 7 accepts only
        /// x86, and any major version outside 7 to 15 throws.
        /// </summary>
        private static string GetXspDllName(SqlServerVersion sqlVersion)
        {
            // Lowercasing makes the Contains checks below case-insensitive.
            string cpuType = sqlVersion.Processor.ToLower();
            switch (sqlVersion.Major)
            {
                case 7: // SQL Server 7
                    if (cpuType.Contains("x86"))
                    {
                        return FILE_XSP_DLL_70;
                    }
                    throw new InvalidOperationException(string.Format("Cannot install to unsupported CPU type ({0}).",
                                                                       sqlVersion.Processor));
                case 8: // SQL Server 2000
                case 9: // SQL Server 2005
                case 10: // SQL Server 2008
                case 11: // SQL Server 2012
                case 12: // SQL Server 2014
                case 13: // SQL Server 2016
                case 14: // SQL Server 2017
                case 15: // SQL Server 2019
                    if (cpuType.Contains("x86"))
                    {
                        return FILE_XSP_DLL_X86;
                    }
                    if (cpuType.Contains("x64"))
                    {
                        return FILE_XSP_DLL_X64;
                    }
                    if (cpuType.Contains("ia-64"))
                    {
                        return FILE_XSP_DLL_IA64;
                    }
                    throw new InvalidOperationException(string.Format("Cannot install to unsupported CPU type ({0}).",
                                                                       sqlVersion.Processor));
            }

            // Reached for any major version without a case, such as 6 or 16.
            throw new InvalidOperationException(string.Format("Cannot install to unsupported SQL Server version ({0}).",
                                                               sqlVersion));
        }

        /// <summary>
        /// Raises SqlAuthRequest for the instance's current token. When the request is accepted, a
        /// non-null new token is applied to this connection info. It returns true on acceptance
        /// even when the token is null, in which case the retry runs with the old credentials.
        /// </summary>
        private bool GetNewSqlAuthToken(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            SqlServerAuthToken curToken = connectionInfo.GetAuthToken();
            SqlServerAuthToken newToken;
            if (OnSqlAuthRequest(connectionInfo.InstanceName, curToken, out newToken))
            {
                if (newToken != null)
                {
                    connectionInfo.ApplyAuthToken(newToken);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fails the whole operation when BackupServiceInstaller reports that the agent is not
        /// installed on this host, or when the check itself throws. Either exception is returned
        /// through the out parameter.
        /// </summary>
        private bool DetectBackupServiceTask(InstallSettings settings, out Exception exception)
        {
            OnStatusChanged("Detecting SQL Safe Backup Agent");

            // Uses this installer's WindowsIdentity, so the check runs under the same account as
            // the rest of the work.
            BackupServiceInstaller bsvc = new BackupServiceInstaller(HostName, string.Empty, null)
                {
                    WindowsIdentity = WindowsIdentity
                };
            try
            {
                if (!bsvc.IsInstalled())
                {
                    throw new InvalidOperationException(string.Format("SQL Safe Backup Agent must be installed on {0}.",
                                                                      HostName));
                }
                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// The local source folder defaults to the running application's base directory, and only
        /// when no path was set beforehand. A missing folder fails the operation.
        /// </summary>
        private static bool DetectLocalDllLocationTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.DllLocalPath == null)
                {
                    string dllDirPath = AppDomain.CurrentDomain.BaseDirectory;
                    if (!Directory.Exists(dllDirPath))
                    {
                        throw new InvalidOperationException(
                            string.Format("The local installation source, \"{0}\" does not exist.", dllDirPath));
                    }

                    settings.DllLocalPath = dllDirPath;
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Runs only when the caller did not already queue instances. It builds the list from the
        /// host registry: InstalledInstances from the native and Wow6432Node keys, appended as
        /// read, with a fallback to the default instance when either MSSQLServer\Setup key has a
        /// non-empty SQLPath.
        /// </summary>
        private bool EnumerateSqlServerInstancesTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.Instances.Count == 0)
                {
                    OnStatusChanged("Enumerating SQL Server Instances");

                    List<string> tempInstanceNames = new List<string>();

                    // The 64-bit registry view is turned on only when it has not been set yet and
                    // the host CPU family is x64 or ia64.
                    if (!wmi.Use64BitRegistry.HasValue)
                    {
                        WmiHelper.CpuFamily cpuType = wmi.GetWindowsCpuFamily(HostName);
                        if (cpuType == WmiHelper.CpuFamily.x64 || cpuType == WmiHelper.CpuFamily.ia64)
                        {
                            wmi.Use64BitRegistry = true;
                        }
                    }

                    string[] temp = wmi.GetRegistryMultiStringValue(HostName, RegistryHive.LocalMachine,
                                                                    @"SOFTWARE\Microsoft\Microsoft SQL Server",
                                                                    "InstalledInstances");
                    if (temp != null)
                    {
                        tempInstanceNames.AddRange(temp);
                    }
                    temp = wmi.GetRegistryMultiStringValue(HostName, RegistryHive.LocalMachine,
                                                           @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server",
                                                           "InstalledInstances");
                    if (temp != null)
                    {
                        tempInstanceNames.AddRange(temp);
                    }
                    // The older single-instance layout is checked only when neither
                    // InstalledInstances list yielded a name.
                    if (tempInstanceNames.Count == 0)
                    {
                        string tempStr = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                    @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath");
                        if (tempStr != null && tempStr.Length > 0)
                        {
                            tempInstanceNames.Add("MSSQLSERVER");
                        }
                        else
                        {
                            tempStr = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                                 @"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup",
                                                                 "SQLPath");
                            if (tempStr != null && tempStr.Length > 0)
                            {
                                tempInstanceNames.Add("MSSQLSERVER");
                            }
                        }
                    }

                    // A host with no instance found fails the whole operation rather than
                    // finishing with nothing to do.
                    if (tempInstanceNames.Count == 0)
                    {
                        throw new InvalidOperationException(string.Format("No SQL Server instances exist on {0}.",
                                                                           HostName));
                    }

                    for (int i = 0; i < tempInstanceNames.Count; i++)
                    {
                        // The name "MSSQLSERVER" (compared case-insensitively) becomes the bare
                        // host name, and any other name becomes host\name. For example, host "DB1"
                        // with ["MSSQLSERVER", "SALES"] yields "DB1" and "DB1\SALES".
                        string serverName = (string.Compare(tempInstanceNames[i], "MSSQLSERVER", true) == 0)
                                                ? HostName
                                                : string.Format(@"{0}\{1}", HostName, tempInstanceNames[i]);
                        settings.Instances.Add(new InstanceInfo(new SqlServerConnectionInfo(new SqlServerDatabaseToken(serverName, "master"), sqlAuthToken)));
                    }
                }
                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Checks each queued instance: whether every procedure in TSQL_XSP_NAMES exists, and
        /// whether its version can be read and is not Desktop Edition. Instances that fail are
        /// removed with a message, and the task still returns true, even if none are left.
        /// </summary>
        private bool VerifySqlServerInstancesTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                OnStatusChanged("Verifying SQL Server Instances");

                //check for supported SQL Server versions
                for (int i = 0; i < settings.Instances.Count; i++)
                {
                    InstanceInfo instance = settings.Instances[i];
                    string instanceName = instance.ConnectionInfo.InstanceName;
                    string error = null;

                    // Repeats only when a login failure is followed by accepted credentials; every
                    // other path ends in a break.
                    while (true)
                    {
                        try
                        {
                            bool xp_ss_backupInstalled = true;
                            // Stops at the first missing procedure, so the flag is true only if
                            // all of them exist.
                            foreach (string xspName in TSQL_XSP_NAMES)
                            {
                                xp_ss_backupInstalled &= SqlServerHelper.ExtendedStoredProcedureExists(instance.ConnectionInfo, xspName);
                                if (!xp_ss_backupInstalled)
                                {
                                    break;
                                }
                            }
                            // Fills instance.SqlServerVersion, which later tasks need in order to
                            // pick the DLL variant.
                            if (SqlServerVersion.TryRead(instanceName,
                                                         instance.ConnectionInfo.GetAuthToken(),
                                                         out instance.SqlServerVersion))
                            {
                                if (instance.SqlServerVersion.EditionType ==
                                    SqlServerEditionType.Desktop)
                                {
                                    error =
                                        string.Format(
                                            "Could not configure extended stored procedures on {0} because it is a Desktop Edition of SQL Server.",
                                            instanceName);
                                }
                            }
                            else
                            {
                                error = string.Format("Could not read version of {0}.", instanceName);
                            }
                            // XspInstalled is recorded only for instances that pass; failed ones
                            // are removed below anyway.
                            if (error == null)
                            {
                                instance.XspInstalled = xp_ss_backupInstalled;
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Both the existence check and the version read can raise the login
                            // failure that leads to a retry. A declined request, or any other
                            // error, is treated as the server being unreachable.
                            if (ex is SqlException && SqlServerHelper.IsAuthException((SqlException)ex))
                            {
                                if (GetNewSqlAuthToken(instance.ConnectionInfo))
                                {
                                    continue;
                                }
                            }
                            error =
                                string.Format(
                                    "Could not configure extended stored procedures on {0} because the server could not be contacted.  {1}",
                                    instanceName, ex.Message);
                        }
                        break;
                    }

                    if (error != null)
                    {
                        messages.Add(error);
                        Logger.Debug("300 " + error);
                        // The index steps back so the element that moved into slot i is not
                        // skipped. For example, with [A, B, C], removing B at i = 1 makes i 0, and
                        // the loop goes on with C at 1.
                        settings.Instances.RemoveAt(i);
                        i--;
                    }
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Finds each instance's install folder from its SQLPath registry value. From it, the task
        /// derives the BINN folder as a local path on the host and as an admin-share UNC path for
        /// the copy. Instances whose folder is not found are removed with a message.
        /// </summary>
        private bool DetectRemoteDllLocationTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");

                // Repeated here because single-instance operations skip enumeration, where this
                // flag is otherwise set.
                if (!wmi.Use64BitRegistry.HasValue)
                {
                    WmiHelper.CpuFamily cpuType = wmi.GetWindowsCpuFamily(HostName);
                    if (cpuType == WmiHelper.CpuFamily.x64 || cpuType == WmiHelper.CpuFamily.ia64)
                    {
                        wmi.Use64BitRegistry = true;
                    }
                }

                for (int i = 0; i < settings.Instances.Count; i++)
                {
                    InstanceInfo instanceInfo = settings.Instances[i];
                    // For a named instance the literal "{0}" is inserted as an argument, so the
                    // result still holds a placeholder. For example, "SALES" gives
                    // "SOFTWARE\Microsoft\Microsoft SQL Server\SALES\{0}", which becomes
                    // "...\SALES\Setup" below.
                    string keyPathFormat = instanceInfo.IsDefaultInstance
                                             ? @"SOFTWARE\Microsoft\MSSQLServer\{0}"
                                             : string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\{1}",
                                                             SqlServerHelper.GetInstanceName(
                                                                 instanceInfo.ConnectionInfo.InstanceName), "{0}");

                    string path = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                              string.Format(keyPathFormat, "Setup"), "SQLPath");
                    if (path == null)
                    {
                        // On a miss the same key is tried under Wow6432Node.
                        keyPathFormat = keyPathFormat.Replace(@"SOFTWARE\Microsoft", @"SOFTWARE\Wow6432Node\Microsoft");
                        path = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                                           string.Format(keyPathFormat, "Setup"), "SQLPath");
                    }
                    if (path == null)
                    {
                        string error =
                            string.Format(
                                "Could not install XSP to {0} because it's installation location cannot be determined.",
                                instanceInfo.ConnectionInfo.InstanceName);
                        messages.Add(error);
                        Logger.Debug(error);

                        // As in verification, the index steps back after the removal so the next
                        // instance is not skipped.
                        settings.Instances.RemoveAt(i);
                        i--;
                        continue;
                    }
                    instanceInfo.DllTargetLocalPath = string.Format(@"{0}\BINN", path);
                    // The drive colon becomes the admin share. For example, host "DB1" with
                    // "C:\SQL\MSSQL\BINN" gives "\\DB1\C$\SQL\MSSQL\BINN".
                    instanceInfo.DllTargetRemotePath = string.Format(@"\\{0}\{1}", HostName,
                                                                     instanceInfo.DllTargetLocalPath.Replace(":", "$"));
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Starts one thread per remaining instance, each running CopyAndInstallXsp, and polls
        /// every 100 ms until all have finished. Per-instance failures become Messages, so the task
        /// returns true even when every instance fails. If the wait is cut short by an exception,
        /// threads still running are aborted.
        /// </summary>
        private bool InstallXspToInstancesTask(InstallSettings settings, out Exception exception)
        {
            List<Thread> threads = new List<Thread>();
            try
            {
                OnStatusChanged(
                    string.Format("{0} SQL Safe Agent Extended Stored Procedures",
                                  settings.DropOnly ? "Uninstalling" : "Installing"), true);

                ParameterizedThreadStart parameterized = null;
                for (int i = 0; i < settings.Instances.Count; i++)
                {
                    // One delegate serves every thread. The index reaches it through Start's
                    // argument, so each thread gets the value of i from the moment it was started.
                    if (parameterized == null)
                        parameterized = delegate(object index)
                            {
                                int x = (int) index;
                                try
                                {
                                    CopyAndInstallXsp(settings, x);
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions from CopyAndInstallXsp are caught inside the
                                    // thread, so they never reach the waiting loop.
                                    string operation = settings.DropOnly ? "uninstall" : "install";
                                    Logger.Debug("300 " + string.Format("Failed to {1} XSP to {0}.  Diagnostic information follows.", settings.Instances[x].ConnectionInfo.InstanceName, operation), ex);

                                    messages.Add(
                                        string.Format("Could not {2} XSP to {0}.  {1}",
                                                      settings.Instances[x].ConnectionInfo.InstanceName,
                                                      ex.Message, operation));
                                }
                            };

                    Thread thread = new Thread(parameterized);
                    threads.Add(thread);

                    thread.Start(i);
                }

                while (threads.Count > 0)
                {
                    // After a removal the next thread in the list is not checked in this pass, but
                    // the outer loop checks it again after the sleep.
                    for (int i = 0; i < threads.Count; i++)
                    {
                        if (!threads[i].IsAlive)
                        {
                            threads.RemoveAt(i);
                        }
                    }
                    Thread.Sleep(100);
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
            finally
            {
                // Non-empty only when the wait loop was left by an exception.
                if (threads.Count > 0)
                {
                    foreach (Thread thread in threads)
                    {
                        if (thread.IsAlive)
                        {
                            thread.Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file version of the installed DLL in each instance's BINN folder through wmi.
        /// Instances without a local path are skipped, and their DllVersion stays null.
        /// </summary>
        private bool DetectRemoteDllVersionTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");

                for (int i = 0; i < settings.Instances.Count; i++)
                {
                    InstanceInfo instanceInfo = settings.Instances[i];
                    if (instanceInfo.DllTargetLocalPath != null)
                    {
                        string filePath = Path.Combine(instanceInfo.DllTargetLocalPath, FILE_XSP_DLL);
                        instanceInfo.DllVersion = wmi.GetFileVersion(HostName, filePath);
                    }
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Compares the version of the local DLL variant for each instance with the installed copy.
        /// A missing local file throws and fails the operation.
        /// </summary>
        private bool DetectRemoteDllUpgradeabilityTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                OnStatusChanged("Checking Upgradability");

                for (int i = 0; i < settings.Instances.Count; i++)
                {
                    InstanceInfo instanceInfo = settings.Instances[i];
                    string xspDllPath = Path.Combine(settings.DllLocalPath,
                                                     GetXspDllName(instanceInfo.SqlServerVersion));

                    if (!File.Exists(xspDllPath))
                    {
                        throw new InvalidOperationException(string.Format("Local XSP DLL ({0}) does not exist.",
                                                                           xspDllPath));
                    }

                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(xspDllPath);
                    // All four parts of the file version are kept, so builds that differ only in
                    // the last part still compare as different.
                    Version localVersion = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);

                    string remoteFile = Path.Combine(instanceInfo.DllTargetLocalPath, FILE_XSP_DLL);
                    Version remoteVersion = wmi.GetFileVersion(HostName, remoteFile);
                    instanceInfo.DllUpgradable = remoteVersion != null ? remoteVersion < localVersion : false;
                }

                exception = null;
                return true;
            }
            catch (Exception error)
            {
                exception = error;
                return false;
            }
        }

        /// <summary>
        /// Shared by all the tasks of one operation. DllLocalPath is set by the local-source task,
        /// DropOnly switches the install step to removal, and Instances is filled by the caller or
        /// by enumeration, then pruned by verification and location lookup.
        /// </summary>
        private sealed class InstallSettings
        {
            public string DllLocalPath;
            public bool DropOnly;
            public readonly List<InstanceInfo> Instances = new List<InstanceInfo>();
        }
    }
}
