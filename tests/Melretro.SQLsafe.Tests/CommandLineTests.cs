/*
 * Runs the command-line steps in this process. The parser for one action turns the argument array
 * into a CommandLineArgumentCollection and messages. CliValidator checks that collection, and
 * OperationConfigHelper builds an OperationConfig from the action argument together with the
 * collection. Parsing and validation fail separately, so one test expects the parser to accept
 * input that the validator then refuses.
 */
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The command-line object model: a MountVDB argument list through CliParsers, CliValidator and
    /// OperationConfigHelper, as SQLvdbCmd's Startup joins them.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void MountVdbArgumentsBecomeAVirtualDatabaseConfig()
        {
            CommandLineArgumentCollection args;
            string[] messages;
            // The first element is the action name and the next two are its positional values; the
            // options and their values come after them.
            bool parsed = CliParsers.MountVDB.Parse(
                new[] { "MountVDB", "Sales", "/backups/sales.safe", "-InstanceName", "127.0.0.1,14330", "-DisconnectUsers" },
                out args, out messages);

            // The messages are joined into the failure text, so a refused parse or validation
            // shows its reasons.
            Assert.True(parsed, string.Join("; ", messages));
            Assert.True(CliValidator.Validate(args, out messages), string.Join("; ", messages));

            CommandLineArgument action = args.GetFirst(CliOption.CreateAction);
            Assert.Equal(new[] { "Sales", "/backups/sales.safe" }, action.Values);

            OperationConfig config;
            // The action argument holds only the positional values. The options, such as
            // -InstanceName and -DisconnectUsers, must reach the config through the collection.
            Assert.True(OperationConfigHelper.TryCreateConfig(action, args, out config));
            InstantRestoreOperationConfig restore = Assert.IsType<InstantRestoreOperationConfig>(config);
            Assert.True(restore.IsVirtualDatabaseOperation);
            Assert.Equal("Sales", restore.DatabaseName);
            Assert.Equal("/backups/sales.safe", restore.BackupFilename);
            Assert.Equal("127.0.0.1,14330", restore.InstanceName);
            Assert.True(restore.DisconnectBeforeRestore);
        }

        [Fact]
        public void MountVdbWithoutItsArchiveIsReportedMissingAValue()
        {
            CommandLineArgumentCollection args;
            string[] messages;

            // Only the database is given, so the parser finds one required value missing.
            Assert.False(CliParsers.MountVDB.Parse(new[] { "MountVDB", "Sales" }, out args, out messages));
            Assert.Contains("MountVDB is missing 1 required value.", messages);
        }

        [Fact]
        public void AnAgeWithoutAValueIsReportedAsASyntaxError()
        {
            CommandLineArgumentCollection args;
            string[] messages;

            // -Age without a value passes the parser, and the format check is left to
            // CliValidator.
            Assert.True(CliParsers.Help.Parse(new[] { "Help", "-Age" }, out args, out messages), string.Join("; ", messages));
            Assert.False(CliValidator.Validate(args, out messages));
            Assert.Contains(messages, m => m.StartsWith("-Age requires the format"));
        }

        [Fact]
        public void AnArchiveNameWithAnAmpersandIsQuotedInTheScript()
        {
            CommandLineArgumentCollection args;
            string[] messages;
            Assert.True(CliParsers.MountVDB.Parse(new[] { "MountVDB", "Sales", "/backups/r&d.safe" }, out args, out messages));

            OperationConfig config;
            Assert.True(OperationConfigHelper.TryCreateConfig(args.GetFirst(CliOption.CreateAction), args, out config));
            // The generated script must wrap the path in double quotes, so the ampersand stays
            // part of the file name.
            Assert.Contains("\"/backups/r&d.safe\"", config.GetScript());
        }
    }
}
