/*
 * Forms the shared part of the static RegistrySettings class, whose nested classes handle each
 * service's own subkey. It holds the HKLM root path and the settings stored directly under it,
 * such as debug flags, log limits, ports and cloud transfer values. It also holds the helpers
 * every property uses: TryGetValue accepts a value only when its registry kind matches, and the
 * Set helpers either write or delete. SET_VDB_SKU swaps the root path and the VDB flag, so every
 * path computed afterwards changes with it. RegistryMonitor watches a key on its own thread, using
 * advapi32 change notifications on Windows and a folder watcher over Mono's on-disk registry on
 * Unix.
 */
using System;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management;
using Microsoft.Win32;
using System.IO;



namespace Melretro.SQLsafe.Shared
{
    public static partial class RegistrySettings
    {
        // SQLsafe root \Software\Melretro\SQLsafe
        private static string k_Root = @"Software\Melretro\SQLsafe";
        /// <summary>
        /// FilterService reads this flag to pick its root. It is volatile, so a SET_VDB_SKU on one
        /// thread is seen by readers on other threads.
        /// </summary>
        private static volatile bool VDB_SKU = false;
        /// <summary>
        /// A fixed path that SET_VDB_SKU does not change; only VerifyTempDOwnloadLocation uses it.
        /// </summary>
        private static string K_ROOT_BackupAgent = @"SOFTWARE\Melretro\SQLsafe\Backup Agent";
   
        // SQLsafe values
        private const string V_Debug = "Debug";
        private const string V_LogfileRecycleLimit = "LogfileRecycleLimit";
        private const string V_LogfileSizeLimitMB = "LogfileSizeLimitMB";
        private const string V_InstallPath = "Install Path";
        private const string V_SharedPath = "Shared Path";
        private const string V_BackupAgentTcpPort = "BackupAgentTcpPort";
        private const string V_SqlSafeRestServicePort = "SqlSafeRestServicePort";
        private const string V_ManagementServiceTcpPort = "ManagementServiceTcpPort";
        private const string V_DefaultMoveLocation = "DefaultMoveLocation";
        private const string V_DefaultVDBFileLocation = "DefaultVDBFileLocation";
        private const string V_AutoLicenseBackupOperations = "AutoLicenseBackupOperations";
        private const string V_CancelUnlicensedOperations = "CancelUnlicensedOperations";
        private const string V_CWFProductId = "RegisteredCoreWebProductId";
        private const string V_NativeStatementTimeout = "Native Statement Timeout";
        private const string V_AWSConnectionLimit = "AWS Connection Limit";
        private const string V_AWSTimeout = "AWS Timeout";
        private const string V_AWSReadWriteTimeout = "AWS Read Write Timeout";
        private const string V_AWSMaxErrorRetry = "AWS Maximum Error Retry";
        private const string V_AWSSignatureVersion = "AWS Signature Version";
        private const string V_AzureFilesize = "AzureFileSize";
        private const string V_AzureDownloadLocation = "Azure Download Location";
        private const string V_AWSDownloadLocation = "AWS Download Location";
        private const string V_AzureSubFolder = "Azure SubFolder";
        private const string V_AWSSubFolder = "AWS SubFolder";
        private const string V_VerifyTempDOwnloadLocation = "TempLocationForVerify";
        private const string V_AWSPartsize = "AWSPartSize";
        private const string V_AzurePartsize = "AzurePartSize";
        private const int V_ManagementServiceTcpPortDefault = 5162;
        private const int V_BackupAgentTcpPortDefault = 5164;
        private const int v_SqlSafeRestServiceDefaultPort = 9998;
        private const int TcpPortMin = 1024; // below this are privileged ports (without admin privileges on some platforms)
        private const int TcpPortMax = 49151;

