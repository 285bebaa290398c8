using System;
using System.Drawing;
using System.Windows.Forms;

using Console.Controls.Views;
using Console.Dialogs;
using Console.Helpers;
using Console.Properties;
using Console.Wizards;
using Core.Service;
using Melretro.SQLsafe.Shared;

namespace Console
{
    /// <summary>
    /// The console's main window: the list of virtual databases (<see cref="ManageDatabasesView"/>)
    /// with a tool bar for the commands the view leaves to its host, and a status line that shows
    /// when the filter service cannot be reached.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly ManageDatabasesView view;
        private readonly ToolStrip toolStrip;
        private readonly ToolStripButton tbQuery;
        private readonly StatusStrip statusStrip;
        private readonly ToolStripStatusLabel lblStatus;

        public MainForm()
        {
            this.Text = "SQLvdb Console";
            this.Icon = Resources.SQLvr;
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.ClientSize = new Size(900, 600);

            toolStrip = new ToolStrip();
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Items.Add(new ToolStripButton("Create Virtual Database...", Resources._16_Database_Add, new EventHandler(tbCreate_Click)));
            toolStrip.Items.Add(new ToolStripButton("Quick Create...", Resources._16_Database_Add, new EventHandler(tbQuickCreate_Click)));
            tbQuery = new ToolStripButton("Query", Resources._16_Query, new EventHandler(tbQuery_Click));
            toolStrip.Items.Add(tbQuery);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(new ToolStripButton("Diagnostics...", Resources._16_SystemDiagnostics, new EventHandler(tbDiagnostics_Click)));
            toolStrip.Items.Add(new ToolStripButton("Help", Resources._16_Help_Bubble, new EventHandler(tbHelp_Click)));

            statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel();
            lblStatus.Spring = true;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            statusStrip.Items.Add(lblStatus);

            view = new ManageDatabasesView();
            view.Dock = DockStyle.Fill;
            view.RefreshRequested += new ManageDatabasesView.RefreshRequestedEventHandler(view_RefreshRequested);
            view.DatabaseRefreshError += new ManageDatabasesView.RefreshErrorEventHandler(view_DatabaseRefreshError);
            view.DatabaseViewRefreshed += new ManageDatabasesView.DatabaseViewRefreshedEventHandler(view_DatabaseViewRefreshed);
            view.DatabaseSelectionChanged += new ManageDatabasesView.DatabaseSelectionChangedEventHandler(view_DatabaseSelectionChanged);

            // The filling view is added first, so the tool strip and status strip dock to their
            // edges first and the view fills what is left between them.
            this.Controls.Add(view);
            this.Controls.Add(toolStrip);
            this.Controls.Add(statusStrip);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // This runs after base.OnLoad, so Load handlers have run before the list is first
            // requested.
            view.RequestRefresh(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // This form is the one given to Application.Run, so the console is ending. A cleanup
            // failure is logged and not shown.
            base.OnFormClosed(e);
            try
            {
                ServiceInterface.CleanupRemoting();
            }
            catch (Exception ex)
            {
                Logger.Debug("MainForm.OnFormClosed CleanupRemoting Exception: ", ex);
            }
        }

        #region View events

        /// <summary>
        /// The view only raises the request; the reload goes through the same call as the first
        /// load.
        /// </summary>
        private void view_RefreshRequested(object sender)
        {
            view.RequestRefresh(true);
        }

        /// <summary>
        /// The service could not be asked for the list: the list keeps what it showed and the
        /// status line tells why, until the next refresh succeeds.
        /// </summary>
        private void view_DatabaseRefreshError(object sender, Exception ex)
        {
            lblStatus.ForeColor = Color.Red;
            lblStatus.Image = Resources.error;
            lblStatus.Text = "The SQLvdb Filter Service could not be reached: " + ex.Message;
        }

        private void view_DatabaseViewRefreshed(object sender)
        {
            lblStatus.ForeColor = SystemColors.ControlText;
            lblStatus.Image = null;
            lblStatus.Text = "Connected to the SQLvdb Filter Service.";
        }

        private void view_DatabaseSelectionChanged()
        {
            // Only the tool tip changes. The Query button stays enabled whether or not anything is
            // selected.
            tbQuery.ToolTipText = (view.GetAllSelections().Count > 0) ? "Query the selected virtual database" : "Query virtual databases";
        }

        #endregion

        #region Commands

        private void tbCreate_Click(object sender, EventArgs e)
        {
            using (VirtualDatabaseWizard wizard = new VirtualDatabaseWizard(null))
            {
                // The list reloads only on OK; a cancelled wizard leaves it as it was.
                if (DialogResult.OK == wizard.ShowDialog(this))
                    view.RequestRefresh(true);
            }
        }

        private void tbQuickCreate_Click(object sender, EventArgs e)
        {
            using (CreateVirtualDatabaseDialog dialog = new CreateVirtualDatabaseDialog())
            {
                if (DialogResult.OK == dialog.ShowDialog(this))
                    view.RequestRefresh(true);
            }
        }

        private void tbQuery_Click(object sender, EventArgs e)
        {
            view.QuerySelection();
        }

        private void tbDiagnostics_Click(object sender, EventArgs e)
        {
            using (DiagnosticsDialog dialog = new DiagnosticsDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        private void tbHelp_Click(object sender, EventArgs e)
        {
            WebHelp.Show(WebHelp.GetStarted);
        }

        #endregion
    }
}
