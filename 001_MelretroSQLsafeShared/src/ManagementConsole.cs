/*
 * Three groups of settings sit side by side here. The management service group covers database,
 * security, notification and policy settings. The console dialogs group holds a single prompt
 * flag, and the management console group holds folders, a query timeout and an upgrade load. Each
 * group has its own subkey of the shared SQLsafe root and uses the RegistrySettings helpers to
 * read typed values with defaults. ManagementServiceConfig loads everything into one object, and
 * its setter writes it back, deleting values for features that are off so the getter falls back to
 * defaults. The console group can also clear its policy data folder value and remove its key once
 * the key is empty.
 */
using System;
using System.Net.Mail;
using System.Reflection;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Microsoft.Win32;
using System.IO;

namespace Melretro.SQLsafe.Shared
{
public static partial class RegistrySettings
{
    public static class ManagementService
    {
        // Use a different root for the service
        private static string K_Root
        {
            // Built from the shared root on each access, so it follows SET_VDB_SKU.
            get { return RegistrySettings.K_Root + @"\Management Service"; }
        }

        // SQLsafe\Management Service Values
        private const string V_DatabaseName = "DatabaseName";
        private const string V_DatabaseServerInstance = "DatabaseServerInstance";
        private const string V_FlushAfterCommand = "FlushAfterCommand";
        private const string V_SecurityModel = "SecurityModel";
        private const string V_SqlUsername = "SqlUsername";
        private const string V_SqlPassword = "SqlPassword";
        private const string V_SqlQueryTimeout = "SqlQueryTimeout";

        private const string V_WindowsEventLogNotify = "WindowsEventLogNotify";

        private const string V_SmtpNotify = "SmtpNotify";
        private const string V_SmtpMessagePriority = "SmtpMessagePriority";
        private const string V_SmtpMessageReplyToAddress = "SmtpMessageReplyToAddress";
        private const string V_SmtpMessageSenderName = "SmtpMessageSenderName";
        private const string V_SmtpServerAddress = "SmtpServerAddress";
        private const string V_SmtpServerAuth = "SmtpServerAuth";
        private const string V_SmtpServerAuthPassword = "SmtpServerAuthPassword";
        private const string V_SmtpServerAuthUsername = "SmtpServerAuthUsername";
        private const string V_SmtpServerPort = "SmtpServerPort";
        private const string V_SmtpServerSSL = "SmtpServerSSL";
        private const string V_PolicyRefreshInterval = "PolicyRefreshInterval";
        private const string V_DisableAlertsForMissed = "DisableAlertsForMissed";

        // This one is an anachronism.  That's OK, simply providing read support in case someone installed a pre-release SQLsafe version.
        private const string V_NoDurableStatus = "NoDurableStatus";

