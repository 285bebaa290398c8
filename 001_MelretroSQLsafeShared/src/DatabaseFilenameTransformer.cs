using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Transforms database logical and physical filenames for use as a RESTORE MOVE input.
    /// </summary>
    public class DatabaseFilenameTransformer
    {
        /// <summary>
        /// The name of the database to which the transformed filenames will be applied. This name is used to create a
        /// prefix for filenames.
        /// </summary>
        protected readonly string databaseName;

        /// <summary>
        /// The dictionary of used physical filenames tracked by this instance.
        /// </summary>
        protected readonly Dictionary<string, int> usedNames = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// The dictionary of used logical filenames tracked by this instance.
        /// </summary>
        protected readonly Dictionary<string, int> usedLogicalNames = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseFilenameTransformer"/> class.
        /// </summary>
        /// <param name="databaseName">The name of the database to which the transformed filenames will be applied.</param>
        public DatabaseFilenameTransformer (string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty (databaseName, "databaseName");
            // Every character that cannot appear in a file name becomes a space. The length stays
            // the same and the prefix is always usable in a path. A null or empty name is rejected
            // first.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                databaseName = databaseName.Replace (c, ' ');
            }

            this.databaseName = databaseName;
        }

        /// <summary>
        /// Gets name of the database to which the transformed filenames will be applied. This name is used to create a
        /// prefix for filenames.
        /// </summary>
        public string DatabaseName
        {
            get { return databaseName; }
        }

        /// <summary>
        /// Transforms the specified <see cref="DatabaseFile"/>.
        /// </summary>
        /// <param name="databaseFiles"></param>
        public void Transform(IEnumerable<DatabaseFile> databaseFiles)
        {
            foreach (DatabaseFile databaseFile in databaseFiles)
            {
                // ignore pseudo-file representing either data or log
                if (ArgumentHelper.AnyMatch (databaseFile.LogicalFilename, CliOption.Move_DataMacro[0], CliOption.Move_LogMacro[0])) continue;
                // The extension is taken from the current move target, so the original file type
                // is kept.
                var extension = Path.GetExtension (databaseFile.MovePhysicalFilename);
                var sb = new StringBuilder (databaseName); // e.g. "MyDb"
                // Remember where the database name ends. A duplicate counter goes at this point,
                // before the "_data" or "_log" suffix.
                int databaseNameLength = sb.Length;
                // Restore Move allows for restoring/moving a single MDF/NDF to any directory whether or not it contains
                // other MDF/NDF files. Similarly, LDF logs can be restored to any directory regardless of other LDFs
                if (DatabaseFileType.Data == databaseFile.Type || extension.EndsWith (".mdf") || extension.EndsWith (".ndf"))
                {
                    sb.Append ("_data");// e.g. "MyDb_data"
                }
                else if (DatabaseFileType.Log == databaseFile.Type || extension.EndsWith (".ldf"))
                {
                    sb.Append ("_log");// e.g. "MyDb_log"
                }
                // A file that is neither data nor log gets only the extension, e.g. "MyDb.xyz".
                sb.Append (extension); // e.g. "MyDb_log.ldf"
                var filename = sb.ToString();

                // We need unique filenames across all paths however so we need to track them in a dictionary
                if (usedNames.ContainsKey (filename))
                {
                    // StringBuilder.Insert writes the counter as text at the end of the database
                    // name, e.g. "MyDb2_log.ldf". The first use of a name is stored as 1, so the
                    // second identical name gets 2 and the third 3. The key stays the unnumbered
                    // name, so counting continues across Transform calls until Reset.
                    sb.Insert (databaseNameLength, usedNames [filename] = usedNames[filename] + 1); // "MyDb2_log.ldf"
                    sb.Insert (databaseNameLength, '_'); // e.g. "MyDb_2_log.ldf"
                }
                else
                {
                    // Names are compared ignoring case under the current culture, so
                    // "MyDb_data.mdf" and "mydb_DATA.MDF" share one counter.
                    usedNames.Add (filename, 1);
                }

                // Only the file name part changes. The directory of the existing move target is
                // kept.
                databaseFile.MovePhysicalFilename = Path.Combine (Path.GetDirectoryName (databaseFile.MovePhysicalFilename), sb.ToString());
            }
        }

        /// <summary>
        /// Resets this <see cref="DatabaseFilenameTransformer"/>.
        /// </summary>
        public void Reset()
        {
            // Clears both counters so numbering starts again at the next database's files.
            this.usedNames.Clear();
            this.usedLogicalNames.Clear();
        }
    }
}
