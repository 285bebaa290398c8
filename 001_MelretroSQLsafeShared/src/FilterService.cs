/*
 * Holds the filter service's settings: a FilterServiceConfig read from and written to the filter
 * root, plus per-server metadata paths under its Metadata subkey. The root depends on the VDB_SKU
 * flag of RegistrySettings. After SET_VDB_SKU it is the dedicated Filter Service key; otherwise it
 * is the Backup Agent key, and both services then share values such as ManagementServer. Reads
 * fall back to default config values on any failure, and writes delete values that equal their
 * defaults.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Filter;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
public static partial class RegistrySettings
{
    public static class FilterService
    {
        // SQLsafe\Filter Service Values
        private const string V_NoStatus = "NoStatus";
        private const string V_ProgressStatusInterval = "ProgressStatusInterval";
        private const string V_ManagementServer = "ManagementServer";
        private const string V_SqlQueryTimeout = "SqlQueryTimeout";
        private const string V_MaxNumberConcurrentOperations = "MaxNumberConcurrentOperations";
        private const string V_MaxActiveHydrations = "MaxActiveHydrations";
        private const string V_NumAsyncDriverThreads = "NumAsyncDriverThreads";
        private const string V_DecompressedCacheSize = "DecompressedCacheSize";
        private const string V_ActiveIOTrackedByDriver = "ActiveIOTrackedByDriver";
        private const string V_NumLiveIOThreads = "NumLiveIOThreads";
        private const string V_NonSparseLogFile = "NonSparseLogFile";
        // SQLsafe\Filter Service Subkeys
        private static string K_Root
        {
            get 
            { 
                // Evaluated on each access, so the choice follows SET_VDB_SKU whenever it is
                // called; K_Metadata and NotifyOnChange inherit it.
                return RegistrySettings.K_Root + (VDB_SKU ? @"\Filter Service" : @"\Backup Agent"); 
            }
        }

        // SQLsafe\Filter Service\Metadata
        private const string SK_Metadata = @"\Metadata";

        private static string K_Metadata
        {
            get { return K_Root + SK_Metadata; }
        }

        public static FilterServiceConfig FilterServiceConfig
        {
            get
            {
                try
                {
                    var config = new FilterServiceConfig();

                    // Opened read-only. A missing root key leaves every field at its default,
                    // including the trace settings derived from the debug flags.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, false))
                    {
                        if (k != null)
                        {
                            object val;
                            DebugFlag debugFlag = RegistrySettings.DebugMode;
                            // Bits 16 and 17 of the debug flags become a value from 0 to 3. For
                            // example, flags of 0x20000 give (0x20000 & 0x30000) >> 16 = 2.
                            config.XBladeTraceMode = ((int)debugFlag & 0x30000) >> 16;
                            config.DriverTraceEnabled = (debugFlag & DebugFlag.DriverTrace) == DebugFlag.DriverTrace;
                            // As for the backup agent, only the text "true" (in any case) turns
                            // status sending off.
                            if (TryGetValue(k, V_NoStatus, RegistryValueKind.String, out val))
                                config.SendStatus = !string.Equals((string) val, "true", StringComparison.OrdinalIgnoreCase);
                            if (TryGetValue(k, V_ProgressStatusInterval, RegistryValueKind.DWord, out val))
                                config.ProgressStatusInterval = (int) val;
                            if (TryGetValue(k, V_ManagementServer, RegistryValueKind.String, out val))
                                config.ManagementServer = (string) val;
                            if (TryGetValue(k, V_SqlQueryTimeout, RegistryValueKind.DWord, out val))
                                config.SqlQueryTimeout = (int)val;
                            if (TryGetValue(k, V_MaxActiveHydrations, RegistryValueKind.DWord, out val))
                                config.MaxActiveHydrations = (int)val;
                            if (TryGetValue(k, V_NumAsyncDriverThreads, RegistryValueKind.DWord, out val))
                                config.NumAsyncDriverThreads = (int)val;
                            if (TryGetValue(k, V_DecompressedCacheSize, RegistryValueKind.DWord, out val))
                                config.DecompressedCacheSize = (int)val;
                            if (TryGetValue(k, V_ActiveIOTrackedByDriver, RegistryValueKind.DWord, out val))
                                config.ActiveIOTrackedByDriver = (int)val;
                            if (TryGetValue(k, V_NumLiveIOThreads, RegistryValueKind.DWord, out val))
                                config.NumLiveIOThreads = (int)val;
                            if (TryGetValue(k, V_NonSparseLogFile, RegistryValueKind.DWord, out val))
                                config.NonSparseLogFile = (int)val;
                        }
                    }

                    // Runs on the populated object; the exception path returns an uncorrected new
                    // config.
                    config.CheckAndCorrect();
                    return config;
                }
                catch (Exception e)
                {
                    // Any read failure, such as an unexpected cast, discards partial values and
                    // yields a fresh default config.
                    Logger.Debug("Exception when initializing filter service configuration values; using default values.", e);
                    return new FilterServiceConfig();
                }
            }
            // Only the six tuning values are saved here. Status, management server and query
            // timeout are read by the getter but not written. If the root key is missing, nothing
            // is stored.
            set
            {
                ArgumentHelper.AssertNotNull(value, "FilterServiceConfig");
                value.CheckAndCorrect();
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Root, true))
                {
                    if (k != null)
                    {
                        // Each literal is that setting's default. For example, MaxActiveHydrations
                        // of 1000 deletes the value, while 500 stores 500.
                        SetValueIf(value.MaxActiveHydrations != 1000, k, V_MaxActiveHydrations, RegistryValueKind.DWord, value.MaxActiveHydrations);
                        SetValueIf(value.NumAsyncDriverThreads != 1, k, V_NumAsyncDriverThreads, RegistryValueKind.DWord, value.NumAsyncDriverThreads);
                        SetValueIf(value.DecompressedCacheSize != 12, k, V_DecompressedCacheSize, RegistryValueKind.DWord, value.DecompressedCacheSize);
                        SetValueIf(value.ActiveIOTrackedByDriver != 20, k, V_ActiveIOTrackedByDriver, RegistryValueKind.DWord, value.ActiveIOTrackedByDriver);
                        SetValueIf(value.NumLiveIOThreads != 0, k, V_NumLiveIOThreads, RegistryValueKind.DWord, value.NumLiveIOThreads);
                        SetValueIf(value.NonSparseLogFile != 0, k, V_NonSparseLogFile, RegistryValueKind.DWord, value.NonSparseLogFile);
                    }
                }
            }
        }

        /// <summary>
        /// Value names are source server names, and their string data is the backup metadata path;
        /// non-string values are skipped. The key stays open while the enumeration runs.
        /// </summary>
        public static IEnumerable<KeyValuePair<string /*sourceServerName*/, string /*backupPath*/>> EnumMetadataLocations()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(K_Metadata, false))
            {
                if (k != null)
                {
                    string[] metaList = k.GetValueNames();
                    foreach (string backupSourceName in metaList)
                    {
                        var path = k.GetValue(backupSourceName, null) as string;
                        if (path != null)
                            yield return new KeyValuePair<string, string>(backupSourceName, path);
                    }
                }
            }
        }

        public static void SetMetadataLocation(string sqlServerName, string metadataPath)
        {
            try
            {
                // A non-empty path is written for the server, while a null or empty path deletes
                // that server's value. CreateSubKey makes the Metadata key in either case. Any
                // failure, including a null server name rejected by the helper's assertion, is
                // only logged.
                SetValueIf(!string.IsNullOrEmpty(metadataPath), K_Metadata, sqlServerName, RegistryValueKind.String, metadataPath);
            }
            catch (Exception e)
            {
                Logger.DebugFormat("SQL Safe was unable to save metadata location for {0} to registry.  {1}", sqlServerName, e.Message);
            }
        }
        
        public static IRegistryMonitor NotifyOnChange(EventHandler handler, bool subtree)
        {
            // Watches the filter root as chosen at call time; a later SET_VDB_SKU does not move a
            // monitor that is already running.
            var monitor = new RegistryMonitor(RegistryMonitor.FilterFlags.Key | RegistryMonitor.FilterFlags.Value,
                RegistryHive.LocalMachine, K_Root, subtree);

            monitor.RegChanged += handler;
            monitor.Start("BackupAgentRegMon");

            return monitor;
        }
    }
}
}
