/*
 * Builds T-SQL batches that run backup, restore, verify, instant-restore, virtual-database and
 * object-level-restore operations through extended stored procedures in the master database. Each
 * public entry point turns one or more operation configs into EXEC statements using a
 * CommandLineBuilder with the T-SQL formatter. Most options are filled in by CliScriptGenerator,
 * which is handed this instance so it can read its settings. The generator holds caller-set state
 * that every later call uses: the extended-server-name switch, a collection of extra arguments,
 * and a CLI version. Multi-config scripts declare @ResultCode once and follow each EXEC with a
 * RAISERROR check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// T-SQL Script Generator
    /// </summary>
    public class TsqlScriptGenerator : IScriptGenerator
    {
        /// <summary>
        /// declare result code
        /// </summary>
        private const string XSP_DECLARE_RESULTCODE = "DECLARE @ResultCode\tINT";

        /// <summary>
        /// xp_ss_backup
        /// </summary>
        private const string XSP_SS_BACKUP          = @"EXEC @ResultCode = [master].[dbo].[xp_ss_backup]";

        /// <summary>
        /// xp_ss_restore
        /// </summary>
        private const string XSP_SS_RESTORE         = @"EXEC @ResultCode = [master].[dbo].[xp_ss_restore]";

        /// <summary>
        /// xp_ss_verify
        /// </summary>
        private const string XSP_SS_VERIFY          = @"EXEC @ResultCode = [master].[dbo].[xp_ss_verify]";

        /// <summary>
        /// xp_ss_objectrestore
        /// </summary>
        private const string XSP_SS_OBJECTRESTORE   = @"EXEC @ResultCode = [master].[dbo].[xp_ss_objectrestore]";

        /// <summary>
        /// xp_ss_instantrestore
        /// </summary>
        private const string XSP_SS_INSTANTRESTORE  = @"EXEC @ResultCode = [master].[dbo].[xp_ss_instantrestore]";

        /// <summary>
        /// xp_ss_vdboperation
        /// </summary>
        private const string XSP_SS_VDBOPERATION  = @"EXEC @ResultCode = [master].[dbo].[xp_ss_vdboperation]";        

        /// <summary>
        /// raise error
        /// </summary>
        private const string XSP_RAISE_ERROR        = "IF(@ResultCode != 0)\r\n\tRAISERROR('One or more operations failed to complete.', 16, 1);";

        /// <summary>
        /// database argument
        /// </summary>
        private static readonly CommandLineArgumentToken Database = new CommandLineArgumentToken("@database", int.MaxValue, 1, int.MaxValue);

        /// <summary>
        /// filename argument
        /// </summary>
        private static readonly CommandLineArgumentToken Filename = new CommandLineArgumentToken("@filename", 1, 0, 1);
        
        /// <summary>
        /// objectname argument
        /// </summary>
        private static readonly CommandLineArgumentToken Objectname = new CommandLineArgumentToken("@objectname", 1, 1, 1);
        
        /// <summary>
        /// targetdatabase argument
        /// </summary>
        private static readonly CommandLineArgumentToken TargetDatabase = new CommandLineArgumentToken("@targetdatabase", 1, 1, 1);
        
        /// <summary>
        /// newtable argument
        /// </summary>
        private static readonly CommandLineArgumentToken NewTable = new CommandLineArgumentToken("@newtable", 1, 1, 1);
        
        /// <summary>
        /// truncateonly argument
        /// </summary>
        private static readonly CommandLineArgumentToken TruncateOnly = new CommandLineArgumentToken("@truncateonly");

        private static readonly CommandLineArgumentToken Isvirtualdatabase = new CommandLineArgumentToken("@Isvirtualdatabase", 1, 1, 1);

        private static readonly CommandLineArgumentToken Vdboperationtype = new CommandLineArgumentToken("@Vdboperationtype", 1, 1, 1);

        /// <summary>
        /// GetOLRScript reads this through the property to decide how the instance name is derived.
        /// It is also visible to CliScriptGenerator because the whole instance is passed there.
        /// </summary>
        private bool allowExtendedServerNames;

        /// <summary>
        /// Appended to every backup and restore command after the config options and before
        /// unsupported arguments are removed, so these entries can still be stripped. GetOLRScript
        /// does not append them.
        /// </summary>
        private readonly CommandLineArgumentCollection manditoryArguments = new CommandLineArgumentCollection();

        public TsqlScriptGenerator()
        {
        }

        public TsqlScriptGenerator(bool allowExtendedServerNames)
        {
            this.allowExtendedServerNames = allowExtendedServerNames;
        }

        public bool AllowExtendedServerNames
        {
            get { return allowExtendedServerNames; }
            set { allowExtendedServerNames = value; }
        }

        /// <summary>
        /// Returns the live collection rather than a copy, so anything a caller adds affects every
        /// script generated afterwards by this instance.
        /// </summary>
        public CommandLineArgumentCollection ManditoryArguments
        {
            get { return manditoryArguments; }
        }

        /// <summary>
        /// Defaults to the current product version. The setter turns null back into that default,
        /// so the property never returns null after a set.
        /// </summary>
        private Version cliVersion = SQLsafeVersion.Current;

        public Version CliVersion
        {
            get { return cliVersion; }
            set { cliVersion = value ?? SQLsafeVersion.Current; }
        }

        /// <summary>
        /// Get Script
        /// </summary>
        /// <param name="configs"></param>
        /// <returns></returns>
        public string GetScript(params BackupOperationConfig[] configs)
        {
            // One shared @ResultCode declaration serves all configs. With an empty array the
            // result is only that declaration line.
            var script = new StringBuilder();

            script.AppendLine(XSP_DECLARE_RESULTCODE);

            foreach (BackupOperationConfig config in configs)
            {
                script.AppendLine();
                // Passing null for both lists makes the database name come from
                // config.DatabaseName. Passing false returns the bare EXEC text, so this loop adds
                // its own blank lines and error check after each command.
                script.AppendLine(GetScript(config, null, null, false));
                script.AppendLine();
                // The check follows each EXEC, so a failing operation raises an error before the
                // next command in the batch runs.
                script.AppendLine(XSP_RAISE_ERROR);
            }

            return script.ToString();
        }

        /// <summary>
        /// Get script
        /// </summary>
        /// <param name="config"></param>
        /// <param name="includeDatabases"></param>
        /// <param name="excludeDatabases"></param>
        /// <returns></returns>
        public string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases)
        {
            // The single-config form wraps its command in its own declaration and error check, so
            // it yields a standalone script.
            return GetScript(config, includeDatabases, excludeDatabases, true);
        }

        private string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases, bool wrap)
        {
            var commandLine = new CommandLineBuilder(XSP_SS_BACKUP);
            commandLine.Formatter = CommandLineArgumentFormatters.Tsql;

            // A non-empty include list takes precedence, and config.DatabaseName is then ignored
            // entirely.
            if (includeDatabases != null && includeDatabases.Count > 0)
            {
                commandLine.Arguments.Add(Database).Values.AddRange(includeDatabases);
            }
            else
            {
                // With no include list, a database name is required. A null or empty name throws
                // before any text is built.
                if (string.IsNullOrEmpty(config.DatabaseName))
                {
                    throw new InvalidOperationException("DatabaseName cannot be null or empty.");
                }

                commandLine.Arguments.Add(Database).Value = config.DatabaseName;
            }

            // A truncate-only log backup carries no @filename, whatever the storage type.
            if (config.BackupLogTruncateOnly)
            {
                commandLine.Arguments.Add(TruncateOnly);
            }
            else
            {
                // Disk and cloud pass the configured file name. For tape, only the TSM provider
                // adds a filename, and it is the literal "TSM"; other tape providers get no
                // @filename.
                if (config.StorageType == StorageDevice.Disk || config.StorageType == StorageDevice.Cloud)
                {
                    commandLine.Arguments.Add(Filename).Value = config.BackupFilename;
                }
                else if (config.StorageType == StorageDevice.Tape)
                {
                    var provider = config.StorageProvider;
                    if (provider == StorageDeviceProvider.TSM)
                    {
                        commandLine.Arguments.Add(Filename).Value = "TSM";
                    }
                }
            }

            // Adds the remaining options from the config. It runs after @database and @filename,
            // so those come first in the argument list.
            CliScriptGenerator.BuildCommandLine(config, commandLine, this,true);

            // Exclusions are added only when the list has entries; null and empty lists are
            // treated the same.
            if (excludeDatabases != null && excludeDatabases.Count > 0)
            {
                commandLine.Arguments.Add(CliOption.Exclude).Values.AddRange(excludeDatabases);
            }

            commandLine.Arguments.AddRange(manditoryArguments);

            // Runs last so that it sees every argument, including the extra ones, and can drop
            // those the target does not accept for this config.
            CliScriptGenerator.RemoveUnsupportedArguments(commandLine, this,config);

            if (wrap)
            {
                var script = new StringBuilder();

                script.AppendLine(XSP_DECLARE_RESULTCODE);
                script.AppendLine();
                // TrimEnd removes any commas left at the end of the rendered command so the EXEC
                // statement does not end in a dangling separator.
                script.AppendLine(commandLine.ToString().TrimEnd(','));
                script.AppendLine();
                script.AppendLine(XSP_RAISE_ERROR);

                return script.ToString();
            }

            return commandLine.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Get Script
        /// </summary>
        /// <param name="configs"></param>
        /// <returns></returns>
        public string GetScript(params RestoreOperationConfig[] configs)
        {
            var script = new StringBuilder();

            script.AppendLine(XSP_DECLARE_RESULTCODE);

            foreach (RestoreOperationConfig config in configs)
            {
                // The procedure is chosen per config from its OperationType, so one script can mix
                // verify, restore, instant-restore and virtual-database commands.
                var commandLine = new CommandLineBuilder(GetXspName(config));
                commandLine.Formatter = CommandLineArgumentFormatters.Tsql;

                // Throwing here aborts the whole call, and any commands already built for earlier
                // configs are discarded.
                if (string.IsNullOrEmpty(config.DatabaseName))
                {
                    throw new InvalidOperationException("DatabaseName cannot be null or empty.");
                }

                commandLine.Arguments.Add(Database).Value = config.DatabaseName;

                // Ordinary restores use the same filename rule as backups: disk and cloud pass the
                // file name, and tape passes "TSM" only for that provider.
                if(!config.IsVirtualDatabaseOperation)
                {
                    if (config.StorageType == StorageDevice.Disk || config.StorageType == StorageDevice.Cloud)
                    {
                        commandLine.Arguments.Add(Filename).Value = config.BackupFilename;
                    }
                    else if (config.StorageType == StorageDevice.Tape)
                    {
                        var provider = config.StorageProvider;
                        if (provider == StorageDeviceProvider.TSM)
                        {
                            commandLine.Arguments.Add(Filename).Value = "TSM";
                        }
                    }
                }
                else if (config.StorageType == StorageDevice.Disk) // For virtual database include only base backup file in @filename option
                {
                    commandLine.Arguments.Add(Filename).Value = config.BackupFilename;
                }
                else
                {
                    // For virtual-database operations only disk storage is accepted; cloud and any
                    // tape storage, TSM included, throw here.
                    throw new InvalidOperationException("Cloud and TSM is not supported for virtual database.");
                }


                // The runtime type selects the BuildCommandLine overload. Verify configs use the
                // overload without the trailing flag, and any other subtype falls through to the
                // base restore overload.
                if (config is VerifyOperationConfig)
                {
                    CliScriptGenerator.BuildCommandLine((VerifyOperationConfig)config, commandLine, this);
                }
                else if (config is InstantRestoreOperationConfig)
                {
                    CliScriptGenerator.BuildCommandLine((InstantRestoreOperationConfig)config, commandLine, this,true);
                }
                else
                {
                    CliScriptGenerator.BuildCommandLine(config, commandLine, this,true);
                }

                commandLine.Arguments.AddRange(manditoryArguments);

                // These two flags are added after the extra arguments but still before
                // RemoveUnsupportedArguments. Inside this branch the first value is always "1".
                // The operation type is written as its numeric enum value.
                if (config.IsVirtualDatabaseOperation)
                {
                    commandLine.Arguments.Add(CliOption.Isvirtualdatabase, new string[] { Convert.ToInt32(config.IsVirtualDatabaseOperation).ToString() });
                    commandLine.Arguments.Add(CliOption.Vdboperationtype, new string[] { Convert.ToInt32(config.VDBOperationType).ToString() });
                }


                CliScriptGenerator.RemoveUnsupportedArguments(commandLine, this, config);

                script.AppendLine();
                script.AppendLine(commandLine.ToString().TrimEnd(','));
                script.AppendLine();
                script.AppendLine(XSP_RAISE_ERROR);
            }

            return script.ToString();
        }

        /// <summary>
        /// Get OLR Script
        /// </summary>
        /// <param name="configs"></param>
        /// <returns></returns>
        public string GetOLRScript(params InstantRestoreOperationConfig[] configs)
        {
            StringBuilder script = new StringBuilder();
            script.AppendLine(XSP_DECLARE_RESULTCODE);
            foreach (InstantRestoreOperationConfig config in configs)
            {
                // The cast is required: with an InstantRestoreOperationConfig argument, C#
                // overload resolution would bind to this params method again and recurse without
                // end. Casting to the base type selects the single-config overload.
                string strConfig = GetOLRScript((RestoreOperationConfig)config);
                script.AppendLine();
                // The single-config overload returns its text untrimmed, so trailing commas are
                // removed here.
                script.AppendLine(strConfig.TrimEnd(','));
                script.AppendLine();
                script.AppendLine(XSP_RAISE_ERROR);
            }

            return script.ToString();
        }

        /// <summary>
        /// GetOLRScript
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public string GetOLRScript(RestoreOperationConfig config)
        {
            // Always targets the object-restore procedure, whatever OperationType the config
            // carries. The result is a bare EXEC with no declaration or error check.
            var commandLine = new CommandLineBuilder(XSP_SS_OBJECTRESTORE);
            commandLine.Formatter = CommandLineArgumentFormatters.Tsql;

            if (string.IsNullOrEmpty(config.DatabaseName))
            {
                throw new InvalidOperationException("DatabaseName cannot be null or empty.");
            }

            commandLine.Arguments.Add(Database).Value = config.DatabaseName;
                        
            // Unlike backup and restore, Azure storage also passes the file name here, and tape
            // adds no @filename.
            if (config.StorageType == StorageDevice.Disk || config.StorageType == StorageDevice.Cloud || config.StorageType == StorageDevice.Azure)
            {
                commandLine.Arguments.Add(Filename).Value = config.BackupFilename;
            }

            // Each object list becomes a single comma-joined value; for example Schemas
            // ["dbo","sales"] becomes "dbo,sales". A null or empty list omits the option. The same
            // pattern repeats for every object category below.
            if (config.Schemas != null && config.Schemas.Count > 0)
            {
                string schemas = string.Empty;
                for (int i = 0; i < config.Schemas.Count(); i++)
                {
                    schemas += config.Schemas[i];
                    if (i < config.Schemas.Count() - 1)
                    {
                        schemas += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.SchemaObjects, new string[] { schemas });
            }

            if (config.Udfs != null && config.Udfs.Count > 0)
            {
                string udfs = string.Empty;
                for (int i = 0; i < config.Udfs.Count(); i++)
                {
                    udfs += config.Udfs[i];
                    if (i < config.Udfs.Count() - 1)
                    {
                        udfs += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.UserDefinedTypeObjects, new string[] { udfs });
            }

            if (config.Xmls != null && config.Xmls.Count > 0)
            {
                string xmls = string.Empty;
                for (int i = 0; i < config.Xmls.Count(); i++)
                {
                    xmls += config.Xmls[i];
                    if (i < config.Xmls.Count() - 1)
                    {
                        xmls += ",";
                    }                                
                }
                commandLine.Arguments.Add(CliOption.XmlCollectionObjects, new string[] { xmls });
            }

            if (config.Tables != null && config.Tables.Count > 0)
            {
                string tables = string.Empty;
                for (int i = 0; i < config.Tables.Count(); i++)
                {
                    tables += config.Tables[i];
                    if (i < config.Tables.Count() - 1)
                    {
                        tables += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.TableObjects, new string[] { tables });
            }

            if (config.Funcs != null && config.Funcs.Count > 0)
            {
                string funcs = string.Empty;
                for (int i = 0; i < config.Funcs.Count(); i++)
                {
                    funcs += config.Funcs[i];
                    if (i < config.Funcs.Count() - 1)
                    {
                        funcs += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.FunctionObjects, new string[] { funcs });
            }

            if (config.Views != null && config.Views.Count > 0)
            {
                string views = string.Empty;
                for (int i = 0; i < config.Views.Count(); i++)
                {
                    views += config.Views[i];
                    if (i < config.Views.Count() - 1)
                    {
                        views += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.ViewObjects, new string[] { views });
            }

            if (config.Sps != null && config.Sps.Count > 0)
            {
                string sps = string.Empty;
                for (int i = 0; i < config.Sps.Count(); i++)
                {
                    sps += config.Sps[i];
                    if (i < config.Sps.Count() - 1)
                    {
                        sps += ",";
                    }
                }
                commandLine.Arguments.Add(CliOption.StoredProcedureObjects, new string[] { sps });
            }

            if (config.Constraints != null && config.Constraints.Count > 0)
            {
                string constraints = string.Empty;
                for (int i = 0; i < config.Constraints.Count(); i++)
                {
                    constraints += config.Constraints[i];
                    if (i < config.Constraints.Count() - 1)
                    {
                        constraints += ",";
                    }                    
                }
                commandLine.Arguments.Add(CliOption.ConstraintObjects, new string[] { constraints });
            }
            
            // An instance-name option is derived only when extended names are allowed or a host
            // name is set. Otherwise no instance name is sent.
            if (AllowExtendedServerNames || !string.IsNullOrEmpty(config.HostName))
            {
                if (AllowExtendedServerNames)
                {
                    // The configured server name is resolved to a network name and parsed so that
                    // its port and instance can be examined below.
                    var server = new SqlServerName(SqlServerHelper.ResolveNetworkName(config.SqlServerName));
                    if (config.PortNo != 0)
                    {
                        // An explicit PortNo is appended unless the instance name already contains
                        // a comma. For example, instance "INST" with port 1500 gives "INST,1500",
                        // and an empty instance gives ",1500". An instance that already holds a
                        // comma is passed unchanged.
                        if (string.IsNullOrEmpty(config.InstanceName) || config.InstanceName.Split(',').Length <= 1)
                        {
                            commandLine.Arguments.Add(CliOption.InstanceName, new string[] { string.Format("{0},{1}", config.InstanceName, config.PortNo) });
                        }
                        else
                        {
                            commandLine.Arguments.Add(CliOption.InstanceName, new string[] { string.Format("{0}", config.InstanceName) });
                        }
                    }
                    else if (server.Port != 0 || !string.IsNullOrEmpty(server.InstanceName))
                    {
                        int port;
                        // Without PortNo, a parsed port wins and gives ",port". Otherwise an
                        // all-numeric instance part is treated as a port and gives ",value". Any
                        // other instance name is sent lowercased.
                        commandLine.Arguments.Add(CliOption.InstanceName, new string[] { server.Port == 0 ? !int.TryParse(server.InstanceName, out port) ? server.InstanceName.ToLower() : (string.Format(",{0}",server.InstanceName)) : (string.Format(",{0}", server.Port)) });
                    }
                }
                else
                {
                    if (config.HostName.Contains(","))
                    {
                        // Only the text after the first comma of the host name is kept, trimmed
                        // and lowercased. For example "host, 1500" gives ",1500". A host name
                        // without a comma adds nothing.
                        commandLine.Arguments.Add(CliOption.InstanceName, new string[] { "," + config.HostName.Split(',')[1].ToLower().Trim() });
                    }
                }
            }

            // These four options are always emitted, even when their values are null. The backup
            // file type is sent as its numeric enum value, and the referenced-object switch as "1"
            // or "0".
            commandLine.Arguments.Add(CliOption.RestoreAsName, new string[] { config.OlrDbName });
            commandLine.Arguments.Add(CliOption.BackupFileType, new string[] { ((int) config.BackupFileType).ToString() });
            commandLine.Arguments.Add(CliOption.IncludeReferencedObject, new string[] { config.IncludeAllObject? "1" : "0" });
            commandLine.Arguments.Add(CliOption.DatabaseFilesLocation, new string[] { config.OlrDbPath });
            if (!string.IsNullOrEmpty(config.TempOlrDbPath))
            {
                commandLine.Arguments.Add(CliOption.TemporaryVdbLocation, new string[] { config.TempOlrDbPath });
            }

            // The private key is never placed in the script as given. It is only emitted after
            // passing through QuickEncrypt, and only when it is not empty.
            if (!String.IsNullOrEmpty(config.EncryptionPrivateKey))
            {
                commandLine.Arguments.Add(CliOption.EncryptedPassword, new string[] { EncryptionHelper.QuickEncrypt(config.EncryptionPrivateKey) });
            }
            return commandLine.ToString();
        }
        

        /// <summary>
        /// Get xp name base on operation type
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private string GetXspName(RestoreOperationConfig config)
        {
            // Verify, InstantRestore and VirtualDatabase map to their own procedures. Every other
            // operation type falls back to the plain restore procedure.
            if (config.OperationType == OperationType.Verify)
            {
                return XSP_SS_VERIFY;
            }
            else if (config.OperationType == OperationType.InstantRestore)
            {
                return XSP_SS_INSTANTRESTORE;
            }
            else if (config.OperationType == OperationType.VirtualDatabase)
            {
                return XSP_SS_VDBOPERATION;
            }
            else
            {
                return XSP_SS_RESTORE;
            }
        }
    }
}