        public static ManagementServiceConfig ManagementServiceConfig
        {
            get
            {
                try
                {
                    var config = new ManagementServiceConfig();

                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, false))
                    {
                        if (k != null)
                        {
                            object val;

                            if (TryGetValue(k, V_FlushAfterCommand, RegistryValueKind.DWord, out val))
                                config.PrevalenceFlushAfterCommand = Convert.ToBoolean((int)val);

                            // Missing values, or values of another kind, leave the config
                            // constructor's defaults in place.
                            if (TryGetValue(k, V_DatabaseServerInstance, RegistryValueKind.String, out val))
                                config.ServerInstance = (string)val;
                            if (TryGetValue(k, V_DatabaseName, RegistryValueKind.String, out val))
                                config.DatabaseName = (string)val;

                            // The string form matches "User" case-insensitively; any other text
                            // means Integrated.
                            if (TryGetValue(k, V_SecurityModel, RegistryValueKind.String, out val))
                            {
                                if (String.Compare((string)val, SecurityModel.User.ToString(), true) == 0)
                                    config.SecurityModel = SecurityModel.User;
                                else
                                    config.SecurityModel = SecurityModel.Integrated;
                            }
                            // A DWORD form is also accepted and unboxed straight to SecurityModel.
                            // A value has only one kind, so at most one of these two branches
                            // runs.
                            if (TryGetValue(k, V_SecurityModel, RegistryValueKind.DWord, out val))
                            {
                                if ((SecurityModel)val == SecurityModel.User)
                                    config.SecurityModel = SecurityModel.User;
                                else
                                    config.SecurityModel = SecurityModel.Integrated;
                               // switch to string representation
                                try
                                {
                                    // Stores the model as its enum name through SetValue's
                                    // inferred kind. A denied write is ignored, so loading still
                                    // completes and the DWORD form remains.
                                    k.SetValue(V_SecurityModel, config.SecurityModel);
                                }
                                catch (UnauthorizedAccessException) { }
                            }

                            if (TryGetValue(k, V_SqlUsername, RegistryValueKind.String, out val))
                                config.SqlUsername = (string)val;

                            // The stored text goes into SqlPasswordEncrypted unchanged.
                            if (TryGetValue(k, V_SqlPassword, RegistryValueKind.String, out val))
                                config.SqlPasswordEncrypted = (string)val;

                            if (TryGetValue(k, V_SqlQueryTimeout, RegistryValueKind.DWord, out val))
                                config.SqlQueryTimeout = (int)val;

                            if (TryGetValue(k, V_WindowsEventLogNotify, RegistryValueKind.DWord, out val))
                                config.NotifyWindowsEventLog = Convert.ToBoolean((int)val);

                            // SMTP values are assigned on the config's SmtpSettings object, which
                            // the setter below reads back from.
                            SmtpNotificationSettings smtp = config.SmtpSettings;

                            if (TryGetValue(k, V_SmtpNotify, RegistryValueKind.DWord, out val))
                                smtp.SmtpEnabled = Convert.ToBoolean((int)val);

                            // The DWORD is unboxed directly as MailPriority.
                            if (TryGetValue(k, V_SmtpMessagePriority, RegistryValueKind.DWord, out val))
                                smtp.MessagePriority = (MailPriority)val;

                            if (TryGetValue(k, V_SmtpMessageReplyToAddress, RegistryValueKind.String, out val))
                                smtp.MessageReplyToAddress = (string)val;

                            if (TryGetValue(k, V_SmtpMessageSenderName, RegistryValueKind.String, out val))
                                smtp.MessageSenderName = (string)val;

                            if (TryGetValue(k, V_SmtpServerAddress, RegistryValueKind.String, out val))
                                smtp.ServerAddress = (string)val;

                            if (TryGetValue(k, V_SmtpServerPort, RegistryValueKind.DWord, out val))
                                smtp.ServerPort = (int)val;

                            if (TryGetValue(k, V_SmtpServerSSL, RegistryValueKind.DWord, out val))
                                smtp.ServerSSL = Convert.ToBoolean((int)val);

                            if (TryGetValue(k, V_SmtpServerAuth, RegistryValueKind.DWord, out val))
                                smtp.ServerAuthEnabled = Convert.ToBoolean((int)val);

                            if (TryGetValue(k, V_SmtpServerAuthUsername, RegistryValueKind.String, out val))
                                smtp.ServerAuthUsername = (string)val;

                            if (TryGetValue(k, V_SmtpServerAuthPassword, RegistryValueKind.String, out val))
                                smtp.ServerAuthPasswordEncrypted = (string)val;

                            if (TryGetValue(k, V_PolicyRefreshInterval, RegistryValueKind.DWord, out val))
                                config.PolicyRefreshInterval = (int)val;
                            // Note NoDurableStatus values are no longer handled, replaced by V_FlushAfterCommand
                        }
                    }

                    // Returned as read; this group applies no correction step before returning.
                    return config;
                }
                catch (Exception e)
                {
                    // Protect against registry values being removed by some other actor, although this shouldn't happen.  Defaults are OK.
                    Logger.Debug("Exception when initializing management service configuration values; using default values.", e);

                    return new ManagementServiceConfig();
                }
            }
            // Writes through a key opened for writing; if the Management Service key is absent,
            // nothing is saved.
            set
            {
                ArgumentHelper.AssertNotNull(value, "ManagementServiceConfig");

                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, true))
                {
                    if (k != null)
                    {
                        // The flush flag is stored as 1 when set and deleted when clear.
                        SetValueIf(value.PrevalenceFlushAfterCommand, k, V_FlushAfterCommand, RegistryValueKind.DWord, 1);

                        // Server instance and database name are written on every save.
                        k.SetValue(V_DatabaseServerInstance, value.ServerInstance, RegistryValueKind.String);
                        k.SetValue(V_DatabaseName, value.DatabaseName, RegistryValueKind.String);

                        // Credentials are stored only for the User model. For Integrated, all
                        // three values are deleted, and the getter then keeps the config's default
                        // model.
                        SetValueIf(value.SecurityModel == SecurityModel.User, k, V_SecurityModel, RegistryValueKind.String, SecurityModel.User);
                        SetValueIf(value.SecurityModel == SecurityModel.User, k, V_SqlUsername, RegistryValueKind.String, value.SqlUsername);
                        SetValueIf(value.SecurityModel == SecurityModel.User, k, V_SqlPassword, RegistryValueKind.String, value.SqlPasswordEncrypted);
                        SetValueIf(value.SqlQueryTimeout != 120, k, V_SqlQueryTimeout, RegistryValueKind.DWord, value.SqlQueryTimeout);

                        SetValueIf(value.NotifyWindowsEventLog, k, V_WindowsEventLogNotify, RegistryValueKind.DWord, 1);

                        SmtpNotificationSettings smtp = value.SmtpSettings;

                        // These SMTP basics are always written with an explicit DWORD or string
                        // kind. The bools and MailPriority are therefore saved as numbers,
                        // matching the getter's DWORD reads.
                        k.SetValue(V_SmtpNotify, smtp.SmtpEnabled, RegistryValueKind.DWord);
                        k.SetValue(V_SmtpMessagePriority, smtp.MessagePriority, RegistryValueKind.DWord);
                        k.SetValue(V_SmtpMessageReplyToAddress, smtp.MessageReplyToAddress, RegistryValueKind.String);
                        k.SetValue(V_SmtpMessageSenderName, smtp.MessageSenderName, RegistryValueKind.String);
                        k.SetValue(V_SmtpServerAddress, smtp.ServerAddress, RegistryValueKind.String);
                        k.SetValue(V_SmtpServerPort, smtp.ServerPort, RegistryValueKind.DWord);
                        k.SetValue(V_SmtpServerSSL, smtp.ServerSSL, RegistryValueKind.DWord);
                        // The three authentication values follow the enabled flag: turning it off
                        // deletes the flag, the user name and the password together.
                        SetValueIf(smtp.ServerAuthEnabled, k, V_SmtpServerAuth, RegistryValueKind.DWord, 1);
                        SetValueIf(smtp.ServerAuthEnabled, k, V_SmtpServerAuthUsername, RegistryValueKind.String, smtp.ServerAuthUsername);
                        SetValueIf(smtp.ServerAuthEnabled, k, V_SmtpServerAuthPassword, RegistryValueKind.String, smtp.ServerAuthPasswordEncrypted);

                        // Note: NoDurableStatus values are no longer written, replaced by V_FlushAfterCommand
                        SetValueIf(value.PolicyRefreshInterval != 60, k, V_PolicyRefreshInterval, RegistryValueKind.DWord, value.PolicyRefreshInterval);
                    }
                }
            }
        }

        public static bool DisableAlertsForMissed
        {
            get
            {
                object val;
                // False when the value is missing or not a DWORD; any nonzero number means true.
                if (!TryGetHklmValue(K_Root, V_DisableAlertsForMissed, RegistryValueKind.DWord, out val))
                    return false;
                return Convert.ToBoolean((int) val);
            }
            set { SetHklmValue(K_Root, V_DisableAlertsForMissed, RegistryValueKind.DWord, value); }
        }

        public static bool NoDurableStatus
        {
            get
            {
                // Note: NoDurableStatus was replaced by V_FlushAfterCommand and is no longer written.
                object val;
                // Getter only; false when absent, and true for any nonzero DWORD.
                if (!TryGetHklmValue(K_Root, V_NoDurableStatus, RegistryValueKind.DWord, out val))
                    return false;
                return Convert.ToBoolean((int) val);
            }
        }

        /// <summary>
        /// Starts a monitor on the Management Service key; dispose the returned monitor to stop
        /// watching.
        /// </summary>
        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
        {
            var monitor = new RegistryMonitor(RegistryMonitor.FilterFlags.Key | RegistryMonitor.FilterFlags.Value,
                RegistryHive.LocalMachine, K_Root, subtree);

            monitor.RegChanged += handler;
            monitor.Start("ManagementServiceRegMon");

            return monitor;
        }
    }

    public static class ManagementConsoleDialogs
    {
        private static string K_Root
        {
            get { return RegistrySettings.K_Root + @"\Management Console Dialogs"; }
        }

        // SQLsafe\Management Console Dialogs Values
        private const string V_DoNotShowCancelOperationPrompt = "Do Not Show Cancel Operation Prompt";

        public static bool DoNotShowCancelOperationPrompt
        {
            get
            {
                object val;

                if (!TryGetHklmValue(K_Root, V_DoNotShowCancelOperationPrompt, RegistryValueKind.DWord, out val))
                    return false;
                return Convert.ToBoolean((int)val);
            }
            set
            {
                // Every write failure is swallowed, including one caused by lacking write access
                // to HKLM, so the prompt choice may not persist.
                try
                {
                    SetHklmValue(K_Root, V_DoNotShowCancelOperationPrompt, RegistryValueKind.DWord, value);
                }
                catch (Exception) { }
            }
        }
    }

    public static class ManagementConsole
    {
        // SQLsafe\Management Console Values
        private const string V_BackupFolder = "Backup Folder";
        private const string V_PolicyDataFolder = "Policy Data Folder";
        private const string V_ManagementServiceComputer = "ManagementServiceComputer";
        private const string V_InstallDate = "Install Date";
        private const string V_SqlQueryTimeout = "SqlQueryTimeout";

        private static string K_Root
        {
            get { return RegistrySettings.K_Root + @"\Management Console"; }
        }

        const int V_SqlQueryTimeoutMin = 15;
        const int V_SqlQueryTimeoutMax = 300;
        const int V_SqlQueryTimeoutDefault = 30;

        private const string V_AgenUpgradeMaxTask = "AgentUpgradeMaxLoad";
        public static int AgentUpgradeMaxLoad
        {
            get
            {
                object val;
                // Clamped to at least 5 and at most V_AWSTimeoutDefault, which is 100. For
                // example, 2 gives 5 and 500 gives 100; a missing value gives 5.
                if (TryGetHklmValue(K_Root, V_AgenUpgradeMaxTask, RegistryValueKind.DWord, out val))
                    return Math.Max(5, Math.Min(V_AWSTimeoutDefault, (int) val));
                return 5;
            }
        }

        public static string BackupFolder
        {
            get
            {
                object val;
                // Null, not an empty string, when absent; the other folder and date getters of
                // this class behave the same way.
                if (!TryGetHklmValue(K_Root, V_BackupFolder, RegistryValueKind.String, out val))
                    return null;
                return val as string;
            }
        }

        public static string PolicyDataFileLocation
        {
            get
            {
                object val;
                if (!TryGetHklmValue(K_Root, V_PolicyDataFolder, RegistryValueKind.String, out val))
                    return null;
                return val as string;
            }
            // Creates the console key if needed; CleanPolicyDataFromRegistry removes this value
            // again.
            set { SetHklmValue(K_Root, V_PolicyDataFolder, RegistryValueKind.String, value); } 
        }

        public static string ManagementServiceComputer
        {
            get
            {
                object val;
                if (!TryGetHklmValue(K_Root, V_ManagementServiceComputer, RegistryValueKind.String, out val))
                    return null;
                return val as string;
            }
        }

        public static string InstallDate
        {
            get
            {
                object val;
                if (!TryGetHklmValue(K_Root, V_InstallDate, RegistryValueKind.String, out val))
                    return null;
                return val as string;
            }
        }

        public static int SqlQueryTimeout
        {
            // A missing value reads as 30, and every result is clamped to 15..300. For example, 5
            // gives 15 and 500 gives 300.
            get { object val; return Math.Min(Math.Max(TryGetHklmValue(K_Root, V_SqlQueryTimeout, RegistryValueKind.DWord, out val) ? (int)val : V_SqlQueryTimeoutDefault, V_SqlQueryTimeoutMin), V_SqlQueryTimeoutMax); }
            // Setting exactly 30 deletes the value, so the default applies again. Any other value
            // is clamped before it is stored, so 400 is saved as 300. The comparison with 30 uses
            // the unclamped value.
            set { SetValueIf(value != V_SqlQueryTimeoutDefault, K_Root, V_SqlQueryTimeout, RegistryValueKind.DWord, Math.Min(Math.Max(value, V_SqlQueryTimeoutMin), V_SqlQueryTimeoutMax)); }
        }

        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
        {
            var monitor = new RegistryMonitor(RegistryMonitor.FilterFlags.Key | RegistryMonitor.FilterFlags.Value,
                RegistryHive.LocalMachine, K_Root, subtree);

            monitor.RegChanged += handler;
            monitor.Start("ManagementConsoleRegMon");

            return monitor;
        }

        private static string GetDefaultPolicyDataFileLocation()
        {
            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string datadir = Path.Combine(appDir, "PolicyData");
            return datadir;
        }

        public static void CleanPolicyDataFromRegistry()
        {
            int valueCount;
            // Opened for writing; if the key is missing, there is nothing to clean.
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(K_Root, true))
            {
                if (key == null)
                    return;
                key.DeleteValue(V_PolicyDataFolder, false);
                // Counted after the deletion while the key is still open. ValueCount counts values
                // only, so DeleteSubKeyTree then removes the key together with any subkeys it has.
                valueCount = key.ValueCount;
            }
            //Only delete the folder if there is nothing below (besides Policy Data folder value ofcourse)
            if(valueCount <= 0)
                Registry.LocalMachine.DeleteSubKeyTree(K_Root);
        }
    }
}
}
