using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Xunit;
using ManualResetEventSlim = System.Threading.ManualResetEventSlim;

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
            // StartSqlServer returns the started process and hands back its port through the out
            // parameter; Instance, Target and Config all use that port.
            sqlServer = Programs.StartSqlServer(out port);
        }

        public void Dispose()
        {
            // Kill ends the server process at once; the Process object is still disposed
            // afterwards to release its resources.
            sqlServer.Kill();
            sqlServer.Dispose();
            Directory.Delete(folder, true);
            Programs.RemoveMounts();
        }

        #region Helpers

        private string Instance
        {
            get { return "127.0.0.1," + port; }
        }

        /// <summary>The options that point the command line at the stand-in with a SQL login.</summary>
        private string[] Target
        {
            // The port goes in as the instance name, the same way Config sets InstanceName, so the
            // command line and the remoting calls reach the same server.
            get { return new[] { "-Server", "127.0.0.1", "-InstanceName", port, "-SecurityModel", "Sql", "-SqlUsername", "sa", "-SqlPassword", "x" }; }
        }

        private string Archive(string database)
        {
            // Each call writes the archive again, named after the database; Sales gives Sales.safe
            // in the test folder.
            string path = Path.Combine(folder, database + ".safe");
            ArchiveBuilder.Write(path, database);
            return path;
        }

        private InstantRestoreOperationConfig Config(string database, string instance = null)
        {
            // The instance parameter lets a test send the service to another port, such as the
            // holding relay; by default the config goes straight to the server's port.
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
            // A false result fails the test with the service's output as the message, so callers
            // only see the status code of a create that reported success; every test here leaves
            // fastReturn false.
            Assert.True(service.CreateVirtualDatabaseMountSafe(config, null, fastReturn, out output, out statusCode), output);
            return statusCode;
        }

        private static List<string> Mounted(IFilterRemoting service)
        {
            // Only the names are kept, so two mounts with the same name would show up twice.
            return service.GetMountOperationConfigs().Select(m => m.DatabaseName).ToList();
        }

        private bool InCatalog(string database)
        {
            // Connect Timeout=5 limits each check to five seconds of trying to connect.
            using (var connection = new SqlConnection("Data Source=" + Instance + ";User ID=sa;Password=x;Connect Timeout=5"))
            using (var command = new SqlCommand("SELECT DB_ID(@database)", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@database", database);
                // DB_ID gives NULL for a name that is not in the catalog, and ExecuteScalar
                // returns that as DBNull, so the result is true only when the database exists.
                return !(command.ExecuteScalar() is DBNull);
            }
        }

        private int Unmount(string database, out string output)
        {
            // The command line gets UnmountVDB and the database name first, then the Target
            // options; the exit code is returned for the test to check.
            return Programs.Run("SQLvdbCmd.exe", out output, new[] { "UnmountVDB", database }.Concat(Target).ToArray());
        }

        private static string[] MetadataFiles(string database)
        {
            // Matches files in any subfolder of FilterMetaData whose names hold the database
            // between underscores: for Sales, a_Sales_b matches and a_MySales_b does not.
            return Directory.GetFiles(Path.Combine(Programs.BinFolder, "FilterMetaData"), "*_" + database + "_*", SearchOption.AllDirectories);
        }

        #endregion

        [Fact]
        public void MountVdbIsRefusedByTheLicenceCheck()
        {
            string output;
            using (Programs.StartService())
            {
                // The command line's MountVDB exits 1 with the licence message, while the remoting
                // creates in the tests below return Processing.
                Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, new[] { "MountVDB", "Sales", Archive("Sales") }.Concat(Target).ToArray()));
            }
            Assert.Contains("Creating virtual database Sales", output);
            Assert.Contains("The product license has expired. No new virtual databases can be created!", output);
            // The refusal leaves no database in the SQL Server catalog.
            Assert.False(InCatalog("Sales"));
        }

        [Fact]
        public void CreateMountsTwoArchivesAndRefusesAnExistingName()
        {
            using (Programs.StartService())
            {
                IFilterRemoting service = Programs.Service<IFilterRemoting>();
                // A successful create returns Processing, yet the database is already in the
                // catalog when it is checked two lines on.
                Assert.Equal(OperationStatusCode.Processing, Create(service, Config("Sales")));
                Assert.Equal(OperationStatusCode.Processing, Create(service, Config("Stock")));
                Assert.True(InCatalog("Sales") && InCatalog("Stock"));
                Assert.Equal(new[] { "Sales", "Stock" }, Mounted(service).OrderBy(n => n));

                // ThrowsAny covers both an exception from the service and the assertion in Create
                // failing on a false result; either way, the message must say the name already
                // exists.
                var e = Assert.ThrowsAny<Exception>(() => Create(service, Config("Sales")));
                Assert.Contains("already exists", e.Message);
                // The refused create adds nothing to the list.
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
                IFilterRemoting service = Programs.Service<IFilterRemoting>();
                Create(service, Config("Sales"));
                // One mount leaves exactly one metadata file for its database.
                Assert.Single(MetadataFiles("Sales"));

                string output;
                Assert.Equal(0, Unmount("Sales", out output));
                Assert.Contains("SUCCESS", output);
                Assert.False(InCatalog("Sales"));
                Assert.Empty(Mounted(service));
                Assert.Empty(MetadataFiles("Sales"));

                // A second unmount of the same name fails with SQL Server's drop error and exits
                // 1.
                Assert.Equal(1, Unmount("Sales", out output));
                Assert.Contains("Cannot drop the database 'Sales', because it does not exist or you do not have permission.", output);
            }
        }

        [Fact]
        public void AbortOperationCancelsAPendingCreate()
        {
            var restoreHeld = new ManualResetEventSlim();
            // StartHoldingRelay returns the instance to use in place of the server's port and sets
            // restoreHeld once it is holding the restore, so the create stays pending.
            InstantRestoreOperationConfig config = Config("Sales", Programs.StartHoldingRelay(port, restoreHeld));
            using (Programs.StartService())
            {
                IFilterRemoting service = Programs.Service<IFilterRemoting>();
                // The create blocks until it ends, so it runs on a pool thread while this thread
                // waits and then aborts it.
                Task<OperationStatusCode> create = Task.Run(() => Create(service, config));
                // Wait returns false after 60000 ms, one minute, which fails the test instead of
                // letting it hang.
                Assert.True(restoreHeld.Wait(60000));

                // The operation is named by the Guid in the config that was sent to the service.
                service.AbortOperation(config.OperationConfigGuid);
                // Result blocks until the create returns, and the status must then be Cancelled.
                Assert.Equal(OperationStatusCode.Cancelled, create.Result);
                Assert.Empty(Mounted(service));
                Assert.Empty(MetadataFiles("Sales"));
            }
            // Checked after the service has stopped: the aborted restore left no database behind.
            Assert.False(InCatalog("Sales"));
        }

        [Fact]
        public void StatusListLetsGoOfADatabaseDroppedOutsideTheService()
        {
            using (Programs.StartService())
            {
                IFilterRemoting service = Programs.Service<IFilterRemoting>();
                Create(service, Config("Sales"));
                // A separate connection drops the database without going through the service.
                using (var connection = new SqlConnection("Data Source=" + Instance + ";User ID=sa;Password=x"))
                using (var command = new SqlCommand("DROP DATABASE [Sales]", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }

                // The mount list no longer shows the dropped database, and its metadata file is
                // gone too.
                Assert.Empty(Mounted(service));
                Assert.Empty(MetadataFiles("Sales"));
            }
        }

        [Fact]
        public void RestartReloadsAPersistedMount()
        {
            // The service ends without halting the mount (a clean stop halts it and lets it go).
            using (Programs.RunningService first = Programs.StartService())
            {
                Create(Programs.Service<IFilterRemoting>(), Config("Sales"));
                // Kill ends the process without a clean stop, so the mount and its metadata file
                // stay in place for the next start.
                first.Kill();
            }
            // This single metadata file is what keeps the mount across the restart.
            Assert.Single(MetadataFiles("Sales"));

            using (Programs.StartService())
            {
                IFilterRemoting service = Programs.Service<IFilterRemoting>();
                // Single fails unless exactly one mount was reloaded.
                MountOperationConfig mount = service.GetMountOperationConfigs().Single();
                Assert.Equal("Sales", mount.DatabaseName);
                // The mount restarts in its own thread, which can set it Online before or after
                // the licence check at start, so either state may show.
                Assert.Contains(mount.MountStatusCode.Value, new[] { MountedDatabaseStatusCode.Online, MountedDatabaseStatusCode.LicenseExpired });
            }
        }
    }
}
