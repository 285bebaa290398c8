using System;
using System.IO;
using System.Text;
using System.Threading;

using Melretro.SQLsafe.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

using RegistrySettings = Melretro.SQLsafe.Shared.RegistrySettings;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Environment entry point.
    /// </summary>
    internal static class Startup
    {
        /// <summary>
        /// Application entry point.
        /// </summary>
        internal static Int32 Main(String[] args)
        {
            // Names the thread before logging starts so log entries from the entry thread carry
            // this name.
            Thread.CurrentThread.Name = "main";
            NativeArchiveScribe.Initialize();
            RegistrySettings.SET_VDB_SKU();

            try
            {
                Logger.Initialize(Logger.EventApplication.Vcmd, "SQLvdb CLI", true, false, false);

                // Debug logging is off, with 6 and 33554432 bytes (32 MiB) as the remaining limits
                // passed to the logger.
                Logger.SetDebugMode(DebugFlag.Disabled, 6, (ByteSize)33554432L);

                // The no-banner switch is checked on the raw arguments, before args files are
                // expanded, so a no-banner option inside an args file has no effect on the banner.
                if (!ArgumentHelper.AnyMatch(CliOption.NoBanner.Name, false, args))
                    WriteBanner();

                // Args files must be expanded before a worker is chosen, because the worker is
                // picked from the resulting argument list.
                if (!ExpandArgsFile(ref args))
                    return (Int32)CliResult.Error;

                CliWorker cliWorker;
                if (CliWorker.TryCreate(args, out cliWorker))
                {
                    using (cliWorker)
                    {
                        CommandLineArgumentCollection allArgs;
                        String[] extensionInvalidOptions;
                        // Starts empty because the validator is skipped when parsing fails, yet
                        // the loop below still enumerates this array.
                        String[] invalidOptions = new String[0];
                        Boolean success =
                            cliWorker.Parser.Parse(args, out allArgs, out extensionInvalidOptions) &&
                            CliValidator.Validate(allArgs, out invalidOptions);

                        if (success)
                            return (Int32)cliWorker.Execute(allArgs);

                        StringBuilder argumentList = new StringBuilder();

                        foreach (String arg in extensionInvalidOptions)
                            argumentList.AppendFormat("  {0}" + Environment.NewLine, arg);

                        foreach (String arg in invalidOptions)
                            argumentList.AppendFormat("  {0}" + Environment.NewLine, arg);

                        // args[0] is taken as the command name. A worker was created from these
                        // arguments, so the list is assumed to have at least one entry.
                        Console.WriteLine(
                            Resources.Error_SyntaxError_3,
                            argumentList,
                            Environment.GetCommandLineArgs()[0],
                            args[0]);

                        return (Int32)CliResult.Error;
                    }
                }

                // No worker matched the arguments, so usage is printed and the tool exits with an
                // error code.
                HelpWorker.WriteUsage(Console.Out, false);
                return (Int32)CliResult.Error;
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Error_UnexpectedError_1, ex);
                return (Int32)CliResult.Error;
            }
        }


        #region Helper Methods

        /// <summary>
        /// Writes the program description and version in a header.
        /// </summary>
        static void WriteBanner()
        {
            Console.WriteLine();
            Console.WriteLine(
                Resources.Info_Banner_3,
                "SQL virtual database",
                SQLsafeVersion.ApplicationVersion,
                "x86");
            Console.WriteLine("Copyright (c) 2004-2014 Melretro, Inc., All Rights Reserved.");
            Console.WriteLine(Resources.Info_HomePageUrl);
            Console.WriteLine();
        }

        /// <summary>
        /// Checks for the -argsfile tag on the command line and expands the arguments found within the file. Any additional arguments after the -argsfile argument are used to override values found in the -argsfile file. If there are multiple -argsfile arguments each file is processed.
        /// </summary>
        /// <param name="args">The original command line arguments.</param>
        /// <returns><b>True</b> if there are no errors; <b>False</b> otherwise.</returns>
        private static Boolean ExpandArgsFile(ref String[] args)
        {
            // This parser knows only the args file option and ignores all other arguments, so the
            // rest pass through unchanged.
            CommandLineParser localParser = new CommandLineParser('-', false,
                new CommandLineArgumentToken[]
                    {
                        CliOption.ArgsFile
                    });

            Boolean error = false;
            localParser.IgnoreInvalidArguments = true;
            String[] extras;
            CommandLineArgumentCollection allArgs;
            localParser.Parse(args, out allArgs, out extras);

            if (allArgs.Contains(CliOption.ArgsFile))
            {
                CommandLineArgumentCollection argsFileArgs = allArgs.GetAll(CliOption.ArgsFile);

                //get all the args out of the files
                argsFileArgs.ProcessAll(CliOption.ArgsFile,
                    delegate(CommandLineArgument arg)
                        {
                            try
                            {
                                //read and assemble a list of arguments from the file
                                String argsFromFile =
                                File.ReadAllText(arg.Value).Replace('\r', ' ').Replace('\n', ' ').Trim();
                                CommandLineArgumentCollection subCollection =
                                    localParser.ParseFree(CommandLineParser.Split(argsFromFile));

                                //insert all the new args into the overall collection
                                foreach (CommandLineArgument addThis in subCollection)
                                    allArgs.Insert(allArgs.IndexOf(arg), addThis);

                                //remove the -argsfile arg from the collection
                                allArgs.Remove(arg);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(Resources.Error_CouldNotProcessArgumentFile_2, arg.Value, ex.Message);
                                // A failed file is reported and its entry is left in place. The
                                // other files are still expanded, but the method returns false.
                                error = true;
                            }
                        });

                CommandLineBuilder cmdLineBuilder = new CommandLineBuilder();
                cmdLineBuilder.Arguments.AddRange(allArgs);

                //replace the args with the expanded arg list
                args = cmdLineBuilder.ToArray();
            }

            //let the method fail if there was an error, but let the rest of the CLI run
            return !error;
        }

        #endregion
    }
}
