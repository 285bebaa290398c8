/*
 * Turns backup, restore, verify, instant-restore, virtual-database and object-level-recovery
 * configurations into command lines for the command-line executable. A public GetScript or
 * GetOLRScript call creates a CommandLineBuilder that starts with the executable and adds the
 * action argument with its database and location values. For GetScript, a chain of static
 * BuildCommandLine overloads then adds arguments: the most derived config type writes its own
 * options and hands off to the next broader overload, ending in the OperationConfig stage, which
 * writes server, encryption, TSM, credential and file-type options. GetScript then filters for log
 * shipping or restore policy, appends ManditoryArguments, removes arguments the target CLI version
 * or backup agent can't take, and strips credentials for repository scripts. The generator's
 * CliVersion and AllowExtendedServerNames reach the static stages through IScriptGenerator and
 * decide which arguments are written and in what form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// The static builders receive this instance only as IScriptGenerator and read
    /// AllowExtendedServerNames and CliVersion from it, so a change to those settings affects every
    /// script produced afterwards by the same generator.
    /// </summary>
    public class CliScriptGenerator : IScriptGenerator
    {
        #region constructors

        /// <summary>
        /// Chains to the executable constructor with DEFAULT_EXECUTABLE, so Executable holds the
        /// bare file name, with no directory and no quotes, before the three flags are stored. A
        /// full path is produced only when the executable passed in is null or empty.
        /// </summary>
        public CliScriptGenerator ( bool allowExtendedServerNames , bool forRepository , bool advancedEscaping )
            : this ( DEFAULT_EXECUTABLE ) {
            this.allowExtendedServerNames = allowExtendedServerNames;
            this.forRepository = forRepository;
            this.advancedEscaping = advancedEscaping;
        }

        /// <summary>
        /// advancedEscaping is passed as false, so builders keep their default argument formatter
        /// instead of the batch-file one.
        /// </summary>
        public CliScriptGenerator ( bool allowExtendedServerNames , bool forRepository )
            : this ( allowExtendedServerNames , forRepository , false ) {
        }

        /// <summary>
        /// All three flags stay false: server arguments come from HostName, credentials are kept in
        /// the script, and default escaping is used.
        /// </summary>
        public CliScriptGenerator ()
            : this ( DEFAULT_EXECUTABLE ) {

        }

        /// <summary>
        /// Assigns through the Executable setter, so null or empty becomes DEFAULT_EXECUTABLE in
        /// the running assembly's directory, and any value containing a space is wrapped in double
        /// quotes.
        /// </summary>
        public CliScriptGenerator ( string executable ) {
            Executable = executable;
        }

        #endregion

        #region fields

        /// <summary>
        /// When true, the server and instance arguments are derived by resolving
        /// config.SqlServerName instead of reading HostName and InstanceName. The static builders
        /// read this through the IScriptGenerator property.
        /// </summary>
        bool allowExtendedServerNames;
        /// <summary>
        /// When true, GetScript runs RemovePasswords on every backup and restore script, and
        /// restore scripts whose key was removed get an AES-128 EncryptionType argument in its
        /// place.
        /// </summary>
        bool forRepository;
        /// <summary>
        /// When true, each new CommandLineBuilder in this class gets the batch-file argument
        /// formatter instead of its default one.
        /// </summary>
        bool advancedEscaping;
        string executable;
        /// <summary>
        /// Arguments appended to every GetScript result after the log-shipping and restore-policy
        /// filters, so those filters can't drop them. They still pass through
        /// RemoveUnsupportedArguments and RemovePasswords. GetOLRScript does not use them.
        /// </summary>
        readonly CommandLineArgumentCollection manditoryArguments = new CommandLineArgumentCollection ();
        /// <summary>
        /// Target command-line version for every feature check in the builders and in
        /// RemoveUnsupportedArguments. It starts at the current version.
        /// </summary>
        Version cliVersion = SQLsafeVersion.Current;

        #endregion

        #region properties

        public bool AllowExtendedServerNames {
            get { return allowExtendedServerNames; }
            set { allowExtendedServerNames = value; }
        }

        /// <summary>
        /// Get or set the name of the executable (SQLsafeCmd.exe).
        /// </summary>
        public string Executable {
            get { return executable; }
            set {
                // Example: assigning an empty string gives the folder of the loaded assembly file
                // combined with DEFAULT_EXECUTABLE. The process working directory plays no part.
                if ( String.IsNullOrEmpty ( value ) ) {
                    executable = Path.Combine ( Path.GetDirectoryName ( Assembly.GetExecutingAssembly ().Location ) , DEFAULT_EXECUTABLE );
                } else {
                    executable = value;
                }
                // Quoting happens after the default path is chosen, so a default folder that
                // contains spaces is quoted too. For example, C:\My Tools\app.exe becomes "C:\My
                // Tools\app.exe". ScrapeExecutablePath steps over one closing quote to handle this
                // form.
                if (executable.Contains(" ")) {
                    executable = "\"" + executable + "\"";
                }
            }
        }

        /// <summary>
        /// The reference is readonly but the collection can be changed. Callers add arguments here
        /// to have them on every backup and restore script from this generator.
        /// </summary>
        public CommandLineArgumentCollection ManditoryArguments {
            get { return manditoryArguments; }
        }

        public Version CliVersion {
            get { return cliVersion;}
            // Null resets the value to the current version, so the feature checks always have a
            // version to compare against.
            set { cliVersion = value ?? SQLsafeVersion.Current; }
        }

        #endregion

        #region constants

        /// <summary>Default value for the Executable property (SQLsafeCmd.exe).</summary>
        public const string DEFAULT_EXECUTABLE = "SQLsafeCmd.exe";
        /// <summary>Default Executable Path (SQLSafeCmd.exe).</summary>
        public const string DEFAULT_EXECUTABLE_PATH = @"C:\Program Files\Melretro\SQLsafe\";

        //Default Appended Param
        public const string BackupFIleType_Param = " -BackupFileType 0";
        #endregion


        #region IScriptGeneratior
        /// <summary>
        /// Generate a script for one or more Operation Configurations.
        /// </summary>
        /// <param name="configs">One or more Backup Operations Configurations.</param>
        /// <returns>Generated script.</returns>
        public string GetScript ( params BackupOperationConfig[] configs ) {
            // Each config becomes its own line with no include or exclude list. In the plain
            // backup branch every config therefore needs its own DatabaseName, or the call throws.
            var result = new System.Text.StringBuilder ();
            foreach (var config in configs) {
                // The casts select the three-parameter overload. Passing null lists takes the same
                // path as passing empty lists.
                result.AppendLine(GetScript(config, (IList<string>)null, (IList<string>)null));
            }
            return result.ToString();
        }

        /// <summary>
        /// Generate a script for one or more Operation Configurations.
        /// </summary>
        /// <param name="includeDatabases">Limit of the backup script to a selective list of databases.
        ///     Null or empty for no limit.</param>
        /// <param name="excludeDatabases">Exclude databases in this list from the script.
        ///     Null or empty for no exclusions.</param>
        /// <param name="config">Backup Operations Configurations.</param>
        /// <returns>Generated script.</returns>
        public string GetScript (BackupOperationConfig config , IList<string> includeDatabases , IList<string> excludeDatabases  ) {
            // Every call gets a fresh builder whose first token is the executable text, already
            // quoted if it contains a space.
            var builder = new CommandLineBuilder(Executable);
            if (this.advancedEscaping) {
                builder.Formatter = CommandLineArgumentFormatters.BatchFile;
            }
            // The action is chosen in order: log shipping first, then upgrade agent, then plain
            // backup. Only the plain backup action carries database and location values. A config
            // flagged for both log shipping and upgrade agent gets the log-ship action but then
            // follows the upgrade-agent path below.
            if (config.IsLogShippingOperation) {
				builder.Arguments.Add ( CliOption.LogShipBackupAction );
			} else if (config.IsUpgradeAgent) {
                builder.Arguments.Add ( CliOption.InstallUpgradeAgentAction );
			} else {
                var databaseArgument = builder.Arguments.Add ( CliOption.BackupAction );
                if (includeDatabases != null && includeDatabases.Count > 0 ) {
                    // A non-empty include list replaces config.DatabaseName completely.
                    // DatabaseName is required only when the list is null or empty, and in that
                    // case the exception is thrown before any further argument is added.
                    databaseArgument.Values.AddRange(includeDatabases);
                } else {
                    if ( string.IsNullOrEmpty ( config.DatabaseName ) ) throw new InvalidOperationException ( "DatabaseName cannot be null or empty." );
                    databaseArgument.Values.Add ( config.DatabaseName );
                }

				// After the database values, the action gets one more value: the truncate-only
				// marker, the backup file name for disk, cloud or Azure storage, or the TSM marker
				// for TSM tape. Tape with another provider, and any other storage type, adds
				// nothing. Example: include list ["a","b"] on disk gives values a, b, then the
				// file name.
				if (config.BackupLogTruncateOnly)	// this is replica of what IScriptGenerator.BuildCommandLine does
				{
					databaseArgument.Values.Add ( CliOption.TruncateOnly );
				}else if (config.StorageType == StorageDevice.Disk || 
                          config.StorageType == StorageDevice.Cloud ||
                          config.StorageType == StorageDevice.Azure) {
                    databaseArgument.Values.Add ( config.BackupFilename );
                } else if ( config.StorageType == StorageDevice.Tape ) {
                    StorageDeviceProvider sdp = config.StorageProvider;
                    if ( sdp == StorageDeviceProvider.TSM ) {
                        databaseArgument.Values.Add ( CliOption.Tsm );
                    }
                }
			}

			if (!config.IsUpgradeAgent) {
                // Binds to the BackupOperationConfig overload, which writes backup options and
                // then calls the shared OperationConfig stage. Upgrade-agent configs skip this
                // call and every filtering step after it.
                BuildCommandLine(config, builder, this);
                if (!config.IsLogShippingOperation) {
                    // Exclusions are written only for non-log-shipping backups, and after
                    // BuildCommandLine, so they follow every generated option.
                    if (excludeDatabases != null && excludeDatabases.Count > 0) {
                        builder.Arguments.Add(CliOption.Exclude).Values.AddRange(excludeDatabases);
                    }
                } else {
                    // filter out arguments we don't need for reported log shippping operations
                    var newlist = new List<CommandLineArgument> (ListHelper.Filter<CommandLineArgument> ( builder.Arguments , arg => CliParsers.LogShipBackup.IsDefined ( arg.Name ) ));
                    builder.Arguments.Clear ();
                    builder.Arguments.AddRange ( newlist );
                }

                // Added after the filter so mandatory arguments survive it, but before the removal
                // passes so the version and credential rules still apply to them.
                builder.Arguments.AddRange(manditoryArguments);
                // Checks against this generator's CliVersion, and may query the backup agent on
                // config.HostName when a BackupFileType argument with value 0 is present.
                RemoveUnsupportedArguments(builder, this, config);
                if (forRepository) {
                    // Removes SQL and Windows credentials, the restore password, the TSM owner
                    // passwords and the TSM include-inactive flag by token match, including any
                    // such argument that came from ManditoryArguments.
                    RemovePasswords ( builder , this );
                }
			}

            // Upgrade-agent arguments are added after the removal steps, so the Windows password
            // here is written as given, and is left out for the repository.
            if ( config.IsUpgradeAgent ) {
                builder.Arguments.Add ( CliOption.Server , new [] { config.HostName } );
                builder.Arguments.Add ( CliOption.ManagementServer , new [] { config.ManagementServer } );
                builder.Arguments.Add ( CliOption.WindowsUsername , new [] { config.WindowsUsername } );
                if ( !forRepository ) {
                    builder.Arguments.Add ( CliOption.WindowsPassword , new [] { config.WindowsPassword } );
                }
                // MailTo is read with Count, so it must be non-null here. All addresses go into
                // one argument.
                if ( config.MailTo.Count > 0 ) {
                    builder.Arguments.Add ( CliOption.MailTo , config.MailTo.ToArray() );
                }
            }

			// Renders the executable and arguments with the builder's formatter. No newline is
			// added here, unlike the multi-config overloads, which use AppendLine.
			return builder.ToString ();
		}

        /// <summary>
        /// Generate a script for one or more Operation Configurations.
        /// </summary>
        /// <param name="configs">One or more Restore Operations Configurations.</param>
        /// <returns>Generated script.</returns>
        public string GetScript ( params RestoreOperationConfig[] configs ) {
            // Each restore-family config produces one line, and all of them share this generator's
            // settings.
            var result = new System.Text.StringBuilder ();
            foreach (var config in configs) {
                var builder = new CommandLineBuilder(Executable);
                if (this.advancedEscaping) {
                    builder.Formatter = CommandLineArgumentFormatters.BatchFile;
                }

                // The action is chosen in order: log-ship restore, then restore-policy, and
                // otherwise GetCliAction picks verify, VDB remove, cleanup or create, instant
                // restore, or restore. Only that last branch requires DatabaseName and writes
                // database and location values.
                if (config.IsLogShippingOperation) {
                    builder.Arguments.Add ( CliOption.LogShipRestoreAction );
                } else if ( config.IsRestorePolicyOperation ) {
                    builder.Arguments.Add ( CliOption.RestoreLastAction );
                } else {
                    var databaseArgument = builder.Arguments.Add ( GetCliAction(config) );
                    if ( string.IsNullOrEmpty ( config.DatabaseName ) ) throw new InvalidOperationException ( "DatabaseName cannot be null or empty." );
                    databaseArgument.Values.Add ( config.DatabaseName );

                    // Same location rule as for backups, but with no truncate-only case. Tape with
                    // a provider other than TSM adds no second value.
                    if ( config.StorageType == StorageDevice.Disk || 
                        config.StorageType == StorageDevice.Azure ||
                        config.StorageType == StorageDevice.Cloud ) {
                        databaseArgument.Values.Add ( config.BackupFilename );
                    } else if ( config.StorageType == StorageDevice.Tape ) {
                        StorageDeviceProvider sdp = config.StorageProvider;
                        if ( sdp == StorageDeviceProvider.TSM ) {
                            databaseArgument.Values.Add ( CliOption.Tsm );
                        }
                    }
                }

                // Dispatches on the runtime type so the verify and instant-restore overloads run.
                // The else branch binds to the RestoreOperationConfig overload because config is
                // statically typed as RestoreOperationConfig.
                if (config is VerifyOperationConfig) {
                    BuildCommandLine((VerifyOperationConfig) config, builder, this);
                } else if (config is InstantRestoreOperationConfig) {
                    BuildCommandLine ( ( InstantRestoreOperationConfig ) config , builder , this );
                } else {
                    BuildCommandLine(config, builder, this);
                }

                // The two filters run one after the other, so a config that is both log shipping
                // and restore policy keeps only arguments defined by both parsers.
                if (config.IsLogShippingOperation) {
                    // filter out arguments we don't need for reported log shipping operations
                    var newlist = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>(builder.Arguments, arg => CliParsers.LogShipRestore.IsDefined(arg.Name)));
                    builder.Arguments.Clear();
                    builder.Arguments.AddRange(newlist);
                }

                if (config.IsRestorePolicyOperation) {
                    // filter out arguments we don't need for restore policy operations
                    var newlist = new List<CommandLineArgument> ( ListHelper.Filter<CommandLineArgument> ( builder.Arguments , arg => CliParsers.RestoreLast.IsDefined ( arg.Name ) ) );
                    builder.Arguments.Clear ();
                    builder.Arguments.AddRange ( newlist );
                }

                // Same order as for backups: mandatory arguments come after the filters and before
                // the removal passes.
                builder.Arguments.AddRange(manditoryArguments);
                RemoveUnsupportedArguments(builder, this, config);
                if (forRepository) {
                    RemovePasswords(builder, this);
                    // After RemovePasswords drops the restore password, an AES-128 EncryptionType
                    // argument is added so the stored script still carries an encryption type. It
                    // comes from the main key if one is set; otherwise the instant-restore media
                    // sets are checked.
                    if (!string.IsNullOrEmpty(config.EncryptionPrivateKey)) {
                        builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_128 );
                    } else if ( config is InstantRestoreOperationConfig ) {
                        // break ends the scan at the first media set with a key, so this loop adds
                        // at most one EncryptionType argument.
                        foreach ( var mediaSet in ( ( InstantRestoreOperationConfig ) config ).AdditionalMediaSets ) {
                            if ( ! string.IsNullOrEmpty ( mediaSet.EncryptionPrivateKey ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_128 );
                                break;
                            }
                        }
                    }
                }

                // AppendLine puts a newline after every script, including the last one.
                result.AppendLine(builder.ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds each OLR script separately and puts a newline after each. An empty list returns
        /// an empty string.
        /// </summary>
        public string GetOLRScript ( List<InstantRestoreOperationConfig> configs ) {
            var combinedOPntConfigsScript = new System.Text.StringBuilder ();

            foreach ( var config in configs ) {
                string script = GetOLRScript ( config );
                combinedOPntConfigsScript.AppendLine ( script );
            }
            return combinedOPntConfigsScript.ToString ();
        }

        public string GetOLRScript ( RestoreOperationConfig config ) {
            // Unlike GetScript, this path applies neither ManditoryArguments,
            // RemoveUnsupportedArguments nor RemovePasswords, so every argument added below
            // appears in the output as written.
            var builder = new CommandLineBuilder ( Executable );
            if ( this.advancedEscaping ) {
                builder.Formatter = CommandLineArgumentFormatters.BatchFile;
            }

            // Checked before the action is added. The action then takes the database and one
            // location value, chosen by the same storage rule as restores.
            if ( string.IsNullOrEmpty ( config.DatabaseName ) ) throw new InvalidOperationException ( "DatabaseName cannot be null or empty." );
            var databaseArgument = builder.Arguments.Add ( CliOption.ObjectLevelRecoveryAction);
            databaseArgument.Values.Add ( config.DatabaseName );
            if (config.StorageType == StorageDevice.Disk ||
                config.StorageType == StorageDevice.Azure ||
                config.StorageType == StorageDevice.Cloud ) {
                databaseArgument.Values.Add ( config.BackupFilename );
            } else if ( config.StorageType == StorageDevice.Tape ) {
                StorageDeviceProvider sdp = config.StorageProvider;
                if ( sdp == StorageDeviceProvider.TSM ) {
                    databaseArgument.Values.Add ( CliOption.Tsm );
                }
            }

            //------------------------for filter object-------------------------------------------------------

            if (config.Schemas != null && config.Schemas.Count() > 0) {
                // Each object filter is written only when its list is non-null and non-empty. One
                // argument carries all names of that kind, in list order.
                builder.Arguments.Add ( CliOption.SchemaObjects , config.Schemas.ToArray () );
            }
            if ( config.Udfs != null && config.Udfs.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.UserDefinedTypeObjects,config.Udfs.ToArray () );
            }
            if ( config.Xmls != null && config.Xmls.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.XmlCollectionObjects, config.Xmls.ToArray () );
            }
            if ( config.Tables != null && config.Tables.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.TableObjects, config.Tables.ToArray () );
            }
            if ( config.Funcs != null && config.Funcs.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.FunctionObjects,config.Funcs.ToArray () );
            }
            if ( config.Views != null && config.Views.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.ViewObjects, config.Views.ToArray () );
            }
            if ( config.Sps != null && config.Sps.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.StoredProcedureObjects, config.Sps.ToArray () );
            }
            if ( config.Constraints != null && config.Constraints.Count () > 0 ) {
                builder.Arguments.Add ( CliOption.ConstraintObjects, config.Constraints.ToArray () );
            }

            //------------------------for SQL Server Object and port-----------------------------------------------------
            if (AllowExtendedServerNames || !String.IsNullOrEmpty(config.HostName)) {
                if (AllowExtendedServerNames) {
                    // ResolveNetworkName turns the configured server name into the form that
                    // SqlServerName splits into network address, instance and port. The Server
                    // argument is the lowercased network address.
                    var serverName = new SqlServerName(SqlServerHelper.ResolveNetworkName(config.SqlServerName));
                    if (config.PortNo != 0) {
                        builder.Arguments.Add ( CliOption.Server , new[] { serverName.NetworkAddress.ToLower () } );
                        // With an explicit PortNo: instance "INST" and port 1433 give "INST,1433",
                        // and a null or empty instance gives ",1433". An instance that already
                        // holds a comma, such as "INST,1500", is written unchanged and PortNo is
                        // not used.
                        if (string.IsNullOrEmpty(config.InstanceName) || (config.InstanceName.Split(new char[] { ',' }).Length <= 1)) {
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { $"{config.InstanceName},{config.PortNo}" } );
                        } else {
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { $"{config.InstanceName}" } );
                        }
                    } else {
                        builder.Arguments.Add ( CliOption.Server , new[] { serverName.NetworkAddress.ToLower () } );
                        if ( serverName.Port != 0 || !String.IsNullOrEmpty(serverName.InstanceName)) {
                            // Without PortNo, the nested conditional reads: a parsed port 1500
                            // gives ",1500"; with port 0, a numeric instance "1500" gives ",1500"
                            // and a named instance "INST" gives "inst".
                            var port = serverName.Port == 0 ? int.TryParse(serverName.InstanceName, out int portB) ? string.Format(",{0}", serverName.InstanceName) : serverName.InstanceName.ToLower() : string.Format(",{0}", serverName.Port);
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { port } );
                        }
                    }
                }else if (config.HostName.Contains(',')) { //get this from HostName in GetFilterObjects method of RestoreForm
                    builder.Arguments.Add(CliOption.Server, new[] { config.HostName.Split(new char[] { ',' })[0].ToLower() });
                    builder.Arguments.Add(CliOption.InstanceName, new[] { ("," + config.HostName.Split(new char[] { ',' })[1].ToLower().Trim()) });
                } else {
                    // A HostName without a comma is lowercased and written as the server. No
                    // instance argument comes from this branch.
                    builder.Arguments.Add(CliOption.Server, new[] { config.HostName.ToLower() });
                }
            }

            //------------------------for Restore As-----------------------------------------------------
            builder.Arguments.Add ( CliOption.RestoreAsName , new[] { config.OlrDbName } );    

            //------------------------for Backup File Type-----------------------------------------------------
            builder.Arguments.Add ( CliOption.BackupFileType , new[] { ((int)config.BackupFileType).ToString() } );

            //------------------------for Include referenced object-------------------------------------

            builder.Arguments.Add ( CliOption.IncludeReferencedObject , new[] { config.IncludeAllObject ? "1" : "0" } );

            //------------------------for Temporary Database Location-----------------------------------------------------
            if (!String.IsNullOrEmpty(config.TempOlrDbPath)) {
                // The temporary and final database paths are written only when set.
                builder.Arguments.Add ( CliOption.TemporaryVdbLocation , new[] { config.TempOlrDbPath } );
            }

            //------------------------for Database File Location-----------------------------------------------------
            if (!String.IsNullOrEmpty(config.OlrDbPath)) {
                builder.Arguments.Add ( CliOption.DatabaseFilesLocation , new[] { config.OlrDbPath } );
            }

            if ( ! string.IsNullOrEmpty ( config.EncryptionPrivateKey ) ) {
               // OLR writes the key through QuickEncrypt into EncryptedPassword. It does not use
               // EncryptRestorePassword, so InternalFipsEncryptionRequired plays no part here.
               builder.Arguments.Add ( CliOption.EncryptedPassword , new[] { EncryptionHelper.QuickEncrypt(config.EncryptionPrivateKey) } );
            }

            return builder.ToString();
            }
        #endregion

        #region internal methods

        // This really ought to be moved to the config class itself as a serialization scheme.
        // This is also why it's so tightly coupled to the CommandLine* internal design and what CliParsers expects.

        /// <summary>
        /// First stage of script generation which uses only OperationConfig properties to generate a command line.
        /// </summary>
        /// <param name="config">Operation configuration to build a command line from.</param>
        /// <param name="builder">Command line to write command line arguments to.</param>
        /// <param name="generator">Script generator in use; passed to Subclasses to generate script code common to restore scripts.</param>
        private static void BuildCommandLine(
            OperationConfig config,
            CommandLineBuilder builder,
            IScriptGenerator generator)
        {
            // Build up a CommandLine from variables

            // Backup file/network share location (this can be passed from LogShipping Query UI) 
            // "-Backup" This must be on the location when we invoke query
            if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                // Shared last stage for every GetScript operation. For log-shipping and
                // restore-policy runs the action carries no location, so the location goes into a
                // separate BackupLocation argument: BackupFilename for disk, cloud or Azure, the
                // TSM marker for TSM tape, and nothing for other tape providers.
                if (config.StorageType == StorageDevice.Disk || 
                    config.StorageType == StorageDevice.Cloud ||
                    config.StorageType == StorageDevice.Azure) {
                    builder.Arguments.Add(CliOption.BackupLocation, config.BackupFilename);
                } else if (config.StorageType == StorageDevice.Tape) {
                    StorageDeviceProvider sdp = config.StorageProvider;
                    if (sdp == StorageDeviceProvider.TSM) {
                        builder.Arguments.Add(CliOption.BackupLocation, CliOption.Tsm);
                    }
                }
            }

            // Server
            if ( generator.AllowExtendedServerNames || !string.IsNullOrEmpty ( config.HostName ) ) {
                // Server and instance follow the same rules as GetOLRScript. With extended names
                // the source is the resolved SqlServerName; otherwise it is HostName. When the
                // flag is off and HostName is empty, this block adds nothing.
                if (generator.AllowExtendedServerNames)
                {
                    var serverName = new SqlServerName (SqlServerHelper.ResolveNetworkName ( config.SqlServerName ));
                    if (config.PortNo != 0)
                    {
                        builder.Arguments.Add ( CliOption.Server , new[] { serverName.NetworkAddress.ToLower () } );
                        // A null or empty instance splits to no comma part. Example: PortNo 1433
                        // with instance "INST" gives "INST,1433", and with no instance gives
                        // ",1433". "INST,1500" is left as it is.
                        if (string.IsNullOrEmpty(config.InstanceName) || (config.InstanceName.Split(new char[] { ',' }).Length <= 1))
                        {
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { $"{config.InstanceName},{config.PortNo}" } );
                        }
                        else
                        {
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { $"{config.InstanceName}" } );
                        }
                    }
                    else
                    {
                        builder.Arguments.Add ( CliOption.Server , new[] { serverName.NetworkAddress.ToLower () } );
                        if ( serverName.Port != 0 || !string.IsNullOrEmpty ( serverName.InstanceName ) )
                        {
                            // With port 0, a numeric instance such as "1500" becomes ",1500" and a
                            // named instance is lowercased. A non-zero parsed port such as 1433
                            // becomes ",1433".
                            var port = serverName.Port == 0 ? int.TryParse ( serverName.InstanceName, out int portB ) ? string.Format ( ",{0}", serverName.InstanceName ) : serverName.InstanceName.ToLower () : string.Format ( ",{0}", serverName.Port );
                            builder.Arguments.Add ( CliOption.InstanceName , new[] { port } );
                        }
                    }
                }
                else if (config.HostName.Contains(','))
                {
                    // "Host1, 1433" splits into Server "host1" and InstanceName ",1433". Any text
                    // after a second comma is ignored.
                    builder.Arguments.Add ( CliOption.Server , new[] { config.HostName.Split ( new char[] { ',' } )[ 0 ].ToLower () } );
                    builder.Arguments.Add ( CliOption.InstanceName , new[]
                    {
                        ( "," + config.HostName.Split ( new char[] { ',' } )[ 1 ].ToLower ().Trim () )
                    } );
                }
                else
                {
                    // The plain host name is lowercased. An instance may still be added later by
                    // the non-extended InstanceName block.
                    builder.Arguments.Add ( CliOption.Server , new[] { config.HostName.ToLower () } );
                }
            }

            // BackupType
            if (config.OperationType == OperationType.Backup && config.BackupType != BackupType.None)
            {
                // Only backups get a BackupType. None, and any value not listed, writes nothing.
                // Each case writes the first entry of the matching CliOption value list.
                switch (config.BackupType)
                {
                    case BackupType.Full:
                        builder.Arguments.Add ( CliOption.BackupType , CliOption.BackupType_Full[0]);
                        break;
                    case BackupType.Differential:
                        builder.Arguments.Add (CliOption.BackupType, CliOption.BackupType_Diff[0]);
                        break;
                    case BackupType.Log:
                        builder.Arguments.Add (CliOption.BackupType, CliOption.BackupType_Log[0]);
                        break;
                    case BackupType.File:
                        builder.Arguments.Add (CliOption.BackupType, CliOption.BackupType_File[0]);
                        break;
                }
            }

            // BackupDestinationType
            if (config.OperationType == OperationType.Backup)
            {
                // Backups always pass through this switch. A destination type not listed writes no
                // argument.
                switch (config.BackupDestinationType)
                {
                    case BackupDestinationType.FilesystemSingle:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Single[0]);
                        break;
                    case BackupDestinationType.Cloud:
                            builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Cloud[0]);
                            break;
                    case BackupDestinationType.FilesystemStriped:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Striped[0]);
                        break;
                    case BackupDestinationType.FilesystemMirrored:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Mirrored[0]);
                        break;
                    case BackupDestinationType.Tsm:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Tsm[0]);
                        break;
                    case BackupDestinationType.FilesystemDataDomain:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_DataDomain[0]);
                        break;
                    case BackupDestinationType.AzureBlob:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Azure[0]);
                        break;
                    case BackupDestinationType.TSMStriped:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_TsmStriped[0]);
                        break;
                }
            }

            //These properties are specific to File Backups and Restores
            if (config.OperationType == OperationType.Backup)
            {
                if (config.BackupType == BackupType.File)
                {
                    // File backups get one DatabaseFilename per logical file name. Other backup
                    // types don't read DatabaseFiles.
                    foreach (DatabaseFile file in config.DatabaseFiles)
                    {
                        builder.Arguments.Add ( CliOption.DatabaseFilename , file.LogicalFilename );
                    }
                }
            }
            else if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore || config.OperationType == OperationType.VirtualDatabase)
            {
                // Restore, instant restore and VDB get one Move argument per file, holding the
                // logical name and then the target physical path. Verify operations get none.
                foreach (DatabaseFile file in config.DatabaseFiles)
                {
                    builder.Arguments.Add ( CliOption.Move , file.LogicalFilename , file.MovePhysicalFilename );
                }
            }
 
            if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                // Log-ship and restore-policy actions take no database value, so the database name
                // goes into its own argument.
                builder.Arguments.Add( CliOption.DatabaseName, config.DatabaseName);
            }

            // EncryptedBackupPassword - hide encryption keys with encryptors
            if (!string.IsNullOrEmpty(config.EncryptionPrivateKey))
            {
                // The key is encrypted with the helper that matches the direction, passing the
                // FIPS flag through. An operation type not listed writes no password even when a
                // key is set.
                switch (config.OperationType)
                {
                    case OperationType.Backup:
                        builder.Arguments.Add(CliOption.EncryptedBackupPassword,
                                              EncryptionHelper.EncryptBackupPassword( config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired ));
                        break;
                    case OperationType.Restore:
                    case OperationType.Verify:
                    case OperationType.InstantRestore:
                    case OperationType.VirtualDatabase:
                        builder.Arguments.Add(CliOption.EncryptedRestorePassword,
                                              EncryptionHelper.EncryptRestorePassword ( config.EncryptionPrivateKey , config.InternalFipsEncryptionRequired ));
                        break;
                }
            }

            //EncryptionType
            if (config.OperationType == OperationType.Backup && config.EncryptionType != EncryptionType.None)
            {
                // The algorithm written depends on CliVersion. When PreLedaCompressionEncryption
                // is supported, every AES type becomes AES_FIPS if FIPSCompliantEncryption is also
                // supported, and Rijndael if not. Older versions use a per-type value. Example:
                // AES_256_SAFE writes AES_256 without PreLeda support, and AES_FIPS when both
                // features are supported.
                switch (config.EncryptionType)
                {
                    case EncryptionType.AES_128_CAPI:
                        if (SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                        }
                        break;
                    // RC2, DES and TripleDES are written the same way on every CLI version.
                    case EncryptionType.RC2_40_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_RC2[0]);
                        break;
                    case EncryptionType.DES_56_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_DES[0]);
                        break;
                    case EncryptionType.TripleDES_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_TripleDES[0]);
                        break;
                    case EncryptionType.AES_128_CAPI_ATLAS:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                        }
                        break;
                    case EncryptionType.AES_128_SAFE:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128[0]);
                        }
                        break;
                    case EncryptionType.AES_256_SAFE:
					case EncryptionType.AES_256_CAPI:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_256[0]);
                        }
                        break;
                }

                //EncryptionOptionType
                //EncryptionOptionName
                if (config.EncryptionOptionType != EncryptionOptionType.None)
                {
                    // Only reached for encrypted backups. Any option type other than
                    // ServerAsymmetricKey is written as the server-certificate value, and the name
                    // is added only when it is non-empty.
                    if (config.EncryptionOptionType == EncryptionOptionType.ServerAsymmetricKey)
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionType , CliOption.EncryptionOptionTypeServerAsymmetricKey[0] );
                    }
                    else
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionType , CliOption.EncryptionOptionTypeServerCertificate[0] );
                    }

                    if (!string.IsNullOrEmpty(config.EncryptionOptionName))
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionName , config.EncryptionOptionName );
                    }
                }
            }

			// IncludeLogins
            // IncludeLogins are allowed on the command line when it pertains to 
			// backups, restores and instant restores only
			if (config.IncludeLogins)
			{
				// IncludeLogins is skipped for verify and VDB operations even when the config sets
				// it.
				if (config.OperationType == OperationType.Backup || 
                    config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)

                {
					builder.Arguments.Add(CliOption.IncludeLogins);
				}
			}

			// ReportTLog
			if (config.ReportTLog)
			{
				builder.Arguments.Add(CliOption.ReportTLog);
			}

			// MailTo
			if (config.MailTo.Count > 0)
			{
				// MailTo must be non-null because Count is read. All addresses go into one
				// argument.
				builder. Arguments.Add(CliOption.MailTo,config.MailTo.ToArray());
			}

            // Thread count is written only for virtual-device configs. With VdiFilterBackupEngine
            // support, any positive device count is written. Without it, only backup configs with
            // no striped files and a positive count get one, so restore-side configs write
            // nothing.
            if (config is IVirtualDeviceConfig) {
                if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.VdiFilterBackupEngine , generator.CliVersion ) ) {
				    if (((IVirtualDeviceConfig) config).NumberOfVirtualDevices > 0)
				    {
                        builder.Arguments.Add ( CliOption.Threads , ((IVirtualDeviceConfig)config).NumberOfVirtualDevices.ToString () );
				    }
                } else {
                    if (config is BackupOperationConfig && config.StripedBackupFiles.Count == 0 && 
                                                           ((BackupOperationConfig) config).NumberOfVirtualDevices > 0)
                    {
                        builder.Arguments.Add ( CliOption.Threads, ((IVirtualDeviceConfig)config).NumberOfVirtualDevices.ToString() );
                    }
                }
            }

			// WITH FILE - applies to restore operations and log backups
            if (config.OperationType == OperationType.Restore || 
                config.OperationType == OperationType.VirtualDatabase || 
                (config.OperationType == OperationType.Backup 
                    && config.BackupType == BackupType.Log))
            {
                // Recovery mode applies to restore, VDB and log backups. Modes other than
                // NoRecovery and Standby write nothing.
                if (config.RecoveryMode != RecoveryMode.None) {
                    switch (config.RecoveryMode) {
                        case RecoveryMode.NoRecovery:
                            builder.Arguments.Add ( CliOption.RecoveryMode , CliOption.RecoveryMode_NoRecovery[0] );
                            break;
                        case RecoveryMode.Standby:
                            builder.Arguments.Add ( CliOption.RecoveryMode , CliOption.RecoveryMode_Standby[0] );
                            break;
                    }
                }
            }

			// SecurityModel
			if (config.SecurityModel == SecurityModel.User && !String.IsNullOrEmpty(config.SqlServerUsername))
			{
				// SQL authentication is written only when the model is User and a username is set.
				// The password is written only as EncryptSqlPassword output. RemovePasswords later
				// strips all three arguments for repository scripts.
				builder.Arguments.Add (CliOption.SecurityModel, CliOption.SecurityModel_User[0] );
                builder.Arguments.Add ( CliOption.SqlUsername , config.SqlServerUsername );
				//Encrypt Password 
                builder.Arguments.Add ( CliOption.EncryptedSqlPassword , EncryptionHelper.EncryptSqlPassword ( config.SqlServerPassword, config.InternalFipsEncryptionRequired ) );
			}

			// SendStatus
			if (!config.SendStatus)
			{
				// Written only when SendStatus is false.
				builder.Arguments.Add (CliOption.NoStatus);
			}

			// Checksum
			if (config.OperationType == OperationType.Backup && config.SqlChecksum)
			{
				// Checksum and ReadWriteFileGroups apply to backups only. ContinueAfterError, just
				// below, applies to every operation type.
				builder.Arguments.Add (CliOption.Checksum);
			}

			// ContinueAfterError
			if (config.SqlContinueAfterError)
			{
				builder.Arguments.Add (CliOption.ContinueAfterError);
			}

			// ReadWriteFileGroups
			if (config.OperationType == OperationType.Backup && config.SqlReadWriteFilegroups)
			{
				builder.Arguments.Add (CliOption.ReadWriteFileGroups);
			}

			{
				#region InstanceName

				// InstanceName for versions < 3.5
				if (!generator.AllowExtendedServerNames &&
					!String.IsNullOrEmpty(config.InstanceName))
				{
					// Without extended names, a numeric instance is taken as a port: "1433"
					// becomes ",1433" and "INST" becomes "inst". With extended names this block is
					// skipped because the server block has already written the instance.
					builder.Arguments.Add (CliOption.InstanceName, !int.TryParse ( config.InstanceName, out var portB ) ? config.InstanceName.ToLower () : "," +config.InstanceName.ToLower ());
				}

				#endregion

				#region TSM

                // TSM options apply only to tape with the TSM provider. Each string option is
                // skipped when it is missing or not a string. The boolean argument controls
                // lowercasing: node, config file, TCP address, TCP port and management class are
                // lowercased, and the other options keep their case.
                if ((config.StorageType == StorageDevice.Tape) && 
                    (config.StorageProvider == StorageDeviceProvider.TSM))
				{
					TryAddTsmStringOption(config,
						CliOption.TsmClientOwnerName, TSMOption.ClientNode,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmClientOwnerPassword, TSMOption.ClientOwnerPassword,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmConfigFile, TSMOption.ConfigFile,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmFileSpace, TSMOption.Filespace,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmHighLevel, TSMOption.HighLevel,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmId, TSMOption.Id,
						builder, true, generator.CliVersion);

                    // Striped low levels replace the single LowLevel option. For TSMStriped
                    // destinations, or tape restores with a non-empty striped list, one
                    // TsmLowLevel argument is written per entry in list order.
                    if (config.BackupDestinationType == BackupDestinationType.TSMStriped || 
                        (config.StorageType == StorageDevice.Tape && config.OperationType == OperationType.Restore && config.TsmStripedLowLevels != null && config.TsmStripedLowLevels.Count > 0)) {
                        foreach (var lowLevel in config.TsmStripedLowLevels) {
                            builder.Arguments.Add ( CliOption.TsmLowLevel , lowLevel );
                        }
                    } else {
					    TryAddTsmStringOption(config,
						    CliOption.TsmLowLevel, TSMOption.LowLevel,
						    builder, true, generator.CliVersion);
                    }

                    // Include-inactive is a flag, written only when the stored option holds true.
                    TryAddTsmBoolOption(config,
						CliOption.TsmIncludeInactive, TSMOption.IncludeInactive,
                        builder);

					TryAddTsmStringOption(config,
						CliOption.TsmTcpServerAddress, TSMOption.TcpServerAddress,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmTcpPort, TSMOption.TcpPort,
						builder, false, generator.CliVersion);

				    // Management class is not written for RestoreOperationConfig instances.
				    if ( ! ( config is RestoreOperationConfig ) ) {
				        TryAddTsmStringOption ( config ,
				            CliOption.TsmManagementClass , TSMOption.ManagementClass ,
				            builder , false , generator.CliVersion );
				    }
				}

				#endregion

                #region Striping

                // Extra stripe files are written in list order, and null or empty names are
                // skipped. StripedBackupFiles must be non-null.
                config.StripedBackupFiles.ForEach(filename =>
                                                  {
                                                      if (!String.IsNullOrEmpty(filename))
                                                      {
                                                          builder.Arguments.Add ( CliOption.BackupFile , filename );
                                                      }
                                                  });
        
                #endregion

                // An undo file is written only for standby-mode restore or VDB operations that
                // name one.
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.VirtualDatabase)
                {
					// undo file for standby mode
					if (config.RecoveryMode == RecoveryMode.Standby && !String.IsNullOrEmpty(config.UndoFilename))
			        {
                        builder.Arguments.Add ( CliOption.UndoFile , config.UndoFilename );
                    }
                }

				// windows credentials
                if ( !String.IsNullOrEmpty ( config.WindowsUsername ) ) {
                    // The username is lowercased. The encrypted password argument is always
                    // written with it, holding an empty string when no password is set.
                    builder.Arguments.Add ( CliOption.WindowsUsername , config.WindowsUsername.ToLower () );
                    builder.Arguments.Add ( CliOption.EncryptedWindowsPassword , !String.IsNullOrEmpty ( config.WindowsPassword ) ? EncryptionHelper.EncryptWindowsPassword ( config.WindowsPassword , config.InternalFipsEncryptionRequired ) : String.Empty );
                }

				// policy guid
				if (!Guid.Empty.Equals(config.PolicyGuid))
                {
                    // Guid.Empty means no policy, and then no Policy argument is written.
                    builder.Arguments.Add ( CliOption.Policy , config.PolicyGuid.ToString () );
                }

				// more WITHs ...
                if (!config.IsVirtualDatabaseOperation)
                {
					// Backup File Type
                    builder.Arguments.Add ( CliOption.BackupFileType , ( ( int ) config.BackupFileType ).ToString () );
                }

				// CDC Keep
				if (config.KeepCdc)
				{
                    // Only reached when KeepCdc is true, so the value written is always "1".
                    builder.Arguments.Add ( CliOption.KeepCDC , Convert.ToInt32 ( config.KeepCdc ).ToString () );
				}
            }
		}

        /// <summary>
        /// First stage of script generation which uses only OperationConfig properties to generate a command line.
        /// </summary>
        /// <param name="config">Operation configuration to build a command line from.</param>
        /// <param name="builder">Command line to write command line arguments to.</param>
        /// <param name="generator">Script generator in use; passed to Subclasses to generate script code common to restore scripts.</param>
        private static void BuildCommandLine(OperationConfig config,
            CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
            

            // Build up a CommandLine from variables

            // Backup file/network share location (this can be passed from LogShipping Query UI) 
            // "-Backup" This must be on the location when we invoke query
            if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                // Variant reached through the Tsql overloads. Its steps match the overload above
                // except in the server block, the recovery-mode types and the undo-file types,
                // noted where they occur.
                if (config.StorageType == StorageDevice.Disk || 
                    config.StorageType == StorageDevice.Cloud ||
                    config.StorageType == StorageDevice.Azure) {
                    builder.Arguments.Add(CliOption.BackupLocation, config.BackupFilename);
                } else if (config.StorageType == StorageDevice.Tape) {
                    StorageDeviceProvider sdp = config.StorageProvider;
                    if (sdp == StorageDeviceProvider.TSM) {
                        builder.Arguments.Add(CliOption.BackupLocation, CliOption.Tsm);
                    }
                }
            }

            // Server
            if (generator.AllowExtendedServerNames || !String.IsNullOrEmpty(config.HostName))
            {
				// InstanceName
                // InstanceName for versions > 3.5
				if (generator.AllowExtendedServerNames)
				{
                    // Unlike the overload above, neither branch writes a Server argument here;
                    // only the instance-with-port value is added. Example: PortNo 1433 with no
                    // instance gives InstanceName ",1433".
                    var serverName = new SqlServerName(SqlServerHelper.ResolveNetworkName(config.SqlServerName) );
					if (config.PortNo != 0)
					{
						if (string.IsNullOrEmpty(config.InstanceName) || (config.InstanceName.Split(new char[] { ',' }).Length <= 1))
						{
                            builder.Arguments.Add ( CliOption.InstanceName , $"{config.InstanceName},{config.PortNo}" );
						}
						else
						{
                            builder.Arguments.Add ( CliOption.InstanceName , $"{config.InstanceName}");
						}
					}
					else
					{
                        if ( serverName.Port != 0 || !string.IsNullOrEmpty ( serverName.InstanceName ) ) {
                            // Same nested rule as above: a port 1500 gives ",1500", a numeric
                            // instance "1500" gives ",1500", and "INST" gives "inst".
                            var port = serverName.Port == 0 ? int.TryParse ( serverName.InstanceName, out int portB ) ? string.Format ( ",{0}", serverName.InstanceName ) : serverName.InstanceName.ToLower () : string.Format ( ",{0}", serverName.Port );
                            builder.Arguments.Add ( CliOption.InstanceName , port );
                        }
					}
				}
                else if (config.HostName.Contains(','))
                {
                    // Only the part after the first comma of HostName is written, as ",port". The
                    // host part, and a HostName with no comma, produce nothing here.
                    builder.Arguments.Add(CliOption.InstanceName, "," + config.HostName.Split(new char[] { ',' })[1].ToLower().Trim());
                }
            }

            // BackupType
            if (config.OperationType == OperationType.Backup && config.BackupType != BackupType.None)
            {
                // Backup type, destination type, file lists and encryption follow the same mapping
                // as the overload above.
                switch (config.BackupType)
                {
                    case BackupType.Full:
                        builder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Full[0]);
                        break;
                    case BackupType.Differential:
                        builder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Diff[0]);
                        break;
                    case BackupType.Log:
                        builder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Log[0]);
                        break;
                    case BackupType.File:
                        builder.Arguments.Add(CliOption.BackupType, CliOption.BackupType_File[0]);
                        break;
                }
            }

            // BackupDestinationType
            if (config.OperationType == OperationType.Backup)
            {
                switch (config.BackupDestinationType)
                {
                    case BackupDestinationType.FilesystemSingle:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Single[0]);
                        break;
                    case BackupDestinationType.Cloud:
                            builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Cloud[0]);
                            break;
                    case BackupDestinationType.FilesystemStriped:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Striped[0]);
                        break;
                    case BackupDestinationType.FilesystemMirrored:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Mirrored[0]);
                        break;
                    case BackupDestinationType.Tsm:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Tsm[0]);
                        break;
                    case BackupDestinationType.FilesystemDataDomain:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_DataDomain[0]);
                        break;
                    case BackupDestinationType.AzureBlob:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_Azure[0]);
                        break;
                    case BackupDestinationType.TSMStriped:
                        builder.Arguments.Add(CliOption.BackupDestinationType, CliOption.BackupDestinationType_TsmStriped[0]);
                        break;
                }
            }

            //These properties are specific to File Backups and Restores
            if (config.OperationType == OperationType.Backup)
            {
                if (config.BackupType == BackupType.File)
                {
                    foreach (DatabaseFile file in config.DatabaseFiles)
                    {
                        builder.Arguments.Add ( CliOption.DatabaseFilename , file.LogicalFilename );
                    }
                }
            }
            else if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore || config.OperationType == OperationType.VirtualDatabase)
            {
                foreach (DatabaseFile file in config.DatabaseFiles)
                {
                    builder.Arguments.Add ( CliOption.Move , file.LogicalFilename , file.MovePhysicalFilename );
                }
            }

            if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                builder.Arguments.Add(CliOption.DatabaseName, config.DatabaseName);
            }

            // EncryptedBackupPassword - hide encryption keys with encryptors
            if (!string.IsNullOrEmpty(config.EncryptionPrivateKey))
            {
                // Password encryption is the same as above: the backup or restore helper, with the
                // FIPS flag.
                switch (config.OperationType)
                {
                    case OperationType.Backup:
                        builder.Arguments.Add(CliOption.EncryptedBackupPassword,
                                              EncryptionHelper.EncryptBackupPassword( config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired ));
                        break;
                    case OperationType.Restore:
                    case OperationType.Verify:
                    case OperationType.InstantRestore:
                    case OperationType.VirtualDatabase:
                        builder.Arguments.Add(CliOption.EncryptedRestorePassword,
                                              EncryptionHelper.EncryptRestorePassword(config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
                        break;
                }
            }

            //EncryptionType
            if (config.OperationType == OperationType.Backup && config.EncryptionType != EncryptionType.None)
            {
                // Same version-dependent algorithm choice as above. Where PreLeda and FIPS support
                // are both present, every AES choice becomes AES_FIPS.
                switch (config.EncryptionType)
                {
                    case EncryptionType.AES_128_CAPI:
                        if (SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                        }
                        break;
                    case EncryptionType.RC2_40_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_RC2[0]);
                        break;
                    case EncryptionType.DES_56_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_DES[0]);
                        break;
                    case EncryptionType.TripleDES_CAPI:
                        builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_TripleDES[0]);
                        break;
                    case EncryptionType.AES_128_CAPI_ATLAS:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                        }
                        break;
                    case EncryptionType.AES_128_SAFE:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128[0]);
                        }
                        break;
                    case EncryptionType.AES_256_SAFE:
					case EncryptionType.AES_256_CAPI:
                        if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.PreLedaCompressionEncryption , generator.CliVersion ) ) {
                            if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.FIPSCompliantEncryption , generator.CliVersion ) ) {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_AES_FIPS[0] );
                            } else {
                                builder.Arguments.Add ( CliOption.EncryptionType , CliOption.EncryptionType_Rijndael[0] );
                            }
                        } else {
                            builder.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_256[0]);
                        }
                        break;
                }

                //EncryptionOptionType
                //EncryptionOptionName
                if (config.EncryptionOptionType != EncryptionOptionType.None)
                {
                    if (config.EncryptionOptionType == EncryptionOptionType.ServerAsymmetricKey)
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionType , CliOption.EncryptionOptionTypeServerAsymmetricKey[0] );
                    }
                    else
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionType , CliOption.EncryptionOptionTypeServerCertificate[0] );
                    }

                    if (!string.IsNullOrEmpty(config.EncryptionOptionName))
                    {
                        builder.Arguments.Add ( CliOption.EncryptionOptionName , config.EncryptionOptionName );
                    }
                }
            }

			// IncludeLogins
            // IncludeLogins are allowed on the command line when it pertains to 
			// backups, restores and instant restores only
			if (config.IncludeLogins)
			{
				if (config.OperationType == OperationType.Backup || 
                    config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)

                {
					builder.Arguments.Add(CliOption.IncludeLogins);
				}
			}

			// ReportTLog
			if (config.ReportTLog)
			{
				builder.Arguments.Add(CliOption.ReportTLog);
			}

			// MailTo
			if (config.MailTo.Count > 0)
			{
				builder. Arguments.Add(CliOption.MailTo,config.MailTo.ToArray());
			}

            // Same thread-count rule as above: feature support allows any positive count, and
            // older versions allow only unstriped backups.
            if (config is IVirtualDeviceConfig) {
                if ( SQLsafeVersion.IsFeatureSupported ( ProductFeature.VdiFilterBackupEngine , generator.CliVersion ) ) {
				    if (((IVirtualDeviceConfig) config).NumberOfVirtualDevices > 0)
				    {
                        builder.Arguments.Add ( CliOption.Threads , ( ( IVirtualDeviceConfig ) config ).NumberOfVirtualDevices.ToString () );
				    }
                } else {
                    if ( config is BackupOperationConfig && config.StripedBackupFiles.Count == 0 &&
                                                           ( ( BackupOperationConfig ) config ).NumberOfVirtualDevices > 0 ) {
                        builder.Arguments.Add ( CliOption.Threads , ( ( IVirtualDeviceConfig ) config ).NumberOfVirtualDevices.ToString () );
                    }
                }
            }

			// WITH FILE - applies to restore operations and log backups
            if (config.OperationType == OperationType.Restore || 
                (config.OperationType == OperationType.Backup 
                    && config.BackupType == BackupType.Log))
            {
                // In this variant only restores and log backups get a recovery mode;
                // VirtualDatabase operations do not.
                if (config.RecoveryMode != RecoveryMode.None) {
                    switch (config.RecoveryMode) {
                        case RecoveryMode.NoRecovery:
                            builder.Arguments.Add ( CliOption.RecoveryMode , CliOption.RecoveryMode_NoRecovery[0] );
                            break;
                        case RecoveryMode.Standby:
                            builder.Arguments.Add ( CliOption.RecoveryMode , CliOption.RecoveryMode_Standby[0] );
                            break;
                    }
                }
            }

			// SecurityModel
			if (config.SecurityModel == SecurityModel.User && !String.IsNullOrEmpty(config.SqlServerUsername))
			{
				builder.Arguments.Add (CliOption.SecurityModel, CliOption.SecurityModel_User[0] );
                builder.Arguments.Add ( CliOption.SqlUsername , config.SqlServerUsername );
				//Encrypt Password 
                builder.Arguments.Add ( CliOption.EncryptedSqlPassword , EncryptionHelper.EncryptSqlPassword ( config.SqlServerPassword, config.InternalFipsEncryptionRequired ) );
			}

			// SendStatus
			if (!config.SendStatus)
			{
				builder.Arguments.Add (CliOption.NoStatus);
			}

			// Checksum
			if (config.OperationType == OperationType.Backup && config.SqlChecksum)
			{
				builder.Arguments.Add (CliOption.Checksum);
			}

			// ContinueAfterError
			if (config.SqlContinueAfterError)
			{
				builder.Arguments.Add (CliOption.ContinueAfterError);
			}

			// ReadWriteFileGroups
			if (config.OperationType == OperationType.Backup && config.SqlReadWriteFilegroups)
			{
				builder.Arguments.Add (CliOption.ReadWriteFileGroups);
			}

			{
				#region InstanceName

				// InstanceName for versions < 3.5
				if (!generator.AllowExtendedServerNames &&
					!String.IsNullOrEmpty(config.InstanceName))
				{
					// Without extended names a numeric instance becomes ",value" and a named one
					// is lowercased. This is the only instance argument in that case unless
					// HostName contained a comma.
					builder.Arguments.Add (CliOption.InstanceName, !int.TryParse ( config.InstanceName, out var portB ) ? config.InstanceName.ToLower () : "," + config.InstanceName.ToLower ());
				}

				#endregion

				#region TSM

				// Same TSM handling as above, including lowercasing and the striped low-level
				// replacement.
				if ((config.StorageType == StorageDevice.Tape ) &&
				    (config.StorageProvider == StorageDeviceProvider.TSM))
				{
					TryAddTsmStringOption(config,
						CliOption.TsmClientOwnerName, TSMOption.ClientNode,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmClientOwnerPassword, TSMOption.ClientOwnerPassword,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmConfigFile, TSMOption.ConfigFile,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmFileSpace, TSMOption.Filespace,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmHighLevel, TSMOption.HighLevel,
						builder, true, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmId, TSMOption.Id,
						builder, true, generator.CliVersion);

				    if (config.BackupDestinationType == BackupDestinationType.TSMStriped ||
				        (config.StorageType == StorageDevice.Tape && config.OperationType == OperationType.Restore && config.TsmStripedLowLevels != null && config.TsmStripedLowLevels.Count > 0)) {
				        foreach (var lowLevel in config.TsmStripedLowLevels) {
				            builder.Arguments.Add ( CliOption.TsmLowLevel , lowLevel );
				        }
				    } else {
                        TryAddTsmStringOption(config,
							CliOption.TsmLowLevel, TSMOption.LowLevel,
							builder, true, generator.CliVersion);
				    }

				    TryAddTsmBoolOption(config,
						CliOption.TsmIncludeInactive, TSMOption.IncludeInactive,
						builder);

					TryAddTsmStringOption(config,
						CliOption.TsmTcpServerAddress, TSMOption.TcpServerAddress,
						builder, false, generator.CliVersion);

					TryAddTsmStringOption(config,
						CliOption.TsmTcpPort, TSMOption.TcpPort,
						builder, false, generator.CliVersion);

				    if ( ! ( config is RestoreOperationConfig ) ) {
				        TryAddTsmStringOption ( config ,
				            CliOption.TsmManagementClass , TSMOption.ManagementClass ,
				            builder , false , generator.CliVersion );
				    }
				}

				#endregion

                #region Striping

				// Null or empty stripe names are skipped, as above.
				config.StripedBackupFiles.ForEach(filename =>
				{
				    if (!String.IsNullOrEmpty(filename))
				    {
				        builder.Arguments.Add ( CliOption.BackupFile , filename );
				    }
				});
        
                #endregion

                // In this variant the undo file is written only for Restore; VDB operations get
                // none.
                if (config.OperationType == OperationType.Restore)
                {
					// undo file for standby mode
					if (config.RecoveryMode == RecoveryMode.Standby && !String.IsNullOrEmpty(config.UndoFilename))
			        {
			            builder.Arguments.Add ( CliOption.UndoFile , config.UndoFilename );
			        }
                }

				// windows credentials
				if (!String.IsNullOrEmpty(config.WindowsUsername))
				{
				    // The Windows username is lowercased, and the encrypted password argument is
				    // always paired with it, empty when no password is set.
				    builder.Arguments.Add ( CliOption.WindowsUsername , config.WindowsUsername.ToLower () );
				    builder.Arguments.Add ( CliOption.EncryptedWindowsPassword , !String.IsNullOrEmpty ( config.WindowsPassword ) ? EncryptionHelper.EncryptWindowsPassword ( config.WindowsPassword , config.InternalFipsEncryptionRequired ) : String.Empty );
				}

				// policy guid
				if (!Guid.Empty.Equals(config.PolicyGuid))
				{
				    builder.Arguments.Add ( CliOption.Policy , config.PolicyGuid.ToString () );
				}

				// more WITHs ...
				if (!config.IsVirtualDatabaseOperation )
				{
					// Backup File Type
                    builder.Arguments.Add ( CliOption.BackupFileType , ( ( int ) config.BackupFileType ).ToString () );
				}

				// CDC Keep
				if (config.KeepCdc)
				{
				    // Only reached when KeepCdc is true, so the value is "1".
				    builder.Arguments.Add ( CliOption.KeepCDC , Convert.ToInt32 ( config.KeepCdc ).ToString () );
				}
			}
        }

        /// <summary>
        /// Second stage of script geneneration which allows user to customize various settings specific to any type of backup operation.
        /// </summary>
        /// <param name="config">BackupOperationConfig used to configure the base commandline.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <param name="generator">Instance of the ScriptGenerator used for accessing things like CliVersion and etc.</param>
        internal static void BuildCommandLine(BackupOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator)
        {
            // USE THE DESCRIPTION FIELD TO IDENTIFY THE IP, IF WE ARE CREATING JOBS FROM UI
			if (!String.IsNullOrEmpty(config.BackupSetDescription))
			{
				// Backup-specific stage. These options are written first and the shared
				// OperationConfig stage is called at the end, so backup options come before the
				// common ones in the output.
				builder.Arguments.Add (CliOption.BackupDescription, config.BackupSetDescription);
			}

            // USE THE BACKUPNAME TO IDENTIFY THE POLICY NAME, IF THIS BACKUP OPERATION WAS INITIATE BY USER VIA UI   
			if (!String.IsNullOrEmpty(config.BackupSetName))
			{
				// The set name is written only when it is non-empty.
				builder.Arguments.Add (CliOption.BackupName, config.BackupSetName);
			}

			// BackupLogNoTruncate
			if (config.BackupLogNoTruncate)
			{
				// A flag with no value.
				builder.Arguments.Add (CliOption.NoTruncate);
			}

			// DeleteOldFiles
			if (config.DeleteOldArchives)
			{
				// Scalar and timeframe are joined with no separator. For example, scalar 2 and a
				// timeframe that formats as "W" give "2W".
				builder.Arguments.Add (CliOption.Delete, string.Format(@"{0}{1}", config.DeleteArchiveScalar, config.DeleteArchiveTimeframe));
			}

            // Added for a specific issue in Backup Jobs, we are automatically appending this argument for old backup jobs that are running for SQLsafe versions less than 6.3.x
            // Current jobs and future jobs will not contain this argument because that issue was fixed in SQLsafe version 6.2.0 & later releases.
            if (config != null && config.AddUtcDate) {
				// Only reached when AddUtcDate is true, so Convert.ToInt32 always yields "1".
				builder.Arguments.Add (CliOption.AddUtcDate, Convert.ToInt32(config.AddUtcDate).ToString());
			}

			// DeleteOldMirrors
			if (config.DeleteOldMirrors)
			{
				// Same joined format as the archive deletion, using the mirror scalar and
				// timeframe.
				builder.Arguments.Add (CliOption.DeleteMirror, String.Format(@"{0}{1}", config.DeleteMirrorScalar, config.DeleteMirrorTimeframe));
			}

			// FailOnMirrorError
			if (config.FailOnMirrorError)
			{
				builder.Arguments.Add (CliOption.FailOnMirrorError);
			}

			// InitBackupArchive
			if (config.InitBackupArchive)
			{
				// InitBackupArchive is written as the Overwrite flag.
				builder.Arguments.Add (CliOption.Overwrite);
			}

			// MirrorFiles
			config.MirrorBackupFiles.ForEach(filename =>
			{
				// One MirrorFile argument per non-empty name, in list order. MirrorBackupFiles
				// must be non-null. RemoveUnsupportedArguments drops these when Mirroring isn't
				// supported.
				if (!String.IsNullOrEmpty(filename))
				{
					builder.Arguments.Add (CliOption.MirrorFile, filename);
				}
			});

			// VerifyBackup
			if (config.VerifyBackup)
			{
				// A flag with no value, written only when VerifyBackup is true.
				builder.Arguments.Add (CliOption.Verify);
			}

			// CompressionLevel
			switch (config.CompressionLevel)
			{
				// Each case pair maps an older and a newer enum name to the same CLI value, so NRV
				// and LEVEL1 both write the first entry of CompressionLevel_1.
				case CompressionLevel.None:
					// Use this value when argument is "-CompressionLevel 0"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_0[0]);
					break;
				case CompressionLevel.NRV:
				case CompressionLevel.LEVEL1:
					// Use this value when argument is "-CompressionLevel 1"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_1[0]);
					break;
				case CompressionLevel.ZlibFast:
				case CompressionLevel.LEVEL2:
					// Use this value when argument is "-CompressionLevel 2"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_2[0]);
					break;
				case CompressionLevel.ZlibSmall:
				case CompressionLevel.LEVEL3:
					// Use this value when argument is "-CompressionLevel 3"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_3[0]);
					break;
				case CompressionLevel.Bzip2:
				case CompressionLevel.LEVEL4:
					// Use this value when argument is "-CompressionLevel 4"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_4[0]);
					break;
				case CompressionLevel.AdaptiveNRVSpeed:
				case CompressionLevel.DEFAULT:
					// Use this value when argument is "-CompressionLevel -1"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0]);
					break;
				case CompressionLevel.AdaptiveNRVSize:
				case CompressionLevel.AdaptivePIDSize:
					// Use this value when argument is "-CompressionLevel -2"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISize[0]);
					break;
				//// SQLsafe 2.0
				case CompressionLevel.CompressBackup:
					// CompressBackup writes the same adaptive-speed value as AdaptiveNRVSpeed and
					// DEFAULT.
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0] );
					break;
				default:
					// A defined member not listed above is split into two values: the bits above 8
					// and the low four bits. For example, value 0x0203 gives "2" and "3". Values
					// that aren't defined members write nothing.
					if (Enum.IsDefined(typeof(CompressionLevel), config.CompressionLevel))
					{
						builder.Arguments.Add (CliOption.CompressionLevel, ((int) config.CompressionLevel >> 8).ToString(), ((int) config.CompressionLevel & 0x0f).ToString());
					}
					break;
			}

			// SqlCopyOnlyBackup
			if (config.SqlCopyOnlyBackup)
			{
				// A flag with no value, written only when SqlCopyOnlyBackup is true.
				builder.Arguments.Add (CliOption.CopyOnly);
			}

			// CrossBladeEnabled
            // The engine default is CrossBlade is enabled.  For full and differential backups, we give you the ability to turn this off, but there is no desire to give you this
            // power for log backups or .sbw backups.
            if (config.CrossBladeEnabled) {
                // The VDB argument is written whenever cross blade is disabled, and also when it
                // is enabled for .bak files. The only case that omits it is cross blade enabled
                // with a file type other than Bak.
                if ( config.BackupFileType == BackupFileType.Bak ) {
                    builder.Arguments.Add ( CliOption.VDB , CliOption.VDB_Args[0] );
                }
            } else {
                builder.Arguments.Add ( CliOption.VDB , CliOption.VDB_Args[0] );
            }
            
            // VdiMaxTransferSize - backup only
            if ( config.DatabaseName == CliOption.DatabaseKeyword_AllUser || config.DatabaseName == CliOption.DatabaseKeyword_AllSystem ||config.DatabaseName == CliOption.DatabaseKeyword_All ) {
                //For All User, All System, and All Backups always use MaxTransferSize regardless of CrossBlade setting.
                if ( config.CompressionLevel != CompressionLevel.None ) {
                    // For the all-databases keywords, any compression level other than None adds
                    // MaxTransferSize, whatever the cross-blade setting.
                    builder.Arguments.Add ( CliOption.MaxTransferSize , string.Format ( "{0}" , config.VdiMaxTransferSize ) );
                }
            } else {
                // For all other backup operations, only use MaxTransferSize for compressed .bak backups with TDE enabled
                if ( config.BackupFileType == BackupFileType.Bak && config.CompressionLevel != CompressionLevel.None && IsTdeEnabled ( config , builder ) ) {
                    // The conditions short-circuit from left to right. IsTdeEnabled opens a SQL
                    // Server connection and may set config.IsTDEEnabled, so it runs only for
                    // compressed .bak backups. It reads database names from the action argument
                    // that GetScript added before this stage.
                    builder.Arguments.Add ( CliOption.MaxTransferSize , string.Format ( "{0}" , config.VdiMaxTransferSize ) );
                }
            }


            //Retry Settings
		    if ( !config.IoRetrySettings.Equals ( IoErrorRetrySettings.Default ) ) {
		            // Written only when the settings differ from IoErrorRetrySettings.Default.
		            // Total seconds become whole minutes through integer division, so 150 seconds
		            // is written as "2" and 59 seconds as "0".
		            string[] retrySettingArgs = new[] {
		                config.IoRetrySettings.RetryInterval.ToString(),
		                config.IoRetrySettings.RetrySeconds.ToString(),
		                Convert.ToString(config.IoRetrySettings.TotalRetrySeconds/60)
		            };
		        builder.Arguments.Add ( CliOption.RetryWrites , retrySettingArgs );
		    }

            //---------------------------Cloud related arguments--------------------------------//
		    if ( config.BackupDestinationType == BackupDestinationType.Cloud ) {
		        // Cloud access and secret keys go through QuickEncrypt and are never written in
		        // clear text. CloudConfig must be non-null for cloud destinations, because this
		        // overload doesn't check it.
		        builder.Arguments.Add ( CliOption.CloudBucketName , config.CloudConfig.BucketName );
		        builder.Arguments.Add ( CliOption.CloudAccessKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.AccessKey ) );
		        builder.Arguments.Add ( CliOption.CloudSecretKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.SecretKey ) );
                builder.Arguments.Add ( CliOption.CloudRegion , config.CloudConfig.RegionEndpointName );
                if (string.IsNullOrEmpty(config.CloudConfig.StorageClass)) {
                    // When no storage class is set, the value written is the text 'Standard' with
                    // its single quotes included.
                    builder.Arguments.Add(CliOption.CloudStorageClass, Convert.ToString("'Standard'"));
                } else {
                    builder.Arguments.Add(CliOption.CloudStorageClass, Convert.ToString(config.CloudConfig.StorageClass));
                }
		        builder.Arguments.Add ( CliOption.CloudFileSize , config.CloudConfig.FileSize.ToString () );
		        builder.Arguments.Add ( CliOption.PartSize , config.CloudConfig.PartSizeText.ToString () );

            }
          //-------------------------------------Azure Related Arguments------------------------------//
            if(config.BackupDestinationType == BackupDestinationType.AzureBlob) {
                // Azure always gets the container and part size. With a non-blank auth type other
                // than SAS, the account name and QuickEncrypt-ed key are added, plus the sector
                // type unless it is "Public". With SAS, the auth type and encrypted token are
                // added. A blank auth type adds nothing more.
                builder.Arguments.Add(CliOption.AzureContainerName, config.AzureConfig.ContainerName);
                builder.Arguments.Add(CliOption.PartSize, config.AzureConfig.PartSizeText.ToString());
                if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && !string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureFileName, config.AzureConfig.FileName);
                    builder.Arguments.Add(CliOption.AzureStorageAccountName, config.AzureConfig.StorageAccount);
                    builder.Arguments.Add(CliOption.AzureAccessKey, EncryptionHelper.QuickEncrypt(config.AzureConfig.AccessKey));
                    if (!string.IsNullOrWhiteSpace(config.AzureConfig.SectorType) && !string.Equals(config.AzureConfig.SectorType, "Public", StringComparison.OrdinalIgnoreCase)) {
                        builder.Arguments.Add(CliOption.AzureSectorType, config.AzureConfig.SectorType);
                    }
                } else if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureFileName, config.AzureConfig.FileName);
                    builder.Arguments.Add(CliOption.AzureAuthType, config.AzureConfig.AuthType);
                    builder.Arguments.Add(CliOption.AzureSasToken, EncryptionHelper.QuickEncrypt(config.AzureConfig.SasToken));
                }
            }
            // QuitJobPreJobFail is written only together with a pre-command, never on its own.
            if ( config.BeforebackupCmdRun ) {
                builder.Arguments.Add ( CliOption.PreCommandRun );
                if ( !String.IsNullOrEmpty ( config.PreBackupDestination ) ) {
                    builder.Arguments.Add ( CliOption.PreBackupDestination , config.PreBackupDestination );
                }
                if ( config.QuitJobIfFail ) {
                    builder.Arguments.Add ( CliOption.QuitJobPreJobFail );
                }
            }
            // The post-command destination is written only when set.
            if ( config.AfterbackupCmdRun ) {
                builder.Arguments.Add ( CliOption.PostCommandRun );
                if ( !String.IsNullOrEmpty ( config.PostBackupDestination ) ) {
                    builder.Arguments.Add ( CliOption.PostBackupDestination , config.PostBackupDestination );
                }
            }

            // The cast selects the shared OperationConfig stage, so its arguments follow all the
            // backup-specific ones.
            BuildCommandLine((OperationConfig) config, builder, generator);
        }

        /// <summary>
        /// Second stage of script geneneration which allows user to customize various settings specific to any type of backup operation.
        /// </summary>
        /// <param name="config">BackupOperationConfig used to configure the base commandline.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <param name="generator">Instance of the ScriptGenerator used for accessing things like CliVersion and etc.</param>
        internal static void BuildCommandLine(BackupOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
            // USE THE DESCRIPTION FIELD TO IDENTIFY THE IP, IF WE ARE CREATING JOBS FROM UI
			if (!String.IsNullOrEmpty(config.BackupSetDescription))
			{
				// Tsql variant of the backup stage. It matches the overload above except for the
				// 'Standard' text, the order of the Azure SAS arguments, and the final hand-off to
				// the Tsql OperationConfig variant.
				builder.Arguments.Add (CliOption.BackupDescription, config.BackupSetDescription);
			}

            // USE THE BACKUPNAME TO IDENTIFY THE POLICY NAME, IF THIS BACKUP OPERATION WAS INITIATE BY USER VIA UI   
			if (!String.IsNullOrEmpty(config.BackupSetName))
			{
				builder.Arguments.Add (CliOption.BackupName, config.BackupSetName);
			}

			// BackupLogNoTruncate
			if (config.BackupLogNoTruncate)
			{
				builder.Arguments.Add (CliOption.NoTruncate);
			}

			// DeleteOldFiles
			if (config.DeleteOldArchives)
			{
				builder.Arguments.Add (CliOption.Delete, string.Format(@"{0}{1}", config.DeleteArchiveScalar, config.DeleteArchiveTimeframe));
			}

            // Added for a specific issue in Backup Jobs, we are automatically appending this argument for old backup jobs that are running for SQLsafe versions less than 6.3.x
            // Current jobs and future jobs will not contain this argument because that issue was fixed in SQLsafe version 6.2.0 & later releases.
            if (config != null && config.AddUtcDate) {
				builder.Arguments.Add (CliOption.AddUtcDate, Convert.ToInt32(config.AddUtcDate).ToString());
			}

			// DeleteOldMirrors
			if (config.DeleteOldMirrors)
			{
				builder.Arguments.Add (CliOption.DeleteMirror, String.Format(@"{0}{1}", config.DeleteMirrorScalar, config.DeleteMirrorTimeframe));
			}

			// FailOnMirrorError
			if (config.FailOnMirrorError)
			{
				builder.Arguments.Add (CliOption.FailOnMirrorError);
			}

			// InitBackupArchive
			if (config.InitBackupArchive)
			{
				builder.Arguments.Add (CliOption.Overwrite);
			}

			// MirrorFiles
			config.MirrorBackupFiles.ForEach(filename =>
			{
				if (!String.IsNullOrEmpty(filename))
				{
					builder.Arguments.Add (CliOption.MirrorFile, filename);
				}
			});

			// VerifyBackup
			if (config.VerifyBackup)
			{
				builder.Arguments.Add (CliOption.Verify);
			}

			// CompressionLevel
			switch (config.CompressionLevel)
			{
				// Same compression mapping as above: paired enum names share one CLI value.
				case CompressionLevel.None:
					// Use this value when argument is "-CompressionLevel 0"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_0[0]);
					break;
				case CompressionLevel.NRV:
				case CompressionLevel.LEVEL1:
					// Use this value when argument is "-CompressionLevel 1"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_1[0]);
					break;
				case CompressionLevel.ZlibFast:
				case CompressionLevel.LEVEL2:
					// Use this value when argument is "-CompressionLevel 2"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_2[0]);
					break;
				case CompressionLevel.ZlibSmall:
				case CompressionLevel.LEVEL3:
					// Use this value when argument is "-CompressionLevel 3"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_3[0]);
					break;
				case CompressionLevel.Bzip2:
				case CompressionLevel.LEVEL4:
					// Use this value when argument is "-CompressionLevel 4"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_4[0]);
					break;
				case CompressionLevel.AdaptiveNRVSpeed:
				case CompressionLevel.DEFAULT:
					// Use this value when argument is "-CompressionLevel -1"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0]);
					break;
				case CompressionLevel.AdaptiveNRVSize:
				case CompressionLevel.AdaptivePIDSize:
					// Use this value when argument is "-CompressionLevel -2"
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISize[0]);
					break;
				//// SQLsafe 2.0
				case CompressionLevel.CompressBackup:
					builder.Arguments.Add (CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0]);
					break;
				default:
					if (Enum.IsDefined(typeof(CompressionLevel), config.CompressionLevel))
					{
						// Same split as above: 0x0203 gives "2" and "3", and undefined values
						// write nothing.
						builder.Arguments.Add (CliOption.CompressionLevel, ((int) config.CompressionLevel >> 8).ToString(), ((int) config.CompressionLevel & 0x0f).ToString());
					}
					break;
			}

			// SqlCopyOnlyBackup
			if (config.SqlCopyOnlyBackup)
			{
				builder.Arguments.Add (CliOption.CopyOnly);
			}

			// CrossBladeEnabled
            // The engine default is CrossBlade is enabled.  For full and differential backups, we give you the ability to turn this off, but there is no desire to give you this
            // power for log backups or .sbw backups.
            if ( config.CrossBladeEnabled ) {
                if ( config.BackupFileType == BackupFileType.Bak ) {
                    // Same rule as above: only cross blade enabled with a non-Bak file type leaves
                    // VDB out.
                    builder.Arguments.Add ( CliOption.VDB, CliOption.VDB_Args[0] );
                }
            } else {
                builder.Arguments.Add ( CliOption.VDB, CliOption.VDB_Args[0] );
            }

            // VdiMaxTransferSize - backup only
            if (config.DatabaseName == CliOption.DatabaseKeyword_AllUser || config.DatabaseName == CliOption.DatabaseKeyword_AllSystem || config.DatabaseName == CliOption.DatabaseKeyword_All) {
                //For All User, All System, and All Backups always use MaxTransferSize regardless of CrossBlade setting.
                if (config.CompressionLevel != CompressionLevel.None) {
                    builder.Arguments.Add ( CliOption.MaxTransferSize , string.Format ( "{0}" , config.VdiMaxTransferSize ) );
                }
            } else {
                // For all other backup operations, only use MaxTransferSize for compressed .bak backups with TDE enabled
                if ( config.BackupFileType == BackupFileType.Bak && config.CompressionLevel != CompressionLevel.None && IsTdeEnabled ( config , builder ) ) {
                    // Same short-circuit as above: the SQL Server query runs only for compressed
                    // .bak backups outside the all-databases keywords.
                    builder.Arguments.Add ( CliOption.MaxTransferSize , string.Format ( "{0}" , config.VdiMaxTransferSize ) );
                }
            }
                

            //Retry Settings
            if (!config.IoRetrySettings.Equals(IoErrorRetrySettings.Default))
            {
                // The minutes value uses integer division, so 150 seconds gives "2".
                string[] retrySettingArgs = new[] {
					config.IoRetrySettings.RetryInterval.ToString(),
					config.IoRetrySettings.RetrySeconds.ToString(), 
					Convert.ToString(config.IoRetrySettings.TotalRetrySeconds/60)
				};
                builder.Arguments.Add ( CliOption.RetryWrites , retrySettingArgs );
            }

            //---------------------------Cloud related arguments--------------------------------//
            if ( config.BackupDestinationType == BackupDestinationType.Cloud ) {
                builder.Arguments.Add ( CliOption.CloudBucketName , config.CloudConfig.BucketName );
                builder.Arguments.Add ( CliOption.CloudAccessKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.AccessKey ) );
                builder.Arguments.Add ( CliOption.CloudSecretKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.SecretKey ) );
                builder.Arguments.Add ( CliOption.CloudRegion , config.CloudConfig.RegionEndpointName );
                if ( string.IsNullOrEmpty ( config.CloudConfig.StorageClass ) ) {
                    // In this variant the default storage class is written as Standard without
                    // quotes.
                    builder.Arguments.Add ( CliOption.CloudStorageClass , "Standard" );
                } else {
                    builder.Arguments.Add ( CliOption.CloudStorageClass , Convert.ToString ( config.CloudConfig.StorageClass ) );
                }
                builder.Arguments.Add ( CliOption.CloudFileSize , config.CloudConfig.FileSize.ToString () );
                builder.Arguments.Add ( CliOption.PartSize , config.CloudConfig.PartSizeText.ToString () );
            }
            //---------------------------Azure related arguments--------------------------------//
            if(config.BackupDestinationType == BackupDestinationType.AzureBlob) {
                builder.Arguments.Add(CliOption.AzureContainerName, config.AzureConfig.ContainerName);
                builder.Arguments.Add(CliOption.PartSize, config.AzureConfig.PartSizeText.ToString());
                if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && !string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureFileName, config.AzureConfig.FileName);
                    builder.Arguments.Add(CliOption.AzureStorageAccountName, config.AzureConfig.StorageAccount);
                    builder.Arguments.Add(CliOption.AzureAccessKey, EncryptionHelper.QuickEncrypt(config.AzureConfig.AccessKey));
                    if (!string.IsNullOrWhiteSpace(config.AzureConfig.SectorType) && !string.Equals(config.AzureConfig.SectorType, "Public", StringComparison.OrdinalIgnoreCase)) {
                        builder.Arguments.Add(CliOption.AzureSectorType, config.AzureConfig.SectorType);
                    }
                } else if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureFileName, config.AzureConfig.FileName);
                    // With SAS, the token comes before the auth type here. Each is still its own
                    // argument.
                    builder.Arguments.Add(CliOption.AzureSasToken, EncryptionHelper.QuickEncrypt(config.AzureConfig.SasToken));
                    builder.Arguments.Add(CliOption.AzureAuthType, config.AzureConfig.AuthType);
                }
            }
            if ( config.BeforebackupCmdRun ) {
                builder.Arguments.Add ( CliOption.PreCommandRun );
                if (!String.IsNullOrEmpty(config.PreBackupDestination)) {
                    builder.Arguments.Add(CliOption.PreBackupDestination, config.PreBackupDestination);
                }
                if (config.QuitJobIfFail) {
                    builder.Arguments.Add(CliOption.QuitJobPreJobFail);
                }
            }
            if ( config.AfterbackupCmdRun ) {
                builder.Arguments.Add ( CliOption.PostCommandRun );
                if ( !String.IsNullOrEmpty ( config.PostBackupDestination ) ) {
                    builder.Arguments.Add(CliOption.PostBackupDestination, config.PostBackupDestination);
                }
            }

            // Passes the flag on, so the shared stage used is the variant without a Server
            // argument.
            BuildCommandLine((OperationConfig) config, builder, generator, Tsql);
        }

        /// <summary>
        /// Second stage of script generation which allows user to customize various settings specific to any type of restore operation.
        /// </summary>
        /// <param name="config">RestoreOperationConfig used to configure the base commandline.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <param name="generator">Instance of the ScriptGenerator used for accessing things like CliVersion and etc.</param>
        private static void BuildCommandLine(CommonRestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator)
        {
            // BackupSet
            if (config.BackupSetIndex > 1)
            {
                // BackupSet is written only for an index above 1, so an index of 0 or 1 writes
                // nothing.
                builder.Arguments.Add (CliOption.BackupSet, config.BackupSetIndex.ToString());
            }

            // Hands off to the shared OperationConfig stage after the backup-set option.
            BuildCommandLine((OperationConfig) config, builder, generator);
        }

        /// <summary>
        /// Second stage of script generation which allows user to customize various settings specific to any type of restore operation.
        /// </summary>
        /// <param name="config">RestoreOperationConfig used to configure the base commandline.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <param name="generator">Instance of the ScriptGenerator used for accessing things like CliVersion and etc.</param>
        /// <param name="Tsql"> Check whether to appent the Script generated is T-sql</param>
        private static void BuildCommandLine(CommonRestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
            // BackupSet
            if (config.BackupSetIndex > 1)
            {
                // Same rule as above: only an index above 1 writes BackupSet.
                builder.Arguments.Add (CliOption.BackupSet, config.BackupSetIndex.ToString());
            }

            // Always passes true, so the Tsql variant of the shared stage runs.
            BuildCommandLine((OperationConfig) config, builder, generator, true);
        }

        internal static void BuildCommandLine(RestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator)
        {
            // DisconnectBeforeRestore
            if (config.DisconnectBeforeRestore)
            {
                // Restore-side stage: restore options first, then BackupSet through the
                // CommonRestoreOperationConfig stage, then the shared stage. LoadDelay, handled
                // next, is written only for log-ship or restore-policy restores with a positive
                // delay.
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    builder.Arguments.Add (CliOption.DisconnectUsers);
                }
            }

			// LoadDelay
			if (config.LoadDelay > 0 && config.OperationType == OperationType.Restore)
			{
				// check for log shipping restore
				if (config.IsLogShippingOperation ||config.IsRestorePolicyOperation)
                    builder.Arguments.Add (CliOption.LoadDelay, config.LoadDelay.ToString());
            }

			// ReplaceIfExists
            if (config.RestoreReplace) {
                // Replace applies to VDB, restore and instant restore. Verify never gets it.
                if ( config.OperationType == OperationType.VirtualDatabase ||
                     config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    builder.Arguments.Add ( CliOption.Replace );
                }
            }
            // StopAt
            if ( config.RestoreStopAt != DateTime.MinValue ) {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore) {
                    // DateTime.ToString() with no format uses the current culture, so the text
                    // written depends on the machine's regional settings.
                    builder.Arguments.Add ( CliOption.StopAt , config.RestoreStopAt.ToString () );
                }
            }

            // StopAtMark
            if ( !String.IsNullOrEmpty ( config.RestoreStopAtMark ) ) {
                if ( config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    // StopAtMark and StopBeforeMark apply only to restore and instant restore, and
                    // both can be written for the same config.
                    builder.Arguments.Add ( CliOption.StopAtMark , config.RestoreStopAtMark );
                }
            }

            // StopBeforeMark
            if ( !String.IsNullOrEmpty ( config.RestoreStopBeforeMark ) ) {
                if ( config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    builder.Arguments.Add ( CliOption.StopBeforeMark , config.RestoreStopBeforeMark );
                }
            }

            // After (for StopAtMark and StopBeforeMark)
            if (
                ( builder.Arguments.Contains ( CliOption.StopAtMark ) ||
                  ( builder.Arguments.Contains ( CliOption.StopBeforeMark ) &&
                    config.RestoreStopMarkAfterDate != DateTime.MinValue ) ) &&
                 ( config.OperationType == OperationType.Restore ||
                   config.OperationType == OperationType.InstantRestore ) ) {

                // This test reads arguments already in the builder, so it must stay after the mark
                // steps. After is written whenever StopAtMark was added, even if the after date is
                // DateTime.MinValue; for StopBeforeMark it needs a set date.
                builder.Arguments.Add(CliOption.After, config.RestoreStopMarkAfterDate.ToString());
            }

			// KeepReplication
            if ( config.KeepReplication ) {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore) {
					// KeepReplication applies only to restore and instant restore.
					builder.Arguments.Add (CliOption.KeepReplication);
				}
			}

            if ( !config.IoRetrySettings.Equals ( IoErrorRetrySettings.Default ) ) {
		            string[] retrySettingArgs = new[] {
		                config.IoRetrySettings.RetryInterval.ToString(),
		                config.IoRetrySettings.RetrySeconds.ToString(),
		                Convert.ToString(config.IoRetrySettings.TotalRetrySeconds/60)
		            };
		        // Reads use the RetryReads token, which RemoveUnsupportedArguments gates
		        // separately from RetryWrites. The minutes value is integer division: 150 seconds
		        // gives "2".
		        builder.Arguments.Add ( CliOption.RetryReads , retrySettingArgs );
		    }

            //---------------------------Cloud related arguments--------------------------------//
		    if ( config.BackupDestinationType == BackupDestinationType.Cloud && config.CloudConfig != null ) {
		        // Unlike the backup stage, cloud restore checks that CloudConfig is non-null and
		        // writes no storage class or part size. Keys go through QuickEncrypt.
		        builder.Arguments.Add ( CliOption.CloudBucketName , config.CloudConfig.BucketName );
		        builder.Arguments.Add ( CliOption.CloudAccessKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.AccessKey ) );
		        builder.Arguments.Add ( CliOption.CloudSecretKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.SecretKey ) );
                builder.Arguments.Add ( CliOption.CloudRegion , config.CloudConfig.RegionEndpointName );
		        builder.Arguments.Add ( CliOption.CloudFileSize , config.CloudConfig.FileSize.ToString () );

                if ( config.DownloadFileFromCloud ) {
                    // bool.ToString() writes "True", and only when the flag is set.
                    builder.Arguments.Add ( CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString () );
                }
                if ( !string.IsNullOrEmpty ( config.TempDownloadLocation ) ) {
                    builder.Arguments.Add ( CliOption.TempDownloadLocation, config.TempDownloadLocation );
                }

		    }

            //----------------------------Azure Related Arguments---------------------------------//
            
            if (config.BackupDestinationType == BackupDestinationType.AzureBlob && config.AzureConfig != null) {
                // The Azure file name comes from config.BackupFilename, not from AzureConfig.
                // Non-SAS auth also writes the auth type here, which the backup stage does not.
                builder.Arguments.Add(CliOption.AzureContainerName, config.AzureConfig.ContainerName);
                builder.Arguments.Add(CliOption.AzureFileName, config.BackupFilename);
                if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && !string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureAuthType, config.AzureConfig.AuthType);
                    builder.Arguments.Add(CliOption.AzureStorageAccountName, config.AzureConfig.StorageAccount);
                    builder.Arguments.Add(CliOption.AzureAccessKey, EncryptionHelper.QuickEncrypt(config.AzureConfig.AccessKey));
                    if (!string.IsNullOrWhiteSpace(config.AzureConfig.SectorType) && !string.Equals(config.AzureConfig.SectorType, "Public", StringComparison.OrdinalIgnoreCase)) {
                        builder.Arguments.Add(CliOption.AzureSectorType, config.AzureConfig.SectorType);
                    }
                    if (config.DownloadFileFromCloud) {
                        builder.Arguments.Add(CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString());
                    }
                    if (!string.IsNullOrEmpty(config.TempDownloadLocation)) {
                        builder.Arguments.Add(CliOption.TempDownloadLocation, config.TempDownloadLocation.ToString());
                    }
                } else if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    // With SAS, the auth type and encrypted token are written, and the download
                    // options are repeated for this branch.
                    builder.Arguments.Add(CliOption.AzureAuthType,config.AzureConfig.AuthType);
                    builder.Arguments.Add(CliOption.AzureSasToken,EncryptionHelper.QuickEncrypt(config.AzureConfig.SasToken));
                    if (config.DownloadFileFromCloud) {
                        builder.Arguments.Add(CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString());
                    }
                    if (!string.IsNullOrEmpty(config.TempDownloadLocation)) {
                        builder.Arguments.Add(CliOption.TempDownloadLocation, config.TempDownloadLocation.ToString());
                    }
                }

            }
            //------------------------------Pre & Post Backup------------------------------
		    if ( config.BeforebackupCmdRun ) {
		        // Pre- and post-command options use the same rules as in the backup stage: the
		        // quit flag is written only with a pre-command.
		        builder.Arguments.Add ( CliOption.PreCommandRun );
		        if ( !String.IsNullOrEmpty ( config.PreBackupDestination ) ) {
		            builder.Arguments.Add ( CliOption.PreBackupDestination , config.PreBackupDestination );
		        }
                if ( config.QuitJobIfFail ) {
                    builder.Arguments.Add ( CliOption.QuitJobPreJobFail );
                }
		    }
		    if ( config.AfterbackupCmdRun ) {
		        builder.Arguments.Add ( CliOption.PostCommandRun );
                if ( !String.IsNullOrEmpty ( config.PostBackupDestination ) ) {
		            builder.Arguments.Add ( CliOption.PostBackupDestination , config.PostBackupDestination );
		        }
		    }

            // Hands off to the CommonRestoreOperationConfig stage, which adds BackupSet and then
            // calls the shared stage.
            BuildCommandLine((CommonRestoreOperationConfig) config, builder, generator);
        }

        /// <summary>
        /// Second stage of script generation which allows user to customize various settings specific to any type of restore operation.
        /// </summary>
        /// <param name="config">RestoreOperationConfig used to configure the base commandline.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <param name="generator">Instance of the ScriptGenerator used for accessing things like CliVersion and etc.</param>
        /// <param name="Tsql"> checks whether to appent the Script generated is T-sql</param>
        internal static void BuildCommandLine(RestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
            // DisconnectBeforeRestore
            if (config.DisconnectBeforeRestore)
            {
                // Tsql variant of the restore stage. Its steps match the overload above; only the
                // final hand-off differs.
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    builder.Arguments.Add (CliOption.DisconnectUsers);
                }
            }

			// LoadDelay
			if (config.LoadDelay > 0 && config.OperationType == OperationType.Restore)
			{
				// check for log shipping restore
				if (config.IsLogShippingOperation ||config.IsRestorePolicyOperation)
                    builder.Arguments.Add (CliOption.LoadDelay, config.LoadDelay.ToString());
            }

			// ReplaceIfExists
            if (config.RestoreReplace) {
                if ( config.OperationType == OperationType.VirtualDatabase ||
                     config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    builder.Arguments.Add ( CliOption.Replace );
                }
            }
            // StopAt
            if ( config.RestoreStopAt != DateTime.MinValue ) {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore) {
                    builder.Arguments.Add ( CliOption.StopAt , config.RestoreStopAt.ToString () );
                }
            }

            // StopAtMark
            if ( !String.IsNullOrEmpty ( config.RestoreStopAtMark ) ) {
                if ( config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    builder.Arguments.Add ( CliOption.StopAtMark , config.RestoreStopAtMark );
                }
            }

            // StopBeforeMark
            if ( !String.IsNullOrEmpty ( config.RestoreStopBeforeMark ) ) {
                if ( config.OperationType == OperationType.Restore ||
                     config.OperationType == OperationType.InstantRestore ) {
                    builder.Arguments.Add ( CliOption.StopBeforeMark , config.RestoreStopBeforeMark );
                }
            }

            // After (for StopAtMark and StopBeforeMark)
            if (
                ( builder.Arguments.Contains ( CliOption.StopAtMark ) ||
                  ( builder.Arguments.Contains ( CliOption.StopBeforeMark ) &&
                    config.RestoreStopMarkAfterDate != DateTime.MinValue ) ) &&
                 ( config.OperationType == OperationType.Restore ||
                   config.OperationType == OperationType.InstantRestore ) ) {
                
                // As above, the builder must already hold the mark arguments when this test runs.
                builder.Arguments.Add(CliOption.After, config.RestoreStopMarkAfterDate.ToString());
            }

			// KeepReplication
            if ( config.KeepReplication ) {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore) {
					builder.Arguments.Add (CliOption.KeepReplication);
				}
			}

            if ( !config.IoRetrySettings.Equals ( IoErrorRetrySettings.Default ) ) {
		            string[] retrySettingArgs = new[] {
		                config.IoRetrySettings.RetryInterval.ToString(),
		                config.IoRetrySettings.RetrySeconds.ToString(),
		                Convert.ToString(config.IoRetrySettings.TotalRetrySeconds/60)
		            };
		        builder.Arguments.Add ( CliOption.RetryReads , retrySettingArgs );
		    }

            //---------------------------Cloud related arguments--------------------------------//
		    if ( config.BackupDestinationType == BackupDestinationType.Cloud && config.CloudConfig != null ) {
		        builder.Arguments.Add ( CliOption.CloudBucketName , config.CloudConfig.BucketName );
		        builder.Arguments.Add ( CliOption.CloudAccessKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.AccessKey ) );
		        builder.Arguments.Add ( CliOption.CloudSecretKey , EncryptionHelper.QuickEncrypt ( config.CloudConfig.SecretKey ) );
                builder.Arguments.Add ( CliOption.CloudRegion , config.CloudConfig.RegionEndpointName );
		        builder.Arguments.Add ( CliOption.CloudFileSize , config.CloudConfig.FileSize.ToString () );

		        if ( config.DownloadFileFromCloud ) {
		            builder.Arguments.Add ( CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString () );
		        }
		        if ( !string.IsNullOrEmpty ( config.TempDownloadLocation ) ) {
		            builder.Arguments.Add ( CliOption.TempDownloadLocation, config.TempDownloadLocation );
		        }
		    }
            //---------------------------Azure related arguments--------------------------------//
            if (config.BackupDestinationType == BackupDestinationType.AzureBlob && config.AzureConfig != null) {
                builder.Arguments.Add(CliOption.AzureContainerName, config.AzureConfig.ContainerName);
                builder.Arguments.Add(CliOption.AzureFileName, config.BackupFilename);
                if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && !string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureAuthType, config.AzureConfig.AuthType);
                    builder.Arguments.Add(CliOption.AzureStorageAccountName, config.AzureConfig.StorageAccount);
                    builder.Arguments.Add(CliOption.AzureAccessKey, EncryptionHelper.QuickEncrypt(config.AzureConfig.AccessKey));
                    if (!string.IsNullOrWhiteSpace(config.AzureConfig.SectorType) && !string.Equals(config.AzureConfig.SectorType, "Public", StringComparison.OrdinalIgnoreCase)) {
                        builder.Arguments.Add(CliOption.AzureSectorType, config.AzureConfig.SectorType);
                    }
                    if (config.DownloadFileFromCloud) {
                        builder.Arguments.Add(CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString());
                    }
                    if (!String.IsNullOrEmpty(config.TempDownloadLocation)) {
                        builder.Arguments.Add(CliOption.TempDownloadLocation, config.TempDownloadLocation.ToString());
                    }
                } else if (!string.IsNullOrWhiteSpace(config.AzureConfig.AuthType) && string.Equals(config.AzureConfig.AuthType, "SAS", StringComparison.OrdinalIgnoreCase)) {
                    builder.Arguments.Add(CliOption.AzureAuthType, config.AzureConfig.AuthType);
                    builder.Arguments.Add(CliOption.AzureSasToken, EncryptionHelper.QuickEncrypt(config.AzureConfig.SasToken));
                    if (config.DownloadFileFromCloud) {
                        builder.Arguments.Add(CliOption.DownloadFileFromCloud, config.DownloadFileFromCloud.ToString());
                    }
                    if (!string.IsNullOrEmpty(config.TempDownloadLocation)) {
                        builder.Arguments.Add(CliOption.TempDownloadLocation, config.TempDownloadLocation.ToString());
                    }
                }
            }

            //------------------------------Pre & Post Backup------------------------------
		    if ( config.BeforebackupCmdRun ) {
		        builder.Arguments.Add ( CliOption.PreCommandRun );
		        if ( !String.IsNullOrEmpty ( config.PreBackupDestination ) ) {
		            builder.Arguments.Add ( CliOption.PreBackupDestination , config.PreBackupDestination );
		        }
                if ( config.QuitJobIfFail ) {
                    builder.Arguments.Add ( CliOption.QuitJobPreJobFail );
                }
		    }
		    if ( config.AfterbackupCmdRun ) {
		        builder.Arguments.Add ( CliOption.PostCommandRun );
                if ( !String.IsNullOrEmpty ( config.PostBackupDestination ) ) {
		            builder.Arguments.Add ( CliOption.PostBackupDestination , config.PostBackupDestination );
		        }
		    }

            // Passes true, so the Tsql CommonRestoreOperationConfig stage and then the Tsql shared
            // stage run.
            BuildCommandLine((CommonRestoreOperationConfig)config, builder, generator, true);
        }

        internal static void BuildCommandLine(VerifyOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator)
        {
            // Verify adds no options of its own. In the restore stage, every option limited to
            // Restore or InstantRestore is skipped for OperationType.Verify, while retry, cloud,
            // Azure and pre- or post-command options still apply.
            BuildCommandLine ( ( RestoreOperationConfig ) config , builder , generator );
        }

        internal static void BuildCommandLine(VerifyOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
            // Tsql variant: forwards the flag to the restore stage.
            BuildCommandLine ( ( RestoreOperationConfig ) config , builder , generator, Tsql );
        }

        internal static void BuildCommandLine(InstantRestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator)
        {
			// The full restore chain runs first, so the main backup's options come before the
			// additional media sets.
			BuildCommandLine ( ( RestoreOperationConfig ) config , builder , generator );

			foreach ( var mediaSet in config.AdditionalMediaSets )
			{
				// Any media set whose type isn't Differential is written as Log. Each set's files,
				// stripes, set index and key follow its own Diff or Log argument.
				builder.Arguments.Add ( mediaSet.BackupType == BackupType.Differential ?
                    CliOption.Diff : CliOption.Log, mediaSet.BackupFilename);
				foreach ( var file in mediaSet.DatabaseFiles )
				{
				    builder.Arguments.Add ( CliOption.Move, file.LogicalFilename, file.MovePhysicalFilename);
				}
                // Every entry of StripedBackupFiles is written, in list order.
                foreach (var filename in mediaSet.StripedBackupFiles)
                {
                    builder.Arguments.Add ( CliOption.BackupFile, filename);
                }
                // Same rule as the main backup: only an index above 1 writes BackupSet.
                if (mediaSet.BackupSetIndex > 1)
                {
                    builder.Arguments.Add ( CliOption.BackupSet, mediaSet.BackupSetIndex.ToString());
                }

			    if ( ! string.IsNullOrEmpty ( mediaSet.EncryptionPrivateKey ) ) {
                    // The media set's key is encrypted with the parent config's FIPS flag.
                    // RemovePasswords removes these arguments for repository scripts, and
                    // GetScript then adds the AES-128 marker.
                    builder.Arguments.Add ( CliOption.EncryptedRestorePassword, EncryptionHelper.EncryptRestorePassword ( mediaSet.EncryptionPrivateKey, config.InternalFipsEncryptionRequired ) );
				}
			}

			if ( config.NoChecksum )
			{
				// NoChecksum comes after all media sets.
				builder.Arguments.Add ( CliOption.NoChecksum );
			}
		}

        internal static void BuildCommandLine(InstantRestoreOperationConfig config, CommandLineBuilder builder, IScriptGenerator generator, bool Tsql)
        {
			// Passes true, so the Tsql restore, common and shared stages run before the media sets
			// are added.
			BuildCommandLine ( ( RestoreOperationConfig ) config , builder , generator, true );

			foreach ( var mediaSet in config.AdditionalMediaSets )
			{
				builder.Arguments.Add ( mediaSet.BackupType == BackupType.Differential ? CliOption.Diff : CliOption.Log , mediaSet.BackupFilename );
				foreach ( var file in mediaSet.DatabaseFiles )
				{
				    builder.Arguments.Add ( CliOption.Move , file.LogicalFilename , file.MovePhysicalFilename );
				}
                foreach (var filename in mediaSet.StripedBackupFiles)
                {
                    builder.Arguments.Add ( CliOption.BackupFile , filename );
                }
                if (mediaSet.BackupSetIndex > 1)
                {
                    builder.Arguments.Add ( CliOption.BackupSet , mediaSet.BackupSetIndex.ToString() );
                }

			    if ( ! string.IsNullOrEmpty ( mediaSet.EncryptionPrivateKey ) ) {
                    builder.Arguments.Add ( CliOption.EncryptedRestorePassword , EncryptionHelper.EncryptRestorePassword ( mediaSet.EncryptionPrivateKey, config.InternalFipsEncryptionRequired ) );
			    }
			}

			if ( config.NoChecksum )
			{
				builder.Arguments.Add ( CliOption.NoChecksum );
			}
        }
		

		/// <summary>
		/// Remove unsupported arguments from the generated command line.
		/// </summary>
		/// <param name="builder"></param>
		/// <param name="generator"></param>
		/// <param name="config"></param>
        internal static void RemoveUnsupportedArguments(CommandLineBuilder builder, IScriptGenerator generator, OperationConfig config)
        {
            // Collects the tokens of every argument the target can't take, then removes each
            // matching argument in a single pass per token. The checks use the generator's
            // CliVersion, except the four agent checks below.
            var unsupportedArgs = new List<CommandLineArgumentToken>();

			// mirror files (2.3)
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Mirroring, generator.CliVersion))
			{
				unsupportedArgs.Add (CliOption.MirrorFile);
			}

			// notifications (2.3)
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Notifications, generator.CliVersion))
			{
				unsupportedArgs.Add (CliOption.MailTo);
			}

			// OLR (3.0)
		    if ( generator.CliVersion < SQLsafeVersion.Titan ) {
				// OLR is gated by comparing directly with the Titan version constant rather than
				// through a feature flag.
				unsupportedArgs.Add (CliOption.Olr);
			}

			// operation skipping (3.0)
			if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.OperationSkipping, generator.CliVersion))
			{
				unsupportedArgs.Add (CliOption.NoSkip);
			}

			// cross blade (3.0)
            if ( !SQLsafeVersion.IsFeatureSupported(ProductFeature.CrossBlade, generator.CliVersion ) ) {
                unsupportedArgs.Add ( CliOption.VDB );
            }

            // retry network write (3.8)
            if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.BackupNetworkRetry, generator.CliVersion ) ) {
                unsupportedArgs.Add ( CliOption.RetryWrites );
		    }

            // retry network read (3.8)
            if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.RestoreNetworkRetry, generator.CliVersion ) ) {
                unsupportedArgs.Add ( CliOption.RetryReads );
            }

            //BackupFileType (4.5)
            //PartSize, DownloadFileFromCloud, and TempDownloadFileLocation (4.6)
            if (config != null ) {
                // The agent is queried only when an argument named "-BackupFileType" holds 0. Any
                // other value, or no such argument, leaves BackupFileType, PartSize and the two
                // download options in place regardless of the agent's version.
                CommandLineArgument backupFileTypeArg = builder.Arguments.Where ( x => x.Name == "-BackupFileType" ).FirstOrDefault ();
                if ( backupFileTypeArg != null && Convert.ToInt32 ( backupFileTypeArg.Value ) == 0 ) {
                    // A call to the backup service on config.HostName. If it returns null, none of
                    // the four agent-gated tokens is removed.
                    var agentClient = BackupServiceHelper.GetBackupServiceManagerObject ( config.HostName );
                    //To check the Version of SQLsafe Backup Agent 
                    if ( agentClient != null ) {
                        // These four checks use the agent's reported version, not CliVersion, so
                        // the agent decides whether they are kept.
                        Version assemblyVersion = agentClient.GetVersion ();
                        if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.BackupFileType , assemblyVersion ) ) {
                            unsupportedArgs.Add ( CliOption.BackupFileType );
                        }
                        if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.PartSize, assemblyVersion ) ) {
                            unsupportedArgs.Add ( CliOption.PartSize );
                        }
                        if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.DownloadFileFromCloud , assemblyVersion ) ) {
                            unsupportedArgs.Add ( CliOption.DownloadFileFromCloud );
                        }
                        if ( !SQLsafeVersion.IsFeatureSupported ( ProductFeature.TemporaryDownloadLocation , assemblyVersion ) ) {
                            unsupportedArgs.Add ( CliOption.TempDownloadLocation );
                        }
                    }
                }
            }
		    

		    //Iterate through CommandLine Arguments and remove it.
            foreach ( CommandLineArgumentToken commandLineArgToken in unsupportedArgs ) {
                // The index advances only when nothing was removed, so neighbouring matches are
                // all removed. Example: with arguments [A, A, B] and token A, both A entries go
                // and B stays.
                var args = builder.Arguments;
                int i = 0;
                while ( i < args.Count ) {
                    if ( commandLineArgToken.IsMatch ( args[ i ].Name , false ) ) {
                        args.RemoveAt ( i );
                    } else {
                        i++;
                    }
                }
            }
        }

		/// <summary>
        /// Remove password arguments from the generated command line.  Force using credentials
		/// to be stored securely in the repository.
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="generator"></param>
        internal static void RemovePasswords ( CommandLineBuilder builder, IScriptGenerator generator ) {
			// Fixed list of credential-related tokens. SecurityModel and the usernames are
			// included, so a repository script has no authentication arguments at all.
			var unsupportedArgs = new List<CommandLineArgumentToken> ();
			unsupportedArgs.Add ( CliOption.SecurityModel );
			unsupportedArgs.Add ( CliOption.SqlUsername );
			unsupportedArgs.Add ( CliOption.EncryptedSqlPassword );
			unsupportedArgs.Add ( CliOption.WindowsUsername );
			unsupportedArgs.Add ( CliOption.EncryptedWindowsPassword );
            unsupportedArgs.Add ( CliOption.EncryptedRestorePassword );
            unsupportedArgs.Add ( CliOption.TsmClientOwnerPassword );
            unsupportedArgs.Add ( CliOption.EncryptedTsmClientOwnerPassword );
			unsupportedArgs.Add ( CliOption.TsmIncludeInactive );

			//Iterate through CommandLine Arguments and remove it.
			foreach ( CommandLineArgumentToken commandLineArgToken in unsupportedArgs ) {
				// Same removal loop as RemoveUnsupportedArguments: the index advances only on a
				// non-match, so runs of matching arguments are fully removed.
				var args = builder.Arguments;
				int i = 0;
				while ( i < args.Count ) {
					if ( commandLineArgToken.IsMatch ( args[ i ].Name , false ) ) {
						args.RemoveAt ( i );
					} else {
						i++;
					}
				}
			}
        }

        private static void TryAddTsmStringOption(OperationConfig config, CommandLineArgumentToken cliToken, TSMOption tsmOption, CommandLineBuilder builder, bool caseSensitive, Version version) {
            // The `as string` test skips options that are missing, null, empty, or of another
            // type. Only a non-empty string reaches the lowercasing and version checks.
            if (!String.IsNullOrEmpty(config.StorageConfigOptions[tsmOption] as string)) {
                string option = config.StorageConfigOptions[tsmOption].ToString();
                if (!caseSensitive) {
                    option = option.ToLower();
                }
                // When EncryptedTSMPassword is supported, the owner password is written only
                // through the encrypted token. On older versions it falls to the next branch and
                // is written as given under the plain token.
                if (tsmOption == TSMOption.ClientOwnerPassword && SQLsafeVersion.IsFeatureSupported(ProductFeature.EncryptedTSMPassword, version)) {
                    builder.Arguments.Add ( CliOption.EncryptedTsmClientOwnerPassword , EncryptionHelper.EncryptTsmClientOwnerPassword ( option, config.InternalFipsEncryptionRequired ) );
                } else if ( ( tsmOption != TSMOption.TcpServerAddress && tsmOption != TSMOption.TcpPort ) || SQLsafeVersion.IsFeatureSupported(ProductFeature.TSMServerAddressAndPort, version) ) {
					builder.Arguments.Add ( cliToken, option );
                }
            }
        }

        private static void TryAddTsmBoolOption(OperationConfig config, CommandLineArgumentToken cliToken, TSMOption tsmOption, CommandLineBuilder builder) {
            try {
                // A null option writes nothing. A non-boolean value throws InvalidCastException on
                // the cast, and that exception is caught below.
                if (config.StorageConfigOptions[tsmOption] != null && (bool) config.StorageConfigOptions[tsmOption]) {
                    builder.Arguments.Add(cliToken);
                }
            }catch(InvalidCastException) {

                // The bad option is only logged at debug level, with its actual type, and no
                // argument is added.
                Logger.DebugFormat("TSM option \"{0}\" is not correctly defined.  Option is expected to be System.Boolean but instead is {1}.", tsmOption, config.StorageConfigOptions[tsmOption].GetType().FullName);
            }
        }
        /// <summary>
        /// Determine correct CliOptions.Action value to return based on settings in config.
        /// </summary>
        /// <param name="config">Configuration containing information about the restore / verify operation.</param>
        /// <returns>Proper CliOption.Action string.</returns>
        private CommandLineArgumentToken GetCliAction (RestoreOperationConfig config) {
            // Checked in order, so a verify operation always gets the verify action even if it is
            // also a VDB or instant restore.
            if ( config.OperationType == OperationType.Verify ) {
                return CliOption.VerifyAction;
            }
            // VDBOperationType 1 maps to remove, 2 to cleanup, and any other value on a VDB
            // operation to create.
            if ( config.IsVirtualDatabaseOperation && config.VDBOperationType == 1 ) {
                return CliOption.RemoveAction;
            }
            if ( config.IsVirtualDatabaseOperation && config.VDBOperationType == 2 ) {
                return CliOption.CleanupAction;
            }
            if ( config.IsVirtualDatabaseOperation ) {
                return CliOption.CreateAction;
            }
            if ( config.IsInstantRestoreOperation ) {
                return CliOption.InstantRestoreAction;
            }
            // Default case
            return CliOption.RestoreAction;
        }

        /// <summary>
        /// Find the path to the executable from an arbitrary command.
        /// </summary>
        /// <param name="command">Command to extract the path from.</param>
        /// <returns>Path to the executable or null if one is not found.</returns>
        [SuppressMessage ( "Microsoft.Naming" , "CA1721:PropertyNamesShouldNotMatchGetMethods" , Justification = "This handles edge cases from parsing command line, thus is not a property." )]
        public static string ScrapeExecutablePath ( string command ) {
            if ( !string.IsNullOrEmpty ( command ) ) {
                // The search is case-insensitive and stops at the first occurrence of
                // DEFAULT_EXECUTABLE. A command that doesn't contain it returns null.
                int i = command.IndexOf ( DEFAULT_EXECUTABLE , StringComparison.OrdinalIgnoreCase );
                if ( i >= 0 ) {
                    i += DEFAULT_EXECUTABLE.Length;
                    // Steps past one closing quote so a quoted path is returned with both of its
                    // quotes. Example: `"C:\My Tools\<exe>" Backup x` returns `"C:\My
                    // Tools\<exe>"`.
                    if ( i < command.Length && command[ i ] == '"' ) {
                        i += 1;
                    }
                    // Everything before the executable name is kept, with surrounding spaces
                    // trimmed.
                    return command.Substring ( 0 , i ).Trim ();
                }
            }
            return null;
        }

        /// <summary>
        /// Replace the path to the executable in an already generated script.
        /// This works by finding the executable and substituting replacing everything before it
        /// with the new path and keeping the remainder of the script unchanged.
        /// </summary>
        /// <param name="command">SQLsafe command line to modify.</param>
        /// <param name="newPath">Updated path to the executable in use.</param>
        /// <returns>Updated path to the executable.</returns>
        public static string UpdateExecutablePath ( string command , string newPath ) {
            ArgumentHelper.AssertNotNullOrEmpty ( command , "command" );
            ArgumentHelper.AssertNotNullOrEmpty ( newPath , "newPath" );
            string oldPath = ScrapeExecutablePath ( command );
            // Example: for `C:\Old\<exe> Backup x` and newPath `D:\New\<exe>`, the old prefix is
            // cut off and the new path is prepended to ` Backup x`. If no executable is found,
            // newPath is put in front of the whole command.
            string newCommand = newPath + command.Substring ( (oldPath ?? string.Empty).Length );
            return newCommand;
        }

        /// <summary>
        /// Checks whether TDE is enabled for a specific database in sql server and updates backup config property "IsTDEEnabled" for later use.
        /// </summary>
        /// <param name="config">currnet configuration of backup.</param>
        /// <param name="builder">CommandLine builder used for appending options once base commandline is generated.</param>
        /// <returns> true for TDE enabled and false ir TDE disabled.</returns>
        internal static bool IsTdeEnabled(OperationConfig config,CommandLineBuilder builder) {
            // Opens a SQL Server connection through SMO and checks each database named in the
            // action argument. If any of them is TDE-encrypted, it returns true and sets
            // IsTDEEnabled on the config. Any failure returns the result found so far.
            using ( var cmd = new Microsoft.Data.SqlClient.SqlCommand () ) {
				bool isTDE = false;
				// A set SQL username selects SQL authentication with the config's password.
				// Otherwise the Server(name) constructor's default connection is used.
				Server sqlServer = !String.IsNullOrEmpty ( config.SqlServerUsername ) ? new Server ( new ServerConnection ( config.SqlServerName, config.SqlServerUsername, config.SqlServerPassword ) ) : new Server ( config.SqlServerName );
				//get argument with catpion "Backup" in it
				var databaseArgumentWithBackup = builder.Arguments.Where ( p => p.Name== "Backup" ).ToList ();
				//get argument with caption "-database" in it
				var databaseArgumentWithDatabase = builder.Arguments.Where ( p => p.Name == "@database" ).ToList ();

				// Values from arguments named "Backup" and "@database" are merged. Each value,
				// including a trailing file name, is later queried as a database name.
				var databaseArgument = new List<CommandLineArgument> ();
				//get the ones with non empty values and add them to a list
				if ( databaseArgumentWithBackup.Count () > 0 ) databaseArgument.AddRange ( databaseArgumentWithBackup );
				if ( databaseArgumentWithDatabase.Count () > 0 ) databaseArgument.AddRange ( databaseArgumentWithDatabase );

				var databases = new List<string> ();
				//go through those list and add the values to a list
				foreach ( var argument in databaseArgument ) {
					// Both branches copy every value, so a multi-value action contributes all its
					// entries.
					if ( argument.Values.Count () > 1 ) {
						for ( int i = 0 ; i < argument.Values.Count () ; i++ ) {
							databases.Add ( argument.Values[ i ] );
						}
					} else {
						for ( int i = 0 ; i < argument.Values.Count () ; i++ ) {
							databases.Add ( argument.Values[ i ] );
						}
					}
				}



			    // An exception anywhere in the query loop returns the current isTDE. A TDE match
			    // found before the failure is kept.
			    try {
				    // Opens the SMO connection only when it isn't already open, and reuses it for
				    // every query.
				    if (sqlServer.ConnectionContext.SqlConnectionObject.State != ConnectionState.Open) {
                        sqlServer.ConnectionContext.SqlConnectionObject.Open();
				    }
					
					// One command is reused for every database. Its timeout and the SMO statement
					// timeout are both set from the registry setting before each query.
					cmd.Connection = sqlServer.ConnectionContext.SqlConnectionObject;
                    //For Each Database enabled for TDE in databases list, set IsTDEEnabled attribute to true in backupconfig.
                    foreach ( var databaseName in databases ) {
						//backup command timeout
						cmd.CommandTimeout = sqlServer.ConnectionContext.StatementTimeout = RegistrySettings.NativeStatementTimeout;
						//query ot check if a databse is enabled for TDE
						cmd.CommandText = "select encryption_state from sys.dm_database_encryption_keys a inner join sys.databases b on a.database_id = b.database_id where b.name = @databaseName";
						// Clearing the parameters before each database stops the @databaseName
						// parameter from being added twice.
						cmd.Parameters.Clear ();
						// The name is passed as a parameter, not concatenated into the SQL text. A
						// null name becomes DBNull.
						cmd.Parameters.AddWithValue ( "@databaseName" , (object) databaseName ?? DBNull.Value );
						var result = Convert.ToString ( cmd.ExecuteScalar () );
						//encyption state 3 means database is enbled for TDE.
                        if (result == "3") {
                            (config as BackupOperationConfig).IsTDEEnabled = true;
							// IsTDEEnabled isn't reset for later databases, so one encrypted
							// database is enough for true. A database with no encryption-key row
							// returns null, which converts to "" and counts as not encrypted.
							isTDE = true;
							//for server version less than 13 (2016) and backup destination type AzureBlob, override TDE encryption to be false.
							if (sqlServer.VersionMajor < 13 && config.BackupDestinationType == BackupDestinationType.AzureBlob) {
								(config as BackupOperationConfig).IsTDEEnabled = false;
								// This override is applied after every match, so for Azure Blob
								// destinations on such servers both the result and the config flag
								// end up false.
								isTDE = false;
							}
                        }
					}
                }catch ( Exception ) {
                    // The finally block below still runs before this value is returned.
                    return isTDE;
                }finally {
				    // Closes the connection on every path, including after an exception.
				    sqlServer.ConnectionContext.SqlConnectionObject.Close();
				}

				// Reached when all databases were checked without error. False when the list is
				// empty or no database matched.
				return isTDE;


			}
        }
        #endregion
    }
}