        private const int V_DefaultNativeStatementTimeout = 600;
        private const int V_AWSConnectionLimitDefault = 50;
        private const int V_AWSTimeoutDefault = 100;
        private const int V_AWSReadWriteTimeoutDefault = 300;
        private const int V_AWSMaxErrorRetryDefault = 4;
        private const string V_AWSSignatureVersionDefault = "4";
        private const int V_AzureFileSizeDefault = 70;
        private const int V_AWSPartSizeDefault = 10;
        private const int V_AzurePartSizeDefault = 10;
        private const DebugFlag V_DebugDefault = DebugFlag.Disabled;
        private static string K_Root
        {
            get
            { 
                // Returns the mutable k_Root, so each caller sees the path as of the latest
                // SET_VDB_SKU.
                return k_Root; 
            }

        }
        // AWS settings
        public static int AWSConnectionLimit
        {
            // The AWS values are returned as stored, without range checks. They fall back to their
            // matching default constants when missing or not DWORDs.
            get { object val; if (TryGetHklmValue(K_Root, V_AWSConnectionLimit, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AWSConnectionLimitDefault; }
        }
        public static int AWSTimeout
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSTimeout, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AWSTimeoutDefault; }
        }

        public static int AWSReadWriteTimeout
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSReadWriteTimeout, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AWSReadWriteTimeoutDefault; }
        }

        public static int AWSMaxErrorRetry
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSMaxErrorRetry, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AWSMaxErrorRetryDefault; }
        }

        public static string AWSSignatureVersion
        {
            // A value of another kind also yields the default "4".
            get { object val; if (!TryGetHklmValue(K_Root, V_AWSSignatureVersion, RegistryValueKind.String, out val)) { return V_AWSSignatureVersionDefault; } return val as string; }
        }

        public static int NativeStatementTimeout
        {
            get { object val; if (TryGetHklmValue(K_Root, V_NativeStatementTimeout, RegistryValueKind.DWord, out val)) { return (int)val; } return V_DefaultNativeStatementTimeout; }
            // Written as given; the getter applies no range check either.
            set { SetHklmValue(K_Root, V_NativeStatementTimeout, RegistryValueKind.DWord, value); }
        }

        public static bool Debug
        {
            // True when the derived DebugMode has any MASK_SERVICE bit set.
            get { return (DebugMode & DebugFlag.MASK_SERVICE) != 0; }
        }
        public static DebugFlag DebugMode
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_Debug, RegistryValueKind.DWord, out val))
                {
                    // The DWORD passes through uint before becoming a DebugFlag, then bits outside
                    // Everything are dropped. When the filtered value compares greater than zero,
                    // ServiceLevel1 is added as well.
                    var mode = (DebugFlag) (uint)Convert.ToInt32(val);
                    mode &= DebugFlag.Everything;
                    if (mode > 0)
                        mode |= (DebugFlag.ServiceLevel1);

                    return mode;
                }
                return V_DebugDefault;
            }
            // Stores the DebugFlag with an explicit DWORD kind and no filtering; the getter does
            // the masking.
            set { SetHklmValue(K_Root, V_Debug, RegistryValueKind.DWord, value); }
        }

        public static int ProductId
        {
            // -1 marks a missing or non-DWORD value.
            get { object val; if (TryGetHklmValue(K_Root, V_CWFProductId, RegistryValueKind.DWord, out val)) { int pid = Convert.ToInt32((int)val); return pid; } return -1; }
            set { SetHklmValue(K_Root, V_CWFProductId, RegistryValueKind.DWord, value); }
        }

        public static int LogfileRecycleLimit
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_LogfileRecycleLimit, RegistryValueKind.DWord, out val))
                {
                    int recycleLimit = Convert.ToInt32((int)val);
                    
                    // Values outside 0..99 are logged and replaced by 6. For example, 150 gives 6,
                    // while 10 gives 10.
                    if (recycleLimit < 0 || recycleLimit > 99)
                    {
                        Logger.DebugFormat("Debug log file count must be between {0} and {1}; using default count {2}.", 0, 99, 6);
                    }
                    else
                    {
                        return recycleLimit;
                    }
                }
                return 6;
            }
            set { SetHklmValue(K_Root, V_LogfileRecycleLimit, RegistryValueKind.DWord, value); }
        }

        public static ByteSize LogfileSizeLimitMB
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_LogfileSizeLimitMB, RegistryValueKind.DWord, out val))
                {
                    // The stored number counts mebibytes, so 64 becomes 64 * 1024 * 1024 =
                    // 67108864 bytes. Zero or a negative number falls below 1 MiB and is replaced
                    // by the 32 MiB default after logging.
                    ByteSize sizeLimit = new ByteSize(((int)val) * (decimal) 1024 * 1024);
                    if ((long)sizeLimit < 1024L * 1024)
                    {
                        Logger.DebugFormat("Debug log file size must be larger than {0}; using default size {1}.", "LogfileSizeLimitMB", (ByteSize)(32L * 1024 * 1024));
                    }
                    else
                    {
                        return sizeLimit;
                    }
                }
                return (ByteSize)(32L * 1024 * 1024);
            }
            // Stored back as a whole number of mebibytes.
            set { SetHklmValue(K_Root, V_LogfileSizeLimitMB, RegistryValueKind.DWord, (int)value.ToMebibyte().Size); }
        }

        public static string InstallPath
        {
            get
            {
                object val;
                if (!TryGetHklmValue(K_Root, V_InstallPath, RegistryValueKind.String, out val))
                    return null;
                return val as string;
            }
        }

        public static string SharedPath
        {
            get
            {
                object val;
                // Falls back to the folder of the executing assembly when no shared path is
                // stored.
                if (!TryGetHklmValue(K_Root, V_SharedPath, RegistryValueKind.String, out val))
                    return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return val as string;
            }
        }

        public static int BackupServiceTcpPort
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_BackupAgentTcpPort, RegistryValueKind.DWord, out val))
                {
                    int port = (int)val;
                    // Ports outside 1024..49151 are logged and replaced by 5164. For example, 80
                    // gives 5164, while 6000 gives 6000.
                    if (port < TcpPortMin || port > TcpPortMax)
                    {
                        Logger.DebugFormat("Backup agent TCP port must be between {0} and {1}; using default port {2}.", TcpPortMin, TcpPortMax, V_BackupAgentTcpPortDefault);
                    }
                    else
                    {
                        return port;
                    }
                }
                return V_BackupAgentTcpPortDefault;
            }
            // Stores any number; only the getter enforces the port range.
            set { SetHklmValue(K_Root, V_BackupAgentTcpPort, RegistryValueKind.DWord, value); }
        }

        public static int SqlSafeRestSerivePort
        {
            get
            {
                object val;
                // No range check here; the result is 9998 when the value is missing.
                if (TryGetHklmValue(K_Root, V_SqlSafeRestServicePort, RegistryValueKind.DWord, out val))
                    return (int)val;
                return v_SqlSafeRestServiceDefaultPort;
            }
            set { SetHklmValue(K_Root, V_SqlSafeRestServicePort, RegistryValueKind.DWord, value); }
        }

        public static int ManagementServerTcpPort
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_ManagementServiceTcpPort, RegistryValueKind.DWord, out val))
                {
                    int port = (int)val;
                    // Same range rule as the backup agent port, with 5162 as the fallback.
                    if (port < TcpPortMin || port > TcpPortMax)
                    {
                        Logger.DebugFormat("Management service TCP port must be between {0} and {1}; using default port {2}.", TcpPortMin, TcpPortMax, V_ManagementServiceTcpPortDefault);
                    }
                    else
                    {
                        return port;
                    }
                }
                return V_ManagementServiceTcpPortDefault;
            }
            set { SetHklmValue(K_Root, V_ManagementServiceTcpPort, RegistryValueKind.DWord, value); }
        }

        public static string DefaultMoveLocation
        {
            get
            {
                try
                {
                    object val;
                    // When the value is absent, the getter creates InstallPath\FilterMetaData on
                    // disk, stores that path and returns it, so a plain read can write to both
                    // disk and registry. Any failure yields an empty string; for example, a null
                    // InstallPath makes Path.Combine throw.
                    if (TryGetHklmValue(K_Root, V_DefaultMoveLocation, RegistryValueKind.String, out val))
                    {
                        return (string)val;
                    }
                    else
                    {
                        val = Path.Combine(InstallPath, "FilterMetaData");
                        if (!Directory.Exists(val.ToString()))
                        {
                            Directory.CreateDirectory(val.ToString());
                        }
                        SetHklmValue(K_Root, V_DefaultMoveLocation, RegistryValueKind.String, val);
                        return (string)val;
                    }
                }
                catch (Exception) { }

                return string.Empty;
            }
            // Stores the path without creating the folder.
            set { SetHklmValue(K_Root, V_DefaultMoveLocation, RegistryValueKind.String, value); }
        }

        public static string DefaultVDBFileLocation
        {
            get
            {
                try
                {
                    object val;
                    if (TryGetHklmValue(K_Root, V_DefaultVDBFileLocation, RegistryValueKind.String, out val))
                    {
                        return (string)val;
                    }
                    else
                    {
                        // Same create-and-store fallback as DefaultMoveLocation, using a
                        // VDBMetadata folder.
                        val = Path.Combine(InstallPath, "VDBMetadata");
                        if (!Directory.Exists(val.ToString()))
                        {
                            Directory.CreateDirectory(val.ToString());
                        }
                        SetHklmValue(K_Root, V_DefaultVDBFileLocation, RegistryValueKind.String, val);

                        return (string)val;
                    }
                }
                catch (Exception) { }

                return string.Empty;
            }
            set { SetHklmValue(K_Root, V_DefaultVDBFileLocation, RegistryValueKind.String, value); }
            
        }

        public static bool AutoLicenseBackupOperations
        {
            // Both licensing switches default to true when the value is missing; a stored 0 turns
            // them off.
            get { object val; if (!TryGetHklmValue(K_Root, V_AutoLicenseBackupOperations, RegistryValueKind.DWord, out val)) return true; return Convert.ToBoolean((int)val); }
            set { SetHklmValue(K_Root, V_AutoLicenseBackupOperations, RegistryValueKind.DWord, value); }
        }
        public static bool CancelUnlicensedOperations
        {
            get { object val; if (!TryGetHklmValue(K_Root, V_CancelUnlicensedOperations, RegistryValueKind.DWord, out val)) return true; return Convert.ToBoolean((int)val); }
            set { SetHklmValue(K_Root, V_CancelUnlicensedOperations, RegistryValueKind.DWord, value); }
        }

        // Azure settings
        public static int AzureFilesize
        {
            // Sizes are returned unchecked, with their default constants as the fallback.
            get { object val; if (TryGetHklmValue(K_Root, V_AzureFilesize, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AzureFileSizeDefault; }
            set { SetHklmValue(K_Root, V_AzureFilesize, RegistryValueKind.DWord, value); }
        }

        public static int AWSPartsize
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSPartsize, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AWSPartSizeDefault; }
            set { SetHklmValue(K_Root, V_AWSPartsize, RegistryValueKind.DWord, value); }
        }

        public static int AzurePartsize
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AzurePartsize, RegistryValueKind.DWord, out val)) { return (int)val; } return V_AzurePartSizeDefault; }
            set { SetHklmValue(K_Root, V_AzurePartsize, RegistryValueKind.DWord, value); }
        }


        public static string AzureDownloadLocation
        {
            // Download locations and subfolders read as an empty string when missing, unlike the
            // console folder getters, which return null.
            get { object val; if (TryGetHklmValue(K_Root, V_AzureDownloadLocation, RegistryValueKind.String, out val)) { return val as string; } return string.Empty; }
            set { SetHklmValue(K_Root, V_AzureDownloadLocation, RegistryValueKind.String, value); }
        }

        public static string AWSDownloadLocation
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSDownloadLocation, RegistryValueKind.String, out val)) { return val as string; } return string.Empty; }
            set { SetHklmValue(K_Root, V_AWSDownloadLocation, RegistryValueKind.String, value); }
        }
        //for compressed backups
        public static string AzureSubFolder
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AzureSubFolder, RegistryValueKind.String, out val)) { return val as string; } return string.Empty; }
            set { SetHklmValue(K_Root, V_AzureSubFolder, RegistryValueKind.String, value); }
        }

        public static string AWSSubFolder
        {
            get { object val; if (TryGetHklmValue(K_Root, V_AWSSubFolder, RegistryValueKind.String, out val)) { return val as string; } return string.Empty; }
            set { SetHklmValue(K_Root, V_AWSSubFolder, RegistryValueKind.String, value); }
        }

        public static string VerifyTempDOwnloadLocation
        {
            // Read from the fixed Backup Agent path rather than from K_Root.
            get { object val; if (TryGetHklmValue(K_ROOT_BackupAgent, V_VerifyTempDOwnloadLocation, RegistryValueKind.String, out val)) { return val as string; } return string.Empty; }
        }

        /// <summary>
        /// Watches the whole SQLsafe root; with subtree set, changes in any service subkey also
        /// raise the handler.
        /// </summary>
        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
        {
            var monitor = new RegistryMonitor(RegistryMonitor.FilterFlags.Key | RegistryMonitor.FilterFlags.Value,
                RegistryHive.LocalMachine, K_Root, subtree);

            monitor.RegChanged += handler;
            monitor.Start("SQLsafeRegMon");

            return monitor;
        }

        /// <summary>
        /// Switches the root path and sets VDB_SKU. Every path built after this call uses the new
        /// root, but monitors that are already started keep watching their old key.
        /// </summary>
        public static void SET_VDB_SKU()
        {
            k_Root = @"Software\Melretro\SQLSafe";
            VDB_SKU = true;
        }

        public static void SetValueInRegistry(string name, object value)
        {
            // Picks the registry view from the operating system's bitness, so a 32-bit process on
            // 64-bit Windows still writes to the 64-bit view.
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            RegistryKey k = baseKey.OpenSubKey(@"Software\Melretro\SQLSafeRestService", true);
            // Creates the SQLSafeRestService key when opening it returns null; the value kind is
            // inferred from the .NET type of value.
            if (k == null)
                k = baseKey.CreateSubKey(@"Software\Melretro\SQLSafeRestService");
            k.SetValue(name, value);
        }

        private static bool TryGetHklmValue(string key, string name, RegistryValueKind kind, out object value)
        {
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            // OpenSubKey returns null for a missing key, which TryGetValue turns into false; the
            // key is closed after the read.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, false))
                return TryGetValue(k, name, kind, out value);
        }

        private static void SetHklmValue(string key, string name, RegistryValueKind kind, object value)
        {
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            // CreateSubKey opens the key for writing and first creates it and any missing parents.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value, kind);
            }
        }

        private static void SetValueIf(bool predicate, string key, string name, RegistryValueKind kind, object value)
        {
            ArgumentHelper.AssertNotNullOrEmpty(key, "key");
            ArgumentHelper.AssertNotNull(name, "name");

            // The key is created even when the predicate is false and only a delete follows.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                SetValueIf(predicate, k, name, kind, value);
            }
        }

        private static void SetValueIf(bool predicate, RegistryKey key, string name, RegistryValueKind kind, object value)
        {
            ArgumentHelper.AssertNotNull(name, "name");

            // A null key makes this a no-op.
            if (key == null)
                return;

            // SetValue here infers the kind from the value's type: ints become DWORDs; strings and
            // other objects such as bools and enums become string values; string arrays become
            // multi-strings. DeleteValue with false ignores a value that is already gone.
            if (predicate)
                key.SetValue(name, value);
            else
                key.DeleteValue(name, false);
        }

        private static bool TryGetValue(RegistryKey key, string name, RegistryValueKind kind, out object value)
        {
            ArgumentHelper.AssertNotNull(name, "name");

            if (key != null)
            {
                value = key.GetValue(name);
                // A value is accepted only when it is present and of the requested kind, so a
                // DWORD setting saved as a string is treated as missing. The getters' unchecked
                // casts rely on this check.
                if (value != null && key.GetValueKind(name) == kind)
                    return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Watches one registry key on its own thread and raises RegChanged for each change
        /// notification. When watching fails it raises Error, after which the thread ends and
        /// IsMonitoring becomes false.
        /// </summary>
        private sealed class RegistryMonitor : IRegistryMonitor
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, FilterFlags dwNotifyFilter, SafeHandle hEvent, bool fAsynchronous);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern int RegCloseKey(IntPtr hKey);

            //HKEY_CLASSES_ROOT                   (( HKEY ) (unchecked( (int)0x80000000 )))
            private static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
            //HKEY_CURRENT_USER                   (( HKEY ) (unchecked( (int)0x80000001 )))
            private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
            //HKEY_LOCAL_MACHINE                  (( HKEY ) (unchecked( (int)0x80000002 )))
            private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
            //HKEY_USERS                          (( HKEY ) (unchecked( (int)0x80000003 )))
            private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
            //HKEY_PERFORMANCE_DATA               (( HKEY ) (unchecked( (int)0x80000004 )))
            private static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
            //HKEY_CURRENT_CONFIG                 (( HKEY ) (unchecked( (int)0x80000005 )))
            private static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
            //HKEY_DYN_DATA                       (( HKEY ) (unchecked( (int)0x80000006 )))
            private static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

            //RegOpenKeyEx access parameters
            const int KEY_QUERY_VALUE = 1;
            /// <summary>
            /// These access bits are combined in ThreadLoop's RegOpenKeyEx call: query values,
            /// register change notifications, and standard read rights.
            /// </summary>
            const int KEY_NOTIFY = 16;
            const int STANDARD_RIGHTS_READ = 0x00020000;

            /// <summary>
            /// Passed unchanged as the notify filter of RegNotifyChangeKeyValue, so each member
            /// must keep the Win32 filter bit value it mirrors.
            /// </summary>
            [Flags]
            public enum FilterFlags
            {
                Key = 0x0001,
                Attribute = 0x0002,
                Value = 0x0004,
                Security = 0x0008
            }

            /// <summary>
            /// Serializes Start and Stop so that at most one monitor thread is started or joined at
            /// a time.
            /// </summary>
            private readonly object _threadLock = new object();
            private readonly IntPtr _registryHive;
            private readonly string _registrySubName;
            /// <summary>
            /// Every constructor overwrites this initial value.
            /// </summary>
            private readonly bool _includeSubTree = true; // watch subkeys for changes
            /// <summary>
            /// Manual-reset: once Stop sets it, it stays set until Start resets it, which lets a
            /// stopped monitor be started again.
            /// </summary>
            private readonly ManualResetEvent _eventTerminate = new ManualResetEvent(false);
            private readonly FilterFlags _regFilter = FilterFlags.Key | FilterFlags.Attribute | FilterFlags.Value |
                                                      FilterFlags.Security;

            /// <summary>
            /// Set by Start under _threadLock and cleared by the monitor thread itself when its
            /// loop exits.
            /// </summary>
            private Thread _thread;
            private volatile bool _disposed;
            /// <summary>
            /// Set from any thread by Pause and Resume, and read by the monitor thread on each
            /// notification.
            /// </summary>
            private volatile bool _paused;

            public RegistryMonitor(FilterFlags filter, RegistryKey registryKey, bool includeSubTree)
            {
                _regFilter = filter;
                _includeSubTree = includeSubTree;
                // Splits the key's full name, such as HKEY_LOCAL_MACHINE\Software\X, into a hive
                // handle and a subkey path.
                _registryHive = InitRegistryKey(registryKey.Name, out _registrySubName);
            }

            public RegistryMonitor(FilterFlags filter, string name, bool includeSubTree)
            {
                // name == HK[U|CU|LM|CC|CR]\\REGISTRY\\SUB\\SUBKEY ie: HKCU\\Software\\Microsoft\\Windows NT
                if (name == null || name.Length == 0)
                    throw new ArgumentNullException("name");

                _regFilter = filter;
                _includeSubTree = includeSubTree;
                _registryHive = InitRegistryKey(name, out _registrySubName);
            }

            public RegistryMonitor(FilterFlags filter, RegistryHive registryHive, string subKey, bool includeSubTree)
            {
                _regFilter = filter;
                _includeSubTree = includeSubTree;
                // Used by every NotifyOnChange; the subkey is kept exactly as given, relative to
                // the hive.
                _registryHive = InitRegistryKey(registryHive);
                _registrySubName = subKey;
            }

            public FilterFlags NotifyFilter
            {
                get { return _regFilter; }
            }

            public bool IsMonitoring
            {
                // True from Start until the thread's loop ends, whether through Stop or through an
                // error.
                get { return (object)_thread != null; }
            }

            public event EventHandler RegChanged;

            private void OnRegChanged()
            {
                var handler = RegChanged;
                if (handler != null)
                {
                    // Runs on the monitor thread with null event args. A handler that throws ends
                    // the loop, and the exception is reported through Error.
                    handler(this, null);
                }
            }

            public event ErrorEventHandler Error;

            private void OnError(Exception e)
            {
                var handler = Error;
                if (handler != null)
                {
                    handler(this, new ErrorEventArgs(e));
                }
            }

            private IntPtr InitRegistryKey(RegistryHive hive)
            {
                switch (hive)
                {
                    case RegistryHive.ClassesRoot:
                        return HKEY_CLASSES_ROOT;
                    case RegistryHive.CurrentConfig:
                        return HKEY_CURRENT_CONFIG;
                    case RegistryHive.CurrentUser:
                        return HKEY_CURRENT_USER;
                    case RegistryHive.DynData:
                        return HKEY_DYN_DATA;
                    case RegistryHive.LocalMachine:
                        return HKEY_LOCAL_MACHINE;
                    case RegistryHive.PerformanceData:
                        return HKEY_PERFORMANCE_DATA;
                    case RegistryHive.Users:
                        return HKEY_USERS;
                    default:
                        // Only these seven hives are accepted; any other enum value throws.
                        throw new System.ComponentModel.InvalidEnumArgumentException("hive", (int)hive, typeof(RegistryHive));
                }
            }

            private IntPtr InitRegistryKey(string name, out string subName)
            {
                string[] nameParts = name.Split('\\');

                // Everything after the first backslash is the subkey. For example,
                // HKLM\Software\Melretro gives the HKLM handle and subkey Software\Melretro. A
                // name with no backslash gives an empty subkey.
                subName = string.Join("\\", nameParts, 1, nameParts.Length - 1);

                var section = nameParts[0]; // HKLM...

                switch (section)
                {
                    case "HKEY_CLASSES_ROOT":
                    case "HKCR":
                        return HKEY_CLASSES_ROOT;
                    case "HKEY_CURRENT_USER":
                    case "HKCU":
                        return HKEY_CURRENT_USER;
                    case "HKEY_LOCAL_MACHINE":
                    case "HKLM":
                        return HKEY_LOCAL_MACHINE;
                    case "HKEY_USERS":
                        return HKEY_USERS;
                    case "HKEY_CURRENT_CONFIG":
                        return HKEY_CURRENT_CONFIG;
                    default:
                        // The text form accepts only the names listed above; performance data and
                        // dynamic data hives throw here.
                        throw new ArgumentException("The registry hive '" + section + "' is not supported", "value");
                }
            }

            private void MonitorThread()
            {
                try
                {
                    // Any exception from the loop goes to Error instead of escaping the thread.
                    ThreadLoop();
                }
                catch (Exception e)
                {
                    OnError(e);
                }

                // Cleared only after the loop has finished, so Start then sees IsMonitoring as
                // false and can start a new thread.
                _thread = null;
            }

            private void ThreadLoop()
            {
                // Mono has no advapi32: its registry keeps each key as a folder holding a
                // values.xml file, so a change to the key is watched as a change to that folder.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    ThreadLoopMono();
                    return;
                }

                IntPtr registryKey;
                // Opens a separate native handle for the subkey. A nonzero Win32 result, for
                // example for a missing key, becomes a Win32Exception reported through Error.
                int result = RegOpenKeyEx(_registryHive, _registrySubName, 0, KEY_QUERY_VALUE | KEY_NOTIFY | STANDARD_RIGHTS_READ,
                    out registryKey);
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                try
                {
                    using (var eventNotify = new AutoResetEvent(false))
                    {
                        var waitHandles = new WaitHandle[] { eventNotify, _eventTerminate };

                        // Checks the terminate event without blocking before each re-registration.
                        while (!_eventTerminate.WaitOne(0, true))
                        {
                            // An asynchronous registration signals eventNotify once for the next
                            // change, so it is registered again on every pass of the loop.
                            result = RegNotifyChangeKeyValue(registryKey,
                                _includeSubTree /* Monitoring Sub Tree*/,
                                _regFilter,
                                eventNotify.SafeWaitHandle,
                                true);
                            if (result != 0)
                                throw new System.ComponentModel.Win32Exception(result);

                            // Index 0 means a change; index 1 is Stop's terminate signal, and the
                            // loop then ends at its next check.
                            if (WaitHandle.WaitAny(waitHandles) == 0)
                            {
                                // events triggered
                                if (!_paused)
                                {
                                    // Changes that arrive while paused are dropped, not kept for
                                    // Resume.
                                    OnRegChanged();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The native handle is closed on every exit path, including errors.
                    if (registryKey != IntPtr.Zero)
                        RegCloseKey(registryKey);
                }
            }

            /// <summary>
            /// Raises RegChanged when a file of the key's folder in Mono's registry store changes;
            /// Mono lowers key names on disk. Only the local machine and current user hives are
            /// kept there.
            /// </summary>
            private void ThreadLoopMono()
            {
                string root = _registryHive == HKEY_CURRENT_USER
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono/registry/CurrentUser")
                    : Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine");
                // Builds the on-disk folder from the subkey by turning backslashes into slashes
                // and lowering the case. For example, Software\Melretro\SQLsafe maps to
                // LocalMachine/software/melretro/sqlsafe under the root. Every hive other than
                // current user maps to the LocalMachine folder.
                string folder = Path.Combine(root, _registrySubName.Replace('\\', '/').ToLowerInvariant());
                // A missing folder throws, which ends the thread and is reported through Error.
                if (!Directory.Exists(folder))
                    throw new DirectoryNotFoundException(folder);

                using (var eventNotify = new AutoResetEvent(false))
                using (var watcher = new FileSystemWatcher(folder))
                {
                    // Each create, change or delete inside the folder signals the same event the
                    // loop waits on.
                    FileSystemEventHandler changed = delegate { eventNotify.Set(); };
                    watcher.IncludeSubdirectories = _includeSubTree;
                    watcher.Changed += changed;
                    watcher.Created += changed;
                    watcher.Deleted += changed;
                    watcher.EnableRaisingEvents = true;

                    var waitHandles = new WaitHandle[] { eventNotify, _eventTerminate };
                    // Loops until the terminate event at index 1 is signaled.
                    while (WaitHandle.WaitAny(waitHandles) == 0)
                    {
                        if (!_paused)
                        {
                            OnRegChanged();
                        }
                    }
                }
            }

            /// <summary>
            /// Starts the monitoring thread
            /// </summary>
            public void Start()
            {
                // Uses a generic thread name; the NotifyOnChange methods pass their own names
                // instead.
                Start("RegistryMonitor");
            }

            public void Start(string threadName)
            {
                if (_disposed)
                    throw new ObjectDisposedException(null, "This instance is already disposed");

                lock (_threadLock)
                {
                    // Under the lock, a second Start while a thread is running does nothing. The
                    // terminate event is reset before the new thread begins checking it.
                    if (!IsMonitoring)
                    {
                        _eventTerminate.Reset();
                        _thread = ThreadSpawner.StartBackground(threadName, MonitorThread);
                    }
                }
            }

            /// <summary>
            /// stops the monitoring thread
            /// </summary>
            public void Stop()
            {
                if (_disposed)
                    throw new ObjectDisposedException(null, "This instance is already disposed");

                Thread monitorThread;

                lock (_threadLock)
                {
                    monitorThread = _thread;
                    if (monitorThread != null)
                    {
                        // Signals the loop and waits for the thread to finish. The lock is held
                        // during the wait, so a concurrent Start cannot create a second thread in
                        // the meantime.
                        _eventTerminate.Set();
                        monitorThread.Join();
                    }
                }
            }

            /// <summary>
            /// Pauses the RegistryMonitor. If paused, RegChanged will never be raised.
            /// </summary>
            public void Pause()
            {
                _paused = true;
            }

            /// <summary>
            /// Resumes (unpauses) the RegistryMonitor. When unpaused, RegChanged is raised if a registry event occurs during monitoring.
            /// </summary>
            public void Resume()
            {
                _paused = false;
            }

            void IDisposable.Dispose()
            {
                if (!_disposed)
                {
                    // Stopped while not yet marked disposed, since Stop refuses a disposed monitor.
                    Stop();
                    _disposed = true;
                    // Closed only after Stop has joined the thread, so the loop is no longer
                    // waiting on this handle.
                    _eventTerminate.Close();
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// The type NotifyOnChange callers get back: they can pause, resume and dispose the
        /// monitor, and disposing it stops its thread.
        /// </summary>
        public interface IRegistryMonitor : IDisposable
        {
            void Pause();
            void Resume();
        }
    }
}
