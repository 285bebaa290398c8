/*
 * Reads and writes the backup agent's settings under the Backup Agent subkey of the shared HKLM
 * SQLsafe root, using the TryGetHklmValue, TryGetValue, SetHklmValue and SetValueIf helpers of the
 * enclosing RegistrySettings class. Simple properties each read one value and fall back to a fixed
 * default when the value is missing or has another registry kind; some also clamp the value into a
 * range. BackupServiceConfig gathers most values into one config object and adds debug and log
 * settings from the shared root. Its setter writes the values back and deletes any value equal to
 * its default instead of storing it. NotifyOnChange lets a caller watch the same key for edits.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
public static partial class RegistrySettings
{
    public static class BackupService
    {
        // SQLsafe\Backup Agent values
        private const string V_FreeEdition = "FreeEdition";
        private const string V_ProductType = "ProductType";
        private const string V_TsmEstimationMethod = "TsmObjectSizeEstimationMethod";
        private const string V_TsmUseUnicode = "TsmUseUnicode";
        private const string V_TsmDefaultConfigFile = "TsmDefaultConfigFile";
        private const string V_FlushAfterCommand = "FlushAfterCommand";
        private const string V_ManagementServer = "ManagementServer";
        private const string V_SqlQueryTimeout = "SqlQueryTimeout";
        private const string V_VdiConfigurationTimeout = "VDIConfigurationTimeout";
        private const string V_VdiTransferBlockSize = "VDITransferBlockSize";
        private const string V_VdiNumberOfBuffers = "VDINumberOfBuffers";
        private const string V_VdiMaxTransferSize = "VDIMaxTransferSize";
        private const string V_MaxNumberConcurrentOperations = "MaxNumberConcurrentOperations";
        private const string V_BackupCacheParams = "BackupCacheParams";
        private const string V_RestoreCacheParams = "RestoreCacheParams";
        private const string V_AsyncFlushCache = "AsyncFlushCache";
        private const string V_NoStatus = "NoStatus";
        private const string V_ProgressStatusInterval = "ProgressStatusInterval";
        private const string V_EngineThreadPriority = "EngineThreadPriority";
        private const string V_FileReadNoCache = "FileReadNoCache";
        private const string V_FileWriteNoCache = "FileWriteNoCache";
        private const string V_VdbExclude = "VdbExclude";
        private const string V_LimitUnderThreadedCompression = "LimitUnderThreadedCompression";
        private const string V_PageCleanupMask = "Level9";
        private const string V_DbListExclude = "DbListExclude";
        private const string V_FilterSubsystem = "Filter";
        private const string V_CopyTransfers = "CopyTransfers";
        private const string V_AnankeEngine = "AnankeEngine";
        private const string V_IrEnabled = "IrEnabled";
        private const string V_DefaultThreads = "DefaultThreads";
        private const string V_CloudThreads = "CloudThreads";
        private const string V_DownloadPartSize = "DownloadPartSize";


        private const string V_DontCancelNext = "DontCancelNext";
        private const string V_DefaultDatabaseFileLocation = "DatabaseFileLocation";
        private const string V_VDBDefaultDatabaseFileLocation = "VDBDatabaseFileLocation";
        // SQLsafe\Backup Agent Subkeys
        private static string K_Root
        {
            // Rebuilt from RegistrySettings.K_Root on every access, so a call to SET_VDB_SKU
            // changes this path as well. With the initial root the path is
            // Software\Melretro\SQLsafe\Backup Agent.
            get { return RegistrySettings.K_Root + @"\Backup Agent"; }
        }

        private static string K_Licenses
        {
            // Licenses subkey below the agent root; its value names and string data are what
            // EnumLicenses yields.
            get { return K_Root + @"\Licenses"; }
        }

        public static bool UseFilterSubsystem
        {
            get
            {
                object val;
                // Only a DWORD equal to 1 turns the filter subsystem off; a missing value, any
                // other number or another value kind keeps it on.
                if (TryGetHklmValue(K_Root, V_AnankeEngine, RegistryValueKind.DWord, out val) && (int)val == 1)
                    return false;
                return true;
            }
        }

        public static bool GetFilterSubsystemSettings(out int buffers)
        {
            // Set before the lookup so callers see 0 whenever the method returns false.
            buffers = 0;
            object val;
            if (TryGetHklmValue(K_Root, V_FilterSubsystem, RegistryValueKind.MultiString, out val))
            {
                var mszVal = (string[])val;
                // Only the first string of the multi-string counts. For example, {"16","x"} gives
                // buffers 16 and returns true, while an empty list or {"abc"} returns false.
                if (mszVal.Length > 0 && Int32.TryParse(mszVal[0], out buffers))
                    return true;
            }
            return false;
        }

        public static bool CopyTransfers
        {
            // True only for a DWORD of exactly 1, so 2 reads as false here. IrEnabled differs and
            // treats any nonzero value as true.
            get { object val; return TryGetHklmValue(K_Root, V_CopyTransfers, RegistryValueKind.DWord, out val) && (int)val == 1; }
        }

        public static bool DontCancelNext
        {
            get { object val; return TryGetHklmValue(K_Root, V_DontCancelNext, RegistryValueKind.DWord, out val) && (int)val == 1; }
        }

        public static bool IrEnabled
        {
            // Convert.ToBoolean maps any nonzero DWORD to true, so 2 enables it. The setter stores
            // the bool with an explicit DWORD kind.
            get { object val; if (TryGetHklmValue(K_Root, V_IrEnabled, RegistryValueKind.DWord, out val)) { return Convert.ToBoolean((int)val); } return false; }
            set { SetHklmValue(K_Root, V_IrEnabled, RegistryValueKind.DWord, value); }
        }
        /// <summary>
        /// Builds a config that starts from the constructor's values. Each registry value replaces
        /// its field only when it is present with the expected kind.
        /// </summary>
        public static BackupServiceConfig BackupServiceConfig
        {
            get
            {
                try
                {
                    var config = new BackupServiceConfig();

                    // Opened read-only. When the key is missing, every field keeps its constructor
                    // value, including the debug and log settings that are only read inside this
                    // block.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, false))
                    {
                        if (k != null)
                        {
                            object val;
                            if (TryGetValue(k, V_FlushAfterCommand, RegistryValueKind.DWord, out val))
                                config.PrevalenceFlushAfterCommand = Convert.ToBoolean((int)val);
                            if (TryGetValue(k, V_ManagementServer, RegistryValueKind.String, out val))
                                config.ManagementServer = (string)val;
                            if (TryGetValue(k, V_DefaultDatabaseFileLocation, RegistryValueKind.String, out val))
                                config.DefaultDatabaseFileLocation = (string)val;
                            if (TryGetValue(k, V_VDBDefaultDatabaseFileLocation, RegistryValueKind.String, out val))
                                config.DefaultVDBFileLocation = (string)val;
                            // These three come from the shared SQLsafe root through the
                            // RegistrySettings properties, not from the agent key. Those
                            // properties already apply their own range checks and defaults.
                            config.DebugFlag = RegistrySettings.DebugMode;
                            config.LogFileRecycleLimit = LogfileRecycleLimit;
                            config.LogFileSizeLimit = LogfileSizeLimitMB.ToByte();
 

                            // ProductType maps undefined numbers and Free to Enterprise. A DWORD
                            // outside the Int16 range makes Convert.ToInt16 throw, which ends in
                            // the catch below and yields a default config.
                            config.ProductType = ProductType;

                            if (TryGetValue(k, V_SqlQueryTimeout, RegistryValueKind.DWord, out val))
                                config.SqlQueryTimeout = (int)val;
                            // _VDI
                            if (TryGetValue(k, V_VdiConfigurationTimeout, RegistryValueKind.DWord, out val))
                                config.VdiConfigurationTimeout = (int)val;
                            if (TryGetValue(k, V_VdiTransferBlockSize, RegistryValueKind.DWord, out val))
                                config.DefaultVdiTransferBlockSize = (int)val;
                            if (TryGetValue(k, V_VdiNumberOfBuffers, RegistryValueKind.DWord, out val))
                                config.DefaultVdiNumberOfBuffers = (int)val;
                            if (TryGetValue(k, V_VdiMaxTransferSize, RegistryValueKind.DWord, out val))
                                config.DefaultVdiMaxTransferSize = (int)val;
                            if (TryGetValue(k, V_MaxNumberConcurrentOperations, RegistryValueKind.DWord, out val))
                                config.MaxNumberConcurrentOperations = (int)val;
                            if (TryGetValue(k, V_BackupCacheParams, RegistryValueKind.MultiString, out val))
                            {
                                var mszVal = (string[])val;
                                int bufferCount;
                                int bufferSize;
                                // Both strings must exist and parse, or neither field changes. For
                                // example, {"9","2097152"} gives count 9 and size 2097152, while
                                // {"9"} alone is ignored.
                                if (mszVal.Length > 0 && Int32.TryParse(mszVal[0], out bufferCount) &&
                                    mszVal.Length > 1 && Int32.TryParse(mszVal[1], out bufferSize))
                                {
                                    config.BackupCacheCount = bufferCount;
                                    config.BackupCacheSize = bufferSize;
                                }
                            }

                            // Same two-entry count-then-size layout as the backup cache values
                            // above.
                            if (TryGetValue(k, V_RestoreCacheParams, RegistryValueKind.MultiString, out val))
                            {
                                var mszVal = (string[])val;
                                int bufferCount;
                                int bufferSize;
                                if (mszVal.Length > 0 && Int32.TryParse(mszVal[0], out bufferCount) &&
                                    mszVal.Length > 1 && Int32.TryParse(mszVal[1], out bufferSize))
                                {
                                    config.RestoreCacheCount = bufferCount;
                                    config.RestoreCacheSize = bufferSize;
                                }
                            }

                            if (TryGetValue(k, V_VdbExclude, RegistryValueKind.MultiString, out val))
                                config.CrossBladeExclude = (string[])val;

                            // Any string other than "true" (in any letter case) leaves status
                            // sending on. The setter stores a bool, which the registry keeps as
                            // the text True or False, so what it writes reads back correctly here.
                            if (TryGetValue(k, V_NoStatus, RegistryValueKind.String, out val))
                                config.SendStatus = !string.Equals((string)val, "true", StringComparison.OrdinalIgnoreCase);

                            if (TryGetValue(k, V_ProgressStatusInterval, RegistryValueKind.DWord, out val))
                                config.ProgressStatusInterval = (int)val;

                            if (TryGetValue(k, V_EngineThreadPriority, RegistryValueKind.String, out val))
                            {
                                string threadPriority = (string)val;
                                // Names are matched case-insensitively against the three allowed
                                // ThreadPriority members. For example, "lowest" selects Lowest,
                                // while "Highest" is logged and replaced by Normal.
                                if (String.Equals(threadPriority, ThreadPriority.Normal.ToString(), StringComparison.OrdinalIgnoreCase))
                                    config.EngineThreadPriority = ThreadPriority.Normal;
                                else if (String.Equals(threadPriority, ThreadPriority.BelowNormal.ToString(), StringComparison.OrdinalIgnoreCase))
                                    config.EngineThreadPriority = ThreadPriority.BelowNormal;
                                else if (String.Equals(threadPriority, ThreadPriority.Lowest.ToString(), StringComparison.OrdinalIgnoreCase))
                                    config.EngineThreadPriority = ThreadPriority.Lowest;
                                else
                                {
                                    Logger.DebugFormat("Invalid engine thread priority.  The engine thread priority must be Normal, BelowNormal, or Lowest; using default value {0}.", ThreadPriority.Normal);
                                    config.EngineThreadPriority = ThreadPriority.Normal;
                                }
                            }

                            if (TryGetValue(k, V_LimitUnderThreadedCompression, RegistryValueKind.DWord, out val))
                                config.LimitUnderThreadedCompression = Convert.ToBoolean((int)val);

                            if (TryGetValue(k, V_PageCleanupMask, RegistryValueKind.DWord, out val))
                                config.PageCleanupMask = (int)val;
                        }
                    }

                    // Runs on the filled object before it is returned; the catch path returns a
                    // fresh object without this call.
                    config.CheckAndCorrect();
                    return config;
                }
                catch (Exception e)
                {
                    // Any failure while reading throws away the partial results. Examples are a
                    // bad cast or a value that disappears between GetValue and GetValueKind.
                    Logger.Debug("Exception when initializing backup service configuration values; using default values.", e);
                    return new BackupServiceConfig();
                }
            }
            // Writes through a key opened for writing. If the Backup Agent key does not exist,
            // nothing is stored, because OpenSubKey does not create it.
            set
            {
                ArgumentHelper.AssertNotNull(value, "BackupServiceConfig");
                // Applied to the caller's object before its values are compared with the defaults
                // below.
                value.CheckAndCorrect();
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, true))
                {
                    if (k != null)
                    {
                        // This pattern is used throughout: SetValueIf stores the value when the
                        // predicate holds and deletes it otherwise. A setting at its default is
                        // therefore absent, and the getter falls back to the config's own default.
                        SetValueIf(value.PrevalenceFlushAfterCommand, k, V_FlushAfterCommand, RegistryValueKind.DWord, 1);
                        // Written on every save, unlike most values here.
                        k.SetValue(V_ManagementServer, value.ManagementServer, RegistryValueKind.String);

                        object val;
                        // The two file locations are overwritten only when a string value already
                        // exists; this setter never creates them.
                        if (TryGetValue(k, V_DefaultDatabaseFileLocation, RegistryValueKind.String, out val))
                            k.SetValue(V_DefaultDatabaseFileLocation, value.DefaultDatabaseFileLocation, RegistryValueKind.String);
                        if (TryGetValue(k, V_VDBDefaultDatabaseFileLocation, RegistryValueKind.String, out val))
                            k.SetValue(V_VDBDefaultDatabaseFileLocation, value.DefaultVDBFileLocation, RegistryValueKind.String); 
                        // Shared-root settings are written only when they differ from what is
                        // currently stored, so unchanged values are not rewritten.
                        if (RegistrySettings.DebugMode != value.DebugFlag)
                            RegistrySettings.DebugMode = value.DebugFlag;
                        if (RegistrySettings.LogfileRecycleLimit != value.LogFileRecycleLimit)
                            RegistrySettings.LogfileRecycleLimit = value.LogFileRecycleLimit;
                        if (RegistrySettings.LogfileSizeLimitMB.ToByte() != value.LogFileSizeLimit)
                            RegistrySettings.LogfileSizeLimitMB = value.LogFileSizeLimit;
                        // A timeout of 120 deletes the value, and one of 90 stores 90. The
                        // literals in these predicates are the defaults that the deletions rely
                        // on.
                        SetValueIf(value.SqlQueryTimeout != 120, k, V_SqlQueryTimeout, RegistryValueKind.DWord, value.SqlQueryTimeout);

                        // _VDI
                        SetValueIf(value.VdiConfigurationTimeout != 30, k, V_VdiConfigurationTimeout, RegistryValueKind.DWord, value.VdiConfigurationTimeout);
                        SetValueIf((value.DefaultVdiTransferBlockSize != 65536), k, V_VdiTransferBlockSize, RegistryValueKind.DWord, value.DefaultVdiTransferBlockSize);
                        SetValueIf((value.DefaultVdiNumberOfBuffers != 0), k, V_VdiNumberOfBuffers, RegistryValueKind.DWord, value.DefaultVdiNumberOfBuffers);
                        SetValueIf((value.DefaultVdiMaxTransferSize != 0x100000), k, V_VdiMaxTransferSize, RegistryValueKind.DWord, value.DefaultVdiMaxTransferSize);
                        SetValueIf((value.MaxNumberConcurrentOperations != 3), k, V_MaxNumberConcurrentOperations, RegistryValueKind.DWord, value.MaxNumberConcurrentOperations);
                        // The cache pair is kept only when the count differs from 9 or the size
                        // differs from 0x200000. It is written as two strings in count, size order
                        // to match the getter's parsing.
                        SetValueIf(value.BackupCacheSize != 0x200000 || value.BackupCacheCount != 9, k, V_BackupCacheParams, RegistryValueKind.MultiString, new string[] { value.BackupCacheCount.ToString(), value.BackupCacheSize.ToString() });
                        SetValueIf(value.RestoreCacheSize != 0x200000 || value.RestoreCacheCount != 2, k, V_RestoreCacheParams, RegistryValueKind.MultiString, new string[] { value.RestoreCacheCount.ToString(), value.RestoreCacheSize.ToString() });
                        // The exclude list is always written, whatever its contents.
                        SetValueIf((true), k, V_VdbExclude, RegistryValueKind.MultiString, value.CrossBladeExclude);
                        // Stored only when SendStatus differs from
                        // SharedConstants.SendStatusInitial. The negated bool is saved in text
                        // form because SetValueIf lets SetValue pick the kind from the value's
                        // type.
                        SetValueIf((value.SendStatus != SharedConstants.SendStatusInitial), k, V_NoStatus, RegistryValueKind.String, !value.SendStatus);
                        SetValueIf((value.ProgressStatusInterval != 5), k, V_ProgressStatusInterval, RegistryValueKind.DWord, value.ProgressStatusInterval);
                        // The enum is stored as its name, which the getter's name match reads
                        // back.
                        SetValueIf((value.EngineThreadPriority != ThreadPriority.Normal), k, V_EngineThreadPriority, RegistryValueKind.String, value.EngineThreadPriority);
                        // Only a positive mask is kept; zero or a negative number deletes the
                        // value.
                        SetValueIf((value.PageCleanupMask > 0), k, V_PageCleanupMask, RegistryValueKind.DWord, value.PageCleanupMask);
                    }
                }
            }
        }

        /// <summary>
        /// An iterator: the registry is read when enumeration starts and again on each new
        /// enumeration. A missing value, or one that is not a multi-string, yields an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<string> DatabaseListExclude
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_DbListExclude, RegistryValueKind.MultiString, out val))
                {
                    var mszVal = (string[])val;
                    foreach (string sVal in mszVal)
                        yield return sVal;
                }
            }
        }

        public static SQLsafeProductType ProductType
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_ProductType, RegistryValueKind.DWord, out val))
                {
                    // A stored Free value, or a number with no SQLsafeProductType member, comes
                    // back as Enterprise. Enterprise is also the result when the value is absent.
                    SQLsafeProductType type = (SQLsafeProductType)Convert.ToInt16(val);
                    if (Enum.IsDefined(typeof(SQLsafeProductType), type) == false || type == SQLsafeProductType.Free)
                        return SQLsafeProductType.Enterprise;
                    return type;
                }
                return SQLsafeProductType.Enterprise;
            }
        }

        public static int TsmObjectSizeEstimationMethod
        {
            get
            {
                object val;
                // Returned unchecked; the result is 0 when the value is missing or not a DWORD.
                if (TryGetHklmValue(K_Root, V_TsmEstimationMethod, RegistryValueKind.DWord, out val))
                    return (int)val;
                return 0;
            }
        }

        public static int TsmUseUnicode
        {
            get
            {
                object val;
                if (TryGetHklmValue(K_Root, V_TsmUseUnicode, RegistryValueKind.DWord, out val))
                    return (int)val;
                // Defaults to 1 when the value is missing or not a DWORD.
                return 1;
            }
            set { SetHklmValue(K_Root, V_TsmUseUnicode, RegistryValueKind.DWord, value); }
        }

        public static string TsmDefaultConfigFile
        {
            get
            {
                // Any read failure is swallowed, and the hard-coded default path is returned
                // instead.
                try
                {
                    object val;
                    if (TryGetHklmValue(K_Root, V_TsmDefaultConfigFile, RegistryValueKind.String, out val))
                        return (string)val;
                }
                catch (Exception)
                {
                }
                return @"c:\program files\tivoli\tsm\baclient\dsm.opt";
            }
            set { SetHklmValue(K_Root, V_TsmDefaultConfigFile, RegistryValueKind.String, value); }
        }

        public static int DefaultThreads
        {
            get
            {
                object val;
                // Clamped to 0..64, so 100 gives 64 and -5 gives 0. A missing value also gives 0.
                if (TryGetHklmValue(K_Root, V_DefaultThreads, RegistryValueKind.DWord, out val))
                    return Math.Max(0, Math.Min(64, (int)val));
                return 0;
            }
        }

        public static int CloudThreads
        {
            get
            {
                object val;
                // Clamped to 2..64, so 1 gives 2 and 100 gives 64. A missing value gives 30.
                if (TryGetHklmValue(K_Root, V_CloudThreads, RegistryValueKind.DWord, out val))
                    return Math.Max(2, Math.Min(64, (int)val));
                return 30;
            }
        }

        public static int DownloadPartSize
        {
            get
            {
                object val;
                // Clamped to 10..100, so 5 gives 10 and 250 gives 100. A missing value gives 10.
                if (TryGetHklmValue(K_Root, V_DownloadPartSize, RegistryValueKind.DWord, out val))
                    return Math.Max(10, Math.Min(100, (int)val));
                return 10;
            }
        }

        public static bool LimitUnderThreadedCompression
        {
            get
            {
                object val;
                // Any nonzero DWORD counts as true.
                return TryGetHklmValue(K_Root, V_LimitUnderThreadedCompression, RegistryValueKind.DWord, out val) && Convert.ToBoolean((int)val);
            }
        }

        /// <summary>
        /// Yields each value name as the license key and its string data as the license id;
        /// non-string values are skipped. The subkey stays open until the enumeration ends or its
        /// enumerator is disposed.
        /// </summary>
        public static IEnumerable<KeyValuePair<string /*licenseKey*/ , string /*licenseId*/ >> EnumLicenses()
        {
            using (RegistryKey licKey = Registry.LocalMachine.OpenSubKey(K_Licenses))
            {
                if (licKey != null)
                {
                    string[] lics = licKey.GetValueNames();
                    foreach (string lic in lics)
                    {
                        var sVal = licKey.GetValue(lic, null) as string;
                        if (sVal != null)
                            yield return new KeyValuePair<string, string>(lic, sVal);
                    }
                }
            }
        }

        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
        {
            // Watches key and value changes under the agent root, and optionally its subkeys. The
            // monitor thread starts here, and the handler runs on that thread with the monitor as
            // sender and null event args. Disposing the returned monitor stops the thread.
            var monitor = new RegistryMonitor(RegistryMonitor.FilterFlags.Key | RegistryMonitor.FilterFlags.Value,
                RegistryHive.LocalMachine, K_Root, subtree);

            monitor.RegChanged += handler;
            monitor.Start("BackupAgentRegMon");

            return monitor;
        }

    }
}
}
