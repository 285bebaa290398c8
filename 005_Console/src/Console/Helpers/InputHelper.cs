using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Console.Dialogs;
using Core.BackupInfo;

namespace Console.Helpers
{
    /// <summary>
    /// Turns what the user typed or picked as backup files into file names, and reads their
    /// backups into a virtual database through the service.
    /// </summary>
    internal static class InputHelper
    {
        /// <summary>
        /// Reads the backups of the files named in input ('|' between names) into the virtual
        /// database, showing the reading progress. True when the database then holds backups,
        /// false when no file or backup was found, null when the user cancelled.
        /// </summary>
        internal static bool? ParseBackupFileInput(string input, VirtualDatabase virtualDatabase)
        {
            List<string> files = new List<string>();
            foreach (string name in (input ?? string.Empty).Split('|'))
            {
                List<string> valid = GetValidFiles(name, virtualDatabase);
                if (valid != null)
                    files.AddRange(valid);
            }
            if (files.Count == 0)
                return false;

            using (GetBackupInfoDialog dialog = new GetBackupInfoDialog(files.ToArray(), virtualDatabase))
            {
                switch (dialog.ShowDialog(Form.ActiveForm))
                {
                    case DialogResult.OK:
                        return (virtualDatabase.FileSets != null && virtualDatabase.FileSets.Count > 0);
                    case DialogResult.Cancel:
                        return null;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The files one entry names: all files of a folder, the files a wildcard matches, or the
        /// file itself. Files the virtual database already holds are left out; null when nothing
        /// is named.
        /// </summary>
        internal static List<string> GetValidFiles(string input, VirtualDatabase virtualDatabase)
        {
            string path = (input ?? string.Empty).Trim().Trim('"').Trim();
            if (path.Length == 0)
                return null;

            List<string> files = new List<string>();
            if (Directory.Exists(path))
            {
                files.AddRange(Directory.GetFiles(path));
            }
            else if (path.IndexOfAny(new char[] { '*', '?' }) >= 0)
            {
                string folder = Path.GetDirectoryName(path);
                files.AddRange(Directory.GetFiles(string.IsNullOrEmpty(folder) ? "." : folder, Path.GetFileName(path)));
            }
            else
            {
                // The service reads the file, so a name this computer cannot see is still passed on.
                files.Add(path);
            }

            if (virtualDatabase != null && virtualDatabase.FileSets != null)
            {
                foreach (BackupFileSet fileSet in virtualDatabase.FileSets)
                {
                    if (fileSet.DataSets == null)
                        continue;
                    foreach (DataSetInfo dataSet in fileSet.DataSets)
                    {
                        files.RemoveAll(delegate(string f) { return string.Equals(f, dataSet.File, StringComparison.OrdinalIgnoreCase); });
                    }
                }
            }
            return files;
        }
    }
}
