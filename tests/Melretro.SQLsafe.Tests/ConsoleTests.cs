/*
 * Drives the console's main window, already running on its UI thread through Ui, by calling its
 * private handlers and fields through reflection. The shared ConsoleHosts fixture runs a SQL
 * Server process and the filter service for all tests of the class. Each test therefore gives its
 * databases distinct names. Modal dialogs are opened through Ui.Post, so the test thread can find
 * them with Ui.Dialog, answer them and read their texts. Dispose closes any that are left open, so
 * the next test starts at the main window. Several create and edit paths end at the licence
 * refusal message from the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Console.Controls;
using Console.Controls.Views;
using Console.Dialogs;
using Console.Wizards;
using Melretro.SQLsafe.Shared.Service.Filter;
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
        /// <summary>
        /// This is the main window's database list view, read once from its private 'view' field;
        /// the main window is the same object in every test.
        /// </summary>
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
            // The list is read through reflection on each use, and callers touch it inside Ui.Run
            // because it belongs to the UI thread.
            get { return Ui.Get<ListView>(view, "lvDatabases"); }
        }

        /// <summary>Refresh as the view's button asks for it, until the list holds (or lacks) the database.</summary>
        private void RefreshUntil(string database, bool listed)
        {
            // This makes at most 30 tries, one second apart, and each round clicks refresh. The
            // loop stops once the row's presence matches listed; for example, a removed database
            // waits for false.
            for (int i = 0; i < 30 && Ui.Run(() => List.Items.Cast<ListViewItem>().Any(item => item.Text == database)) != listed; i++)
            {
                Ui.Call(view, "tbRefresh_Click", null, EventArgs.Empty);
                System.Threading.Thread.Sleep(1000);
            }
            // The presence is checked once more after the loop, so running out of tries fails the
            // test instead of passing silently.
            Assert.Equal(listed, Ui.Run(() => List.Items.Cast<ListViewItem>().Any(item => item.Text == database)));
        }

        private const string LicenceRefusal = "The product license has expired. No new virtual databases can be created!";

        /// <summary>A database on the stand-in, listed and selected in the main window.</summary>
        private void Select(string database)
        {
            hosts.CreateDatabase(database);
            SelectListed(database);
        }

        /// <summary>Refreshes until the service lists the database, then selects its row.</summary>
        private void SelectListed(string database)
        {
            RefreshUntil(database, true);
            Ui.Run(() =>
            {
                // Every other row is deselected, so the handlers that follow act on this database
                // alone.
                foreach (ListViewItem item in List.Items)
                    item.Selected = item.Text == database;
            });
        }

        /// <summary>Queries the selection in the console's own query tool, as the question's Yes asks.</summary>
        private QueryDatabaseDialog OpenQuery()
        {
            // The call is posted because QuerySelection opens a modal question, and Ui.Run would
            // block until that question closed.
            Ui.Post(() => view.QuerySelection());
            Ui.Close(Ui.Dialog<QuestionWithCheckBox>(), DialogResult.Yes);
            return Ui.Dialog<QueryDatabaseDialog>();
        }

        /// <summary>Runs the SQL against the dialog's targets, as its Execute button does.</summary>
        private static void Execute(QueryDatabaseDialog query, string sql)
        {
            Ui.Run(() => Ui.Get<QWhale.Editor.SyntaxEdit>(query, "textSQL").Text = sql);
            // Ui.Call already invokes on the UI thread. Wrapped in Ui.Run, it runs that Invoke
            // from the UI thread itself, which calls the handler directly.
            Ui.Run(() => Ui.Call(query, "tbExecuteAgainstTarget_Click", null, EventArgs.Empty));
        }

        private static string Message(int seconds = 60)
        {
            // This waits up to the given seconds, 60 by default, for a message box and returns
            // every text its controls show.
            return Ui.Texts(Ui.Dialog<ApplicationMessageBox>(seconds));
        }

        [Fact]
        public void MainWindowListsTheServicesDatabasesWithTheirCount()
        {
            hosts.CreateDatabase("Listed");
            RefreshUntil("Listed", true);
            // The row count and the label must both match view.DatabaseCount; for example, 3 rows
            // must show 'Count: 3'. The wait lets the label catch up after the refresh.
            Ui.Until(() => List.Items.Count == view.DatabaseCount && Ui.Get<Label>(view, "lblCount").Text == "Count: " + view.DatabaseCount);
            Assert.Equal("Connected to the SQLvdb Filter Service.", Ui.Run(() => Ui.Get<ToolStripStatusLabel>(Ui.Main, "lblStatus").Text));
        }

        [Fact]
        public void CreateWizardReadsTwoBackupsAndShowsTheServicesLicenceRefusal()
        {
            // The wizard is modal, so its handler is posted and the test thread keeps control.
            Ui.Post(() => Ui.Call(Ui.Main, "tbCreate_Click", null, EventArgs.Empty));
            var wizard = Ui.Dialog<VirtualDatabaseWizard>();
            Ui.Click(wizard, "btnNext");

            // Two archives of one database, taken two days and one day ago, are joined with '|' in
            // one text box, so adding them must list two backup sets.
            Ui.Run(() => Ui.Get<FileNameTextBox>(wizard, "fileName").txtInput.Text = hosts.Archive("Sales1", "Sales", 2) + "|" + hosts.Archive("Sales2", "Sales"));
            Ui.Click(wizard, "btnAddFile");
            Ui.Dialog<GetBackupInfoDialog>();
            // The wait also ends when a message box appears, so a read error fails the next assert
            // at once instead of timing out.
            Ui.Until(() => Ui.Get<ListView>(wizard, "lvDataSets").Items.Count == 2 || Application.OpenForms.OfType<ApplicationMessageBox>().Any());
            Assert.Equal(2, Ui.Run(() => Ui.Get<ListView>(wizard, "lvDataSets").Items.Count));

            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pagePIT").Visible);
            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pageTargetDatabase").Visible);
            Ui.Run(() =>
            {
                Ui.Get<ServerNameTextBox>(wizard, "txtServerName").txtInput.Text = hosts.Instance;
                // A single space as the name must be refused as if the name were empty.
                Ui.Get<TextBox>(wizard, "txtDatabase").Text = " ";
            });
            Ui.Click(wizard, "btnNext");
            var refusal = Ui.Dialog<ApplicationMessageBox>();
            Assert.Contains("The database name is required", Ui.Texts(refusal));
            Ui.Close(refusal, DialogResult.OK);

            Ui.Run(() => Ui.Get<TextBox>(wizard, "txtDatabase").Text = "SalesCopy");
            // 'button1' opens the file locations dialog, which must show one row for each of the
            // backup's two files, data and log.
            Ui.Click(wizard, "button1");
            var locations = Ui.Dialog<DatabaseFileLocations>();
            Assert.Equal(2, Ui.Run(() => Ui.Get<DataGridView>(locations, "_grid").Rows.Count));
            Ui.Close(locations, DialogResult.OK);
            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pageSummary").Visible);

            Ui.Click(wizard, "btnFinish");
            Ui.Dialog<VirtualDatabaseActionDialog>();
            Assert.Contains(LicenceRefusal, Message());
        }

        [Fact]
        public void PointInTimeTakesAHexLsnWholeAndADecimalOneAsTyped()
        {
            Ui.Post(() => Ui.Call(Ui.Main, "tbCreate_Click", null, EventArgs.Empty));
            var wizard = Ui.Dialog<VirtualDatabaseWizard>();
            Ui.Click(wizard, "btnNext");
            Ui.Run(() => Ui.Get<FileNameTextBox>(wizard, "fileName").txtInput.Text = hosts.Archive("Lsn1", "Lsn"));
            Ui.Click(wizard, "btnAddFile");
            Ui.Until(() => Ui.Get<ListView>(wizard, "lvDataSets").Items.Count == 1);
            Ui.Click(wizard, "btnNext");
            Ui.Until(() => Ui.Get<Control>(wizard, "pagePIT").Visible);

            var pit = Ui.Get<Console.Controls.PIT.PointInTimeView>(wizard, "pitView");
            // This picks the entry mode that the LSN cases below type into.
            Ui.Run(() => Ui.Get<ToolStripComboBox>(pit, "cbPitType").SelectedIndex = 1);
            // Each entry is 'typed=expected'. A hex entry converts part by part, so
            // 00000025:00000427:000a gives 37:1063:10 and 000000a5 gives 165. A decimal entry with
            // spaces around the colons is kept as typed.
            foreach (var entry in new[] { "00000025:00000427:000a=37:1063:10", "000000a5:00000427:0001=165:1063:1", "37 : 1063 : 10=37:1063:10" })
            {
                Ui.Run(() => Ui.Get<ToolStripTextBox>(pit, "tooltxtDateLsn").Text = entry.Split('=')[0]);
                // Pressing Return in the key handler commits the typed text before
                // SelectedPointInTimeLSN is read.
                Ui.Call(pit, "tooltxtDateLsn_KeyDown", null, new KeyEventArgs(Keys.Return));
                Assert.Equal(entry.Split('=')[1], Ui.Run(() => pit.SelectedPointInTimeLSN.ToString()));
            }
        }

        [Fact]
        public void QuickCreateRefusesAnEmptyNameThenShowsTheLicenceRefusal()
        {
            Ui.Post(() => Ui.Call(Ui.Main, "tbQuickCreate_Click", null, EventArgs.Empty));
            var dialog = Ui.Dialog<CreateVirtualDatabaseDialog>();
            Ui.Run(() =>
            {
                Ui.Get<FileNameTextBox>(dialog, "fileName").txtInput.Text = hosts.Archive("Quick1", "Quick");
                Ui.Get<ServerNameTextBox>(dialog, "txtServerName").txtInput.Text = hosts.Instance;
                // The name is left empty at first, so the create handler shows its required-name
                // message.
                Ui.Get<TextBox>(dialog, "txtDatabase").Text = "";
            });
            Ui.Click(dialog, "btnCreate");
            Assert.Contains("The database name is required", Message());
            // This closes only the message box and keeps the create dialog for the second attempt.
            ConsoleHosts.CloseDialogs(dialog);

            Ui.Run(() => Ui.Get<TextBox>(dialog, "txtDatabase").Text = "Quick");
            Ui.Click(dialog, "btnCreate");
            Ui.Dialog<VirtualDatabaseActionDialog>();
            Assert.Contains(LicenceRefusal, Message());
        }

        [Fact]
        public void EditOptionsOfAnExistingDatabaseRunsItsUpdateIntoTheLicenceRefusal()
        {
            Select("Edited");
            Ui.Post(() => view.EditSelection());
            var wizard = Ui.Dialog<VirtualDatabaseWizard>();
            Assert.Equal("Edit Virtual Database Options", Ui.Run(() => wizard.Text));
            // In edit mode the name field is disabled, so only options such as the description can
            // change.
            Assert.False(Ui.Run(() => Ui.Get<TextBox>(wizard, "txtDatabase").Enabled));
            Ui.Run(() => Ui.Get<TextBox>(wizard, "txtDescription").Text = "edited");
            Ui.Click(wizard, "btnFinish");
            Ui.Dialog<VirtualDatabaseActionDialog>();
            Assert.Contains(LicenceRefusal, Message());
        }

        [Fact]
        public void AFailedCreateShowsCreateFailedWithItsErrorAndRetryRunsIntoTheLicenceRefusal()
        {
            // The RESTORE fails: the relay in front of the stand-in drops its connection.
            Assert.ThrowsAny<Exception>(() => hosts.CreateDatabase("Failed", Programs.StartHoldingRelay(hosts.Instance.Split(',')[1], new System.Threading.ManualResetEventSlim(), true)));
            // The service keeps the failed mount in its configs, along with the status and the
            // error that the view shows later.
            MountOperationConfig mount = Core.Service.ServiceInterface.FilterService.GetMountOperationConfigs().Single(m => m.DatabaseName == "Failed");
            Assert.Equal(MountedDatabaseStatusCode.CreateFailed, mount.MountStatusCode.Value);
            Assert.StartsWith("An error was encountered while creating Virtual Database 'Failed'.", mount.MountException.Message);

            SelectListed("Failed");
            // The status column is found through its header's index, so the check does not depend
            // on column order.
            Assert.Equal("CreateFailed", Ui.Run(() => List.SelectedItems[0].SubItems[Ui.Get<ColumnHeader>(view, "colStatus").Index].Text));
            Assert.True(Ui.Run(() => Ui.Get<ToolStrip>(view, "tsRetry").Visible && Ui.Get<LinkLabel>(view, "linkError").Visible));
            // The error link must show the same message the service stored for the mount.
            Ui.Post(() => Ui.Call(view, "linkError_LinkClicked", null, null));
            Assert.Contains(mount.MountException.Message, Message());
            ConsoleHosts.CloseDialogs();

            Ui.Post(() => Ui.Call(view, "tbRetry_Click", null, EventArgs.Empty));
            Ui.Dialog<VirtualDatabaseActionDialog>();
            Assert.Contains(LicenceRefusal, Message());
        }

        [Fact]
        public void RetryAndAttachAnswerAsTheCodeHasIt()
        {
            Select("Attached");
            // This database was created without error, so retry is refused with the reason that
            // only a failed create can be retried.
            Ui.Post(() => Ui.Call(view, "tbRetry_Click", null, EventArgs.Empty));
            Assert.Contains("the status must be 'Create Failed'", Message());
            ConsoleHosts.CloseDialogs();
            Ui.Post(() => Ui.Call(view, "menuAttachVirtualDatabase_Click", null, EventArgs.Empty));
            Ui.Dialog<VirtualDatabaseActionDialog>();
            Assert.Contains("Could not reattach the virtual database!", Message());
        }

        [Fact]
        public void RemoveWithAndWithoutClosingConnectionsTakesTheDatabaseOffTheList()
        {
            // The same steps run twice under two names, once closing open connections first and
            // once without.
            foreach (bool close in new[] { true, false })
            {
                string name = close ? "RemovedClosing" : "Removed";
                Select(name);
                Ui.Post(() => view.RemoveSelection());
                var dialog = Ui.Dialog<RemoveVirtualDatabaseDialog>();
                Ui.Run(() => Ui.Get<CheckBox>(dialog, "chkCloseConnections").Checked = close);
                Ui.Click(dialog, "btnRemove");
                Ui.Until(() => !dialog.Visible, 60);
                // The row must leave the list as soon as the dialog closes, and a refresh must not
                // bring it back. The database must also be gone from the SQL instance.
                Assert.DoesNotContain(name, Ui.Run(() => List.Items.Cast<ListViewItem>().Select(i => i.Text).ToList()));
                RefreshUntil(name, false);
                Assert.False(Core.SQL.SQLHelper.DatabaseExists(hosts.Instance, name));
            }
        }

        [Fact]
        public void QueryFallsBackToItsOwnToolAndShowsTheBatchsResultGrid()
        {
            Select("Queried");
            // Setting 0 makes the console open its own query dialog, the path OpenQuery expects.
            Ui.Run(() => Console.Properties.Settings.Default.OpenQueryTool = 0);
            var query = OpenQuery();
            Execute(query, "SELECT name, database_id FROM sys.databases");
            // The query finishes later than the click, so this waits for the first result grid
            // that has rows.
            var grid = Ui.Wait(() => Ui.All<DataGridView>(query).FirstOrDefault(g => g.Rows.Count > 0));
            Assert.Contains("Queried", Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)).ToList()));

            var targets = Ui.Get<ToolStripComboBox>(query, "cbSelectedDatabase");
            // Choosing the browse entry opens a modal dialog, so the selection is posted.
            Ui.Post(() => targets.SelectedItem = targets.Items.OfType<BrowseForTarget>().First());
            var targetsDialog = Ui.Dialog<QueryTargetsDialog>();
            Ui.Run(() => Ui.Get<TextBox>(targetsDialog, "txtInstance").Text = hosts.Instance);
            Ui.Click(targetsDialog, "btnAdd");
            // Adding the instance must list its databases in the second column, with master among
            // them.
            Ui.Until(() => Ui.Get<ListView>(targetsDialog, "lvTargets").Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == "master"));
            Ui.Close(targetsDialog, DialogResult.Cancel);
        }

        [Fact]
        public void ACancelledQueryRunLeavesNoTargetForTheNextRun()
        {
            hosts.CreateDatabase("QueuedA");
            hosts.CreateDatabase("QueuedB");
            RefreshUntil("QueuedA", true);
            RefreshUntil("QueuedB", true);
            Ui.Run(() =>
            {
                Console.Properties.Settings.Default.OpenQueryTool = 0;
                // With one worker thread the two targets run one after the other, so a cancel
                // during the first one finds the second still waiting.
                Console.Properties.Settings.Default.QueryThreadCount = 1;
                foreach (ListViewItem item in List.Items)
                    item.Selected = item.Text == "QueuedA" || item.Text == "QueuedB";
            });
            try
            {
                var query = OpenQuery();
                var execute = Ui.Get<ToolStripButton>(query, "tbExecuteAgainstTarget");
                // The first batch waits 3 seconds and the next one creates a database. A cancel 1
                // second in must stop that batch from running on any target.
                Execute(query, "WAITFOR DELAY '00:00:03'\nGO\nCREATE DATABASE QueuedStale");
                System.Threading.Thread.Sleep(1000);
                Ui.Run(() => Ui.Call(query, "tbCancel_Click", null, EventArgs.Empty));
                Ui.Until(() => execute.Enabled);

                Execute(query, "SELECT 1");
                Ui.Until(() => execute.Enabled);
                // The second run must execute only its own SQL, so the database from the cancelled
                // run must not exist.
                Assert.False(Core.SQL.SQLHelper.DatabaseExists(hosts.Instance, "QueuedStale"));
            }
            finally
            {
                // The thread count is a setting shared with later tests, so it is set to 10 even
                // when the test fails.
                Ui.Run(() => Console.Properties.Settings.Default.QueryThreadCount = 10);
            }
        }

        [Fact]
        public void DiagnosticsWriteTheDebugLoggingSettingsToTheRegistry()
        {
            Ui.Post(() => Ui.Call(Ui.Main, "tbDiagnostics_Click", null, EventArgs.Empty));
            var dialog = Ui.Dialog<DiagnosticsDialog>();
            Ui.Run(() => Ui.Get<CheckBox>(dialog, "cbDebugMode").Checked = true);
            Ui.Click(dialog, "btnAdvanced");
            var advanced = Ui.Dialog<AdvancedLogSettingsDialog>();
            Ui.Run(() =>
            {
                var flags = Ui.Get<CheckedListBox>(advanced, "_lstFlags");
                for (int i = 0; i < flags.Items.Count; i++)
                    flags.SetItemChecked(i, i < 2);
                Ui.Get<NumericUpDown>(advanced, "_numRecycle").Value = 7;
                // 12 * 1024 * 1024 is 12582912, and it must come back unchanged from
                // LogfileSizeLimitMB.
                Ui.Get<NumericUpDown>(advanced, "_numSize").Value = 12 * 1024 * 1024;
            });
            Ui.Close(advanced, DialogResult.OK);
            Ui.Close(dialog, DialogResult.OK);

            // Closing both dialogs with OK must have written the settings, which are then read
            // back through RegistrySettings.
            Assert.Equal(Melretro.SQLsafe.Shared.DebugFlag.ServiceLevel1 | Melretro.SQLsafe.Shared.DebugFlag.ServiceLevel2, Melretro.SQLsafe.Shared.RegistrySettings.DebugMode);
            Assert.Equal(7, Melretro.SQLsafe.Shared.RegistrySettings.LogfileRecycleLimit);
            Assert.Equal(12L * 1024 * 1024, (long)Melretro.SQLsafe.Shared.RegistrySettings.LogfileSizeLimitMB);
            Ui.Post(() => Ui.Call(Ui.Main, "tbDiagnostics_Click", null, EventArgs.Empty));
            dialog = Ui.Dialog<DiagnosticsDialog>();
            // On reopening, the checkbox must be checked again; unchecking it and pressing OK must
            // set the mode to Disabled.
            Assert.True(Ui.Run(() => Ui.Get<CheckBox>(dialog, "cbDebugMode").Checked));
            Ui.Run(() => Ui.Get<CheckBox>(dialog, "cbDebugMode").Checked = false);
            Ui.Close(dialog, DialogResult.OK);
            Assert.Equal(Melretro.SQLsafe.Shared.DebugFlag.Disabled, Melretro.SQLsafe.Shared.RegistrySettings.DebugMode);
        }

        [Fact]
        public void CredentialsDescriptionAndBackupFilesDialogsShowTheDatabase()
        {
            Select("Described");
            Ui.Post(() => Ui.Call(view, "linkDescription_LinkClicked", null, null));
            var description = Ui.Dialog<VirtualDatabaseDescriptionDialog>();
            Ui.Close(description, DialogResult.Cancel);
            Ui.Post(() => Ui.Call(view, "linkBackupFiles_LinkClicked", null, null));
            var files = Ui.Dialog<VirtualDatabaseFilesDialog>();
            // The third column shows the archive's file name, which ConsoleHosts.Archive derives
            // from the database name.
            Assert.Equal("Described.bak", Ui.Run(() => Ui.All<ListView>(files)[0].Items[0].SubItems[2].Text));
            Ui.Close(files, DialogResult.Cancel);

            var vdb = Ui.Run(() => view.GetAllSelections()[0]);
            // The credentials dialog is built directly around the selected database and shown
            // modally over the main window.
            Ui.Post(() => new EditCredentialsDialog(vdb).ShowDialog(Ui.Main));
            var credentials = Ui.Dialog<EditCredentialsDialog>();
            Ui.Close(credentials, DialogResult.Cancel);
        }

        [Fact]
        public void HelpOpensItsAddress()
        {
            // This handler is run rather than posted, because the help window it opens does not
            // block the call.
            Ui.Run(() => Ui.Call(Ui.Main, "tbHelp_Click", null, EventArgs.Empty));
            var help = Ui.Dialog<WebHelpDialog>();
            Assert.Contains("http://www.help.example/Help/SQLvdb/", Ui.Run(() => help.Text));
            // The window is hidden rather than closed, and CloseDialogs looks only at visible
            // forms.
            Ui.Run(() => help.Visible = false);
        }
    }

    /// <summary>
    /// The main window with no filter service running.
    /// </summary>
    public class ConsoleServiceDownTests
    {
        /// <summary>
        /// No fixture starts the service here, so a forced refresh must end in the unreachable
        /// message while the view and the main window stay visible.
        /// </summary>
        [Fact]
        public void MainWindowShowsTheErrorStateWhenTheServiceIsDown()
        {
            var view = Ui.Get<ManageDatabasesView>(Ui.Main, "view");
            var status = Ui.Get<ToolStripStatusLabel>(Ui.Main, "lblStatus");
            Ui.Run(() => view.RequestRefresh(true));
            Ui.Until(() => status.Text.StartsWith("The SQLvdb Filter Service could not be reached"));
            Assert.True(Ui.Run(() => view.Visible && Ui.Main.Visible));
        }
    }
}
