/*
 * Prints tab-separated metadata read from a backup file or from a TSM-stored backup. It prints
 * either one row per backup set or one row per database file of a chosen set. The list type given
 * at construction picks the command-line parser, the action option whose value is the backup
 * location, and which listing and column layout Execute produces. Execute builds a restore config,
 * reads the set headers through BackupSetHelper, and passes them with a 1-based set index to
 * ListBackupSets or ListDatabaseFiles. Revision R0 gives the short layout; R1 gives the wider
 * layout used for the restore-header and restore-file-list types.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Melretro.SQLsafe.Shared.Tape;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// One worker class serves all four listing commands; only the list type is kept between calls,
    /// so Execute builds its config afresh each time.
    /// </summary>
    internal sealed class ListMetadataWorker : CliWorker
    {
        #region Fields

        private readonly ListType listType;

        #endregion

        #region Properties

        internal override bool ShowBanner
        {
            get { return true; }
        }

        /// <summary>
        /// Each list type has its own parser, so the options accepted depend on the command; a
        /// value outside the four defined types throws instead of falling back to a default parser.
        /// </summary>
        internal override CommandLineParser Parser
        {
            get
            {
                switch(listType)
                {
                case ListType.BackupSet:
                    return CliParsers.ListBackupSets;
                case ListType.DatabaseFile:
                    return CliParsers.ListDatabaseFiles;
                case ListType.RestoreHeaderOnly:
                    return CliParsers.RestoreHeaderOnly;
                case ListType.RestoreFileListOnly:
                    return CliParsers.RestoreFileListOnly;
                default:
                    throw new InvalidOperationException("Cannot determine appropriate Parser.");
                }
            }
        } 
        #endregion

        #region Constructors
        internal ListMetadataWorker(ListType listType)
        {
            this.listType = listType;
        }

        #endregion

        #region Worker Overrides

        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            // Index 0 is the starting value and means "every set" to ListBackupSets; the file
            // listings on the disk path promote it to 1 further down.
            RestoreOperationConfig config = new RestoreOperationConfig();
            config.BackupSetIndex = 0;
            // The TSM fallback option is filled from the registry on every call, before it is
            // known whether the location is TSM at all, and before SetTsmOptions runs on the TSM
            // path.
            config.StorageConfigOptions[Melretro.SQLsafe.Shared.Tape.TSM.TSMOption.TSMOPT_USE_DEFAULT_ON_FAILURE] = RegistrySettings.BackupService.TsmDefaultConfigFile;
            
            // Only the first BackupSet argument counts; a value that is not an integer, such as
            // "abc", leaves the index at 0, so on the disk path BackupSet lists every set and the
            // file listings use the first set.
            args.ProcessFirst(CliOption.BackupSet, 
                argument =>
                {
                    int result;
                    if(Int32.TryParse(argument.Value, out result))
                        config.BackupSetIndex = result;
                });

            // Null when the command's action option is absent (see GetFilename); the null then
            // goes into the TSM match and metadata reading below.
            config.BackupFilename = GetFilename(args);
            
            try
            {
                // A location matching the Tsm option switches to tape/TSM reading, which yields a
                // single header; the index is forced to 1, so every listing prints that one set
                // whatever BackupSet asked for.
                if(ArgumentHelper.AnyMatch(config.BackupFilename, CliOption.Tsm))
                {
                    config.StorageType = StorageDevice.Tape;
                    config.StorageProvider = StorageDeviceProvider.TSM;
                    config.BackupSetIndex = 1;

                    OperationConfigHelper.SetTsmOptions(config.StorageConfigOptions, args);
                    List<BackupSetHeader> results = new List<BackupSetHeader>();
                    // The single header is wrapped in a one-item list so the same list-and-index
                    // methods serve both the TSM and disk paths.
                    results.Add(BackupSetHelper.GetMetadataFromTape(config));

                    switch (listType)
                    {
                        case ListType.BackupSet:
                            return ListBackupSets(ListRevision.R0, results,
                                                  config.BackupSetIndex);
                        case ListType.RestoreHeaderOnly:
                            return ListBackupSets(ListRevision.R1, results,
                                                  config.BackupSetIndex);
                        case ListType.DatabaseFile:
                            return ListDatabaseFiles(ListRevision.R0, results,
                                                     config.BackupSetIndex);
                        case ListType.RestoreFileListOnly:
                            return ListDatabaseFiles(ListRevision.R1, results,
                                                     config.BackupSetIndex);
                        default:
                            throw new InvalidOperationException(
                                String.Format(Resources.Exception_UnsupportedOperation_1,
                                              listType));
                    }
                }

                // Relative-path fixing and Windows credentials apply only to the disk path; the
                // TSM branch has always returned or thrown before this point.
                CliHelper.FixRelativePaths(config);
                OperationConfigHelper.SetWindowsAuthOptions(config, args);

                switch (listType)
                {
                    case ListType.BackupSet:
                        // The flag passed to GetMetadata is true only when a Windows user name was
                        // supplied, so the credentials are used only in that case.
                        return ListBackupSets(ListRevision.R0,
                                              BackupSetHelper.GetMetadata(config.BackupFilename,
                                                                          config.WindowsUsername != null,
                                                                          config.WindowsUsername,
                                                                          config.WindowsPassword),
                                              config.BackupSetIndex);

                    case ListType.RestoreHeaderOnly:
                        return ListBackupSets(ListRevision.R1,
                                              BackupSetHelper.GetMetadata(config.BackupFilename,
                                                                          config.WindowsUsername != null,
                                                                          config.WindowsUsername,
                                                                          config.WindowsPassword),
                                              config.BackupSetIndex);

                    case ListType.DatabaseFile:
                        // A file listing needs one concrete set, so index 0 becomes the first set;
                        // an explicit index passes through unchanged and is range-checked in
                        // ListDatabaseFiles.
                        if (config.BackupSetIndex == 0)
                        {
                            config.BackupSetIndex = 1;
                        }
                        return ListDatabaseFiles(ListRevision.R0,
                                                 BackupSetHelper.GetMetadata(config.BackupFilename,
                                                                             config.WindowsUsername != null,
                                                                             config.WindowsUsername,
                                                                             config.WindowsPassword),
                                                 config.BackupSetIndex);

                    case ListType.RestoreFileListOnly:
                        if (config.BackupSetIndex == 0)
                        {
                            config.BackupSetIndex = 1;
                        }

                        return ListDatabaseFiles(ListRevision.R1,
                                                 BackupSetHelper.GetMetadata(config.BackupFilename,
                                                                             config.WindowsUsername != null,
                                                                             config.WindowsUsername,
                                                                             config.WindowsPassword),
                                                 config.BackupSetIndex);

                    default:
                        throw new InvalidOperationException(
                            String.Format(Resources.Exception_UnsupportedOperation_1, listType));
                }
            }
            catch (Exception ex)
            {
                // Any failure is printed with its message and turned into an Error result instead
                // of escaping. This includes unsupported list types, reading errors and an unknown
                // backup type from GetBackupTypeInt.
                Console.WriteLine(Resources.Error_ErrorPerformingOperation_1, ex.Message);
                return CliResult.Error;
            }
        }

        /// <summary>
        /// Each command carries the backup location as the value of its own action option, so the
        /// option read depends on the list type; the result is null when that option is missing.
        /// </summary>
        private string GetFilename(CommandLineArgumentCollection args)
        {
            CommandLineArgument arg;
            switch (listType)
            {
                case ListType.BackupSet:
                    arg = args.GetFirst(CliOption.ListBackupSetsAction);
                    break;
                case ListType.DatabaseFile:
                    arg = args.GetFirst(CliOption.ListDatabaseFilesAction);
                    break;
                case ListType.RestoreHeaderOnly:
                    arg = args.GetFirst(CliOption.RestoreHeaderOnlyAction);
                    break;
                case ListType.RestoreFileListOnly:
                    arg = args.GetFirst(CliOption.RestoreFileListOnlyAction);
                    break;
                default:
                    throw new InvalidOperationException(
                        String.Format(Resources.Exception_UnsupportedOperation_1, listType));
            }

            if (arg == null)
                return null;

            return arg.Value;
        }

        /// <summary>
        /// Prints the files of the set at a 1-based index. With 3 headers, index 2 reads
        /// headers[1], while 0, 4 or a negative index prints the invalid-index message filled with
        /// the count 3 and returns Error.
        /// </summary>
        private static CliResult ListDatabaseFiles(ListRevision rev, IList<BackupSetHeader> headers, int index)
        {
            if (headers.Count < index || index < 1)
            {
                Console.WriteLine(
                    CliHelper.FormatErrorMessage(Resources.Exception_InvalidBackupSetIndex_1),
                    headers.Count);
                return CliResult.Error;
            }

            BackupSetHeader header = headers[index - 1];

            switch (rev)
            {
                case ListRevision.R0:
                    // R0 row order is database, type, filegroup, logical name, physical name. The
                    // type column shows the file type's enum value cast to a character, or the
                    // set's backup type name when the file type is Unknown; a null filegroup
                    // prints the null marker.
                    foreach (DatabaseFile file in header.DatabaseFiles)
                    {
                        Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", header.Database,
                                          file.Type != DatabaseFileType.Unknown
                                              ? ((char) file.Type).ToString()
                                              : header.BackupType.ToString(),
                                          file.LogicalFilegroup ?? Resources.Info_NullOutput,
                                          file.LogicalFilename, file.PhysicalFilename);
                    }
                    break;
                case ListRevision.R1:

                    // R1 prefers the extended SQL info records; they are copied into a List so
                    // FindAll can filter them by runtime type.
                    List<ISQL_INFO> infos = new List<ISQL_INFO>(header.ExtendedInfo);
                    if (infos.Count > 0)
                    {
                        // Filegroups are keyed by GroupId for the lookup per file; a later record
                        // with the same id replaces an earlier one.
                        Dictionary<int, SQL_FILEGROUP_INFO> groups = new Dictionary<int, SQL_FILEGROUP_INFO>();
                        foreach (SQL_FILEGROUP_INFO group in
                            infos.FindAll(isi => isi is SQL_FILEGROUP_INFO))
                        {
                            groups[group.GroupId] = group;
                        }

                        foreach (SQL_FILE_INFO file in
                            infos.FindAll(isi => isi is SQL_FILE_INFO))
                        {
                            // Dropped files are left out. A file whose group id has no filegroup
                            // record gets the null marker in the group column rather than failing
                            // the lookup.
                            if (!file.IsDropped)
                                Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                                                  file.LogicalName, file.PhysicalName, (char) file.FileType,
                                                  groups.ContainsKey(file.GroupId)
                                                      ? groups[file.GroupId].GroupName
                                                      : Resources.Info_NullOutput,
                                                  file.FileSize, file.MaximumSize, file.FileNumber);
                        }
                    }
                    else
                    {
                        // Without extended info the basic file list is used; size, maximum size
                        // and file number are not in it, so they print as the null marker and the
                        // row keeps the same seven columns.
                        foreach (DatabaseFile file in header.DatabaseFiles)
                        {
                            Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                                              file.LogicalFilename, file.PhysicalFilename,
                                              file.Type != DatabaseFileType.Unknown
                                                  ? ((char) file.Type).ToString()
                                                  : Resources.Info_NullOutput,
                                              file.LogicalFilegroup,
                                              Resources.Info_NullOutput, Resources.Info_NullOutput,
                                              Resources.Info_NullOutput);
                        }
                    }

                    break;

                default:

                    throw new InvalidOperationException(
                        String.Format(Resources.Exception_UnsupportedOperation_1, rev));
            }

            return CliResult.Success;
        }


        /// <summary>
        /// Index 0 prints every header in order; an index from 1 to Count prints just that set, so
        /// index 2 prints headers[1]. An index above Count or below 0 prints the invalid-index
        /// message with the header count and returns Error.
        /// </summary>
        private static CliResult ListBackupSets(ListRevision rev, IList<BackupSetHeader> headers, int index)
        {
            if (headers.Count < index || index < 0)
            {
                Console.WriteLine(
                    CliHelper.FormatErrorMessage(Resources.Exception_InvalidBackupSetIndex_1),
                    headers.Count);
                return CliResult.Error;
            }

            if (index == 0)
            {
                foreach (BackupSetHeader header in headers)
                {
                    ListBackupSet(rev, header);
                }
            }
            else
            {
                if (headers.Count < index || index < 1)
                {
                    Console.WriteLine(
                        CliHelper.FormatErrorMessage(Resources.Exception_InvalidBackupSetIndex_1),
                        headers.Count);
                    return CliResult.Error;
                }

                ListBackupSet(rev, headers[index - 1]);
            }
            return CliResult.Success;
        }

        /// <summary>
        /// Writes one tab-separated line for a header: 5 columns for R0, 17 for R1. An empty or
        /// null set name or description prints the null marker.
        /// </summary>
        private static void ListBackupSet(ListRevision rev, BackupSetHeader header)
        {
            switch (rev)
            {
                case ListRevision.R0:

                    // R0 order is set index, database, name, description and the numeric backup
                    // type from GetBackupTypeInt.
                    Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", header.BackupSetIndex, header.Database,
                                      String.IsNullOrEmpty(header.BackupSetName)
                                          ? Resources.Info_NullOutput
                                          : header.BackupSetName,
                                      String.IsNullOrEmpty(header.BackupSetDescription)
                                          ? Resources.Info_NullOutput
                                          : header.BackupSetDescription,
                                      GetBackupTypeInt(header.BackupType));

                    break;

                case ListRevision.R1:

                    // Uses the first config record found in the extended info; when there is none,
                    // every column taken from it prints the null marker.
                    SQL_CONFIG_INFO ci =
                        (SQL_CONFIG_INFO) new List<ISQL_INFO>(header.ExtendedInfo).Find(isi => isi is SQL_CONFIG_INFO);

                    // Dates not later than DateTime.MinValue count as unset and print the null
                    // marker. Other dates use the yyyy-MM-dd HH:mm:ss pattern, and ".000" is not a
                    // date format specifier, so it is written as literal text.
                    Console.WriteLine(
                        "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t{14}\t{15}\t{16}",
                        String.IsNullOrEmpty(header.BackupSetName) ? Resources.Info_NullOutput : header.BackupSetName,
                        String.IsNullOrEmpty(header.BackupSetDescription)
                            ? Resources.Info_NullOutput
                            : header.BackupSetDescription,
                        GetBackupTypeInt(header.BackupType),
                        header.BackupSetIndex,
                        header.Username,
                        header.ServerInstanceName,
                        header.Database,
                        ci != null ? ci.DatabaseVersion.ToString() : Resources.Info_NullOutput,
                        ci != null
                            ? (ci.DatabaseCreationDate > DateTime.MinValue
                                   ? ci.DatabaseCreationDate.ToString("yyyy-MM-dd HH:mm:ss.000")
                                   : Resources.
                                         Info_NullOutput)
                            : Resources.Info_NullOutput,
                        ci != null ? ci.BackupSize.ToString() : Resources.Info_NullOutput,
                        ci != null
                            ? (ci.BackupStartDate > DateTime.MinValue
                                   ? ci.BackupStartDate.ToString("yyyy-MM-dd HH:mm:ss.000")
                                   : Resources.
                                         Info_NullOutput)
                            : Resources.Info_NullOutput,
                        ci != null
                            ? (ci.BackupFinishDate > DateTime.MinValue
                                   ? ci.BackupFinishDate.ToString("yyyy-MM-dd HH:mm:ss.000")
                                   : Resources.
                                         Info_NullOutput)
                            : Resources.Info_NullOutput,
                        ci != null ? ci.CompatibilityLevel.ToString() : Resources.Info_NullOutput,
                        ci != null ? ci.ServerVersion.Major.ToString() : Resources.Info_NullOutput,
                        ci != null ? ci.ServerVersion.Minor.ToString() : Resources.Info_NullOutput,
                        ci != null ? ci.ServerVersion.Build.ToString() : Resources.Info_NullOutput,
                        ci != null ? ci.CollationID.ToString() : Resources.Info_NullOutput);

                    break;

                default:

                    throw new InvalidOperationException(
                        String.Format(Resources.Exception_UnsupportedOperation_1, rev));
            }

        }

        /// <summary>
        /// Turns the backup type into the number printed in the type column: Full 1, Log 2, File 4,
        /// Differential 5. Any other value throws ArgumentOutOfRangeException, which Execute's
        /// catch reports as an error.
        /// </summary>
        private static int GetBackupTypeInt(BackupType backupType)
        {
            switch (backupType)
            {
                case BackupType.Full:
                    return 1;

                case BackupType.Differential:
                    return 5;

                case BackupType.File:
                    return 4;

                case BackupType.Log:
                    return 2;

                default:
                    throw new ArgumentOutOfRangeException("Unsupported BackupType.");
            }
        }

        #endregion

        #region Auxiliary Types

        /// <summary>
        /// The four commands this worker serves; each has its own parser, action option and listing
        /// method.
        /// </summary>
        internal enum ListType
        {
            BackupSet,
            DatabaseFile,
            RestoreHeaderOnly,
            RestoreFileListOnly
        }

        /// <summary>
        /// Column layout selector: R0 is the short form used by the list commands, R1 the wider
        /// form used by the restore-header and restore-file-list commands.
        /// </summary>
        internal enum ListRevision
        {
            R0,
            R1
        }

        #endregion
    }
}
