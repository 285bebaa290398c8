/*
 * Renders the command-line help text. With no arguments it prints the general usage screen.
 * Otherwise it prints detailed usage for the named action, or, when the name is "all", a page for
 * every listed action in a print-oriented layout. Each help row is looked up by argument name in a
 * case-insensitive static table of syntax and description pairs, which is filled during type
 * initialization. WriteHelper lays out each row using a WriteLayout's two column margins and
 * word-wraps descriptions to the console width or to a fixed 70-column page. Several actions
 * appear only when a filter service executable sits beside the entry assembly, some options are
 * hidden for the Lite product type, and rows begin with a newline instead of ending with one, so
 * callers close a block with an empty WriteLine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Provides access logic for CLI help.
    /// </summary>
    internal sealed class HelpWorker : CliWorker
    {
        //
        // Members
        //

        private const int LAYOUT_USAGE_MARGIN = 3;
        /// <summary>
        /// Page width in columns for printable output and the fallback wrap width for console
        /// output; it also centers the "all" banner and sizes the synopsis underline (70 - 3 = 67
        /// underscores).
        /// </summary>
        private const int PRINT_PAGE_WIDTH = 70;
        /// <summary>
        /// Read once during type initialization; when true, the restore-password option of Create
        /// and the whole TSM block are left out of the help.
        /// </summary>
        private static readonly bool isLite = RegistrySettings.BackupService.ProductType == Melretro.SQLsafe.Shared.Licensing.SQLsafeProductType.Lite;
        /// <summary>
        /// Keyed with culture-invariant, case-insensitive comparison, so "map" and "MAP" find the
        /// same entry. As a static field initializer it runs before the static constructor body, so
        /// the dictionary exists when InitHelpInfo fills it.
        /// </summary>
        private static readonly Dictionary<string, CliHelpInfo> helpInfos = new Dictionary<string, CliHelpInfo>(StringComparer.InvariantCultureIgnoreCase);

        //
        // Constructors
        //

        static HelpWorker()
        {
            // Fills the help table once per type, before any WriteUsage or GetHelpInfo call can
            // read it.
            InitHelpInfo();
        }

        //
        // Properties
        //

        internal override bool ShowBanner
        {
            get { return true; }
        }

        //
        // Overriden Members
        //

        internal override CommandLineParser Parser
        {
            get { return CliParsers.Help; }
        }

        /// <summary>
        /// Always reports success: an unknown action name is not an error here, because the
        /// per-action writer falls back to the general usage screen.
        /// </summary>
        internal override CliResult Execute(CommandLineArgumentCollection args)
        {
            // With no arguments only the general screen is printed, in console layout; otherwise
            // the value of the first positional help argument names the action, which is written
            // in console layout (isPrintable false) with its one-line synopsis shown.
            if (args.Count == 0)
                //
                // Display general help
                //
                WriteUsage(Console.Out, false);
            else // there are some operations to perform
            {
                //
                // Process positional argument
                //
                args.ProcessFirst(CliOption.HelpAction, arg => WriteUsage(Console.Out, arg.Value, false, true));
            }

            return CliResult.Success;
        }

        //
        // Internal Interface
        //

        #region Usage Text Writing

        /// <summary>
        /// Writes the general usage text to the console.
        /// </summary>
        /// <param name="writer">The object to use for writing.</param>
        /// <param name="isPrintable">Indicates whether output should be tailored to a printable text grid.</param>
        internal static void WriteUsage(TextWriter writer, bool isPrintable)
        {
            // The helper writes to the caller's writer, so the same text can go to the console or,
            // from the "all" path, to a redirected printable stream.
            WriteHelper helper = new WriteHelper(writer, isPrintable);
            // Both layouts start the left column at column 3 and the description at column 35 on
            // the same line, so they are interchangeable here.
            WriteLayout l1 = new WriteLayout(LAYOUT_USAGE_MARGIN, 35, false);
            WriteLayout l2 = new WriteLayout(LAYOUT_USAGE_MARGIN, 35, false);

            // Command synopsis
            writer.WriteLine("Usage:");
            // Each synopsis row shows the executable name from CliHelper, with the description in
            // the second column, word-wrapped if it runs past the wrap width.
            helper.WriteLine(l1, String.Format("{0} <action> [options]", CliHelper.ApplicationExe), "Perform an action.");
            helper.WriteLine(l1, String.Format("{0} help <action>", CliHelper.ApplicationExe), "Display detailed help for an action.");
            helper.WriteLine(l1, String.Format("{0} {1} <filename>", CliHelper.ApplicationExe, CliOption.ArgsFile),
                           "Perform the action defined within an argument file.");
            helper.WriteLine();

            // Parameter descriptions
            helper.WriteLine(l2, "<action>", "A keyword that tells SQLsafe what to do.");
            helper.WriteLine(l2, "<filename>", "Specifies the file that contains command line arguments.");

            // Operations list
            helper.WritePaddedLine("Actions:");
            // Each action row takes its text from the help table through the token's name; an
            // action missing from that table makes GetHelpInfo throw InvalidOperationException.
            helper.WriteLine(l2, CliOption.HelpAction);
            // The filter-service actions are listed only when the service executable is found or
            // its location cannot be checked; GetOperationList applies the same test, so the Help
            // page's action list matches this screen.
            if (IsSQLvdbFilterServicePresent())
            {
                helper.WriteLine(l2, CliOption.CreateAction);
                helper.WriteLine(l2, CliOption.RemoveAction);
                helper.WriteLine(l2, CliOption.CleanupAction);
                helper.WriteLine(l2, CliOption.EncryptWindowsPasswordAction);
                helper.WriteLine(l2, CliOption.EncryptSqlPasswordAction);
                helper.WriteLine(l2, CliOption.EncryptRestorePasswordAction);
            }
            // Map is listed whether or not the filter service is present, and always last.
            helper.WriteLine(l2, CliOption.MapAction);
            // Ends the last row, since every row begins rather than ends with a newline.
            helper.WriteLine();
        }

        /// <summary>
        /// Writes the usage text for a specific operation to the specified writer object.
        /// </summary>
        /// <param name="writer">The object to use for writing.</param>
        /// <param name="action">The name of the operation to output help for.</param>
        /// <param name="isPrintable">Indicates whether output should be tailored to a printable text grid.</param>
        /// <param name="showSynopsis">Indicates whether a-line summary should be displayed.</param>
        internal static void WriteUsage(TextWriter writer, string action, bool isPrintable, bool showSynopsis)
        {
            // The literal "all" is matched case-insensitively and takes precedence over every
            // action name.
            if (String.Compare(action, "all", true) == 0)
            {
                //
                // Output documentation for all operations.
                //

                #region All Actions

                IList<string> operations = GetOperationList();
                // Centering example with the 70-column page and this 16-character title: the '='
                // rules are 16 + 2 = 18 wide and indented (70 - 16 - 2) / 2 = 26 spaces, while the
                // title is indented (70 - 16) / 2 = 27, so each rule overhangs the title by one
                // column on both sides.
                const string title = "Syntax Reference";
                writer.WriteLine(
                    new string(' ', (PRINT_PAGE_WIDTH - title.Length - 2) / 2) +
                    new string('=', title.Length + 2));
                writer.WriteLine(
                    new string(' ', (PRINT_PAGE_WIDTH - title.Length) / 2) +
                    title);
                writer.WriteLine(
                    new string(' ', (PRINT_PAGE_WIDTH - title.Length - 2) / 2) +
                    new string('=', title.Length + 2));

                // The "all" output is always printable regardless of the isPrintable argument, so
                // the banner and every section share the fixed 70-column grid.
                WriteUsageSynopsis(new WriteHelper(writer, true), "Overview");

                writer.WriteLine();
                writer.WriteLine();
                // An empty action name matches no branch below and falls through to the general
                // usage screen, here rendered with the printable layout.
                WriteUsage(writer, string.Empty, true, showSynopsis);
                writer.WriteLine();
                writer.WriteLine();
                writer.WriteLine();

                // Operations come in GetOperationList order, which puts Help first and Map last.
                for (int i = 0; i < operations.Count; i++)
                {
                    // skip 'HELP' output
                    if (!Match(operations[i], CliOption.HelpAction.Name))
                    {
                        // Each non-Help page is written printable and keeps the caller's
                        // showSynopsis setting.
                        WriteUsage(
                            writer,
                            operations[i], true, showSynopsis);

                        // Three blank lines separate consecutive pages; the index test leaves none
                        // after the final entry, which is Map.
                        if (i < operations.Count - 1)
                        {
                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();
                        }
                    }
                }

                // Returns so the single-action branches below are not also run for "all".
                return;

                #endregion
            }

            // From here on isPrintable decides the wrap width: a fixed 70 columns when true, the
            // console window width otherwise.
            WriteHelper helper = new WriteHelper(writer, isPrintable);
            WriteLayout l1 = new WriteLayout(3, 35, false);
            // l2 differs from l1 only in DoubleLine, which moves the description to its own line
            // starting at column 35; it is used for options with long syntax strings such as the
            // Move, RecoveryMode and stop-mark parameter lists.
            WriteLayout l2 = new WriteLayout(3, 35, true);

            // Each action branch follows the same order: optional synopsis, a "Usage:" heading,
            // the command line, its positional parameters, then option groups whose rows come from
            // the help table.
            if (Match(action, CliOption.CreateAction.Name))
            {
                #region Create Action

                if (showSynopsis)
                    WriteUsageSynopsis(helper, Resources.Help_Create);

                helper.WritePaddedLine("Usage:");

                // An int margin of 3 places the text at column 3 with no second column.
                helper.WriteLine(3, "SQLvdbCmd Create <db_name> <backup_archive> [options]");
                helper.WriteLine();

                helper.WriteLine(l1, "<db_name>", "Name of the database.");
                helper.WriteLine(l1, "<backup_archive>", "Path to the backup archive.");

                helper.WritePaddedLine("Common Options:");
                helper.WriteLine(l1, CliOption.BackupSet);
                helper.WriteLine(l1, CliOption.DisconnectUsers);
                // The encrypted restore password option is omitted for the Lite product type.
                if (!isLite)
                {
                    helper.WriteLine(l1, CliOption.EncryptedRestorePassword);
                }
                helper.WriteLine(l1, CliOption.InstanceName);
                // Move uses the double-line layout because its two-placeholder parameter list
                // alone is longer than the 35-column first column.
                helper.WriteLine(l2, CliOption.Move);
                helper.WriteLine(l1, CliOption.Password);
                helper.WriteLine(l1, CliOption.Server);
                helper.WriteLine(l1, CliOption.Replace);
                // The shared security block follows the common options under its own heading.
                WriteUsageSecurityOptions(helper, l1);

                helper.WritePaddedLine("Advanced Options:");
                helper.WriteLine(l1, CliOption.ArgsFile);
                helper.WriteLine(l1, CliOption.Diff);
                helper.WriteLine(l1, CliOption.Log);
                helper.WriteLine(l1, CliOption.BackupFile);
                helper.WriteLine(l1, CliOption.IncludeLogins);
                helper.WriteLine(l1, CliOption.KeepReplication);
                helper.WriteLine(l1, CliOption.NoChecksum);
                // RecoveryMode, StopAtMark and StopBeforeMark use the double-line layout for their
                // bracketed sub-option parameter lists.
                helper.WriteLine(l2, CliOption.RecoveryMode);
                helper.WriteLine(l1, CliOption.StopAt);
                helper.WriteLine(l2, CliOption.StopAtMark);
                helper.WriteLine(l2, CliOption.StopBeforeMark);
                helper.WriteLine(l1, CliOption.After);
                // Ends the last option row.
                writer.WriteLine();

                #endregion
            }
            else if (Match(action, CliOption.RemoveAction.Name))
            {
                #region Remove Action

                if (showSynopsis)
                    WriteUsageSynopsis(helper, Resources.Help_RemoveAction);

                helper.WritePaddedLine("Usage:");

                helper.WriteLine(3, "SQLvdbCmd Remove <db_name> [options]");
                helper.WriteLine();

                helper.WriteLine(l1, "<db_name>", "Name of the database.");

                helper.WritePaddedLine("Common Options:");
                // Remove lists only the instance option, and no security block is written for it.
                helper.WriteLine(l1, CliOption.InstanceName);

                helper.WriteLine();

                #endregion
            }
            else if (Match(action, CliOption.CleanupAction.Name))
            {
                #region Cleanup Action

                if (showSynopsis)
                    WriteUsageSynopsis(helper, Resources.Help_Cleanup);

                helper.WritePaddedLine("Usage:");

                // Cleanup takes no arguments, so no parameter or option rows follow the usage
                // line.
                helper.WriteLine(3, "SQLvdbCmd Cleanup");
                helper.WriteLine();

                helper.WriteLine(3, "This command has no options.");

                helper.WriteLine();

                #endregion
            }
            else if (Match(action, CliOption.MapAction.Name))
            {
                #region Map Action

                if (showSynopsis)
                    WriteUsageSynopsis(helper, Resources.Help_Map);

                helper.WritePaddedLine("Usage:");

                helper.WriteLine(3, "SQLvdbCmd Map <backup_archive> [options]");
                helper.WriteLine();

                helper.WriteLine(l1, "<backup_archive>", "Path to the backup archive.");

                helper.WritePaddedLine("Common Options:");
                helper.WriteLine(l1, CliOption.BackupFile);
                helper.WriteLine(l1, CliOption.Password);
                helper.WriteLine(l1, CliOption.EncryptedBackupPassword);
                helper.WriteLine(l1, CliOption.Trace);

                // Map writes its own security heading with only the Windows credential rows,
                // instead of calling WriteUsageSecurityOptions, which would also add the SQL and
                // prompt options.
                helper.WritePaddedLine("Security Options:");
                helper.WriteLine(l1, CliOption.WindowsUsername);
                helper.WriteLine(l1, CliOption.WindowsPassword);
                helper.WriteLine(l1, CliOption.EncryptedWindowsPassword);

                helper.WriteLine();

                #endregion
            }
            else if (Match(action,
                CliOption.EncryptBackupPasswordAction.Name,
                CliOption.EncryptRestorePasswordAction.Name,
                CliOption.EncryptSqlPasswordAction.Name,
                CliOption.EncryptWindowsPasswordAction.Name))
            {
                #region Password Actions

                // The four password actions share one page, and their syntax and description come
                // from the table entry for the typed name. The backup password action is matched
                // here even though GetOperationList does not list it, so its page appears only
                // when it is asked for by name.
                CliHelpInfo data = GetHelpInfo(action);

                if (showSynopsis)
                    WriteUsageSynopsis(helper, data.Description);

                helper.WritePaddedLine("Usage:");

                // These entries were built without a parameter list, so Syntax is the action name
                // alone and "<password>" is appended once here.
                helper.WriteLine(3, String.Format("SQLvdbCmd {0} <password>", data.Syntax));
                helper.WriteLine();

                helper.WriteLine(l1, "<password>", "Plain-text password to encrypt.");

                helper.WriteLine();

                #endregion
            }
            else if (Match(action, CliOption.HelpAction.Name))
            {
                #region Help Action

                // Margins 3 and 6 put each example number at column 3 and its text at column 6.
                WriteLayout wl = new WriteLayout(LAYOUT_USAGE_MARGIN, 6, false);

                if (showSynopsis)
                    WriteUsageSynopsis(helper, Resources.Help_Help);

                helper.WritePaddedLine("Usage:");

                helper.WriteLine(3, "SQLsafeCmd Help <action>");
                helper.WriteLine(3, "SQLsafeCmd Help ALL");
                helper.WriteLine();

                StringBuilder operationsList = new StringBuilder();
                IList<string> operations = GetOperationList();

                // Builds "A | B | ... | " and then trims the trailing separator; with the
                // operations Help and Map the result is "Help | Map", which the doubled braces in
                // the format wrap as "{Help | Map}".
                foreach (string s in operations)
                    operationsList.AppendFormat("{0} | ", s);

                helper.WriteLine(l1, "<action>", String.Format("{{{0}}} The action to display detailed help for.",
                    operationsList.ToString().TrimEnd('|', ' ')));
                helper.WriteLine(l1, "ALL", "Display help for all actions.  Output is specially formatted for printing.");

                helper.WritePaddedLine("Examples:");

                helper.WriteLine(wl, "1.", "To display help for syntax and parameters related to the Backup action:");
                helper.WriteLine();
                // An int margin of 6 puts the example command at column 6, aligned with the
                // example text above it.
                helper.WriteLine(wl.Margin2, "SQLsafeCmd Help Backup");
                helper.WriteLine();

                helper.WriteLine(wl, "2.", "Output help for all SQLsafe CLI actions and parameters to a text file named SQLsafeCLIHelp.txt:");
                helper.WriteLine();
                helper.WriteLine(wl.Margin2, "SQLsafeCmd Help All > SQLsafeCLIHelp.txt");
                helper.WriteLine();

                #endregion
            }
            else // refers to the general usage action
            {
                // Any name that matches none of the branches, including the empty string from the
                // "all" path, prints the general screen with the caller's isPrintable.
                WriteUsage(writer, isPrintable);
            }
        }

        //
        // Private Interface
        //

        private static bool IsSQLvdbFilterServicePresent()
        {
            try
            {
                // Looks for the service executable in the entry assembly's directory.
                var directory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                return (File.Exists(Path.Combine(directory, @"SQLvdbFilterService.exe")));
            }
            catch (Exception)
            {
                // Any failure to resolve that directory, for example when there is no entry
                // assembly, counts as present, so the full action list is shown.
                return true; //we should show the menu if we can't read the file location
            }
        }

        /// <summary>
        /// Holds one help row: Syntax is the left-column text and Description is the wrapped
        /// right-column text.
        /// </summary>
        internal struct CliHelpInfo
        {
            internal readonly string Syntax;
            internal readonly string Description;

            internal CliHelpInfo(string syntax, string paramlist, string description)
            {
                // The parameter list is appended after one space only when it is non-empty;
                // passing "" (as FailOnMirrorError does) gives the bare name, the same result as
                // the two-argument constructor.
                Syntax = !string.IsNullOrEmpty(paramlist)
                             ? string.Format("{0} {1}", syntax, paramlist)
                             : syntax;
                Description = description;
            }

            internal CliHelpInfo(string syntax, string description)
            {
                Syntax = syntax;
                Description = description;
            }
        }

        /// <summary>
        /// Lists the actions that have help pages, in display order: the filter-service actions are
        /// inserted between Help and Map under the same condition the general usage screen uses.
        /// </summary>
        private static IList<string> GetOperationList()
        {
            List<string> result = new List<string> { CliOption.HelpAction.Name };
            if (IsSQLvdbFilterServicePresent())
            {
                result.Add(CliOption.CreateAction.Name);
                result.Add(CliOption.RemoveAction.Name);
                result.Add(CliOption.CleanupAction.Name);
                result.Add(CliOption.EncryptRestorePasswordAction.Name);
                result.Add(CliOption.EncryptSqlPasswordAction.Name);
                result.Add(CliOption.EncryptWindowsPasswordAction.Name);
            }

            result.Add(CliOption.MapAction.Name);

            return result;
        }

        private static void WriteUsageSynopsis(WriteHelper helper, string text)
        {
            // Printable form: a newline, the text, then a 67-underscore rule on the next line,
            // leaving that line open for the following row.
            if (helper.IsPrintable)
            {
                helper.WriteLine(text);
                helper.WriteLine(new string('_', PRINT_PAGE_WIDTH - LAYOUT_USAGE_MARGIN));
            }
            else
            {
                // Console form: the text continues the current line with no leading newline,
                // starting at column 3, and wraps with the same two-space indent.
                helper.Write(3, text);
            }
        }

        /// <summary>
        /// Writes the security heading and the credential option rows with the caller's layout;
        /// each of these tokens needs a help table entry.
        /// </summary>
        private static void WriteUsageSecurityOptions(WriteHelper helper, WriteLayout layout)
        {
            helper.WritePaddedLine("Security Options:");
            helper.WriteLine(layout, CliOption.NoPrompt);
            helper.WriteLine(layout, CliOption.SecurityModel);
            helper.WriteLine(layout, CliOption.SqlUsername);
            helper.WriteLine(layout, CliOption.SqlPassword);
            helper.WriteLine(layout, CliOption.EncryptedSqlPassword);
            helper.WriteLine(layout, CliOption.WindowsUsername);
            helper.WriteLine(layout, CliOption.WindowsPassword);
            helper.WriteLine(layout, CliOption.EncryptedWindowsPassword);
        }

        /// <summary>
        /// Adds the TSM heading and rows only when the product type is not Lite; extraParams are
        /// appended after the fixed TSM rows in the given order, and with none only the fixed rows
        /// appear.
        /// </summary>
        private static void WriteUsageTSMOptions(WriteHelper helper, WriteLayout layout, params CommandLineArgumentToken[] extraParams)
        {
            if (!isLite)
            {
                helper.WritePaddedLine("Tivoli Storage Manager Options:");
                helper.WriteLine(layout, CliOption.TsmClientOwnerName);
                helper.WriteLine(layout, CliOption.TsmClientOwnerPassword);
                helper.WriteLine(layout, CliOption.EncryptedTsmClientOwnerPassword);
                helper.WriteLine(layout, CliOption.TsmConfigFile);
                helper.WriteLine(layout, CliOption.TsmHighLevel);
                helper.WriteLine(layout, CliOption.TsmLowLevel);
                helper.WriteLine(layout, CliOption.TsmTcpServerAddress);
                helper.WriteLine(layout, CliOption.TsmTcpPort);

                foreach (CommandLineArgumentToken extraParam in extraParams)
                {
                    helper.WriteLine(layout, extraParam);
                }
            }
        }

        /// <summary>
        /// Returns true if test equals any entry, compared case-insensitively with current-culture
        /// rules of String.Compare; an empty list yields false.
        /// </summary>
        private static bool Match(string test, params string[] matchList)
        {
            foreach (string name in matchList)
            {
                if (String.Compare(test, name, true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Describes a two-column row: Margin1 and Margin2 are the 1-based columns where the first
        /// and second texts start, DoubleLine puts the second text on its own line, and
        /// SkipFirstNewLine continues the current line instead of starting a new one.
        /// </summary>
        private struct WriteLayout
        {
            internal readonly int Margin1;
            internal readonly int Margin2;
            internal readonly bool DoubleLine;
            internal readonly bool SkipFirstNewLine;

            /// <summary>
            /// The three-argument form always starts a new line.
            /// </summary>
            internal WriteLayout(int margin1, int margin2, bool doubleLine) : this(margin1, margin2, doubleLine, false)
            {
            }

            internal WriteLayout(int margin1, int margin2, bool doubleLine, bool skipFirstNewLine)
            {
                Margin1 = margin1;
                Margin2 = margin2;
                DoubleLine = doubleLine;
                SkipFirstNewLine = skipFirstNewLine;
            }
        }

        /// <summary>
        /// Pairs a TextWriter with the printable flag that selects the wrap width. Every row writes
        /// its newline first, so consecutive rows need no separators and the final row is left
        /// open.
        /// </summary>
        private class WriteHelper
        {
            private readonly TextWriter writer;
            private readonly bool isPrintable;

            internal WriteHelper(TextWriter writer, bool isPrintable)
            {
                this.writer = writer;
                this.isPrintable = isPrintable;
            }

            internal bool IsPrintable
            {
                get { return isPrintable; }
            }

            internal void WriteLine()
            {
                writer.WriteLine();
            }

            internal void WriteLine(string text)
            {
                // Starts a new line and writes the text with no margin, leaving the line open.
                writer.WriteLine();
                writer.Write(text);
            }

            internal void Write(int margin, string text)
            {
                // Continues the current line with the text starting at column margin; used for the
                // console synopsis.
                WriteLine(new WriteLayout(1, margin, false, true), string.Empty, text);
            }

            internal void WriteLine(int margin, string text)
            {
                // Same as Write but on a new line.
                WriteLine(new WriteLayout(1, margin, false), string.Empty, text);
            }

            internal void WritePaddedLine(string text)
            {
                // Produces a blank line, the heading at column 1 and a line break; the next row's
                // own leading newline then adds a blank line under the heading.
                WriteLine(Environment.NewLine + text + Environment.NewLine);
            }

            internal void WriteLine(WriteLayout layout, CliHelpInfo info)
            {
                WriteLine(layout, info.Syntax, info.Description);
            }

            internal void WriteLine(WriteLayout layout, string text)
            {
                WriteLine(layout, string.Empty, text);
            }

            internal void WriteLine(WriteLayout layout, CommandLineArgumentToken token)
            {
                // Rows for argument tokens are found by the token's Name; a missing entry throws
                // InvalidOperationException from GetHelpInfo.
                WriteLine(layout, GetHelpInfo(token.Name));
            }

            internal void WriteLine(WriteLayout layout, string text1, string text2)
            {
                // Skipped only by Write, so its text continues on the current line.
                if (!layout.SkipFirstNewLine)
                    writer.WriteLine();

                // pad arg1 margin
                text1 = new string(' ', layout.Margin1 - 1) + text1;

                // Pads to Margin2 - 1 characters so the description starts at column Margin2.
                // Example with margins 3 and 35: "<db_name>" gets two spaces for 11 characters,
                // then 35 - 11 - 1 = 23 spaces bring it to 34. Text already Margin2 characters or
                // longer gets no padding.
                if (text1.Length < layout.Margin2)
                    text1 += new string(' ', layout.Margin2 - text1.Length - 1);

                writer.Write(text1);

                // lineLength tracks the current column for wrapping and starts after the padded
                // first column.
                int lineLength = text1.Length;
                // Double-line rows break after the first column and indent the description to
                // column Margin2.
                if (layout.DoubleLine)
                {
                    writer.WriteLine();
                    writer.Write(new string(' ', layout.Margin2 - 1));
                }

                // Printable output always wraps at 70 columns; console output uses the window
                // width when it can be read.
                int lineWrapWidth = PRINT_PAGE_WIDTH;

                if (!isPrintable)
                {
                    try
                    {
                        // When output is redirected, reading Console.WindowWidth can throw
                        // IOException (or, under Mono, gives 0). The fallback is then the print width.
                        if (!Console.IsOutputRedirected)
                            lineWrapWidth = Console.WindowWidth;
                    }
                    catch (IOException)
                    {
                    }
                }

                // Splitting on single spaces keeps runs of spaces as empty words, which add only
                // their separating space.
                string[] words = text2.Split(' ');

                for (int i = 0; i < words.Length; i++)
                {
                    // A word moves to a new line, indented to column Margin2, when its length plus
                    // one would pass the wrap width. Example at width 70 and column 60: a
                    // 9-character word gives 70 and fits, while a 10-character word gives 71 and
                    // wraps. A word longer than the remaining width still goes out whole on its
                    // new line.
                    if (lineLength + words[i].Length + 1 > lineWrapWidth)
                    {
                        writer.WriteLine();
                        writer.Write(new string(' ', layout.Margin2 - 1));
                        lineLength = layout.Margin2 - 1;
                    }

                    writer.Write(words[i]);
                    lineLength += words[i].Length;

                    // A separating space is written only between words and only while the column
                    // is below width - 1; otherwise a non-empty next word always fails the fit
                    // test and wraps.
                    if (i < words.Length - 1 && lineLength < lineWrapWidth - 1)
                    {
                        writer.Write(' ');
                        lineLength++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the help row for an argument or action name, matched case-insensitively.
        /// </summary>
        internal static CliHelpInfo GetHelpInfo(string argumentName)
        {
            // Null or empty names are rejected before any lookup.
            ArgumentHelper.AssertNotNullOrEmpty(argumentName, "argumentName");

            // Fills the table if it is still empty; the static constructor normally has done this
            // already.
            if (helpInfos.Count == 0)
                InitHelpInfo();

            CliHelpInfo result;

            if (helpInfos.TryGetValue(argumentName, out result))
                return result;

            // Every name passed here must have an entry; an unregistered name ends the help output
            // with this exception rather than skipping the row.
            throw new InvalidOperationException(String.Format(
                "A CommandLineOptionHelpInfo is not defined for the parameter \"{0}\".", argumentName));
        }

        private static void InitHelpInfo()
        {
            // The emptiness check makes repeat calls leave existing entries untouched. Entries are
            // set through the indexer, so a repeated key replaces the earlier entry instead of
            // throwing.
            if (helpInfos.Count == 0)
            {
                #region Actions

                helpInfos[CliOption.BackupAction] = new CliHelpInfo(CliOption.BackupAction, Resources.Help_Backup);
                // The "TSM" parameter list makes this row's syntax the action name followed by "
                // TSM"; Expire and Extract are built the same way.
                helpInfos[CliOption.BrowseAction] = new CliHelpInfo(CliOption.BrowseAction, "TSM",
                    Resources.Help_Browse);
                helpInfos[CliOption.ExpireAction] = new CliHelpInfo(CliOption.ExpireAction, "TSM",
                    Resources.Help_Expire);
                helpInfos[CliOption.EncryptBackupPasswordAction] =
                    new CliHelpInfo(CliOption.EncryptBackupPasswordAction, Resources.Help_EncryptBackupPassword);
                helpInfos[CliOption.EncryptRestorePasswordAction] =
                    new CliHelpInfo(CliOption.EncryptRestorePasswordAction, Resources.Help_EncryptRestorePassword);
                helpInfos[CliOption.EncryptSqlPasswordAction] = new CliHelpInfo(CliOption.EncryptSqlPasswordAction,
                    Resources.Help_EncryptSqlPassword);
                helpInfos[CliOption.EncryptWindowsPasswordAction] =
                    new CliHelpInfo(CliOption.EncryptWindowsPasswordAction, Resources.Help_EncryptWindowsPassword);
                helpInfos[CliOption.ExtractAction] = new CliHelpInfo(CliOption.ExtractAction, "TSM",
                    Resources.Help_Extract);
                helpInfos[CliOption.HelpAction] = new CliHelpInfo(CliOption.HelpAction, Resources.Help_Help);
                helpInfos[CliOption.LicenseAction] = new CliHelpInfo(CliOption.LicenseAction, Resources.Help_License);
                helpInfos[CliOption.RestoreHeaderOnlyAction] = new CliHelpInfo(CliOption.RestoreHeaderOnlyAction,
                    Resources.Help_ListBackupSets);
                helpInfos[CliOption.RestoreFileListOnlyAction] = new CliHelpInfo(CliOption.RestoreFileListOnlyAction,
                    Resources.Help_ListDatabaseFiles);
                helpInfos[CliOption.RestoreAction] = new CliHelpInfo(CliOption.RestoreAction, Resources.Help_Restore);
                helpInfos[CliOption.InstantRestoreAction] = new CliHelpInfo(CliOption.InstantRestoreAction, Resources.Help_InstantRestore);
                helpInfos[CliOption.VerifyAction] = new CliHelpInfo(CliOption.VerifyAction, Resources.Help_Verify);
                helpInfos[CliOption.InstallXspAction] = new CliHelpInfo(CliOption.InstallXspAction,
                    Resources.Help_InstallXsp);
                helpInfos[CliOption.DeleteAction] = new CliHelpInfo(CliOption.DeleteAction, Resources.Help_Delete);
                helpInfos[CliOption.RestoreLastAction] = new CliHelpInfo(CliOption.RestoreLastAction,
                    Resources.Help_RestoreLast);
                helpInfos[CliOption.LogShipBackupAction] = new CliHelpInfo(CliOption.LogShipBackupAction,
                    Resources.Help_LogShipBackup);
                helpInfos[CliOption.LogShipRestoreAction] = new CliHelpInfo(CliOption.LogShipRestoreAction,
                    Resources.Help_LogShipRestore);
                helpInfos[CliOption.CreateAction] = new CliHelpInfo(CliOption.CreateAction, Resources.Help_Create);
                helpInfos[CliOption.RemoveAction] = new CliHelpInfo(CliOption.RemoveAction, Resources.Help_RemoveAction);
                helpInfos[CliOption.CleanupAction] = new CliHelpInfo(CliOption.CleanupAction, Resources.Help_Cleanup);
                helpInfos[CliOption.MapAction] = new CliHelpInfo(CliOption.MapAction, Resources.Help_Map);

                #endregion

                #region Options

                // This entry is shown with the BackupFile name as its syntax and is registered
                // before BackupFile, so the copy below can read it.
                helpInfos[CliOption.AdditionalBackupFile] = new CliHelpInfo(CliOption.BackupFile,
                    "<filename>", Resources.Help_StripedBackupFile);
                helpInfos[CliOption.After] = new CliHelpInfo(CliOption.After, "<datetime>",
                    Resources.Help_RestoreStopMarkAfterDateTime);
                helpInfos[CliOption.Age] = new CliHelpInfo(CliOption.Age, "<n><time_period>", Resources.Help_Age);
                helpInfos[CliOption.ArgsFile] = new CliHelpInfo(CliOption.ArgsFile, "<filename>",
                    Resources.Help_ArgsFile);
                helpInfos[CliOption.BackupDescription] = new CliHelpInfo(CliOption.BackupDescription, "<desc>",
                    Resources.Help_BackupSetDescription);
                // BackupFile reuses the struct value stored above; this indexer read depends on
                // that earlier assignment, since a missing key would throw KeyNotFoundException.
                helpInfos[CliOption.BackupFile] = helpInfos[CliOption.AdditionalBackupFile];
                helpInfos[CliOption.BackupLocation] = new CliHelpInfo(CliOption.BackupLocation, "<filename>",
                    Resources.Help_BackupLocation);
                helpInfos[CliOption.BackupName] = new CliHelpInfo(CliOption.BackupName, "<name>",
                    Resources.Help_BackupSetName);
                helpInfos[CliOption.BackupSet] = new CliHelpInfo(CliOption.BackupSet, "<index>",
                    Resources.Help_BackupSetIndex);
                helpInfos[CliOption.BackupType] = new CliHelpInfo(CliOption.BackupType, "<type>",
                    Resources.Help_BackupType);
                helpInfos[CliOption.BackupDestinationType] = new CliHelpInfo(CliOption.BackupDestinationType, "<type>",
                    Resources.Help_BackupDestinationType);
                helpInfos[CliOption.Checksum] = new CliHelpInfo(CliOption.Checksum, Resources.Help_SqlCheckSum);
                helpInfos[CliOption.CompressionLevel] = new CliHelpInfo(CliOption.CompressionLevel, "<level>",
                    Resources.Help_CompressionLevel);
                helpInfos[CliOption.ContinueAfterError] = new CliHelpInfo(CliOption.ContinueAfterError,
                    Resources.Help_SqlContinueAfterError);
                helpInfos[CliOption.CopyOnly] = new CliHelpInfo(CliOption.CopyOnly, Resources.Help_SqlCopyOnly);
                helpInfos[CliOption.DatabaseFileGroup] = new CliHelpInfo(CliOption.DatabaseFileGroup, "<filegroup>",
                    Resources.Help_DatabaseFileGroup);
                helpInfos[CliOption.DatabaseFilename] = new CliHelpInfo(CliOption.DatabaseFilename, "<filename>",
                    Resources.Help_DatabaseFilename);
                helpInfos[CliOption.DatabaseName] = new CliHelpInfo(CliOption.DatabaseName, "<db_name>",
                    Resources.Help_DatabaseName);
                helpInfos[CliOption.Delete] = new CliHelpInfo(CliOption.Delete, "<n><time_period>",
                    Resources.Help_DeleteArchives);
                helpInfos[CliOption.DeleteMirror] = new CliHelpInfo(CliOption.DeleteMirror, "<n><time_period>",
                    Resources.Help_DeleteMirrors);
                helpInfos[CliOption.Diff] = new CliHelpInfo(CliOption.Diff, "<filename>", Resources.Help_Diff);
                helpInfos[CliOption.DisconnectUsers] = new CliHelpInfo(CliOption.DisconnectUsers,
                    Resources.Help_DisconnectBeforeRestore);
                helpInfos[CliOption.EncryptedBackupPassword] = new CliHelpInfo(CliOption.EncryptedBackupPassword,
                    "<pwd>", Resources.Help_EncryptedBackupPassword);
                helpInfos[CliOption.EncryptedRestorePassword] = new CliHelpInfo(CliOption.EncryptedRestorePassword,
                    "<pwd>", Resources.Help_EncryptedRestorePassword);
                helpInfos[CliOption.EncryptedSqlPassword] = new CliHelpInfo(CliOption.EncryptedSqlPassword, "<pwd>",
                    Resources.Help_EncryptedSqlPassword);
                helpInfos[CliOption.EncryptedWindowsPassword] = new CliHelpInfo(CliOption.EncryptedWindowsPassword,
                    "<pwd>", Resources.Help_EncryptedWindowsPassword);
                helpInfos[CliOption.EncryptionType] = new CliHelpInfo(CliOption.EncryptionType, "<type>",
                    Resources.Help_EncryptionType);
                helpInfos[CliOption.Exclude] = new CliHelpInfo(CliOption.Exclude, "<db_name> [<db_name> ...]",
                    Resources.Help_Exclude);
                // The empty parameter list yields the bare option name as syntax.
                helpInfos[CliOption.FailOnMirrorError] = new CliHelpInfo(CliOption.FailOnMirrorError, "",
                    Resources.Help_FailOnMirrorError);
                helpInfos[CliOption.ForceLocal] = new CliHelpInfo(CliOption.ForceLocal, Resources.Help_ForceLocal);
                helpInfos[CliOption.IncludeLogins] = new CliHelpInfo(CliOption.IncludeLogins,
                    Resources.Help_IncludeLogins);
                helpInfos[CliOption.IncludeSubdirs] = new CliHelpInfo(CliOption.IncludeSubdirs,
                    Resources.Help_IncludeSubdirs);
                // Init is described with the Overwrite name as its syntax, and Overwrite copies
                // this entry below, so both names print the same row.
                helpInfos[CliOption.Init] = new CliHelpInfo(CliOption.Overwrite, Resources.Help_InitBackupArchive);
                helpInfos[CliOption.InstanceName] = new CliHelpInfo(CliOption.InstanceName, "<name>",
                    Resources.Help_SqlServerInstanceName);
                helpInfos[CliOption.KeepReplication] = new CliHelpInfo(CliOption.KeepReplication,
                    Resources.Help_KeepReplication);
                helpInfos[CliOption.LoadDelay] = new CliHelpInfo(CliOption.LoadDelay, "<minutes>",
                    Resources.Help_LoadDelay);
                helpInfos[CliOption.Log] = new CliHelpInfo(CliOption.Log, "<filename>", Resources.Help_Log);
                helpInfos[CliOption.MailTo] = new CliHelpInfo(CliOption.MailTo, "<email_address>",
                    Resources.Help_MailTo);
                helpInfos[CliOption.MirrorFile] = new CliHelpInfo(CliOption.MirrorFile, "<filename>",
                    Resources.Help_MirroredBackupFile);
                helpInfos[CliOption.Move] = new CliHelpInfo(CliOption.Move, "<logical_filename> <target_filename>",
                    Resources.Help_MoveFile);
                helpInfos[CliOption.NoChecksum] = new CliHelpInfo(CliOption.NoChecksum, Resources.Help_NoChecksum);
                helpInfos[CliOption.NoPrompt] = new CliHelpInfo(CliOption.NoPrompt, Resources.Help_NoPrompt);
                helpInfos[CliOption.NoSkip] = new CliHelpInfo(CliOption.NoSkip, Resources.Help_NoSkip);
                helpInfos[CliOption.NoStatus] = new CliHelpInfo(CliOption.NoStatus, Resources.Help_NoStatus);
                helpInfos[CliOption.NoTruncate] = new CliHelpInfo(CliOption.NoTruncate, Resources.Help_NoTruncate);
                // Depends on Init having been set above.
                helpInfos[CliOption.Overwrite] = helpInfos[CliOption.Init];
                helpInfos[CliOption.Password] = new CliHelpInfo(CliOption.Password, "<pwd>", Resources.Help_PrivateKey);
                helpInfos[CliOption.ReadWriteFileGroups] = new CliHelpInfo(CliOption.ReadWriteFileGroups,
                    Resources.Help_SqlReadWriteFileGroups);
                helpInfos[CliOption.RecoveryMode] = new CliHelpInfo(CliOption.RecoveryMode,
                    "<mode> [-UndoFile <filename>]", Resources.Help_RecoveryMode);
                helpInfos[CliOption.Remove] = new CliHelpInfo(CliOption.Remove, Resources.Help_RemoveOption);
                helpInfos[CliOption.Replace] = new CliHelpInfo(CliOption.Replace, Resources.Help_ReplaceRestore);
                // RetryWrites and RetryReads share one description and the same three-value
                // parameter list.
                helpInfos[CliOption.RetryWrites] = new CliHelpInfo(CliOption.RetryWrites,
                    "<interval> <retry_time> <total_time>", Resources.Help_Retry);
                helpInfos[CliOption.RetryReads] = new CliHelpInfo(CliOption.RetryReads,
                    "<interval> <retry_time> <total_time>", Resources.Help_Retry);
                helpInfos[CliOption.SecurityModel] = new CliHelpInfo(CliOption.SecurityModel, "<model>",
                    Resources.Help_SecurityModel);
                helpInfos[CliOption.Server] = new CliHelpInfo(CliOption.Server, "<hostname>",
                    Resources.Help_BackupServer);
                helpInfos[CliOption.SqlPassword] = new CliHelpInfo(CliOption.SqlPassword, "<pwd>",
                    Resources.Help_SqlPassword);
                helpInfos[CliOption.SqlUsername] = new CliHelpInfo(CliOption.SqlUsername, "<username>",
                    Resources.Help_SqlUsername);
                helpInfos[CliOption.StopAt] = new CliHelpInfo(CliOption.StopAt, "<datetime>",
                    Resources.Help_RestoreStopAt);
                helpInfos[CliOption.StopAtMark] = new CliHelpInfo(CliOption.StopAtMark, "<mark> [-After <datetime>]",
                    Resources.Help_RestoreStopAtMark);
                helpInfos[CliOption.StopBeforeMark] = new CliHelpInfo(CliOption.StopBeforeMark,
                    "<mark> [-After <datetime>]", Resources.Help_RestoreStopBeforeMark);
                helpInfos[CliOption.Threads] = new CliHelpInfo(CliOption.Threads, "<number>", Resources.Help_Threads);
                helpInfos[CliOption.Trace] = new CliHelpInfo(CliOption.Trace, Resources.Help_Trace);
                helpInfos[CliOption.TruncateOnly] = new CliHelpInfo(CliOption.TruncateOnly,
                    Resources.Help_TruncateOnly);

                #region TSM-related help

                // TSM entries are registered for every product type; only WriteUsageTSMOptions
                // checks for Lite when writing them.
                helpInfos[CliOption.Tsm] = new CliHelpInfo(CliOption.Tsm, Resources.Help_TapeBackup);
                helpInfos[CliOption.TsmClientOwnerName] = new CliHelpInfo(CliOption.TsmClientOwnerName, "<name>",
                    Resources.Help_TSMClientOwnerName);
                helpInfos[CliOption.TsmClientOwnerPassword] = new CliHelpInfo(CliOption.TsmClientOwnerPassword, "<pwd>",
                    Resources.Help_TSMClientOwnerPassword);
                helpInfos[CliOption.EncryptedTsmClientOwnerPassword] = new CliHelpInfo(CliOption.EncryptedTsmClientOwnerPassword, "<pwd>",
                    Resources.Help_EncryptedTsmClientOwnerPassword);
                helpInfos[CliOption.TsmConfigFile] = new CliHelpInfo(CliOption.TsmConfigFile, "<filename>",
                    Resources.Help_TSMConfigFile);
                helpInfos[CliOption.TsmHighLevel] = new CliHelpInfo(CliOption.TsmHighLevel, "<name>",
                    Resources.Help_TSMHighLevel);
                helpInfos[CliOption.TsmId] = new CliHelpInfo(CliOption.TsmId, "<object_id>", Resources.Help_TSMId);
                helpInfos[CliOption.TsmIncludeInactive] = new CliHelpInfo(CliOption.TsmIncludeInactive,
                    Resources.Help_TSMIncludeInactive);
                helpInfos[CliOption.TsmLowLevel] = new CliHelpInfo(CliOption.TsmLowLevel, "<name>",
                    Resources.Help_TSMLowLevel);
                helpInfos[CliOption.TsmManagementClass] = new CliHelpInfo(CliOption.TsmManagementClass, "<name>",
                    Resources.Help_TSMManagementClass);
                helpInfos[CliOption.TsmTcpServerAddress] = new CliHelpInfo(CliOption.TsmTcpServerAddress, "<address>",
                    Resources.Help_TSMTcpServerAddress);
                helpInfos[CliOption.TsmTcpPort] = new CliHelpInfo(CliOption.TsmTcpPort, "<port>",
                    Resources.Help_TSMTcpPort);

                #endregion

                helpInfos[CliOption.UndoFile] = new CliHelpInfo(CliOption.UndoFile, "<filename>",
                    Resources.Help_RecoveryMode_Standby_UndoFile);
                // The VDB option's syntax shows the fixed value "Off" as its parameter.
                helpInfos[CliOption.VDB] = new CliHelpInfo(CliOption.VDB, "Off", Resources.Help_VDB);
                helpInfos[CliOption.Verbose] = new CliHelpInfo(CliOption.Verbose, Resources.Help_Verbose);
                helpInfos[CliOption.Verify] = new CliHelpInfo(CliOption.Verify, Resources.Help_VerifyBackup);
                helpInfos[CliOption.Wait] = new CliHelpInfo(CliOption.Wait, Resources.Help_Wait);
                helpInfos[CliOption.WindowsUsername] = new CliHelpInfo(CliOption.WindowsUsername, "<domain\\user>",
                    Resources.Help_WindowsUsername);
                helpInfos[CliOption.WindowsPassword] = new CliHelpInfo(CliOption.WindowsPassword, "<pwd>",
                    Resources.Help_WindowsPassword);

                #endregion
            }
        }

        #endregion
    }
}
