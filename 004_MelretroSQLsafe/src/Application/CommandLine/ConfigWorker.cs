/*
 * Changes one setting or runs one cluster operation from the command line. The setting is named by
 * the first value of the action argument, and the remaining values supply its value or arguments.
 * Execute matches the name against the filter service settings first, then the backup service
 * settings (config verb only), then the cluster settings. Service settings are handled by
 * read-modify-write: the config is fetched from the backup service manager inside a remoting
 * scope, changed by a validating UpdateBackupConfig overload, and written back only when that
 * produced no message. Cluster settings go to UpdateClusterConfig, which either rebuilds the
 * filter service's generic script cluster resource from the registry cluster database or asks the
 * filter service to mount or dismount. Every helper reports failure through an out message, and
 * Execute turns a non-empty message into an error result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;

using Melretro.SQLsafe.Application.CommandLine.Interfaces;
using Melretro.SQLsafe.Application.CommandLine.Workers;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// One instance serves either the config verb or the cluster verb, chosen by the ConfigType
    /// passed in; the parser, the action option read and the set of accepted setting names all
    /// follow from that choice.
    /// </summary>
    internal sealed class ConfigWorker : CliWorker
    {
        /// <summary>
        /// Fixed at construction; besides choosing the parser it decides whether backup service
        /// setting names are accepted at all.
        /// </summary>
        private readonly ConfigType configType;
        /// <summary>
        /// Static, so it is shared by all instances, and each constructor call overwrites it from
        /// the registry debug mode.
        /// </summary>
        private static bool showExecute;
        /// <summary>
        /// Full path of the script that sits next to the executing assembly, computed once when the
        /// type initializes; it is written into the ScriptFilepath parameter of the cluster
        /// resource.
        /// </summary>
        public static string FilterServiceGenericScriptFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SQLvdbFilterServiceResource.vbs");
        #region Types
        /// <summary>
        /// Accepted only under ConfigType.BackupService; each name maps to one BackupServiceConfig
        /// property with its own inclusive range check.
        /// </summary>
        public enum BackupServiceSetting
        {
            ManagementServer,
            MaxLoad,
            Priority,
            VdiTimeout,
            VdiBuffers,
            VdiTransferSize,
            VdiBlockSize,
            Logging,
            StatusInterval,
            SqlTimeout,
        }

        /// <summary>
        /// Unlike the other enums, these run an operation with the remaining values as arguments
        /// instead of editing a config object; they are reached for either verb.
        /// </summary>
        public enum ClusterSetting
        {
            FilterService,
            Mount,
            Dismount,
        }

        public enum ConfigType
        {
            BackupService,
            Cluster,
        }

        /// <summary>
        /// Tried first for both verbs, so a name found here is never looked up in the other two
        /// enums.
        /// </summary>
        public enum FilterServiceSetting
        {
            MaxHydrations,
            InstantRestoreAsyncThreads,
            InstantRestorePoolSize,
            ActiveIOTrackedByDriver,
            ClusterFilterService,
        }
        #endregion

        #region Constructors
        public ConfigWorker(ConfigType configType)
        {
            this.configType = configType;
            // Bit test: true only when the ClusterExeShowCommand bit is set, whatever other debug
            // bits are on.
            showExecute = ((RegistrySettings.DebugMode & DebugFlag.ClusterExeShowCommand) == DebugFlag.ClusterExeShowCommand);
        }
        #endregion

        #region Properties
        internal override bool ShowBanner
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Cluster instances use the cluster grammar; BackupService instances use the config
        /// grammar.
        /// </summary>
        internal override CommandLineParser Parser
        {
            get
            {
                if (this.configType == ConfigType.Cluster)
                    return CliParsers.Cluster;

                return CliParsers.Config;
            }
        }
        #endregion

        #region Methods
		[ExcludeFromCodeCoverage]
        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            // The option differs per verb, but in both cases its values are the setting name
            // followed by one or more values.
            CommandLineArgument arg = args.GetFirst(configType == ConfigType.Cluster ? CliOption.ClusterAction : CliOption.ConfigAction);
            if (arg == null)
                throw new InvalidOperationException(String.Format(Resources.Exception_IncompleteArguments_1, CliOption.ConfigAction));

            string settingName;
            if (arg.Values.Count > 0)
                settingName = arg.Values[0];
            else
                throw new InvalidOperationException(String.Format(Resources.Exception_IncompleteArguments_1, "<setting name>"));

            List<string> values = new List<string>();
            // At least two values are required. For example, "MaxLoad 8" gives settingName MaxLoad
            // and values [8]; only the cluster actions read a second value.
            if (arg.Values.Count > 1)
                values.AddRange(ListHelper.SubList(arg.Values, 1));
            else
                throw new InvalidOperationException(String.Format(Resources.Exception_IncompleteArguments_1, "<value>"));

            // Used only in the connection-failure message.
            string machineName = Environment.MachineName.ToUpper();
            CliResult result = CliResult.Success;
            object typedConfigValue = null;

            // Determine the setting being changed
            FilterServiceSetting filterServiceSetting;
            BackupServiceSetting backupServiceSetting;
            // Filter service settings are tried first, then backup service settings (config verb
            // only), then cluster settings; a name in none ends the command with an error.
            if (ArgumentHelper.TryParseEnum(settingName, out filterServiceSetting))
            {
                typedConfigValue = filterServiceSetting;
            }
            else if (configType == ConfigType.BackupService && ArgumentHelper.TryParseEnum(settingName, out backupServiceSetting))
            {
                typedConfigValue = backupServiceSetting;
            }
            else
            {
                // Determine the Cluster setting being changed
                ClusterSetting clusterSetting;
                if (ArgumentHelper.TryParseEnum(settingName, out clusterSetting))
                {
                    typedConfigValue = clusterSetting;
                }
                else
                {
                    Console.WriteLine("{0} is not a valid configuration setting.", settingName);
                    return CliResult.Error;
                }
            }

            // Every path that reaches here has set typedConfigValue, because unknown names have
            // already returned Error.
            if (typedConfigValue != null)
            {
                // The remoting scope covers fetching the manager and every call made through it,
                // including the cluster operations.
                using (new RemotingManager())
                {
                    // Update the current configuration
                    IBackupServiceManager backupPM = FilterServiceHelper.GetBackupServiceManagerObject();
                    // Cluster actions are also gated on this manager, so without a connection none
                    // of them is attempted.
                    if (backupPM != null)
                    {
                        string message = String.Empty;
                        try
                        {
                            // The whole config is read, one property is changed in memory, and the
                            // result is written back only when validation returned true, so an
                            // invalid value leaves the service configuration untouched.
                            if (typedConfigValue is FilterServiceSetting)
                            {
                                FilterServiceConfig config = backupPM.GetFilterServiceConfig();
                                if (UpdateBackupConfig(config, (FilterServiceSetting)typedConfigValue, values[0], out message))
                                {
                                    backupPM.SetFilterServiceConfig(config);
                                }
                            }
                            else if (typedConfigValue is BackupServiceSetting)
                            {
                                BackupServiceConfig config = backupPM.GetBackupServiceConfig();
                                if (UpdateBackupConfig(config, (BackupServiceSetting)typedConfigValue, values[0], out message))
                                {
                                    backupPM.SetBackupServiceConfig(config);
                                }
                            }
                            else if (typedConfigValue is ClusterSetting)
                            {
                                // Success is judged from the message alone; each cluster helper
                                // sets a message on every path that returns false.
                                UpdateClusterConfig((ClusterSetting)typedConfigValue, values, out message);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from remote calls, from the helpers, or from the
                            // unknown-setting default case become the message, so they are
                            // reported as an error instead of leaving Execute.
                            message = ex.Message;
                        }

                        if (!String.IsNullOrEmpty(message))
                        {
                            Console.WriteLine(String.Format("Error: {0}", message));
                            result = CliResult.Error;
                        }
                        else
                        {
                            Console.WriteLine("\nThe operation completed successfully.");
                            result = CliResult.Success;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Could not connect to {0}.  Backup Agent configuration was not updated.", machineName);
                        result = CliResult.Error;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Validates the value for one setting and stores it in config, returning true exactly when
        /// the message stays empty. Numeric ranges are inclusive: for MaxLoad, "32" is stored,
        /// while "33" or "abc" leaves the property unchanged and sets the message.
        /// </summary>
        private bool UpdateBackupConfig(BackupServiceConfig config, BackupServiceSetting setting, string value, out string message)
        {
            message = String.Empty;
            int intValue;
            switch (setting)
            {
                case BackupServiceSetting.ManagementServer:
                    // Stored without any check, so any string, including an empty one, is
                    // accepted.
                    config.ManagementServer = value;
                    break;
                case BackupServiceSetting.MaxLoad:
                    if (Int32.TryParse(value, out intValue) && (intValue >= 1) && (intValue <= 32))
                    {
                        config.MaxNumberConcurrentOperations = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number between 1 and 32.", setting);
                    }
                    break;
                case BackupServiceSetting.Priority:
                    try
                    {
                        // Parsed by name without regard to case, so "abovenormal" gives
                        // ThreadPriority.AboveNormal. Enum.Parse also accepts a numeric string,
                        // and any exception it throws becomes the message.
                        config.EngineThreadPriority = (ThreadPriority)Enum.Parse(typeof(ThreadPriority), value, true);
                    }
                    catch
                    {
                        message = String.Format("{0} must be a valid thread priority value", setting);
                    }
                    break;
                case BackupServiceSetting.VdiTimeout:
                    if (Int32.TryParse(value, out intValue) && (intValue >= 1) && (intValue <= 300))
                    {
                        config.VdiConfigurationTimeout = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number between 1 and 300.", setting);
                    }
                    break;
                case BackupServiceSetting.VdiBuffers:
                    if (Int32.TryParse(value, out intValue) && (intValue >= 1) && (intValue <= 256))
                    {
                        config.DefaultVdiNumberOfBuffers = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 1 and 256.", setting);
                    }
                    break;
                case BackupServiceSetting.VdiTransferSize:
                    // The bounds are 64 × 1024 and 4 × 1024 × 1024.
                    if (Int32.TryParse(value, out intValue) && (intValue >= 65536) && (intValue <= 4194304))
                    {
                        config.DefaultVdiMaxTransferSize = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 65536 and 4194304.", setting);
                    }
                    break;
                case BackupServiceSetting.VdiBlockSize:
                    if (Int32.TryParse(value, out intValue) && (intValue >= 512) && (intValue <= 65536))
                    {
                        config.DefaultVdiTransferBlockSize = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 512 and 65536.", setting);
                    }
                    break;
                case BackupServiceSetting.Logging:
                    // Any positive Int32 passes, and the number is cast directly to the DebugFlag
                    // bit set. For example, 3 sets the bits with values 1 and 2.
                    if (Int32.TryParse(value, out intValue) && (intValue >= 1) && (intValue <= Int32.MaxValue))
                    {
                        config.DebugFlag = (DebugFlag)intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 1 and 2147483647.", setting);
                    }
                    break;
                case BackupServiceSetting.StatusInterval:
                    // StatusInterval and SqlTimeout share the same 5 to 300 inclusive range.
                    if (Int32.TryParse(value, out intValue) && (intValue >= 5) && (intValue <= 300))
                    {
                        config.ProgressStatusInterval = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 5 and 300.", setting);
                    }
                    break;
                case BackupServiceSetting.SqlTimeout:
                    if (Int32.TryParse(value, out intValue) && (intValue >= 5) && (intValue <= 300))
                    {
                        config.SqlQueryTimeout = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a value between 5 and 300.", setting);
                    }
                    break;
            }
            if (String.IsNullOrEmpty(message))
                return true;

            return false;
        }

        /// <summary>
        /// A value that is not a number leaves the setting unchanged and sets the message;
        /// ClusterFilterService has no case and returns true.
        /// </summary>
        private bool UpdateBackupConfig(FilterServiceConfig config, FilterServiceSetting setting, string value, out string message)
        {
            message = String.Empty;
            int intValue;
            switch (setting)
            {
                case FilterServiceSetting.MaxHydrations:
                    // Only the number format is checked here; zero and negative values are stored
                    // as given.
                    if (Int32.TryParse(value, out intValue))
                    {
                        config.MaxActiveHydrations = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number.", setting);
                    }
                    break;
                case FilterServiceSetting.InstantRestoreAsyncThreads:
                    if (Int32.TryParse(value, out intValue))
                    {
                        config.NumAsyncDriverThreads = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number.", setting);
                    }
                    break;
                case FilterServiceSetting.InstantRestorePoolSize:
                    if (Int32.TryParse(value, out intValue))
                    {
                        config.DecompressedCacheSize = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number.", setting);
                    }
                    break;
                case FilterServiceSetting.ActiveIOTrackedByDriver:
                    if (Int32.TryParse(value, out intValue))
                    {
                        config.ActiveIOTrackedByDriver = intValue;
                    }
                    else
                    {
                        message = String.Format("{0} must be a number.", setting);
                    }
                    break;
            }
            if (String.IsNullOrEmpty(message))
                return true;

            return false;
        }

        /// <summary>
        /// values[0] always exists because Execute requires at least one value after the setting
        /// name. An optional values[1] supplies the metadata or mount location, and any further
        /// values are ignored.
        /// </summary>
        private bool UpdateClusterConfig(ClusterSetting setting, IList<string> values, out string message)
        {
            message = String.Empty;
            switch (setting)
            {
                case ClusterSetting.FilterService:

                    string metadataLocation = String.Empty;
                    if (values.Count > 1)
                        metadataLocation = values[1];

                    return ConfigureClusterFilterService(values[0], metadataLocation, out message);
                case ClusterSetting.Mount:

                    string mountLocation = String.Empty;
                    if (values.Count > 1)
                        mountLocation = values[1];

                    return Mount(values[0], mountLocation, out message);
                case ClusterSetting.Dismount:
                    return Dismount(values[0], out message);
                default:

                    // Reached only by a ClusterSetting value outside the three named ones; Execute
                    // catches this exception and reports it as the message.
                    throw new InvalidOperationException("Unknown ClusterSetting");
            }
        }

	    /// <summary>
	    /// Makes sure the SQL Server's cluster group holds a generic script resource that runs the
	    /// filter service script with the right parameters and the same disk dependencies as the
	    /// SQL Server, then brings it online. Any exception becomes the message and the method
	    /// returns false.
	    /// </summary>
	    [ExcludeFromCodeCoverage]
		private bool ConfigureClusterFilterService(string sqlServerName, string metadataLocation, out string message)
        {
            try
            {
                IResourceProvider provider = null;
                // All later resource work goes through IResourceProvider, so the OS version alone
                // decides which implementation creates and manipulates the resource tokens.
                if (Environment.OSVersion.Version < WindowsVersion.Eight)
                {
                    provider = new ClusterExeResourcePropvider();
                }
                else
                {
                    provider = new PowerShellResourceProvider();
                }

                // With no explicit location, the directory of the master database log file is
                // used, found over an integrated-authentication connection to the named server.
                if (String.IsNullOrEmpty(metadataLocation))
                {
                    // Determine the default metadata location
                    try
                    {
                        Console.Write(Resources.Info_ContactingSqlServer_1, sqlServerName);
                        using (var connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(sqlServerName, SqlServerAuthToken.DefaultIntegrated)))
                        {
                            // Determine the path for the master database
                            foreach (DatabaseFile file in SqlServerHelper.GetDatabaseFiles(connection, @"master"))
                            {
                                // Only the first log file is used, because the loop breaks after
                                // it on success and on both failure paths.
                                if (file.Type == DatabaseFileType.Log)
                                {
                                    metadataLocation = Path.GetDirectoryName(file.PhysicalFilename);

                                    if (metadataLocation == null)
                                        break;

                                    // One more than the path for the terminating null.
                                    var shortPathName = new System.Text.StringBuilder(metadataLocation.Length + 1);
                                    int result = NativeMethods.GetShortPathName(Path.GetDirectoryName(file.PhysicalFilename),
                                                                                shortPathName,
                                                                                shortPathName.Capacity);
                                    // Zero is the Win32 failure return. metadataLocation then
                                    // keeps the long directory name, which is still non-empty and
                                    // so is accepted below.
                                    if (result == 0)
                                        break;

                                    metadataLocation = shortPathName.ToString();
                                    break;
                                }
                            }

                            // Reached when master listed no log file or its directory was null;
                            // the catch below prints FAILED and returns the message.
                            if (String.IsNullOrEmpty(metadataLocation))
                                throw new InvalidOperationException("Could not determine master database location.");

                            Console.WriteLine(Resources.Info_ContactingSqlServer_Success_1, connection.ServerVersion);
                            Console.WriteLine();
                        }
				    }
                    catch (Exception ex)
                    {
                        // Completes the progress line started by Console.Write above.
                        Console.WriteLine("FAILED.");
                        message = ex.Message;
                        return false;
                    }
                }

                #region Build Cluster Lookup
                var groups = new List<ClusterGroupToken>();
                // Keyed by resource ID, ignoring case, so the IDs listed in a group's Contains
                // value and in dependencies can be looked up directly.
                var resources = new Dictionary<string, IClusterResourceToken>(StringComparer.CurrentCultureIgnoreCase);

                using (var group_subkey = Registry.LocalMachine.OpenSubKey(@"Cluster\Groups")) 
                {
                    if (group_subkey == null)
                        throw new InvalidOperationException(@"Windows clustering does not appear to be configured.");

                    foreach (string subkey_name in group_subkey.GetSubKeyNames()) 
                    {
                        using (var subkey = group_subkey.OpenSubKey(subkey_name)) 
                        {
                            // Groups without a name or a multi-string Contains value are skipped,
                            // so they can never be chosen as the SQL Server's parent group.
                            var name = subkey.GetValue("Name") as string;
                            var contains = subkey.GetValue("Contains") as string[];
                            if (!String.IsNullOrEmpty(name) && contains != null) 
                            {
                                var group = new ClusterGroupToken(name, contains);
                                groups.Add(group);
                            }
                        }
                    }
                }

                using (var resource_subkey = Registry.LocalMachine.OpenSubKey(@"Cluster\Resources")) 
                {
                    if (resource_subkey == null)
                        throw new InvalidOperationException(@"Windows clustering does not appear to be configured.");

                    // building the lookup here makes subsequent lookups immensely faster
                    foreach (string res_subkey_name in resource_subkey.GetSubKeyNames())
                    {
                        using (var subkey = resource_subkey.OpenSubKey(res_subkey_name)) 
                        {
                            var name = subkey.GetValue("Name") as string;
                            var type = subkey.GetValue("Type") as string;

                            if (!String.IsNullOrEmpty(type))
                            {
                                // Only SQL Server, generic script and physical disk resources are
                                // kept. Members of any other type are absent from the lookup and
                                // map to null later.
                                switch (type.ToLower())
                                {
                                    case "sql server":
                                        IClusterResourceToken token = provider.CreateResourceToken(res_subkey_name, name, ClusterResourceType.SQLServer);
                                        // Assigning through the indexer means a repeated ID
                                        // replaces the earlier token instead of throwing.
                                        resources[token.ID] = token;
                                        break;
                                    case "generic script":
                                        IClusterResourceToken gs_token = provider.CreateResourceToken(res_subkey_name, name, ClusterResourceType.GenericScript);
                                        resources[gs_token.ID] = gs_token;
                                        break;
                                    case "physical disk":
                                        IClusterResourceToken d_token = provider.CreateResourceToken(res_subkey_name, name, ClusterResourceType.PhysicalDisk);
                                        resources[d_token.ID] = d_token;
                                        break;
                                }
                            }
                        }
                    }
                }
                #endregion

                // Is there a SQL Server cluster resource?
                string hostname = SqlServerHelper.GetHostName(sqlServerName);
                string instancename = SqlServerHelper.GetInstanceName(sqlServerName);
                // A name without an instance part is matched against the default instance name.
                if (String.IsNullOrEmpty(instancename))
                    instancename = @"MSSQLSERVER";

                // Lookup the server resource in the resource dictionary.
                Predicate<IClusterResourceToken> sqlServerFinder = delegate(IClusterResourceToken r)
                {
                    // Both parameters must match, ignoring case; a missing parameter gives null,
                    // and the comparison fails.
                    return hostname.Equals(r.GetParameter("VirtualServerName") as string, StringComparison.CurrentCultureIgnoreCase)
                           &&
                           instancename.Equals(r.GetParameter("InstanceName") as string, StringComparison.CurrentCultureIgnoreCase);
                };

                // If several resources match, whichever one the dictionary enumerates first is
                // used.
                IClusterResourceToken sqlServerResource = ListHelper.Find(resources.Values, sqlServerFinder);

                if (sqlServerResource == null)
                    throw new InvalidOperationException(String.Format("A SQL Server cluster resource could not be found for {0}", sqlServerName));

                Console.WriteLine(@"SQL Server {0} belongs to cluster resource ""{1}""", sqlServerName, sqlServerResource.Name);

                // Find the parent group.
                var sqlServerGroup = ListHelper.Find(groups, g => g.HasResource(sqlServerResource.ID));

                // Null when no kept group lists the SQL Server resource ID among its members.
                if (sqlServerGroup == null)
                    throw new InvalidOperationException(@"Cound not determine the cluster group for SQL Server resource.");

                Console.WriteLine(@"SQL Server cluster resource belongs to cluster group ""{0}""", sqlServerGroup.Name);

                // Lookup generic script resources in cluster database that:
                //   have the same cluster group as the SQL Server resource
                //   are configured to use the SQLvdbFilterServiceResource.vbs
                //   point to the correct target virtual server
                Converter<string, IClusterResourceToken> resourceLookup = delegate(string id)
                {
                    // Member IDs with no token in the lookup become null, and scriptFinder rejects
                    // those nulls.
                    if (!resources.ContainsKey(id)) return null;

                    return resources[id];
                };

                Predicate<IClusterResourceToken> scriptFinder = r =>
                    {
                        if (r != null)
                        {
                            string vname = r.GetParameter("FilterServiceVirtualServerName") as string;
                            string scriptpath = r.GetParameter("ScriptFilepath") as string ?? String.Empty;

                            // All three must hold: the resource is a generic script, its target
                            // virtual server is this SQL Server name, and its script path ends
                            // with the script file name, wherever that file lives.
                            return r.Type == ClusterResourceType.GenericScript
                                   && sqlServerName.Equals(vname, StringComparison.CurrentCultureIgnoreCase)
                                   && scriptpath.EndsWith(@"SQLvdbFilterServiceResource.vbs", StringComparison.CurrentCultureIgnoreCase);
                        }
                        return false;
                    };

                // Only members of the SQL Server's own group are searched. A matching script
                // resource in another group is therefore not reused, and a new one is created.
                IClusterResourceToken filterService =
                    ListHelper.Find(ListHelper.Map2(sqlServerGroup.Contains, resourceLookup), scriptFinder);

                if (filterService != null)
                {
                    Console.WriteLine(@"Found an existing cluster resource for the Filter Service named ""{0}"".  It will be updated.", filterService.Name);
                    // An existing resource is taken offline before its parameters and dependencies
                    // change; the Online call at the end restarts it.
                    filterService.Offline();
                }
                else
                {
                    Console.WriteLine(@"Creating new cluster resource for the Filter Service.");
                    filterService = provider.Create(sqlServerGroup, sqlServerName);
                }

                Console.WriteLine(@"Configuring Filter Service cluster resource.");
                // Set on both reused and new resources, so a reused one is pointed at this
                // executable's script path and the current metadata location.
                filterService.SetParameter("ScriptFilepath", FilterServiceGenericScriptFile);
                filterService.SetParameter("FilterServiceVirtualServerName", sqlServerName);
                filterService.SetParameter("MountLocation", metadataLocation);

                // Do the dependencies match?
                IList<IClusterResourceToken> sqlServerDependencies = sqlServerResource.GetDependentDisks(resources.Values);
                IList<IClusterResourceToken> filterServiceDependencies = filterService.GetDependentDisks(resources.Values);

                // Both lists are read before any change. Disks only the SQL Server depends on are
                // added, and disks only the filter service depends on are removed. For example,
                // with SQL on {A,B} and the filter on {B,C}, A is added, C is removed and B is
                // left alone.
                Console.WriteLine(@"Synchronizing Filter Service disk dependencies.");
                foreach (IClusterResourceToken disk in sqlServerDependencies)
                {
                    // The local copy gives each lambda its own captured disk.
                    var d = disk;
                    if (!ListHelper.Exists(filterServiceDependencies, f => f.ID.Equals(d.ID, StringComparison.CurrentCultureIgnoreCase)))
                        filterService.AddDependency(disk);
                }

                foreach (IClusterResourceToken disk in filterServiceDependencies)
                {
                    var d = disk;
                    if (!ListHelper.Exists(sqlServerDependencies, f => f.ID.Equals(d.ID, StringComparison.CurrentCultureIgnoreCase)))
                        filterService.RemoveDependency(disk);
                }

                Console.WriteLine(@"Bringing Filter Service cluster resource online.");
                // Runs only after the parameters and dependencies are in place; a failure here is
                // reported through the catch like any other step.
                filterService.Online();
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            message = String.Empty;
            return true;
        }

        /// <summary>
        /// Checks that the location is given and is a rooted, non-network path, then asks the
        /// filter service to restart operations for the virtual name using a fixed subfolder of
        /// that location.
        /// </summary>
        private bool Mount(string virtualName, string metadataLocation, out string message)
        {
            try
            {
                if (String.IsNullOrEmpty(metadataLocation))
                    throw new InvalidOperationException("Filter Service metadata file location must be specified.");

                if (!Path.IsPathRooted(metadataLocation))
                    throw new InvalidOperationException("Filter Service metadata file location must be a complete path, including a drive letter.");

                // UNC paths such as \\server\share count as rooted, so they need this separate
                // check.
                if (metadataLocation.StartsWith(@"\\"))
                    throw new InvalidOperationException("Filter Service metadata file location cannot be a network path.");

                //Connect to the Filter Service...
                IFilterRemoting filterService = null;
                // Up to five attempts with a 5-second sleep after each failure, so giving up takes
                // about 25 seconds of waiting.
                for (int count = 0; count < 5; count++)
                {
                    filterService = FilterServiceHelper.GetFilterRemotingObject();
                    if (filterService != null)
                        break;

                    Console.WriteLine(@"Waiting for Filter Service to respond.");
                    Thread.Sleep(5000);
                }

                if (filterService == null)
                    throw new InvalidOperationException(@"Could not connect to the Filter Service.");

                Console.WriteLine(@"Connected to Filter Service.");

                // Call the mount method
                metadataLocation = Path.Combine(metadataLocation, @"SQLvdb\FilterMetadata");
                Console.WriteLine(@"Restarting operations for {0}, located at ""{1}"".", virtualName, metadataLocation);
                filterService.Mount(virtualName, metadataLocation);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            message = String.Empty;
            return true;
        }

        /// <summary>
        /// Uses the same five-attempt connection loop as Mount, with no location checks, then asks
        /// the filter service to stop operations for the virtual name.
        /// </summary>
        private bool Dismount(string virtualName, out string message)
        {
            try
            {
                //Connect to the Filter Service...
                IFilterRemoting filterService = null;
                for (int count = 0; count < 5; count++)
                {
                    filterService = FilterServiceHelper.GetFilterRemotingObject();
                    if (filterService != null)
                        break;

                    Console.WriteLine(@"Waiting for Filter Service to respond.");
                    Thread.Sleep(5000);
                }

                // All five attempts returned null; the catch below turns this into the message.
                if (filterService == null)
                    throw new InvalidOperationException(@"Could not connect to the SQLsafe Filter Service.");

                Console.WriteLine(@"Connected to SQLsafe Filter Service.");

                // Call the dismount method
                Console.WriteLine(@"Stopping operations for {0}.", virtualName);
                filterService.Dismount(virtualName);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            message = String.Empty;
            return true;
        }
        #endregion
    }
}
