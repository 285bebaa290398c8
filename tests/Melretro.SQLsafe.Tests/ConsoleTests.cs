using System;
using System.Linq;
using System.Windows.Forms;
using Console.Controls.Views;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The console's main window and its jobs, driven through the real forms' controls and
    /// handlers, with the SQL Server stand-in and the filter service running.
    /// </summary>
    public class ConsoleTests : IClassFixture<ConsoleHosts>
    {
        private readonly ConsoleHosts hosts;
        private readonly ManageDatabasesView view;

        public ConsoleTests(ConsoleHosts hosts)
        {
            this.hosts = hosts;
            view = Ui.Get<ManageDatabasesView>(Ui.Main, "view");
        }

        private ListView List
        {
            get { return Ui.Get<ListView>(view, "lvDatabases"); }
        }

        /// <summary>Refresh as the view's button asks for it, until the list holds (or lacks) the database.</summary>
        private void RefreshUntil(string database, bool listed)
        {
            for (int i = 0; i < 30 && Ui.Run(() => List.Items.Cast<ListViewItem>().Any(item => item.Text == database)) != listed; i++)
            {
                Ui.Call(view, "tbRefresh_Click", null, EventArgs.Empty);
                System.Threading.Thread.Sleep(1000);
            }
            Assert.Equal(listed, Ui.Run(() => List.Items.Cast<ListViewItem>().Any(item => item.Text == database)));
        }

        [Fact]
        public void MainWindowListsTheServicesDatabasesWithTheirCount()
        {
            hosts.CreateDatabase("Listed");
            RefreshUntil("Listed", true);
            Ui.Until(() => List.Items.Count == view.DatabaseCount && Ui.Get<Label>(view, "lblCount").Text == "Count: " + view.DatabaseCount);
            Assert.Contains("Connected", Ui.Texts(Ui.Get<StatusStrip>(Ui.Main, "statusStrip")));
            Ui.Shot("main-window");
        }
    }

    /// <summary>
    /// The main window with no filter service running.
    /// </summary>
    public class ConsoleServiceDownTests
    {
        [Fact]
        public void MainWindowShowsTheErrorStateWhenTheServiceIsDown()
        {
            var view = Ui.Get<ManageDatabasesView>(Ui.Main, "view");
            var status = Ui.Get<ToolStripStatusLabel>(Ui.Main, "lblStatus");
            Ui.Run(() => view.RequestRefresh(true));
            Ui.Until(() => status.Text.StartsWith("The SQLvdb Filter Service could not be reached"));
            Assert.True(Ui.Run(() => view.Visible && Ui.Main.Visible));
            Ui.Shot("service-down");
        }
    }
}
