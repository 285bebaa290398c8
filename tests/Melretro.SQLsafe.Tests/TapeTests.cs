/*
 * Tests RestoreFileListOnly against TSM. The constructor writes a Sales archive, runs the stub's
 * store.sh to put it into a store folder, and writes a one-line options file naming that store.
 * Each test passes that options file with -TsmConfigFile. One test asks for the high and low level
 * names that were stored, and the other asks for a low level name that was never stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// SQLvdbCmd's TSM jobs, reading through the project's TSM code from the client library
    /// stand-in (stubs/tsm), whose store holds an archive stored by the stand-in's setup step and
    /// is named by the options file that -TsmConfigFile gives.
    /// </summary>
    public class TapeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tsm-" + Guid.NewGuid().ToString("N"));
        private readonly string optionsFile;

        /// <summary>
        /// xUnit runs this constructor for each test, so every test stores its own copy of the
        /// archive in its own folder.
        /// </summary>
        public TapeTests()
        {
            string store = Path.Combine(folder, "store"), archive = Path.Combine(folder, "sales.safe");
            Directory.CreateDirectory(store);
            ArchiveBuilder.Write(archive, "Sales");
            string setupStep = Path.GetFullPath(Path.Combine(Programs.BinFolder, "..", "stubs", "tsm", "store.sh"));
            // Paths are wrapped in double quotes so sh keeps them whole; SQLsafe, Sales and
            // full.safe are passed as they are, and the last two match the names the first test
            // asks for.
            var setup = new ProcessStartInfo("sh", "\"" + setupStep + "\" \"" + archive + "\" SQLsafe Sales full.safe") { UseShellExecute = false };
            setup.EnvironmentVariables["TSM_STANDIN_STORE"] = store;
            using (Process process = Process.Start(setup))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            optionsFile = Path.Combine(folder, "dsm.opt");
            // The options file names the same store folder that TSM_STANDIN_STORE gave the setup
            // step.
            File.WriteAllText(optionsFile, "STANDINSTORE " + store + "\n");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RestoreFileListOnlyTsmListsTheFilesOfTheStoredArchive()
        {
            string output;
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "RestoreFileListOnly", "TSM",
                "-TsmHighLevel", "Sales", "-TsmLowLevel", "full.safe", "-TsmConfigFile", optionsFile, "-NoBanner"));
            // Both file paths come from the archive written for the database Sales: Sales.mdf and
            // Sales_log.ldf.
            Assert.Contains(@"C:\Data\Sales.mdf", output);
            Assert.Contains(@"C:\Data\Sales_log.ldf", output);
        }

        [Fact]
        public void RestoreFileListOnlyTsmWithNamesNotStoredFails()
        {
            string output;
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "RestoreFileListOnly", "TSM",
                "-TsmHighLevel", "Sales", "-TsmLowLevel", "diff.safe", "-TsmConfigFile", optionsFile, "-NoBanner"));
            // The names come back with a leading backslash, so Sales is shown as \Sales and
            // diff.safe as \diff.safe.
            Assert.Contains("No backup found with high level \"\\Sales\" and low level \"\\diff.safe\".", output);
        }
    }
}
