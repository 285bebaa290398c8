/*
 * Holds the settings a restore needs: CommonRestoreOperationConfig keeps which backup set to read
 * and how many virtual devices to use, and RestoreOperationConfig adds point-in-time stops, cloud
 * download, expiry and object-level restore lists. Each constructor takes an optional existing
 * OperationConfig and copies the matching fields from it, layer by layer, so a config can be built
 * from one of a different type. The config can also turn itself into command-line text through
 * CliScriptGenerator, trimming characters from the ends of the generated string.
 */
namespace Melretro.SQLsafe.Shared.Service.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Melretro.SQLsafe.Shared.Application.CommandLine;

    /// <summary>
    /// Serializable collection of parameters used for restore operations.
    /// </summary>
    [Serializable]
    public abstract class CommonRestoreOperationConfig : OperationConfig, IVirtualDeviceConfig
    {
        /// <summary>
        /// Guid.Empty unless it is copied from another restore config or set later through
        /// BackupSetGuid.
        /// </summary>
        private Guid backupSetGuid;
        private int backupSetIndex;
        /// <summary>
        /// Marked optional so serialized data written without this field still deserializes,
        /// leaving the count at zero.
        /// </summary>
        [OptionalField]
        private int numberOfVirtualDevices;

        /// <summary>
        /// The base constructor runs first, so OperationConfig copies its own fields before this
        /// layer copies the backup set fields.
        /// </summary>
        protected CommonRestoreOperationConfig(OperationType operationType, OperationConfig config, int backupSetIndex)
            : base(operationType, config)
        {
            // A source that is itself a restore config takes precedence over the backupSetIndex
            // argument: copying one with index 3 while passing 1 keeps 3.
            var restoreOperationConfig = config as CommonRestoreOperationConfig;
            if (restoreOperationConfig != null)
            {
                this.backupSetGuid = restoreOperationConfig.backupSetGuid;
                this.backupSetIndex = restoreOperationConfig.backupSetIndex;
                numberOfVirtualDevices = restoreOperationConfig.numberOfVirtualDevices;
            }
            else
            {
                // Otherwise the guid starts empty, the index comes from the argument, and the
                // device count is taken from any config implementing IVirtualDeviceConfig; if
                // there is none, it stays zero.
                backupSetGuid = Guid.Empty;
                this.backupSetIndex = backupSetIndex;
                if (config != null && config is IVirtualDeviceConfig)
                {
                    numberOfVirtualDevices = ((IVirtualDeviceConfig)config).NumberOfVirtualDevices;
                }
            }
        }

        public int BackupSetIndex
        {
            get { return this.backupSetIndex; }
            set { this.backupSetIndex = value; }
        }

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        /// <summary>
        /// Because this class implements IVirtualDeviceConfig, a config built from this one picks
        /// up the count through that interface.
        /// </summary>
        public int NumberOfVirtualDevices
        {
            get { return this.numberOfVirtualDevices; }
            set { this.numberOfVirtualDevices = value; }
        }
    }

    /// <summary>
    /// Adds the restore-specific options to the backup set fields of the common base; derived types
    /// such as InstantRestoreOperationConfig pass their own OperationType through the protected
    /// constructor.
    /// </summary>
    [Serializable]
    public class RestoreOperationConfig : CommonRestoreOperationConfig
    {
        private bool restoreReplace;
        private DateTime restoreStopAt;
        private string restoreStopAtMark;
        private string restoreStopBeforeMark;
        private DateTime restoreStopMarkAfterDate;
        private bool disconnectBeforeRestore;
        private bool downloadFileFromCloud;
        private string tempDownloadLocation; 
        private int loadDelay;
        private bool keepReplication;
        private TimeSpan expireTimePeriod;
        /// <summary>
        /// Readonly and exposed without a setter, so callers fill it in place; each constructor
        /// gives the instance its own dictionary.
        /// </summary>
        private readonly Dictionary<string, DateTime> expiredArchives;
        private bool includeSubdirs;
        private bool vdbOpeation;
        private bool olrOpeation;
        private bool includeAllObject;
        /// <summary>
        /// The object-level restore lists have no initializer and stay null until they are
        /// assigned.
        /// </summary>
        private List<string> tables;
        private List<string> schemas;
        private List<string> xmls;
        private List<string> sps;
        private List<string> udfs;
        private List<string> funcs;
        private List<string> views;
        private List<string> constraints;
        private string olrdbname;
        private string olrdbpath;
        private string tempolrdbpath;
        
        /// <summary>
        /// A fresh restore reads backup set 1 and copies from nothing.
        /// </summary>
        public RestoreOperationConfig()
            : this(OperationType.Restore, null, 1)
        {
        }

        public RestoreOperationConfig(OperationConfig config, int backupSetIndex)
            : this(OperationType.Restore, config, backupSetIndex)
        {
        }

        /// <summary>
        /// The public constructors fix the type to Restore; derived classes choose their own type
        /// here.
        /// </summary>
        protected RestoreOperationConfig(OperationType operationType, OperationConfig config, int backupSetIndex)
            : base(operationType, config, backupSetIndex)
        {
            // Copies the restore settings from another RestoreOperationConfig on top of what the
            // base classes copied; the expired-archives map goes into a new dictionary, so later
            // edits to one config don't reach the other.
            var restoreOperationConfig = config as RestoreOperationConfig;
            if (restoreOperationConfig != null)
            {
                restoreReplace = restoreOperationConfig.restoreReplace;
                restoreStopAt = restoreOperationConfig.restoreStopAt;
                restoreStopAtMark = restoreOperationConfig.restoreStopAtMark;
                restoreStopBeforeMark = restoreOperationConfig.restoreStopBeforeMark;
                restoreStopMarkAfterDate = restoreOperationConfig.restoreStopMarkAfterDate;
                disconnectBeforeRestore = restoreOperationConfig.disconnectBeforeRestore;
                downloadFileFromCloud = restoreOperationConfig.downloadFileFromCloud;
                tempDownloadLocation = restoreOperationConfig.TempDownloadLocation;
                loadDelay = restoreOperationConfig.loadDelay;
                keepReplication = restoreOperationConfig.keepReplication;
                expireTimePeriod = restoreOperationConfig.expireTimePeriod;
                expiredArchives = new Dictionary<string, DateTime>(restoreOperationConfig.expiredArchives);
                includeSubdirs = restoreOperationConfig.includeSubdirs;
                KeepCdc = restoreOperationConfig.KeepCdc;
            }
            else
            {
                // Without a source, both stop dates start at DateTime.MinValue and the expiry
                // period at zero length; every other field keeps its type's default.
                restoreStopAt = DateTime.MinValue;
                restoreStopMarkAfterDate = DateTime.MinValue;
                expireTimePeriod = new TimeSpan();
                expiredArchives = new Dictionary<string, DateTime>();
            }
        }

        public bool RestoreReplace
        {
            get { return restoreReplace; }
            set { restoreReplace = value; }
        }

        public string TemporaryLocation { get; set; }

        public DateTime RestoreStopAt
        {
            get { return restoreStopAt; }
            set { restoreStopAt = value; }
        }

        public string RestoreStopAtMark
        {
            get { return restoreStopAtMark; }
            set { restoreStopAtMark = value; }
        }

        public string RestoreStopBeforeMark
        {
            get { return restoreStopBeforeMark; }
            set { restoreStopBeforeMark = value; }
        }

        public DateTime RestoreStopMarkAfterDate
        {
            get { return restoreStopMarkAfterDate; }
            set { restoreStopMarkAfterDate = value; }
        }

        public bool DisconnectBeforeRestore
        {
            get { return disconnectBeforeRestore; }
            set { disconnectBeforeRestore = value; }
        }

        public int LoadDelay
        {
            get { return loadDelay; }
            set { loadDelay = value; }
        }

        public bool KeepReplication
        {
            get { return keepReplication; }
            set { keepReplication = value; }
        }

        public TimeSpan ExpireTimePeriod
        {
            get { return expireTimePeriod; }
            set { expireTimePeriod = value; }
        }
        public string OlrDbName
        {
            get { return olrdbname; }
            set { olrdbname = value; }
        }

        public string OlrDbPath
        {
            get { return olrdbpath; }
            set { olrdbpath = value; }
        }

        public string TempOlrDbPath
        {
            get { return tempolrdbpath; }
            set { tempolrdbpath = value; }
        }


        public Dictionary<string, DateTime> ExpiredArchives
        {
            get { return expiredArchives; }
        }

        public bool IncludeSubdirs
        {
            get { return includeSubdirs; }
            set { includeSubdirs = value; }
        }

        public bool VDBOperation
        {
            get { return vdbOpeation; }
            set { vdbOpeation = value; }
        }

        public bool OLROperation
        {
            get { return olrOpeation; }
            set { olrOpeation = value; }
        }

        public bool IncludeAllObject
        {
            get { return includeAllObject; }
            set { includeAllObject = value; }
        }

        /// <summary>
        /// Returns the copy that ArgumentHelper.CloneSerializableObject builds from this instance,
        /// typed as RestoreOperationConfig.
        /// </summary>
        public RestoreOperationConfig Clone()
        {
            return ArgumentHelper.CloneSerializableObject(this);
        }

        /// <summary>
        /// Sets DownloadFileFromCloud with value.
        /// </summary>
        public bool DownloadFileFromCloud
        {
            get { return downloadFileFromCloud; }
            set { downloadFileFromCloud = value; }
        }

      
        public List<string> Tables
        {
            get { return tables; }
            set { tables = value; }
        }

        public List<string> Schemas
        {
            get { return schemas; }
            set { schemas = value; }
        }

        public List<string> Xmls
        {
            get { return xmls; }
            set { xmls = value; }
        }

        public List<string> Sps
        {
            get { return sps; }
            set { sps = value; }
        }

        public List<string> Udfs
        {
            get { return udfs; }
            set { udfs = value; }
        }

        public List<string> Funcs
        {
            get { return funcs; }
            set { funcs = value; }
        }
        public List<string> Views
        {
            get { return views; }
            set { views = value; }
        }

        public List<string> Constraints
        {
            get { return constraints; }
            set { constraints = value; }
        }

        /// <summary>
        /// Sets TempDownloadLocation with value.
        /// </summary>
        public string TempDownloadLocation
        {
            get { return tempDownloadLocation; }
            set { tempDownloadLocation = value; }
        }
        
        public string GenerateOLRScript()
        {
             // Executable is cleared so the generated text starts with no program name;
             // netSegmentStart is then 1, and only the first character is dropped.
             CliScriptGenerator generator = new CliScriptGenerator(true, true);
            generator.Executable = string.Empty;
            string finalScript = null;
            finalScript = generator.GetOLRScript(this);
            // A null or empty script returns an empty string; otherwise a 10-character result is
            // cut from index 1, which returns its last 9 characters.
            if (!string.IsNullOrEmpty(finalScript))
            {
                int netSegmentStart = generator.Executable.Length + 1;
                return finalScript.Substring(netSegmentStart, finalScript.Length - netSegmentStart);
            }
            else { return string.Empty; }
        }

        /// <summary>
        /// Converts this object to a command line script.
        /// </summary>
        public override string GetScript()
        {
            // Follows the same pattern as GenerateOLRScript, but the generator receives this
            // config as a one-element array.
            CliScriptGenerator generator = new CliScriptGenerator(true, true);
            generator.Executable = string.Empty;
            string finalScript = null;
            finalScript = generator.GetScript(new RestoreOperationConfig[] { this });
            if (!string.IsNullOrEmpty(finalScript))
            {
                int netSegmentStart = generator.Executable.Length + 1;
                // Drops one leading and two trailing characters: a 20-character script gives start
                // 1 and length 20 - 1 - 2 = 17.
                return finalScript.Substring(netSegmentStart, finalScript.Length - netSegmentStart - 2);
            }
            else { return string.Empty ; }
        }
    }
}
