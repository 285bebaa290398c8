using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Expands placeholders in backup file names. Every placeholder has a %name% and a {name} form,
    /// and both are matched ignoring case.
    /// </summary>
    public static class FilenameMacro
    {
        #region Constants

        public const string TimeStamp = "%timestamp%";
        public const string UtcTimeStamp = "%utctimestamp%";
        public const string Instance = "%instance%";
        public const string Database = "%database%";
        public const string Ordinal = "%ordinal%";
        public const string Total = "%total%";
        public const string BackupType = "%backuptype%";
        public const string PolicyGuid = "%policyguid%";

        public const string TimeStamp2 = "{timestamp}";
        public const string UtcTimeStamp2 = "{utctimestamp}";
        public const string Instance2 = "{instance}";
        public const string Database2 = "{database}";
        public const string Ordinal2 = "{ordinal}";
        public const string Total2 = "{total}";
        public const string BackupType2 = "{backuptype}";
        public const string PolicyGuid2 = "{policyguid}";

        public const string DefaultSubFolder = "%instance%/%database%/%backuptype%";
        public const string DefaultAdhocBackupFilename = "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe";
        public const string DefaultAdhocBackupServerFilename = "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).bak";

        public const string DefaultUtcBackupFilename = "%instance%_%database%_%backuptype%_%utctimestamp% (%ordinal% of %total%).safe";
        public const string DefaultUtcBackupServerFilename = "%instance%_%database%_%backuptype%_%utctimestamp% (%ordinal% of %total%).bak";

        public const string DefaultUndoFilename = "%instance%_%database%_%timestamp%.undo";

        public const string DeleteArchiveFilename = "%instance%_%database%_%backuptype%_%timestamp%.safe";
        public const string DeleteArchiveServerFilename = "%instance%_%database%_%backuptype%_%timestamp%.bak";

        public const string DeleteArchiveUtcFilename = "%instance%_%database%_%backuptype%_%utctimestamp%.safe";
        public const string DeleteArchiveServerUtcFilename = "%instance%_%database%_%backuptype%_%utctimestamp%.bak";

        public const string LogShipArchiveFilename = "%instance%_%database%_LS_%backuptype%_%utctimestamp%_%policyguid%.safe";
        public const string LogShipInitArchiveFilename = "%instance%_%database%_LS_Init_%policyguid%.safe";
        public const string LogShipSyncFilename = "%instance%_%database%_LS_mark_%policyguid%.sync";

        public const string RPSyncFilename = "%instance%_%database%_RP_mark_%policyguid%.sync";

        public const string DefaultAdhocSQLSafeBackupFilename = "%instance%_%database%_%backuptype%_%timestamp%.plc";


        /// <summary>
        /// Order matters to FindFirstMacro, which returns the first entry of this list found in the
        /// path, not the one nearest its start.
        /// </summary>
        private static readonly string[] MACRO_LIST = new string[] { TimeStamp, TimeStamp2, UtcTimeStamp, UtcTimeStamp2, Instance, Instance2, Database, Database2, Ordinal, Ordinal2, Total, Total2, BackupType, BackupType2, PolicyGuid, PolicyGuid2 };
        private const string invalidFileCharPattern = "[\\\\/:*?\"<>|,\n]";

        #endregion Constants

        /// <summary>
        /// Applies the filename macro to a filename.
        /// </summary>
        /// <param name="filename">The filename to be inspected.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="backupType">Type of the backup.</param>
        /// <returns></returns>
        public static string Apply(string filename, string databaseName,
                                   string instanceName, BackupType backupType)
        {
            return Apply(filename, DateTime.Now, 1, 1, databaseName, instanceName, backupType, Guid.Empty);
        }

        /// <summary>
        /// Applies the filename macro to a filename.
        /// </summary>
        /// <param name="filename">The filename to be inspected.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="backupType">Type of the backup.</param>
        /// <param name="guid">The GUID.</param>
        /// <returns></returns>
        public static string Apply(string filename, string databaseName,
                                   string instanceName, BackupType backupType,
                                   Guid guid)
        {
            // turn the instance name \ charachters into _ characters so a directory isn't generated.
            instanceName = instanceName.Split(',')[0];
            // Example: "SRV\INST,1433" becomes "SRV_INST"; everything from the first comma is
            // dropped before backslashes become underscores.
            instanceName = instanceName.Replace('\\', '_');

            // Example: "%instance%/%policyguid%/x.safe" becomes "%instance%//x.safe", then
            // "%instance%/x.safe". This removal is case-sensitive and skips {policyguid}; those
            // are later filled with 32 zeros.
            if (guid == Guid.Empty)
            {
                // if guid is empty, the policy guid is not relevant, so replace the %policyguid% with empty string
                filename = filename.Replace(PolicyGuid, string.Empty);
                // if replacing the policyguid resulted in //, replace it with / to correct the path
                filename = filename.Replace("//", "/");
                // remove any stray slashes that were in the filename or placed there by replacing //
                filename = filename.TrimStart('/');
                filename = filename.TrimEnd('/');
            }

            // turn the filename \ charachters into _ characters so a directory isn't generated.
            filename = filename.Replace('\\', '_');

            return Apply(filename, DateTime.Now, 1, 1, databaseName, instanceName, backupType, guid);
        }
                /// <summary>
        /// Applies the filename macro to a filename.
        /// </summary>
        /// <param name="filename">The filename to be inspected.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="backupType">Type of the backup.</param>
        /// <returns></returns>
        public static string Apply(string filename, string databaseName,
                                   string instanceName, BackupType backupType,
                                   Guid guid, DateTime dateTime)
        {
            // turn the instance name \ charachters into _ characters so a directory isn't generated.
            instanceName = instanceName.Split(',')[0];
            instanceName = instanceName.Replace('\\', '_');

            if (guid == Guid.Empty)
            {
                // if guid is empty, the policy guid is not relevant, so replace the %policyguid% with empty string
                filename = filename.Replace(PolicyGuid, string.Empty);
                // if replacing the policyguid resulted in //, replace it with / to correct the path
                filename = filename.Replace("//", "/");
                // remove any stray slashes that were in the filename or placed there by replacing //
                filename = filename.TrimStart('/');
                filename = filename.TrimEnd('/');
            }

            // turn the filename \ charachters into _ characters so a directory isn't generated.
            filename = filename.Replace('\\', '_');

            return Apply(filename, dateTime, 1, 1, databaseName, instanceName, backupType, guid);
        }

        /// <summary>
        /// Applies the filename macro to a filename.
        /// </summary>
        /// <param name="filename">The filename to be inspected.</param>
        /// <param name="time">The time to stamp the filename.</param>
        /// <param name="ordinal">The ordinal of this backup in the set.</param>
        /// <param name="total">The total backups in this set.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="backupType">Type of the backup.</param>
        /// <returns></returns>
        public static string Apply(string filename, DateTime time, int ordinal,
                                   int total, string databaseName,
                                   string instanceName, BackupType backupType)
        {
            return Apply(filename, time, ordinal, total, databaseName, instanceName, backupType, Guid.Empty);
        }

        /// <summary>
        /// Applies the filename macro to a filename.
        /// </summary>
        /// <param name="filename">The filename to be inspected.</param>
        /// <param name="time">The time to stamp the filename.</param>
        /// <param name="ordinal">The ordinal of this backup in the set.</param>
        /// <param name="total">The total backups in this set.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="backupType">Type of the backup.</param>
        /// <param name="policyGuid"></param>
        /// <returns></returns>
        public static string Apply(string filename, DateTime time, int ordinal,
                                   int total, string databaseName,
                                   string instanceName, BackupType backupType, Guid policyGuid)
        {
            // A null pattern yields null rather than throwing.
            if (filename == null) return null;

            // Names are sanitised before insertion so they cannot add path separators; null or
            // empty names expand to nothing.
            string dbName = string.IsNullOrEmpty(databaseName) ? string.Empty : ReplaceInvalidCharacters(databaseName);
            string instName = string.IsNullOrEmpty(instanceName) ? string.Empty : ReplaceInvalidCharacters(instanceName);
            // Zero or negative counts expand as "1".
            string ord = ordinal > 0 ? ordinal.ToString() : "1";
            string tot = total > 0 ? total.ToString() : "1";

            string ret = filename;
            // The placeholders need no escaping: % is not a regex metacharacter, and .NET matches
            // a brace not followed by digits literally.
            ret = Regex.Replace(ret, Database, dbName, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Instance, instName, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Ordinal, ord, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Total, tot, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, BackupType, GetBackupTypeString(backupType), RegexOptions.IgnoreCase);
            // yyyyMMddHHmm gives twelve digits with minute precision, so backups in the same
            // minute get the same stamp. %timestamp% cannot match inside %utctimestamp% because
            // its leading % must come straight before "timestamp".
            ret = Regex.Replace(ret, TimeStamp, time.ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, UtcTimeStamp, time.ToUniversalTime().ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            // "N" gives 32 hex digits without hyphens or braces.
            ret = Regex.Replace(ret, PolicyGuid, policyGuid.ToString("N"), RegexOptions.IgnoreCase);


            ret = Regex.Replace(ret, Database2, dbName, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Instance2, instName, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Ordinal2, ord, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, Total2, tot, RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, BackupType2, GetBackupTypeString(backupType), RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, TimeStamp2, time.ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, UtcTimeStamp2, time.ToUniversalTime().ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            ret = Regex.Replace(ret, PolicyGuid2, policyGuid.ToString("N"), RegexOptions.IgnoreCase);

            return ret;
        }

        public static string ApplyForRestorePolicy(string filename, int ordinal,
                                   int total, string databaseName,
                                   string instanceName, BackupType backupType, Guid policyGuid)
        {
            // time is UTC, so both timestamp placeholders expand to the same twelve digits.
            DateTime time = DateTime.UtcNow;
            StringBuilder ret = new StringBuilder(Apply(filename, time, ordinal, total, databaseName, instanceName, backupType, policyGuid));

            //time in the name has to be replaced because it is a separate value that can't be used later
            string timeString = time.ToString("yyyyMMddHHmm");
            // Every occurrence of those digits goes back to {timestamp}, whichever placeholder
            // produced it or if it was already in a name. The result therefore still holds a
            // placeholder for a later time.
            ret.Replace(timeString, TimeStamp2);

            return ret.ToString();
        }

        public static string FindFirstMacro(string path)
        {
            ArgumentHelper.AssertNotNull(path, "path");

            foreach (string macro in MACRO_LIST)
            {
                // Comparison uses the current culture, ignoring case.
                if (path.IndexOf(macro, StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    return macro;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the lowest position of any placeholder, or -1 when there is none.
        /// </summary>
        public static int IndexOfFirstMacro(string path)
        {
            ArgumentHelper.AssertNotNull(path, "path");

            int result = -1;

            foreach (string macro in MACRO_LIST)
            {
                int index = path.IndexOf(macro, StringComparison.CurrentCultureIgnoreCase);
                if (index > -1)
                {
                    if (result == -1 || index < result)
                    {
                        result = index;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the path up to the last backslash before the first placeholder and appends a new
        /// GUID. Example: C:\Backups\%instance%\x.safe gives C:\Backups\ plus a GUID. With no
        /// backslash before the placeholder the result is the GUID alone. A name without
        /// placeholders is returned unchanged.
        /// </summary>
        public static string GetBasePath(string filename)
        {
            string result = filename;
            int index = IndexOfFirstMacro(result);
            // The body runs at most once.
            while (index > -1)
            {
                int slashIndex = result.Substring(0, index).LastIndexOf('\\');
                result = result.Substring(0, slashIndex + 1) + Guid.NewGuid().ToString();
                break;
            }
            return result;
        }

        public static string ReplaceInvalidCharacters(string s)
        {
            StringBuilder result = new StringBuilder(s);
            // Characters invalid in file names or paths, such as \ / : * ?, become underscores.
            var colliding = ListHelper.Union(Path.GetInvalidFileNameChars(), Path.GetInvalidPathChars());
            foreach (char c in colliding)
            {
                result.Replace(c, '_');
            }
            return result.ToString();
        }


        /// <summary>
        /// Gets the type of the backup.
        /// </summary>
        /// <param name="backupType">Type of the backup.</param>
        /// <returns></returns>
        private static string GetBackupTypeString(BackupType backupType)
        {
            // Only Differential is shortened, to "Diff"; other types expand to their enum name.
            switch (backupType)
            {
            case Service.Backup.BackupType.Differential:
                return "Diff";
            case Service.Backup.BackupType.Full:
            case Service.Backup.BackupType.Log:
            default:
                return backupType.ToString();
            }
        }
    }
}
