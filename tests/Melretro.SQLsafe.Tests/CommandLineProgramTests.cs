/*
 * Runs SQLvdbCmd.exe through Programs.Run, whose returned number the tests treat as the exit code
 * and whose out string as the printed output. Exit code 0 means success and 1 means refusal, and
 * each case also checks a piece of that text. The jobs touch only files: help text, password
 * encryption, listing the files of an archive and of a native backup, and expanding an args file.
 * Each test instance owns a unique temp folder, created in the constructor and deleted recursively
 * in Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// SQLvdbCmd's file-only jobs, started from the shared output folder as a user starts them.
    /// </summary>
    public class CommandLineProgramTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cli-" + Guid.NewGuid().ToString("N"));

        public CommandLineProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void HelpForAnActionShowsItsUsage()
        {
            string output;
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Help", "MountVDB"));
            Assert.Contains("<backup_archive>", output);
            Assert.Contains("-InstanceName", output);

            // 'ALL' asks for the help of every action, and the check looks only for the heading
            // text.
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Help", "ALL", "-NoBanner"));
            Assert.Contains("Syntax Reference", output);
        }

        [Fact]
        public void UnknownActionPrintsUsageAndFails()
        {
            string output;
            // An unknown action name must exit with 1 and still print the usage text.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "Frobnicate"));
            Assert.Contains("Usage:", output);
        }

        [Fact]
        public void EncryptPasswordPrintsTheEncryptedFormAndRefusesAShortOne()
        {
            string output;
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "EncryptRestorePassword", "Secret#2024", "-NoBanner"));
            // The encrypted text is everything after the first colon of the output, trimmed.
            // Decrypting it in this process shows that the program and the library use the same
            // scheme.
            string encrypted = output.Substring(output.IndexOf(':') + 1).Trim();
            Assert.Equal("Secret#2024", Melretro.SQLsafe.Shared.Encryption.EncryptionHelper.DecryptRestorePassword(encrypted));

            // 'short' has 5 characters, below the 8 to 24 range the program reports, so the SQL
            // password action exits with 1.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "EncryptSqlPassword", "short", "-NoBanner"));
            Assert.Contains("8 to 24 characters", output);
        }

        [Fact]
        public void RestoreFileListOnlyListsTheFilesOfAnArchiveAndOfANativeBackup()
        {
            string archive = Path.Combine(folder, "sales.safe");
            ArchiveBuilder.Write(archive, "Sales");
            string native = Path.Combine(folder, "stock.bak");
            // The native backup is built in memory with one data file, so the same action is also
            // checked on a file that is not in the archive format.
            File.WriteAllBytes(native, NativeBackupBuilder.Build("Stock", "SRV1", "Stock full", Guid.NewGuid(), "PRIMARY",
                new NativeBackupBuilder.File { LogicalName = "Stock_Data", PhysicalName = @"C:\Data\Stock.mdf", Type = 1, GroupId = 1 }));

            string output;
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "RestoreFileListOnly", archive, "-NoBanner"));
            Assert.Contains("Sales_log", output);
            Assert.Contains(@"C:\Data\Sales.mdf", output);

            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "RestoreFileListOnly", native, "-NoBanner"));
            Assert.Contains(@"C:\Data\Stock.mdf", output);

            // The path sits in the folder but was never written, so the action must exit with 1
            // and report the missing file.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "RestoreFileListOnly", Path.Combine(folder, "missing.safe"), "-NoBanner"));
            Assert.Contains("Could not find file", output);
        }

        [Fact]
        public void ArgsFileExpandsIntoTheAction()
        {
            string argsFile = Path.Combine(folder, "args.txt");
            // The whole action line sits in one text file, and -ArgsFile must split it into the
            // action, its value and the option as if they had been typed.
            File.WriteAllText(argsFile, "EncryptWindowsPassword Secret#2024 -NoBanner");

            string output;
            Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "-ArgsFile", argsFile));
            Assert.Contains("Encrypted Windows password", output);
        }

        [Fact]
        public void BadOptionGivesTheSyntaxErrorReport()
        {
            string output;
            // The unknown option makes the run fail, and the output must name it and point to the
            // action's help.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "EncryptSqlPassword", "Secret#2024", "-Bogus"));
            Assert.Contains("-Bogus", output);
            Assert.Contains("Help EncryptSqlPassword", output);
        }
    }
}
