using System;
using System.Linq;
using System.Windows.Forms;
using Console.Controls;
using Console.Controls.Views;
using Console.Dialogs;
using Console.Wizards;
using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The console's main window and its jobs, driven through the real forms' controls and
    /// handlers, with the SQL Server stand-in and the filter service running.
    /// </summary>
    public class ConsoleTests : IClassFixture<ConsoleHosts>, IDisposable
    {
        private readonly ConsoleHosts hosts;
        private readonly ManageDatabasesView view;

        public ConsoleTests(ConsoleHosts hosts)
        {
            this.hosts = hosts;
            view = Ui.Get<ManageDatabasesView>(Ui.Main, "view");
        }

        public void Dispose()
        {
            ConsoleHosts.CloseDialogs();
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
            Assert.Equal("Connected to the SQLvdb Filter Service.", Ui.Run(() => Ui.Get<ToolStripStatusLabel>(Ui.Main, "lblStatus").Text));
            Ui.Shot("main-window");
        }

        [Fact]
        public void CreateWizardReadsTwoBackupsAndShowsTheServicesLicenceRefusal()
        {
            Ui.Post(() => Ui.Call(Ui.Main, "tbCreate_Click", null, EventArgs.Empty));
            var wizard = Ui.Dialog<VirtualDatabaseWizard>();
            Ui.Shot("wizard-welcome");
            Ui.Click(wizard, "btnNext");

            Ui.Run(() => Ui.Get<FileNameTextBox>(wizard, "fileName").txtInput.Text = hosts.Archive("Sales1", "Sales", 2) + "|" + hosts.Archive("Sales2", "Sales"));
            Ui.Click(wizard, "btnAddFile");
            Ui.Dialog<GetBackupInfoDialog>();
            Ui.Shot("wizard-backup-info");
            Ui.Until(() => Ui.Get<ListView>(wizard, "lvDataSets").Items.Count == 2 || Application.OpenForms.OfType<ApplicationMessageBox>().Any());
            Ui.Shot("wizard-backup-files");
            Assert.Equal(2, Ui.Run(() => Ui.Get<ListView>(wizard, "lvDataSets").Items.Count));

            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pagePIT").Visible);
            Ui.Shot("wizard-point-in-time");
            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pageTargetDatabase").Visible);
            Ui.Run(() =>
            {
                Ui.Get<ServerNameTextBox>(wizard, "txtServerName").txtInput.Text = hosts.Instance;
                Ui.Get<TextBox>(wizard, "txtDatabase").Text = " ";
            });
            Ui.Click(wizard, "btnNext");
            var refusal = Ui.Dialog<ApplicationMessageBox>();
            Assert.Contains("The database name is required", Ui.Texts(refusal));
            Ui.Shot("wizard-empty-name");
            Ui.Close(refusal, DialogResult.OK);

            Ui.Run(() => Ui.Get<TextBox>(wizard, "txtDatabase").Text = "SalesCopy");
            Ui.Click(wizard, "button1");
            var locations = Ui.Dialog<DatabaseFileLocations>();
            Ui.Shot("wizard-file-locations");
            Assert.Equal(2, Ui.Run(() => Ui.Get<DataGridView>(locations, "_grid").Rows.Count));
            Ui.Close(locations, DialogResult.OK);
            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pageSummary").Visible);
            Ui.Shot("wizard-summary");

            Ui.Click(wizard, "btnFinish");
            var action = Ui.Dialog<VirtualDatabaseActionDialog>();
            var message = Ui.Dialog<ApplicationMessageBox>(60);
            Ui.Shot("wizard-licence-refusal");
            Assert.Contains("The product license has expired. No new virtual databases can be created!", Ui.Texts(message));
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
