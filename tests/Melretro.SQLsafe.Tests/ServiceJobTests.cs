/*
 * Drives SQLvdbCmd.exe and the filter service end to end. Each test starts the service with
 * Programs.StartService, runs the command line with Programs.Run, and checks the exit code and
 * printed output. Some tests also ask the running service directly over remoting through
 * Programs.Service. Every test gets a fresh temporary folder for the archives and mount folders it
 * writes: the constructor makes it and Dispose deletes it with its contents. Registry keys are
 * kept under Programs.RegistryFolder, and programs and libraries are found through
 * Programs.BinFolder. One test also loads the service assembly and libXBlade.so into this process
 * to check what a config change reaches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// SQLvdbCmd's jobs that go through the running filter service, and the service's own answers
    /// over remoting.
    /// </summary>
    public class ServiceJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the Guid gives each test its
        /// own folder; the "N" format writes the Guid as 32 hex digits without hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));

        public ServiceJobTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Deletes recursively, so the archives, map files and mount folders a test left behind
            // go with it; xUnit calls this after the test even when an assertion failed.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FileInfoPrintsTheBackupSetsOfTwoArchivesThroughTheService()
        {
            string one = Path.Combine(folder, "one.sqb"), two = Path.Combine(folder, "two.sqb"), output;
            // ArchiveBuilder.Write takes the file path and the database name the archive records,
            // which FileInfo later prints as "Database: Alpha".
            ArchiveBuilder.Write(one, "Alpha");
            ArchiveBuilder.Write(two, "Beta");
            // The service runs only for the FileInfo call; disposing it stops the service, and the
            // checks below work on the output already captured.
            using (Programs.StartService())
            {
                // Both archives go in one call, so the single output must hold one DataSet section
                // per file.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "FileInfo", one, two));
            }
            Assert.Contains("DataSet(s) for: " + one, output);
            Assert.Contains("DataSet(s) for: " + two, output);
            Assert.Contains("Database: Alpha", output);
            Assert.Contains("Database: Beta", output);
        }

        [Fact]
        public void ClusterMountRegistersTheMetadataFolderAndDismountDropsIt()
        {
            string output;
            using (Programs.StartService())
            {
                var filter = Programs.Service<IFilterRemoting>();
                // Read before the mount so the test can check that Dismount brings back exactly
                // this value.
                string folderDefault = filter.GetMetadataFolder("VSQLM");

                // Mount with a folder registers folder\SQLvdb\FilterMetadata for the name VSQLM
                // and creates that directory.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "Mount", "VSQLM", folder));
                Assert.Contains("The operation completed successfully.", output);
                Assert.Equal(Path.Combine(folder, @"SQLvdb\FilterMetadata"), filter.GetMetadataFolder("VSQLM"));
                Assert.True(Directory.Exists(Path.Combine(folder, "SQLvdb", "FilterMetadata")));

                // Dismount takes only the name; afterwards the service answers with the folder it
                // gave before the mount.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "Dismount", "VSQLM"));
                Assert.Equal(folderDefault, filter.GetMetadataFolder("VSQLM"));
            }

            // Cluster reaches the service through its own proxy, not CleanupVDB's connection.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "Mount", "VSQLM", folder));
            // With no service running, the command exits 1 and prints this message.
            Assert.Contains("Could not connect to", output);
        }

        /// <summary>
        /// dlopen and dlsym come from the glibc dynamic loader library, so this test needs
        /// libdl.so.2 to be present.
        /// </summary>
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        /// <summary>
        /// Matches the exported getter: a setting name goes in and its integer value comes out,
        /// with the string marshalled for the native call.
        /// </summary>
        private delegate int GetSetting(string name);

        [Fact]
        public void TuningValuesAreReadBackCorrectedAndAppliedToXBlade()
        {
            string output;
            FilterServiceConfig config;
            // The service keeps the values under its own key, which an install creates.
            Directory.CreateDirectory(Path.Combine(Programs.RegistryFolder, "LocalMachine", "software", "melretro", "sqlsafe", "filter service"));
            using (Programs.StartService())
            {
                // MaxHydrations sets MaxActiveHydrations in the stored config, and 7 is kept as
                // given.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "MaxHydrations", "7"));
                // The command itself accepts 0 and exits 0; the out-of-range value only shows as
                // corrected in the config read back afterwards.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "ActiveIOTrackedByDriver", "0"));
                // A value that is no number is refused and changes nothing.
                Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "MaxHydrations", "many"));
                Assert.Contains("Error: MaxHydrations must be a number.", output);
                // Read while the service still runs; the assertions on it come after the service
                // has stopped.
                config = Programs.Service<IBackupServiceManager>().GetFilterServiceConfig();
            }
            Assert.Equal(7, config.MaxActiveHydrations);
            // 0 is below the range, so CheckAndCorrect put back the default.
            Assert.Equal(20, config.ActiveIOTrackedByDriver);

            // The service applies a changed config to XBlade through FilterServer.ServiceConfig:
            // run that here, on the stand-in loaded into this process.
            Type server = Assembly.LoadFrom(Path.Combine(Programs.BinFolder, "SQLvdbFilterService.exe"))
                .GetType("Melretro.SQLsafe.Service.Filter.FilterServer");
            // Instance is a static field, so GetValue takes null as its target.
            object instance = server.GetField("Instance").GetValue(null);
            // ServiceConfig is a non-public instance property, reachable only by reflection with
            // these binding flags.
            PropertyInfo serviceConfig = server.GetProperty("ServiceConfig", BindingFlags.Instance | BindingFlags.NonPublic);
            // Setting a default config first makes the next assignment a change to the values read
            // back from the service.
            serviceConfig.SetValue(instance, new FilterServiceConfig());
            serviceConfig.SetValue(instance, config);
            // Looks up XBStandInGetSetting in libXBlade.so and wraps it as a GetSetting delegate;
            // a zero pointer from a missing library or symbol would make
            // GetDelegateForFunctionPointer throw.
            var getSetting = (GetSetting)Marshal.GetDelegateForFunctionPointer(
                dlsym(dlopen(Path.Combine(Programs.BinFolder, "libXBlade.so"), 2), "XBStandInGetSetting"), typeof(GetSetting));
            // Getting 7 back shows that the setter passed MaxActiveHydrations from the config into
            // the library loaded in this process.
            Assert.Equal(7, getSetting("MaxActiveHydrations"));
        }

        [Fact]
        public void ClusterFilterServiceConfiguresTheClusterResources()
        {
            // The stubs folder sits beside the bin folder; GetFullPath resolves the ".." so the
            // path can go on PATH and into ProcessStartInfo.
            string standIn = Path.GetFullPath(Path.Combine(Programs.BinFolder, "..", "stubs", "cluster"));
            string log = Path.Combine(Programs.RegistryFolder, "cluster.log"), output;
            // Prepending the stub folder makes its powershell.exe the first one found by this
            // process and by the programs it starts, which inherit its environment.
            Environment.SetEnvironmentVariable("PATH", standIn + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The setup step gets the two names VSQLC and INST1, which the FilterService runs
            // below pass joined as VSQLC\INST1; UseShellExecute must be false for
            // EnvironmentVariables to apply.
            var setup = new ProcessStartInfo(Path.Combine(standIn, "powershell.exe"), @"-StandInSetup VSQLC INST1") { UseShellExecute = false };
            // MONO_REGISTRY_PATH sends the setup step's registry writes to the test registry
            // folder, where the second FilterService run finds the cluster hive.
            setup.EnvironmentVariables["MONO_REGISTRY_PATH"] = Programs.RegistryFolder;
            using (Process process = Process.Start(setup))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            // Removing the log leaves only the commands the FilterService runs write, so the
            // EndsWith check below sees the last command of the first run; File.Delete does
            // nothing if there is no log.
            File.Delete(log);

            using (Programs.StartService())
            {
                // The target VSQLC\INST1 gives the resource name 'SQLSafeOLRService
                // (VSQLC\INST1)', and the part after the backslash gives the group 'SQL Server
                // (INST1)'.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "FilterService", @"VSQLC\INST1", folder));
                Assert.Contains("Creating new cluster resource for the Filter Service.", output);
                Assert.Contains("The operation completed successfully.", output);
                string commands = File.ReadAllText(log);
                Assert.Contains(@"Add-ClusterResource -Name 'SQLSafeOLRService (VSQLC\INST1)' -Group 'SQL Server (INST1)'", commands);
                // The mount folder passed on the command line becomes the MountLocation parameter
                // unchanged.
                Assert.Contains("Set-ClusterParameter -Name 'MountLocation' -Value '" + folder + "'", commands);
                Assert.Contains("-Provider 'Cluster Disk 1'", commands);
                // Starting the resource is the last command logged, and each logged command ends
                // in a line feed.
                Assert.EndsWith(@"Start-ClusterResource -Name 'SQLSafeOLRService (VSQLC\INST1)'" + "\n", commands);

                // The second run finds the resource the first one made in the cluster hive.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "FilterService", @"VSQLC\INST1", folder));
                Assert.Contains("Found an existing cluster resource for the Filter Service", output);
            }
        }

        [Fact]
        public void MapFilesInAMetadataFolderAreRemovedByCleanupVdb()
        {
            // The archive sits inside the metadata folder that the mount below registers, so the
            // map files Map writes next to it land in that folder.
            string metadata = Path.Combine(folder, "SQLvdb", "FilterMetadata"), archive = Path.Combine(metadata, "one.sqb"), output;
            using (Programs.StartService())
            {
                // Mount creates folder\SQLvdb\FilterMetadata, the directory the archive is written
                // into next.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "Mount", "VSQLP", folder));
                ArchiveBuilder.Write(archive, "Alpha");

                // Map writes three files named after the archive with .xcm, .xdm or .xbm appended,
                // for example one.sqb.xcm.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "Map", archive));
                Assert.Contains("SUCCESS", output);
                foreach (string kind in new[] { ".xcm", ".xdm", ".xbm" })
                    Assert.True(File.Exists(archive + kind), kind);

                // CleanupVDB removes the map files from the registered metadata folder but leaves
                // the archive itself.
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "CleanupVDB"));
                foreach (string kind in new[] { ".xcm", ".xdm", ".xbm" })
                    Assert.False(File.Exists(archive + kind), kind);
                Assert.True(File.Exists(archive));
                // The dismount result is not checked; the call only releases VSQLP before the
                // service stops.
                Programs.Run("SQLvdbCmd.exe", out output, "Cluster", "Dismount", "VSQLP");
            }

            // A folder is no archive that can be read, so the access check asks for a Windows
            // user; with no input left to answer, Map fails instead of asking again.
            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "Map", metadata));
            Assert.Contains("does not have the rights to access '" + metadata + "'", output);
        }
    }
}
