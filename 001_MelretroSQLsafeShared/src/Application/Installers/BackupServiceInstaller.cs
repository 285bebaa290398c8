/*
 * Deploys the backup agent to a remote Windows host and answers questions about an agent already
 * there, running each operation as an ordered array of task methods that all read and write one
 * shared InstallSettings object. Install runs the full chain. It detects the platform, looks up
 * any installed agent and its version, removes known old product releases, and checks the Windows
 * Installer and .NET prerequisites and clustering. It then copies the matching installer over the
 * ADMIN$ share, runs it on the target, confirms its product code is in the Uninstall registry, and
 * starts the service. IsInstalled, IsUpgradable and StartService run short subsets of the same
 * tasks. Tasks report success through a bool and an out exception instead of throwing, and many
 * skip work already recorded in the settings, so one task can call another early without the later
 * run repeating the remote call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using License4Net;
using License4Net.Licensing;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// The target host comes from the base class as HostName, and remote calls go through the
    /// inherited wmi object. Progress text and yes/no questions go out through OnStatusChanged and
    /// OnPromptUser, so a caller's UI can follow each step and answer the prompts.
    /// </summary>
    public sealed class BackupServiceInstaller : InstallerBase
    {
        // Installer command line format strings
        const string CMD_DOTNETFX_INSTALL = "{0} /q:a /c:\"install /l /q\"";
        /// <summary>
        /// Gets three format arguments but uses only {1} and {2}. {2} is the optional log switch
        /// from GetLogingParameter and {1} is the management host. The installer path passed as {0}
        /// is put in front separately through CMD_BACKUPSERVICE_EXECUTEEXE. REINSTALL=ALL with
        /// REINSTALLMODE are Windows Installer properties, so the same command also serves an
        /// existing install.
        /// </summary>
        const string CMD_BACKUPSERVICE_INSTALL = "{2} REINSTALLMODE=vomus REINSTALL=ALL MANAGEMENT_SERVICE=\"{1}\"";
        /// <summary>
        /// Ends with an opening quote after /v that LaunchBackupServiceInstallerTask closes by
        /// appending " /quiet" and a quote, so every property in between sits inside that one
        /// quoted argument.
        /// </summary>
        const string CMD_BACKUPSERVICE_EXECUTEEXE = "{0} /s /v\" ";
        /// <summary>
        /// Appended only when a service account with a non-empty user name is set; both values go
        /// through EncryptAndEncodeString first, and ENCRYPTED=1 is sent along with them.
        /// </summary>
        const string CMD_BACKUPSERVICE_INSTALL_CREDENTIALS = " BACKUPSERVICEUSERNAME=\"{0}\" BACKUPSERVICEPASSWORD=\"{1}\" ENCRYPTED=1";
        /// <summary>
        /// Appended only when an existing install path was read from the registry, so the agent is
        /// reinstalled into its current folder.
        /// </summary>
        const string CMD_BACKUPSERVICE_INSTALL_DIR = " INSTALLDIR=\"{0}\"";
        /// <summary>
        /// Verbose Windows Installer log named SQLsafeInstall.log inside the folder given as {0};
        /// only GetLogingParameter fills it in.
        /// </summary>
        const string CMD_MSIEXEC_INSTALL_LOG = "/l*v \"{0}\\SQLsafeInstall.log\"";
        /// <summary>
        /// Profile path used when the target reports no USERPROFILE value for the user.
        /// </summary>
        const string DEFAULT_PROFILE_FOLDER = @"C:\Users\{0}";
        /// <summary>
        /// TEMP value used when the target reports none; its %USERPROFILE% token is later replaced
        /// with the resolved profile path.
        /// </summary>
        const string DEFAULT_TEMP_FOLDER = @"%USERPROFILE%\AppData\Local\Temp";
        // Installer file names
        const string FILE_BACKUPSERVICE_X86 = "SQLsafeBackupServiceInstaller.exe";
        /// <summary>
        /// GetBackupServiceInstallerExecutableName chooses among these three names, and the chosen
        /// file must exist in this application's base directory, from which
        /// CopyBackupServiceInstallerTask copies it.
        /// </summary>
        const string FILE_BACKUPSERVICE_X64 = "SQLsafeBackupService-x64Installer.exe";
        const string FILE_BACKUPSERVICE_IA64 = "SQLsafeBackupService-IA64.msi";
        // Service names
        const string SVC_BACKUPSERVICE = "SQLsafe Backup Service";

        /// <summary>
        /// When true, LaunchBackupServiceInstallerTask asks GetLogingParameter for a log switch;
        /// that can still come back empty.
        /// </summary>
        private bool _includeLog = true;
        /// <summary>
        /// Put into the installer command line as MANAGEMENT_SERVICE, with all double quotes
        /// removed first.
        /// </summary>
        private readonly string managementServiceHostname;
        /// <summary>
        /// May be null; null or an empty user name leaves the credential properties off the command
        /// line.
        /// </summary>
        private readonly AuthToken serviceAccount;

        // Minimum versions
        static readonly Version VER_MSI_MINIMUM = new Version(3, 0);
        /// <summary>
        /// The .NET check accepts any framework key above this version at once; a key exactly equal
        /// also needs an Increment value of at least VER_DOTNETFX_MININUM_INCREMENT.
        /// </summary>
        static readonly Version VER_DOTNETFX_MINIMUM = new Version(2, 0, 50727);
        static readonly int VER_DOTNETFX_MININUM_INCREMENT = 1433;
        /// <summary>
        /// Used only in messages shown to the user.
        /// </summary>
        static readonly string VER_DOTNETFX_MINIMUM_NAME = "2.0 Service Pack 1";
        /// <summary>
        /// Version of the assembly running this code; the bundled installers are compared with the
        /// installed agent as if they were this version.
        /// </summary>
        static readonly Version VER_BACKUPSERVICE_CURRENT = Assembly.GetExecutingAssembly().GetName().Version;
        // Symmetric encryption key for the backup agent service credentials
        static readonly string KEY = "SQLsafeBackupService";
        /// <summary>
        /// Read by Install and by the detection tasks to skip user prompts and to tolerate a failed
        /// final verification; it is set through UpgradeAgent, while the constructor's upgrade flag
        /// goes to the base class.
        /// </summary>
        private bool upgradeAgent = false;

        public bool IncludeLog
        {
            get { return _includeLog; }
            set { _includeLog = value; }
        }
        public bool UpgradeAgent
        {
            get { return upgradeAgent; }
            set { upgradeAgent = value; }
        }
        /// <summary>
        /// The management host and service account are only stored here and used later when the
        /// installer command line is built.
        /// </summary>
        public BackupServiceInstaller(string targetHostname,string managementServiceHostname, AuthToken serviceAccount)
            : base(targetHostname)
        {
            this.managementServiceHostname = managementServiceHostname;
            this.serviceAccount = serviceAccount;
        }
        /// <summary>
        /// Also passes a Windows identity token and the upgrade flag to the base class;
        /// GetCurrentUserName uses that token's name when wmi has no Authentication set.
        /// </summary>
        public BackupServiceInstaller(string targetHostname,string managementServiceHostname, AuthToken serviceAccount,WindowsIdentityToken windowsIdentity,bool upgradeAgent)
            : base(targetHostname,windowsIdentity,upgradeAgent)
        {
            this.managementServiceHostname = managementServiceHostname;
            this.serviceAccount = serviceAccount;
        }
        /// <summary>
        /// The order matters because later tasks read what earlier ones stored. The CPU family
        /// decides IsWin64 and the registry view before any registry read. The remote paths must
        /// exist before the copy, and InstallerCopied from the copy is what lets the launch run. An
        /// agent that is already current ends the chain with an InstallerAbortedException, which is
        /// rethrown unchanged.
        /// </summary>
        public override void Install()
        {
            InstallSettings settings = new InstallSettings();

            InstallTask<InstallSettings>[] tasks = new InstallTask<InstallSettings>[]
            {
                DetectCpuFamilyTask,
                GetBackupServiceInstalledLocationTask,
                DetectSQLsafeComponentsTask,
                DetectBackupServiceTask,
                GetBackupServiceVersionTask,
                VerifyBackupServiceVersionTask,
                GetMsiVersionTask,
                DetectDotNetFxTask, 
                DetectClusterTask, 
                DetectLocalInstallerLocationsTask, 
                DetectRemoteInstallerLocationsTask, 
                CopyBackupServiceInstallerTask, 
                LaunchBackupServiceInstallerTask,
                VerifySQLsafeInstallationTask,
                StartBackupServiceTask
            };

            Exception exception;
            if (!ExecuteTasks<InstallSettings>(settings, tasks, out exception))
            {
                if (exception is InstallerAbortedException) throw exception;
                else
                {
                    // Outside upgrade mode every other failure is wrapped with the host name. In
                    // upgrade mode a failure whose message mentions the Application Event Log,
                    // which is the text VerifySQLsafeInstallationTask produces, is swallowed and
                    // Install returns normally.
                    if (!upgradeAgent)
                    {                        
                        throw new InvalidOperationException(string.Format("Could not install to {0}.\n\n{1}", HostName, exception.Message), exception);
                    }
                    else if (upgradeAgent && !exception.Message.Contains("Application Event Log"))
                    {
                        throw new InvalidOperationException(string.Format("Could not install to {0}.\n\n{1}", HostName, exception.Message), exception);
                    }
                }
            }
        }
        /// <summary>
        /// Only checks whether a service named SVC_BACKUPSERVICE exists on the host; version and
        /// product codes are not consulted.
        /// </summary>
        public bool IsInstalled()
        {
            InstallSettings settings = new InstallSettings();

            InstallTask<InstallSettings>[] tasks = new InstallTask<InstallSettings>[]
            {
                DetectBackupServiceTask
            };

            Exception exception;
            if (!ExecuteTasks(settings, tasks, out exception))
            {
                // An InvalidOperationException from the task passes through unchanged; any other
                // exception, such as a connection error, is wrapped with the host name.
                if (exception is InvalidOperationException) throw exception;
                else throw new InvalidOperationException(string.Format("Could not connect to {0}.\n\n{1}", HostName, exception.Message), exception);
            }
            return settings.BackupServiceInstalled;
        }
        /// <summary>
        /// Same as the overload below, discarding the installed version.
        /// </summary>
        public bool IsUpgradable()
        {
            Version version;
            return IsUpgradable(out version);
        }
        public bool IsUpgradable(out Version installedVersion)
        {
            InstallSettings settings = new InstallSettings();

            // The CPU family runs first so that the version lookup can also try the Wow6432Node
            // keys on a 64-bit host.
            InstallTask<InstallSettings>[] tasks = new InstallTask<InstallSettings>[]
            {
                DetectCpuFamilyTask,
                DetectBackupServiceTask,
                GetBackupServiceVersionTask
            };

            Exception exception;
            if (!ExecuteTasks(settings, tasks, out exception))
            {
                if (exception is InvalidOperationException) throw exception;
                else throw new InvalidOperationException(string.Format("Could not connect to {0}.\n\n{1}", HostName, exception.Message), exception);
            }

            // Reports 0.0 when no version was found, while the result below treats a missing
            // version as current, so a service without a readable version counts as not
            // upgradable.
            installedVersion = settings.BackupServiceVersion ?? new Version(0, 0);
            
            Version currentVersion = new Version(VER_BACKUPSERVICE_CURRENT.Major,VER_BACKUPSERVICE_CURRENT.Minor,VER_BACKUPSERVICE_CURRENT.Build);

            if (settings.BackupServiceInstalled)
            {
                return (settings.BackupServiceVersion ?? currentVersion) < currentVersion;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// DetectBackupServiceTask has to run first, because StartBackupServiceTask does nothing
        /// unless BackupServiceInstalled is already true.
        /// </summary>
        public void StartService()
        {
            InstallSettings settings = new InstallSettings();

            InstallTask<InstallSettings>[] tasks = new InstallTask<InstallSettings>[]
            {
                DetectBackupServiceTask,
                StartBackupServiceTask
            };

            Exception exception;
            if (!ExecuteTasks(settings, tasks, out exception))
            {
                if (exception is InvalidOperationException) throw exception;
                else throw new InvalidOperationException(string.Format("Could not start SQL Safe Backup Agent on {0}.\n\n{1}", HostName, exception.Message), exception);
            }
        }

        /// <summary>
        /// A 32-bit agent found only under Wow6432Node keeps the x86 installer even on a 64-bit
        /// host; otherwise the CPU family decides, and Unknown or any other family throws.
        /// </summary>
        static string GetBackupServiceInstallerExecutableName(InstallSettings settings)
        {
            if (settings.BackupServiceWow64) return FILE_BACKUPSERVICE_X86;

            switch (settings.CpuFamily)
            {
                case WmiHelper.CpuFamily.x86: return FILE_BACKUPSERVICE_X86;
                case WmiHelper.CpuFamily.ia64: return FILE_BACKUPSERVICE_IA64;
                case WmiHelper.CpuFamily.x64: return FILE_BACKUPSERVICE_X64;
                default: throw new InvalidOperationException("Cannot install to unsupported CPU type.");
            }
        }

        /// <summary>
        /// XORs each character with the next character of KEY, cycling back to its start, but
        /// leaves a character unchanged where it equals its key character, since the XOR would be
        /// zero. The characters are then written as big-endian UTF-16 without a byte order mark and
        /// each byte is hex-encoded, giving four hex digits per input character. Example: "ab"
        /// gives 'a' 0x61 ^ 'S' 0x53 = 0x32 and 'b' 0x62 ^ 'Q' 0x51 = 0x33, so bytes 00 32 00 33
        /// and "00320033". Null or empty input comes back unchanged.
        /// </summary>
        static string EncryptAndEncodeString(string s)
        {
            if (s == null || s.Length == 0) return s;

            char[] encrypted = new char[s.Length];
            int i;
            char key;
            int j = 0;
            for (i = 0; i < s.Length; i++)
            {
                key = KEY[j++];
                if (s[i] != key) encrypted[i] = (char)(s[i] ^ key);
                else encrypted[i] = s[i];
                if (j == KEY.Length) j = 0;
            }

            Encoding unicode = new UnicodeEncoding(true, false);
            byte[] data = unicode.GetBytes(encrypted);

            StringBuilder sb = new StringBuilder();
            for (i = 0; i < data.Length; i++) sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Removing every double quote keeps a value from closing a quoted segment of the installer
        /// command line early; null is returned as null.
        /// </summary>
        static string StripQuotes(string value)
        {
            return value == null ? value : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Accepts any form the Guid string constructor takes, with or without braces; on failure
        /// guid is Guid.Empty and the result is false.
        /// </summary>
        static bool TryParseGuid(string value, out Guid guid)
        {
            try { guid = new Guid(value); return true; }
            catch (ArgumentNullException) { }
            catch (OverflowException) { }
            catch (FormatException) { }
            guid = Guid.Empty;
            return false;
        }
        /// <summary>
        /// Collects the subkey names under the machine's Uninstall key that parse as GUIDs, the
        /// form Windows Installer uses for product codes; other names are skipped and a null key
        /// list adds nothing. On a 64-bit host the Wow6432Node Uninstall key is read as well, so
        /// the same GUID can appear twice in the result.
        /// </summary>
        List<Guid> GetProductIds(bool isWin64)
        {
            List<Guid> ids = new List<Guid>();
            string[] keys = wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (keys != null)
            {
               foreach (string key in keys)
                {
                    Guid productId;
                    if (TryParseGuid(key, out productId)) ids.Add(productId);
                } 
            } 

            if (isWin64)
            {
                keys = wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                if (keys != null)
                {
                    foreach (string key in keys)
                    {
                        Guid productId;
                        if (TryParseGuid(key, out productId)) ids.Add(productId);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Asks the target only while the flag is false. Once it is true it stays in the settings
        /// and later calls return at once, which lets DetectSQLsafeComponentsTask run this early. A
        /// failure resets the flag to false.
        /// </summary>
        bool DetectBackupServiceTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (!settings.BackupServiceInstalled)
                {
                    OnStatusChanged("Detecting SQL Safe Backup Agent");
                    settings.BackupServiceInstalled = wmi.ServiceExists(HostName, SVC_BACKUPSERVICE);
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                settings.BackupServiceInstalled = false;
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Reads the version string from the Backup Agent key, then from the older product key. On
        /// 64-bit hosts it repeats both reads under Wow6432Node. Skipped when no agent was detected
        /// or a version is already stored. A string the Version constructor rejects, such as a
        /// single number, fails the task through the catch.
        /// </summary>
        bool GetBackupServiceVersionTask(InstallSettings settings, out Exception exception)
        {
            if (!settings.BackupServiceInstalled)
            {
                exception = null;
                return true;
            }
            try
            {
                if (settings.BackupServiceVersion == null)
                {
                    OnStatusChanged("Determining SQL Safe Backup Agent Version");
                    string s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Melretro\SQLsafe\Backup Agent", "CurrentVersion");
                    if (s == null) s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Melretro\SQLsafe", "Version");
                    if (s == null && settings.IsWin64())
                    {
                        s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Melretro\SQLsafe\Backup Agent", "CurrentVersion");
                        if (s == null) s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Melretro\SQLsafe", "Version");
                        // Set only on 64-bit hosts where the native keys had nothing, so a version
                        // found natively leaves BackupServiceWow64 false and the x86 installer is
                        // not forced.
                        settings.BackupServiceWow64 = (s != null);
                    }
                    settings.BackupServiceVersion = (s != null) ? new Version(s) : null;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Returns at once unless an agent was already detected. Otherwise it reads Install Path,
        /// falling back to the Wow6432Node key on 64-bit hosts when that value is missing or empty,
        /// and stores the result for the INSTALLDIR property. A path already stored is kept.
        /// </summary>
        bool GetBackupServiceInstalledLocationTask(InstallSettings settings, out Exception exception)
        {
            if (!settings.BackupServiceInstalled)
            {
                exception = null;
                return true;
            }

            try
            {
                if (String.IsNullOrEmpty(settings.InstalledLocation))
                {
                    OnStatusChanged("Determining SQL Safe Backup Agent Installed Location");
                    string s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Melretro\SQLsafe", "Install Path");
                    if (string.IsNullOrEmpty(s) && settings.IsWin64())
                    {
                        s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Melretro\SQLsafe", "Install Path");
                    }
                    settings.InstalledLocation = s;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
    
        /// <summary>
        /// Refuses the machine running this code, then matches each product GUID from the Uninstall
        /// keys against the releases in BROKEN_SETUP_RELEASES. For each match it detects the agent
        /// and its version itself. An agent at 8.5.1 or lower, compared on three parts, is
        /// uninstalled without asking. Otherwise the user is asked first unless upgrading, and a
        /// refusal fails with a message to run setup by hand.
        /// </summary>
        bool DetectSQLsafeComponentsTask(InstallSettings settings,out Exception exception)
        {
            try
            {
                // The comparison ignores case and is made against this process's machine name.
                if (HostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Can not deploy agent to local machine.");
                }

                OnStatusChanged("Detecting Installed SQL Safe Components");
                foreach (Guid productId in GetProductIds(settings.IsWin64()))
                {
                    ReleaseProfile release = ReleaseProfile.GetBrokenSetupRelease(productId);
                    if (release != null)
                    {
                        uint processId;
                        // These run ahead of their place in Install so the version is known here;
                        // what they store is reused by their later runs whenever an agent and a
                        // version were found.
                        if (!DetectBackupServiceTask(settings, out exception)) throw exception;
                        if (!GetBackupServiceVersionTask(settings, out exception)) throw exception;
                        if (settings.BackupServiceInstalled && settings.BackupServiceVersion != null &&
                            ((new Version(settings.BackupServiceVersion.Major, settings.BackupServiceVersion.Minor, settings.BackupServiceVersion.Build)) <= new Version("8.5.1")))
                        {
                            // ToString("B") writes the product code in braces for msiexec /x; the
                            // task fails if the uninstall does not finish within five minutes.
                            if (wmi.CreateProcess(HostName, string.Format(@"MSIEXEC /x {0} /quiet", productId.ToString("B")),out processId))
                            {
                                if (!wmi.WaitForProcessToComplete(HostName, processId, TimeSpan.FromMinutes(5)))
                                {
                                    throw new InvalidOperationException("Timeout occured while waiting for SQL Safe Backup Agent uninstallation to complete.");
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException("Could not start SQL Safe Backup Agent installation.");
                            }

                        } else
                        {
                            if (UpgradeAgent == false)
                            {
                                // A yes uninstalls the old product the same way as the silent
                                // branch above, with a status message. A no fails the task with
                                // the release name and host in the message.
                                if (OnPromptUser("An old version of SQL Safe exists on this machine, do you want to remove it and install the agent?"))
                                {
                                    if (wmi.CreateProcess(HostName, string.Format(@"MSIEXEC /x {0} /quiet", productId.ToString("B")), out processId))
                                    {
                                        OnStatusChanged("Uninstalling SQL Safe", true);
                                        if (!wmi.WaitForProcessToComplete(HostName, processId, TimeSpan.FromMinutes(5)))
                                        {
                                            throw new InvalidOperationException("Timeout occured while waiting for SQL Safe Backup Agent uninstallation to complete.");
                                        }
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException("Could not start SQL Safe Backup Agent installation.");
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException(string.Format("The full product installer for {0} was used to install SQL Safe on {1}.  While this is no longer an issue with the current SQL Safe installer, {0}'s full installer prevents Backup Agent dynamic deployment." +
                                        "\n\nTo upgrade or modify the installed components on {1}, the SQL Safe setup program must be run manually on that machine.\n\nWe appologize for the inconvience.", release.ProductName, HostName));
                                }
                            }
                            else
                            {
                                // In upgrade mode the old product is removed without asking, with
                                // the same five-minute limit.
                                if (wmi.CreateProcess(HostName, string.Format(@"MSIEXEC /x {0} /quiet", productId.ToString("B")), out processId))
                                {
                                    OnStatusChanged("Uninstalling SQL Safe", true);
                                    if (!wmi.WaitForProcessToComplete(HostName, processId, TimeSpan.FromMinutes(5)))
                                    {
                                        throw new InvalidOperationException("Timeout occured while waiting for SQL Safe Backup Agent uninstallation to complete.");
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("Could not start SQL Safe Backup Agent installation.");
                                }
                            }
                        }
                    }
                }
                    
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
           
        }
        /// <summary>
        /// Compares the installed version with the full four-part assembly version; equal or newer
        /// ends Install with an InstallerAbortedException. No detected agent or no known version
        /// passes. On any failure the stored version is cleared before the exception is reported.
        /// </summary>
        bool VerifyBackupServiceVersionTask(InstallSettings settings, out Exception exception)
        {
            if (!settings.BackupServiceInstalled)
            {
                exception = null;
                return true;
            }
            try
            {
                if (settings.BackupServiceVersion != null)
                {
                    OnStatusChanged("Verifying SQL Safe Backup Agent Version");
                    
                    if (settings.BackupServiceVersion >= VER_BACKUPSERVICE_CURRENT) 
                        throw new InstallerAbortedException("SQL Safe Backup Agent is up to date.", true); // Newer installed
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                settings.BackupServiceVersion = null;
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Reads the file version of msi.dll in the target's system directory. It fails when the
        /// directory or version cannot be read or the version is below VER_MSI_MINIMUM. Any failure
        /// leaves MsiVersion null, so a later call in the same settings probes again.
        /// </summary>
        bool GetMsiVersionTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.MsiVersion == null)
                {
                    OnStatusChanged("Determining Windows Installer Version");
                    string sysDir = wmi.GetSystemDirectory(HostName);
                    if (sysDir == null) throw new InvalidOperationException(string.Format("Could not determine {0}'s System Directory.", HostName));
                    Version version = wmi.GetFileVersion(HostName, Path.Combine(sysDir, "msi.dll"));
                    if (version == null) throw new InvalidOperationException(string.Format("Could not determine version of Windows Installer on {0}.", HostName));
                    if (version < VER_MSI_MINIMUM)
                    {
                        settings.MsiVersion = version;
                        throw new InvalidOperationException(string.Format("Windows Installer version on {0} is not supported.  Windows Installer must be upgraded to version {1}.", HostName, VER_MSI_MINIMUM));
                    }
                    settings.MsiVersion = version;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                settings.MsiVersion = null;
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Walks the subkey names under NET Framework Setup\NDP and parses each one after trimming
        /// a leading v. A name the Version constructor rejects is skipped by the inner catch, as is
        /// any failed registry read inside the loop. The first key above 2.0.50727 ends the check.
        /// A key exactly at 2.0.50727 reads its Increment value. An Increment of 1433 or more
        /// passes. A lower one makes the user confirm unless upgrading. A missing or non-numeric
        /// one passes. No qualifying key fails with a message naming the required version.
        /// </summary>
        bool DetectDotNetFxTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (!settings.DotNetInstalled)
                {
                    OnStatusChanged("Detecting .NET Framework");
                    string[] keys = wmi.EnumRegistryKeys(HostName, RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP");
                    if (keys != null)
                    {
                        foreach (string key in keys)
                        {
                            try
                            {
                                Version version = (key.StartsWith("v")) ? new Version(key.TrimStart('v')) : new Version(key);
                                // Example: v4.0 gives 4.0 and passes; v1.1.4322 is lower and the
                                // loop moves to the next key.
                                if (version > VER_DOTNETFX_MINIMUM)
                                {
                                    settings.DotNetInstalled = true;
                                    exception = null;
                                    return true;
                                }
                                else if (version == VER_DOTNETFX_MINIMUM)
                                {
                                    // DotNetInstalled is set before the Increment check, so a
                                    // cancelled prompt still leaves it true in these settings.
                                    settings.DotNetInstalled = true;
                                    exception = null;
                                    string s = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP\" + key, "Increment");
                                    int increment;
                                    if (Int32.TryParse(s, out increment))
                                    {
                                        if (increment >= VER_DOTNETFX_MININUM_INCREMENT) return true;
                                        else
                                        {
                                            if (UpgradeAgent==false)
                                            {
                                                if (!OnPromptUser(string.Format("The version of Microsoft .NET Framework 2.0 installed on {1} is out of date.  It is strongly recommended that this server be upgraded to Microsoft .NET Framework {0} or later.\n\nDo you want to continue installing SQL Safe anyway?  You can continue installing SQL Safe and update your .NET deployment later if you like.", VER_DOTNETFX_MINIMUM_NAME, HostName)))
                                                {
                                                    // A refusal becomes an InstallerAbortedException,
                                                    // which Install rethrows unchanged.
                                                    exception = new InstallerAbortedException("User cancelled the installation.", false);
                                                    return false;
                                                }
                                                else return true;
                                            }
                                            else return true;
                                        }
                                    }
                                    else
                                    {
                                        settings.DotNetInstalled = true;
                                        exception = null;
                                       return true;
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                // Reached when no key qualified, or when an earlier call in the same settings had
                // already set the flag.
                if (!settings.DotNetInstalled)
                {
                    exception = new InvalidOperationException(string.Format(".NET Framework {0} must first be installed on {1}.", VER_DOTNETFX_MINIMUM_NAME, HostName));
                    return false;
                }
                else
                {
                    exception = null;
                    return true;
                }
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }    
        /// <summary>
        /// Asks the target whether it is clustered. Unless upgrading, it warns that only this
        /// active node gets the agent and lets the user stop. IsClustered stays true even after a
        /// refusal, so a repeat call with the same settings neither asks the target nor prompts
        /// again.
        /// </summary>
        bool DetectClusterTask(InstallSettings settings, out Exception exception)
        {
            bool result = true;
            exception = null;
            try
            {
                if (!settings.IsClustered)
                {
                    OnStatusChanged("Detecting Cluster");
                    settings.IsClustered = wmi.IsClustered(HostName);
                    if (settings.IsClustered && (UpgradeAgent==false) && !OnPromptUser(string.Format("You have chosen to remotely install the Backup Agent on the active node (computer) of a Windows cluster. To successfully deploy the Backup Agent and configure the cluster, install the Backup Agent on each cluster node and follow the deployment instructions in the online Help.  \n\nDo you want to continue installing the Backup Agent on this active node?")))
                    {
                        exception = new InstallerAbortedException("User cancelled the installation.", false);
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
                result = false;
            }
            return result;
        }
        /// <summary>
        /// The installers are read from the directory this application runs from, and a missing
        /// directory fails the task. It is static because it touches no instance state.
        /// </summary>
        static bool DetectLocalInstallerLocationsTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.InstallerLocalPath == null)
                {
                    string sourcePath = AppDomain.CurrentDomain.BaseDirectory;
                    if (!Directory.Exists(sourcePath)) throw new InvalidOperationException(string.Format("The local installation source, \"{0}\" does not exist.",sourcePath));
                    settings.InstallerLocalPath = sourcePath;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Builds two names for one folder on the target. One is the UNC path this machine copies
        /// to. The other is the local path, the ADMIN$ share's path plus TEMP, that the command
        /// line run on the target uses. Example: host srv01 whose ADMIN$ maps to C:\Windows gives
        /// \\srv01\ADMIN$\TEMP and C:\Windows\TEMP. Each part is skipped once stored.
        /// </summary>
        bool DetectRemoteInstallerLocationsTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");
                if (settings.InstallerTargetRemotePath == null)
                {
                    string remoteAdminPath = string.Format(@"\\{0}\ADMIN$\TEMP", HostName);
                    // Directory.Exists also returns false when the share cannot be reached or
                    // access is denied, so those cases give this same message.
                    if (!Directory.Exists(remoteAdminPath)) throw new InvalidOperationException(string.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                    settings.InstallerTargetRemotePath = remoteAdminPath;
                }
                
                    if (settings.InstallerTargetLocalPath == null)
                    {
                        string adminPath = wmi.GetSharePath(HostName,"ADMIN$");
                        if (adminPath == null) throw new InvalidOperationException(string.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                        settings.InstallerTargetLocalPath = Path.Combine(adminPath, "TEMP");
                    }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Runs only while CpuFamily is Unknown. x64 and ia64 switch wmi to the 64-bit registry
        /// view, so this task must come before any task that reads the registry. ia64 then aborts.
        /// OnCpuFamilyRequest lets a handler change the family or cancel, and whatever family it
        /// leaves in the event args is stored.
        /// </summary>
        bool DetectCpuFamilyTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.CpuFamily == WmiHelper.CpuFamily.Unknown)
                {
                    OnStatusChanged("Detecting Platform");
                    InstallerCpuFamilyRequestEventArgs e = new InstallerCpuFamilyRequestEventArgs();
                    e.CpuFamily = wmi.GetWindowsCpuFamily(HostName);
                    if (e.CpuFamily == WmiHelper.CpuFamily.ia64 || e.CpuFamily == WmiHelper.CpuFamily.x64)
                    {
                        wmi.Use64BitRegistry = true;
                    }
                    if (e.CpuFamily == WmiHelper.CpuFamily.ia64)
                    {
                              throw new InstallerAbortedException(string.Format("SQL Safe has detected an Itanium processor on {0}.\n\nSQLsafe no longer supports installing or upgrading the Backup Agent on the Itanium platform.", HostName), false);
                    }

                    OnCpuFamilyRequest(e);
                    if (e.Cancel) throw new InstallerAbortedException("User cancelled the installation.",false);
                    settings.CpuFamily = e.CpuFamily;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Copies the installer, overwriting any file already there, when no installed version is
        /// known or it is older than this assembly's version. A successful copy sets
        /// InstallerCopied, the only flag that makes LaunchBackupServiceInstallerTask run.
        /// </summary>
        bool CopyBackupServiceInstallerTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.BackupServiceVersion == null || settings.BackupServiceVersion< VER_BACKUPSERVICE_CURRENT)
                {
                    OnStatusChanged(string.Format("Copying SQL Safe Backup Agent Installer to {0}", HostName));
                    string backupServiceInstallerName = GetBackupServiceInstallerExecutableName(settings);
                    string backupServiceInstallerLocalPath = Path.Combine(settings.InstallerLocalPath, backupServiceInstallerName);
                    string backupServiceInstallerRemotePath = Path.Combine(settings.InstallerTargetRemotePath, backupServiceInstallerName);
                    File.Copy(backupServiceInstallerLocalPath, backupServiceInstallerRemotePath, true);
                    settings.InstallerCopied = true;
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }
        /// <summary>
        /// Builds the installer command, runs it on the target and waits up to fifteen minutes.
        /// Example with no log, credentials or folder: C:\Windows\TEMP\ plus
        /// FILE_BACKUPSERVICE_X64, then /s /v" REINSTALLMODE=vomus REINSTALL=ALL
        /// MANAGEMENT_SERVICE="mgmt" /quiet". All the Windows Installer properties sit inside the
        /// /v quotes.
        /// </summary>
        bool LaunchBackupServiceInstallerTask(InstallSettings settings, out Exception exception)
        {
            try
            {
                if (settings.InstallerCopied)
                {
                    OnStatusChanged("Starting SQL Safe Backup Agent Installer");
                    string backupServiceInstallerName = GetBackupServiceInstallerExecutableName(settings);
                    // The command uses the target's own path to the folder, while the UNC path is
                    // kept only to delete the copied file afterwards.
                    string backupServiceInstallerLocalPath = Path.Combine(settings.InstallerTargetLocalPath, backupServiceInstallerName);
                    string backupServiceInstallerRemotePath = Path.Combine(settings.InstallerTargetRemotePath, backupServiceInstallerName);
                    uint processId;
                    string loging = String.Empty;
                    if (IncludeLog)
                    {
                        loging = GetLogingParameter();       
                    }
                    // CMD_BACKUPSERVICE_INSTALL ignores argument 0; the installer path is added in
                    // front below.
                    string cmdLine = string.Format(CMD_BACKUPSERVICE_INSTALL, backupServiceInstallerLocalPath, StripQuotes(managementServiceHostname),loging);
                    if (serviceAccount!=null && !string.IsNullOrEmpty(serviceAccount.Username))
                    {
                        cmdLine += string.Format(CMD_BACKUPSERVICE_INSTALL_CREDENTIALS, EncryptAndEncodeString(serviceAccount.Username), EncryptAndEncodeString(serviceAccount.Password));
                    }
                    if (!String.IsNullOrEmpty(settings.InstalledLocation))
                    {
                        cmdLine += string.Format(CMD_BACKUPSERVICE_INSTALL_DIR, StripQuotes(settings.InstalledLocation));
                    }
                    try
                    {
                        string ccmdLine = string.Format(CMD_BACKUPSERVICE_EXECUTEEXE, backupServiceInstallerLocalPath);
                        // Puts the executable, /s and /v with its opening quote in front, and
                        // closes that quote after /quiet.
                        cmdLine = ccmdLine+cmdLine + " /quiet\"";
                        if (wmi.CreateProcess(HostName, cmdLine, out processId))
                        {
                            OnStatusChanged("Installing SQL Safe Backup Agent", true);
                            if (!wmi.WaitForProcessToComplete(HostName,processId,TimeSpan.FromMinutes(15))) throw new InvalidOperationException("Timeout occured while waiting for SQL Safe Backup Agent installation to complete.");
                        } 
                        else
                        {
                            throw new InvalidOperationException("Could not start SQL Safe Backup Agent installation.");
                        }
                    }
                    finally
                    {
                        // Runs whether the installer finished, failed to start or timed out; a
                        // delete error is ignored so it cannot replace the real result.
                        try { File.Delete(backupServiceInstallerRemotePath); }
                        catch (Exception) { }
                    }
                }
                exception = null;
                return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Finds a TEMP folder for the current user on the target. It asks the target for that
        /// user's TEMP and USERPROFILE, falls back to DEFAULT_TEMP_FOLDER and
        /// DEFAULT_PROFILE_FOLDER, and puts the profile into TEMP. It then makes sure the folder
        /// exists, creating it if needed. If that fails, an empty string is returned and the
        /// installer runs without a log file.
        /// </summary>
        string GetLogingParameter()
        {
             
            string userName = GetCurrentUserName();
            // The user name is passed to the lookup with each backslash doubled.
            string temp = wmi.GetEnvironmentVariable(HostName, "TEMP", userName.Replace(@"\", @"\\"));
            if (temp == null)
            {
                temp = DEFAULT_TEMP_FOLDER;;
            }
            string current = wmi.GetEnvironmentVariable(HostName, "USERPROFILE", userName.Replace(@"\", @"\\"));
            if (current == null)
            {
                if (userName.Contains(@"\"))
                {
                    current = string.Format(DEFAULT_PROFILE_FOLDER, userName.Substring(userName.IndexOf(@"\", StringComparison.CurrentCultureIgnoreCase),
                                                                          userName.Length - userName.IndexOf(@"\", StringComparison.CurrentCultureIgnoreCase)));
                } else
                {
                    current = string.Format(DEFAULT_PROFILE_FOLDER, userName);
                }
                
            }
            // Example: no TEMP reported and profile C:\Users\svc gives
            // C:\Users\svc\AppData\Local\Temp.
            string tempLocation = temp.Replace(@"%USERPROFILE%", current);
         
            string logging = string.Format(CMD_MSIEXEC_INSTALL_LOG, tempLocation);
            if (!wmi.DirectoryExists(HostName, tempLocation) && !wmi.CreateDirectory(HostName, tempLocation))
            {
                logging = string.Empty;
            }
            return logging;
        }

        /// <summary>
        /// Order of preference: the user name in wmi's Authentication if set, else the name of the
        /// Windows identity token given to the constructor, else the identity of this process;
        /// empty when none is available.
        /// </summary>
        string GetCurrentUserName()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string userName = string.Empty;
            if (identity != null)
            {
                userName = identity.Name;
            }

            if (wmi.Authentication != null)
            {
                userName = wmi.Authentication.Username;
            }
            else
            {
                if (WindowsIdentity != null && WindowsIdentity.Identity != null)
                {
                    userName = WindowsIdentity.Identity.Name;
                }
            }
            return userName;
        }
        
       /// <summary>
       /// Starts the agent service through the service control manager on the target unless it is
       /// already running or starting, then waits up to 60 seconds for Running. WaitForStatus
       /// throws on timeout and the catch turns that into a failed task. Does nothing when no agent
       /// was detected.
       /// </summary>
       private bool StartBackupServiceTask(InstallSettings settings, out Exception exception)
       {
            try
            {
                // In Install this flag is set by VerifySQLsafeInstallationTask just before, so a
                // freshly installed agent is started too.
                if (settings.BackupServiceInstalled)
                {
                    using (ServiceController ctrl = new ServiceController(SVC_BACKUPSERVICE, HostName))
                    {
                        if (ctrl.Status != ServiceControllerStatus.Running && ctrl.Status != ServiceControllerStatus.StartPending)
                        {
                            ctrl.Start();
                            ctrl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                        }
                    }
                }
               exception = null;
               return true;
            }
            catch (Exception e)
            {
                exception = e;
                return false;
            }
       }

       /// <summary>
       /// Passes when any product GUID in the Uninstall keys belongs to the current release, and
       /// marks the agent installed so StartBackupServiceTask will act. Otherwise the failure
       /// message points at the target's Application Event Log, which Install looks for when
       /// deciding whether to throw in upgrade mode.
       /// </summary>
       bool VerifySQLsafeInstallationTask(InstallSettings settings,out Exception exception)
       {
           try
           {
               OnStatusChanged("Verifying SQL Safe Installation");
               foreach (Guid productId in GetProductIds(settings.IsWin64()))
               {
                   if (ReleaseProfile.CurrentAgentRelease.IsDefined(productId))
                   {
                       exception = null;
                       settings.BackupServiceInstalled = true;
                       return true;
                   }
               }
               exception = new InvalidOperationException(string.Format("{0} installation on {1} has failed.  Please consult the Application Event Log on {1} to determine the exact cause.", ReleaseProfile.CurrentAgentRelease.ProductName, HostName));
               return false;
           }
           catch (Exception e)
           {
               exception = e;
               return false;
           }
       }

        /// <summary>
        /// Per-call state shared by the tasks; each public method creates a new instance, so
        /// nothing carries over between calls. Fields start at their defaults, and tasks treat
        /// null, false or Unknown as not yet found.
        /// </summary>
        sealed class InstallSettings
        {
            public WmiHelper.CpuFamily CpuFamily;
            public bool BackupServiceInstalled;
            public Version BackupServiceVersion;
            /// <summary>
            /// True only when the agent's version was found under Wow6432Node and not in the native
            /// keys.
            /// </summary>
            public bool BackupServiceWow64;
            public Version MsiVersion;
            public bool DotNetInstalled;
            public bool IsClustered;
            /// <summary>
            /// Installer files on local disk
            /// </summary>
            public string InstallerLocalPath;
            /// <summary>
            /// Installer files for UNC
            /// </summary>
            public string InstallerTargetRemotePath;
            /// <summary>
            /// The same folder as InstallerTargetRemotePath, written as a path on the target itself
            /// for the command line run there.
            /// </summary>
            public string InstallerTargetLocalPath;
            /// <summary>
            /// Set by the copy task; the launch task runs only when it is true.
            /// </summary>
            public bool InstallerCopied;
            /// <summary>
            /// Existing agent folder read from the registry; passed as INSTALLDIR when not empty.
            /// </summary>
            public string InstalledLocation;

            /// <summary>
            /// x64 and ia64 count as 64-bit; x86 and any other value do not.
            /// </summary>
            public bool IsWin64()
            {
                return (CpuFamily == WmiHelper.CpuFamily.ia64 || CpuFamily == WmiHelper.CpuFamily.x64);
            }
        }

        /// <summary>
        /// Names a product release together with the Windows Installer product codes that identify
        /// it. The GUID strings are parsed in the constructor, so a malformed entry in the static
        /// tables would make the type's initialization throw.
        /// </summary>
        sealed class ReleaseProfile
        {
            /// <summary>
            /// Product codes that VerifySQLsafeInstallationTask accepts as proof that the install
            /// succeeded.
            /// </summary>
            public static readonly ReleaseProfile CurrentAgentRelease = new ReleaseProfile("SQLsafe",
                "{3504eb76-c309-41b6-9698-08370bf00d41}",
                "{ef7b512b-5a1b-4574-9f0a-f0f76c7af954}",
                "{49b9e6e1-6606-4c1d-8396-ca7e14ec9f3d}",
                "{4086eda7-75ab-4318-9455-7b902a2a45b4}",
                "{6A3FB121-A905-4A23-B96E-3216FD9E46B0}" // SQLsafe 9.0.0
                );
            /// <summary>
            /// Releases that DetectSQLsafeComponentsTask removes or asks about before deploying;
            /// one product code can appear in more than one entry.
            /// </summary>
            static readonly ReleaseProfile[] BROKEN_SETUP_RELEASES = new ReleaseProfile[]
            {
                new ReleaseProfile("SQLsafe 1.5", "{C09CC4CA-0E45-41C9-9745-760248524E48}"), //Japanese 1.5 Beta 1 ja-JP
                new ReleaseProfile("SQLsafe 1.5", "{69BBBABB-5238-480F-A47B-36F1893F3E6A}"), //English 1.5 Beta 1 en-US

                new ReleaseProfile("SQLsafe 2.0", "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}"), //Japanese 2.0 ja-JP
                new ReleaseProfile("SQLsafe 2.0", "{13085DBF-347F-40A3-BDA1-7BA19BC377B1}"), //English 2.0 en-US

                new ReleaseProfile("SQLsafe 2.1", "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}"), //Japanese 2.1 Beta 1 ja-JP
                new ReleaseProfile("SQLsafe 2.1", "{1B831521-058E-4155-A97F-1293EFD1F4D4}"), //English 2.1 Beta 1 en-US

                new ReleaseProfile("SQLsafe 2.1", "{7F2275E3-36A4-467B-94B8-3EBB5D0CBA84}"), //Japanese 2.1 ja-JP
                
                new ReleaseProfile("SQLsafe 2.2", "{DF7EF61B-0F93-4607-88D9-5A80B23BE6A6}"), //English 2.2 en-US
                
                new ReleaseProfile("SQLsafe 3.0", "{4E39811C-5349-4F44-8EDA-1BE402228106}","{BC1282E1-CBFA-4109-BCC6-7D29DFE2031B}","{0734673E-81D0-42E9-BECE-4BADA59222C3}"), //Japanese 3.0 ja-JP
                
                new ReleaseProfile("SQLsafe 3.1", "{B3654A64-2F44-4958-82BE-DDEA0C1CA3ED}","{070FE484-BAE7-41D5-B348-2B94C2585B4B}","{8761D6AE-81AA-45FB-9215-C4AC2F9A8805}"), //English 3.1 en-US
                new ReleaseProfile("SQLsafe 3.1", "{BDF7142F-B6B6-4732-822C-9307EC04E902}","{F48499D5-DAA0-4207-903D-DA8CC044A343}","{150F01AF-3F7F-4808-AFF6-C5D84283D916}"), //English 3.1016 en-US
                new ReleaseProfile("SQLsafe 3.1", "{B67A5DA2-818C-48F1-B1D4-EF1EB07E8CCF}","{CD87CAF5-01DA-4C67-935A-DC8348CB1F9D}","{B8A467A2-D71D-4E29-AE0A-4C16748A3D41}"), //Japanese 3.1 ja-JP
                
                new ReleaseProfile("SQLsafe 3.2", "{BB3C709B-C7A1-471B-8972-84D97D2E103A}","{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}","{E4C37AAB-9EDD-4DFF-A19C-1DA908821556}"), //English 3.2 en-US
                
                new ReleaseProfile("SQLsafe 4.0", "{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}","{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}","{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"), //English 4.0 en-US
                new ReleaseProfile("SQLsafe 4.0", "{9D32F589-18E9-4D6A-9009-1ADF1375ECEF}","{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}","{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"), //English 4.0 en-US
                new ReleaseProfile("SQLsafe 4.0", "{F904E162-4142-422B-853E-818237BF254F}","{5CEB2FE3-C038-485F-BDF0-0C51E6251F77}","{0AFDE14A-834E-4A91-873F-72AD441010D8}"), //Japanese 4.0 ja-JP
                
                new ReleaseProfile("SQLsafe 4.5", "{D265E77A-8851-4372-A7D0-3C8FFBA62BED}","{5F9D4C22-9A8E-44BF-8C7A-10914AB4BB7A}","{E3CF5052-BE8A-44AA-9859-003F22A9C120}"), //English 4.5 en-US

                new ReleaseProfile("SQLsafe 4.6", "{7038D017-00B8-4700-8F75-F9482F983E49}","{A7D3C0FF-C4A3-4D5B-BB5F-A90FDE83ECBC}","{5B56F692-F441-4F88-8565-BA6CB5B4C7E3}"), //English 4.6 en-US
                new ReleaseProfile("SQLsafe 4.6", "{33A3B329-E52B-4C22-9501-BA2E95C66793}","{10F2FFCC-5D3A-404F-9EE8-097A4DB38B87}","{11A58154-AD46-4E49-8F12-E5BD4CA7AB79}"), //English 4.6 en-US
                new ReleaseProfile("SQLsafe 4.6", "{880971BB-2F33-476B-A837-8296274A38CC}","{4185B88F-304E-4CF7-B027-818C2D443827}","{69E42846-730E-4284-BB82-F1D9E90B7CAC}"), //Japanese 4.6 ja-JP

                new ReleaseProfile("SQLsafe 4.7", "{38F6C52A-A0A7-44F7-AEBE-3466237BF5EE}","{CAB21076-7315-4B7F-BB4A-40C83B072D19}","{21979B64-92F7-4696-B5DE-953E8B029F0F}"), //English 4.7 en-US

                new ReleaseProfile("SQLsafe 4.8", "{D458247A-1BD0-4BD1-87F3-2B2ACB533B31}","{84AC0548-EC32-48C0-BA6E-8E0F8924AC1D}","{F2ABFB0A-A3A1-4AD2-BA5D-5AB8F40DC00A}"), //English 4.8 en-US

                new ReleaseProfile("SQLsafe 4.9", "{DA9267AD-0AB5-4470-87A3-C411189785C2}","{09DB5E29-12E3-4612-801E-35CA9AB9FD32}","{1A81EFAB-A8D6-480E-8810-BC6F17B6D3BF}"), //Japanese 4.9 ja-JP

                new ReleaseProfile("SQLsafe 5.0", "{1253C0F0-D9A3-4dad-82BB-C37C12B018C2}","{834FCBB9-FDD9-46AC-A67C-5E1E2867A6B9}","{F5C3B9A3-2E3F-4dc4-BE24-B4B67152D653}"), //English 5.0 en-US
                new ReleaseProfile("SQLsafe 5.0", "{02F9BB36-31E8-4281-84B0-3873E73AB736}","{A1CC04DB-13B8-4F7D-A6D7-5C12363E36FA}","{3F217A3A-20D2-4483-AC5F-996B541D3017}"), //English 5.0 en-US
                new ReleaseProfile("SQLsafe 5.0", "{EAEB61DB-6AFB-430A-BCD6-06CB65644A84}","{E8E3CB7E-1C5C-4595-97D7-BCBF07A3370F}","{99ADF9FC-8542-447E-963E-6524E19BC2B8}"), //Japanese 5.0 ja-JP

                new ReleaseProfile("SQLsafe 6.0 Beta", "{89DD6ECC-3181-4898-83FB-4AA97ED86797}","{B91BE588-5FB4-4093-ACA1-6BB0CC6F551B}"), //English 6.0 Beta 1 en-US
                new ReleaseProfile("SQLsafe 6.0 Beta", "{24A97E3F-70A9-4CD2-9689-1416948BE143}","{C0E80E13-A3DD-46D6-B9D7-8CFBD9E03DCE}"), //English 6.0 Beta 2 en-US
                new ReleaseProfile("SQLsafe 6.0", "{6506A5CE-C8E5-480F-A25D-6C1A6B9B4BF3}","{30539285-5BE7-4291-81E5-C90BC97088AA}","{B2D52366-E8EF-40F3-8727-9FE228CCD776}"), //English 6.0 en-US
                new ReleaseProfile("SQLsafe 6.0", "{E82891EA-A0CF-45D8-BAE2-6FEF03DBFB19}","{F65C633B-2709-4CBA-BF83-EBBE759AD8E8}","{B413CEBA-4EB2-4850-8B26-62ED5BD6BEB5}"), //Japanese 6.0 ja-JP
                new ReleaseProfile("SQLsafe 6.1", "{9A34113F-31FD-4D62-9FF6-6154E34ED824}","{A05E32CB-5287-4FB4-9570-CA91358EEF6E}","{4CB8B03E-67F6-43E0-A077-24931AC86AA4}"), //English 6.1 en-US
                new ReleaseProfile("SQLsafe 6.2", "{86AADF86-2C1D-42B4-971B-6310A24D117D}","{093297EA-7DD1-4994-BE0E-C8FB3CFE064C}","{9BFD967A-8051-47DB-A9C3-2A154092F664}"), //English 6.2 en-US
                new ReleaseProfile("SQLsafe 6.3", "{31407BC1-45A3-4D61-943A-D97D5E75507F}","{2A69660D-CACE-4DB1-ADE4-E2D7F86AB855}","{67D90928-D6F3-4C67-A63E-20FC2739D668}"), //English 6.3 en-US
                new ReleaseProfile("SQLsafe 6.3 SP1", "{31D49F33-8545-42DD-B6E7-B03925A63B88}","{F000F53F-3F9D-434A-A0C2-28A67CDA9C44}","{1B504390-BBB0-4E62-A16B-251B6DFB5CA3}"), //English 6.3 SP1 en-US
                new ReleaseProfile("SQLsafe 6.4", "{3D6FBA6F-8FAD-49C8-BF08-B93B55474036}","{19C26254-EB9D-4801-8F11-8056DB41ACCA}","{69BF16BB-4EB3-4BF7-AE76-3AFDA21ECD87}"), //English 6.4 en-US
                new ReleaseProfile("SQLsafe 6.4 SP1", "{19BDA60B-225A-4B4B-90FF-71E38FE6097A}","{3B782B2B-36B3-4AF1-B198-6A99E163BE2E}","{6F255C5C-3EEC-43FC-9FE5-F683BFB2DB8F}"), //English 6.4 SP1 en-US
                new ReleaseProfile("SQLsafe 7.0", "{26363F38-56FE-4376-AC09-3267B211B6C0}","{C14A44AF-DB9A-46CF-BCCA-4EDC24B39FE2}"), //English 7.0 en-US
                new ReleaseProfile("SQLsafe 8.5", "{A200405F-6C13-4684-86B8-405C2C4A4F8E}","{5494FCED-10BA-4739-AA5D-FAF50E020D1A}"), // SQLsafe v8.5 "&" SQLPlan v1.5
                new ReleaseProfile("SQLsafe 8.5.2", "{91E666B9-F889-429F-97BB-ADB445B43E71}", "{4B00528D-6047-4E9F-AF1A-4E8689F66E62}"), // SQLsafe v8.5.2  "&" SQLPlan v1.5.2
                new ReleaseProfile("SQLsafe 8.6", "{24B77C94-1523-40BD-B903-702AA5FD5648}", "{9B4C91DF-EC2B-46E2-B220-94B785235C3B}"), // SQLsafe v8.6.0 Beta 1 "&" SQLPlan v2.0
                new ReleaseProfile("SQLsafe 8.6.1", "{6A634904-3827-42AE-A49F-3E6782F89BB2}", "{BCA5379E-ADB5-40AC-A9FF-107E55E8C5ED}"), // SQLsafe v8.6.1 Beta 2 "&" SQLPlan v2.0
                new ReleaseProfile("SQLsafe 8.7.1", "{BB2D1396-322E-469D-927B-54D80C9B22EF}", "{64E15955-F363-4511-9FC2-578193E1942F}"), // SQLsafe v8.7.1 Beta 2 "&" SQLPlan v3.0
                new ReleaseProfile("SQLsafe 9.0.0", "{63C8AE0F-7375-4EEA-98C4-BC2E8EB84458}", "{118D12E1-E066-4E60-8354-2B4C4C30DC3D}"), // SQLsafe v9.0.0
                new ReleaseProfile("SQLsafe 9.1.0", "{4086EDA7-75AB-4318-9455-7B902A2A45B4}", "{49b9e6e1-6606-4c1d-8396-ca7e14ec9f3d}") // SQLsafe v9.1.0
            };

            /// <summary>
            /// Returns the first profile in array order that lists the code, so that entry's name
            /// is the one shown to the user; null when no profile lists it.
            /// </summary>
            public static ReleaseProfile GetBrokenSetupRelease(Guid productId)
            {
                foreach (ReleaseProfile profile in BROKEN_SETUP_RELEASES)
                {
                    if (profile.IsDefined(productId)) return profile;
                }
                return null;
            }

            public readonly string ProductName;
            readonly Guid[] productIds;

            ReleaseProfile(string name, params string[] productIds)
            {
                this.ProductName = name;
                // Each string goes through the Guid constructor; a profile built with a name alone
                // gets an empty array and matches nothing.
                this.productIds = new List<string>(productIds).ConvertAll(delegate(string guid) { return new Guid(guid); }).ToArray();
            }
            /// <summary>
            /// Linear search; Guid equality compares values, so the letter case used in the source
            /// strings makes no difference.
            /// </summary>
            public bool IsDefined(Guid productId)
            {
                foreach (Guid id in productIds)
                {
                    if (id.Equals(productId)) return true;
                }
                return false;
            }
        }
    }
}
