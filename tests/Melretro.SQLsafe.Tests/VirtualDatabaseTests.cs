using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// Virtual databases created and removed through the running filter service, on the SQL Server
    /// stand-in started on a free loopback port, with a SQL login.
    /// </summary>
    public class VirtualDatabaseTests : IDisposable
    {
        private readonly Process sqlServer;
        private readonly string port;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlvdb-vdb-" + Guid.NewGuid().ToString("N"));

        public VirtualDatabaseTests()
        {
            Directory.CreateDirectory(folder);
            sqlServer = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.BinFolder, "SqlServerStandIn.exe") + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            port = sqlServer.StandardOutput.ReadLine().Split(':').Last();
        }

        public void Dispose()
        {
            sqlServer.Kill();
            sqlServer.Dispose();
            Directory.Delete(folder, true);
            // A mount a failed test left behind is not reloaded by the next service start.
            foreach (string file in Directory.GetFiles(Path.Combine(Programs.BinFolder, "FilterMetaData"), "*.VirtualDatabase*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
        }

        #region Helpers

        private string Instance
        {
            get { return "127.0.0.1," + port; }
        }

        /// <summary>The options that point the command line at the stand-in with a SQL login.</summary>
        private string[] Target
        {
            get { return new[] { "-Server", "127.0.0.1", "-InstanceName", port, "-SecurityModel", "Sql", "-SqlUsername", "sa", "-SqlPassword", "x" }; }
        }

        private string Archive(string database)
        {
            string path = Path.Combine(folder, database + ".safe");
            ArchiveBuilder.Write(path, database);
            return path;
        }

        private static IFilterRemoting FilterService()
        {
            // As RemotingManager does; the service's remoting name is the one the SQLvdb programs agree on.
            RemotingHelper.TurnOffCustomErrors();
            BackupServiceHelper.RegisterClientRemotingChannel();
            return RemotingHelper.GetRemotingObject<IFilterRemoting>(SharedConstants.SQLsafeOLRRemotingName, ".", 0, "Melretro.SQLsafe.Shared.Service.Filter.IFilterRemoting", true);
        }

        private InstantRestoreOperationConfig Config(string database, string instance = null)
        {
            var config = new InstantRestoreOperationConfig(true)
            {
                HostName = "127.0.0.1", InstanceName = instance ?? port, DatabaseName = database, BackupFilename = Archive(database),
                SecurityModel = SecurityModel.User, SqlServerUsername = "sa", SqlServerPassword = "x"
            };
            return config;
        }

        private OperationStatusCode Create(IFilterRemoting service, InstantRestoreOperationConfig config, bool fastReturn = false)
        {
            string output;
            OperationStatusCode statusCode;
            Assert.True(service.CreateVirtualDatabaseMountSafe(config, null, fastReturn, out output, out statusCode), output);
            return statusCode;
        }

        private static List<string> Mounted(IFilterRemoting service)
        {
            return service.GetMountOperationConfigs().Select(m => m.DatabaseName).ToList();
        }

        private bool InCatalog(string database)
        {
            using (var connection = new SqlConnection("Data Source=" + Instance + ";User ID=sa;Password=x;Connect Timeout=5"))
            using (var command = new SqlCommand("SELECT DB_ID(@database)", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@database", database);
                return !(command.ExecuteScalar() is DBNull);
            }
        }

        private int Unmount(string database, out string output)
        {
            return Programs.Run("SQLvdbCmd.exe", out output, new[] { "UnmountVDB", database }.Concat(Target).ToArray());
        }

        private static string[] MetadataFiles(string database)
        {
            return Directory.GetFiles(Path.Combine(Programs.BinFolder, "FilterMetaData"), "*_" + database + "_*", SearchOption.AllDirectories);
        }

        #endregion

        [Fact]
        public void MountVdbIsRefusedByTheLicenceCheck()
        {
            string output;
            using (Programs.StartService())
            {
                Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, new[] { "MountVDB", "Sales", Archive("Sales") }.Concat(Target).ToArray()));
            }
            Assert.Contains("Creating virtual database Sales", output);
            Assert.Contains("The product license has expired. No new virtual databases can be created!", output);
            Assert.False(InCatalog("Sales"));
        }

        [Fact]
        public void CreateMountsTwoArchivesAndRefusesAnExistingName()
        {
            using (Programs.StartService())
            {
                IFilterRemoting service = FilterService();
                Assert.Equal(OperationStatusCode.Processing, Create(service, Config("Sales")));
                Assert.Equal(OperationStatusCode.Processing, Create(service, Config("Stock")));
                Assert.True(InCatalog("Sales") && InCatalog("Stock"));
                Assert.Equal(new[] { "Sales", "Stock" }, Mounted(service).OrderBy(n => n));

                var e = Assert.ThrowsAny<Exception>(() => Create(service, Config("Sales")));
                Assert.Contains("already exists", e.Message);
                Assert.Equal(2, Mounted(service).Count);

                string output;
                Assert.Equal(0, Unmount("Sales", out output));
                Assert.Equal(0, Unmount("Stock", out output));
                Assert.Empty(Mounted(service));
            }
        }

        [Fact]
        public void UnmountVdbDropsTheDatabaseAndTheServiceLetsTheMountGo()
        {
            using (Programs.StartService())
            {
                IFilterRemoting service = FilterService();
                Create(service, Config("Sales"));
                Assert.Single(MetadataFiles("Sales"));

                string output;
                Assert.Equal(0, Unmount("Sales", out output));
                Assert.Contains("SUCCESS", output);
                Assert.False(InCatalog("Sales"));
                Assert.Empty(Mounted(service));
                Assert.Empty(MetadataFiles("Sales"));

                Assert.Equal(1, Unmount("Sales", out output));
                Assert.Contains("Cannot drop the database 'Sales', because it does not exist or you do not have permission.", output);
            }
        }
    }
}
