/*
 * Shows the virtual databases reported by the filter service in a list grouped by SQL instance,
 * with a details panel and commands to edit, remove, reattach, retry creation or query them. A
 * timer and a background worker poll the service. A full refresh rebuilds the shared _databases
 * collection and the whole list, while a status refresh only updates existing rows and requests a
 * full refresh when rows appear, go missing or fail. RequestRefresh stops the timer and starts the
 * worker, and the completion handler applies the result on the UI thread and restarts the timer.
 * Selection changes drive UpdateDetails, and command methods hand cloned copies to dialogs before
 * updating the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Text;
using System.Data;
using System.Windows.Forms;
using ListViews = Console.Controls.ListViews;
using Renderers = Console.Controls.Renderers;
using Dialogs = Console.Dialogs;
using IO = System.IO;
using Backup = Core.BackupInfo;
using Wizards = Console.Wizards;
using Service = Core.Service;
using Melretro.SQLsafe.Shared.Service.Filter;
using Logger = Melretro.SQLsafe.Shared.Logger;

namespace Console.Controls.Views
{
    public class ManageDatabasesView : UserControl
    {
        /// <summary>
        /// One renderer instance is shared by both toolstrips, tsCommands and tsRetry.
        /// </summary>
        private Renderers.BorderlessToolstripRenderer renderer = new Renderers.BorderlessToolstripRenderer();

        /// <summary>
        /// Key of the last database created through VirtualDatabaseActionDialog. The next
        /// RefreshView selects it when nothing else is selected, then resets it to Guid.Empty so it
        /// is used only once.
        /// </summary>
        private Guid _lastCreateVDBKey = Guid.Empty;

        /// <summary>
        /// Normal polling interval in milliseconds. It matches the designer's initial timer
        /// interval and is restored at the start of every worker completion.
        /// </summary>
        private readonly int _REFRESH_STATUS_DURATION = 15000;  // 15 seconds
        /// <summary>
        /// Shorter interval used after a full refresh completes, so the first status poll after the
        /// list is rebuilt comes sooner: 2000 ms instead of 15000 ms.
        /// </summary>
        private readonly int _REFRESH_STATUS_AFTER_CHANGE_DURATION = 2000;  // 2 seconds
        public delegate void DatabaseSelectionChangedEventHandler();
        /// <summary>
        /// Raised after every item selection change, once the details panel has been updated. A
        /// multi-item selection change can raise it several times.
        /// </summary>
        public event DatabaseSelectionChangedEventHandler DatabaseSelectionChanged;

        public ManageDatabasesView()
        {
            // InitializeComponent must run first because every control used below, such as the
            // toolstrips and imagesVDBState, is created there.
            this.InitializeComponent();
            
            this.tsCommands.Renderer = renderer;
            this.tsRetry.Renderer = renderer;
            // Images are keyed by the status enum name, because UpdateStatus sets item.ImageKey =
            // vdb.Status.ToString(). Several statuses share one icon. A status without an entry
            // here gets no image in the list.
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.CreateFailed.ToString(), global::Console.Properties.Resources._16_state_database_down);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Creating.ToString(), global::Console.Properties.Resources._16_state_database_restoring);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.CreatingContentMap.ToString(), global::Console.Properties.Resources._16_state_database_restoring);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.ServerOffline.ToString(), global::Console.Properties.Resources._16_state_database_down);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.RecoveryPending.ToString(), global::Console.Properties.Resources._16_state_database_down);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Recovering.ToString(), global::Console.Properties.Resources._16_state_database_down);

            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Online.ToString(), global::Console.Properties.Resources._16_state_database_ok);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Offline.ToString(), global::Console.Properties.Resources._16_state_database_restoring);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Restoring.ToString(), global::Console.Properties.Resources._16_state_database_restoring);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Emergency.ToString(), global::Console.Properties.Resources._16_state_database_restoring);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Unknown.ToString(), global::Console.Properties.Resources._16_state_database_unknown);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.LicenseExpired.ToString(), global::Console.Properties.Resources._16_state_database_down);
            imagesVDBState.Images.Add(MountedDatabaseStatusCode.Suspect.ToString(),
                                      global::Console.Properties.Resources._16_state_database_unknown);
            
            // The count starts at zero until the first full refresh fills the list.
            this.lblCount.Text = "Count: " + 0;

            // Subscribes to a static dialog event, so a database created from any dialog instance
            // records its key here and becomes the preferred selection on the next RefreshView.
            Dialogs.VirtualDatabaseActionDialog.VirtualDatabaseCreated += VirtualDatabaseActionDialog_VirtualDatabaseCreated;
            UpdateToolStripPos();
        }

        private void UpdateToolStripPos()
        {
        }

        /// <summary>
        /// Only stores the key. The selection itself is applied later by RefreshView, after a full
        /// refresh has brought the new database into _databases.
        /// </summary>
        private void VirtualDatabaseActionDialog_VirtualDatabaseCreated(object sender, Guid key)
        {
            _lastCreateVDBKey = key;
        }

        /// <summary>
        /// Wrapper over _databases. The rest of the class reads and writes the field directly.
        /// </summary>
        private Backup.VirtualDatabaseCollection Databases
        {
            get
            {
                return _databases;
            }
            set
            {
                _databases = value;
            }
        }

        /// <summary>
        /// The list model shared by the UI thread and workerRefresh_DoWork, which reads it to carry
        /// over file sets. It is replaced whole on each full refresh and edited in place by
        /// EditSelection and RemoveFromList. Null means no data has been loaded yet.
        /// </summary>
        private Backup.VirtualDatabaseCollection _databases;

        /// <summary>
        /// Set by RequestRefresh(true) and read by the worker to choose between a full and a
        /// status-only poll. It is cleared only when a full result, or a null result, is applied,
        /// so a full request made while the worker is busy still takes effect on the next run.
        /// </summary>
        private bool _fullRefresh = false;

        private bool _licenseExpired = false;

        public bool LicenseExpired
        {
            get { return _licenseExpired; }
            // Setting true disables the Edit button immediately. Setting false does not re-enable
            // it here; UpdateDetails recomputes Enabled from the selection on its next call.
            set {
                _licenseExpired = value;

                if (_licenseExpired)
                {
                    tbEditVirtualDatabase.Enabled = false;
                }
            
            }
        }

        public int DatabaseCount
        {
            // Counts rows in the list, not entries in _databases. These can differ briefly after
            // UpdateStatuses removes rows.
            get { return lvDatabases.Items.Count; }
        }

        /// <summary>
        /// Becomes true on the first worker run that reaches the filter service, so the default
        /// host instance is looked up at most once per view.
        /// </summary>
        private bool _defaultedInstance = false;


        public delegate void RefreshRequestedEventHandler(object sender);
        /// <summary>
        /// Raised by the Refresh buttons. The view does not refresh itself here; the subscriber
        /// decides what to do, for example by calling RequestRefresh.
        /// </summary>
        public event RefreshRequestedEventHandler RefreshRequested;

        public delegate void DatabaseViewRefreshedEventHandler(object sender);
        public event DatabaseViewRefreshedEventHandler DatabaseViewRefreshed;

        public delegate void RefreshErrorEventHandler(object sender, Exception ex);
        /// <summary>
        /// Raised on the UI thread when the worker's result is an exception caught during the poll.
        /// </summary>
        public event RefreshErrorEventHandler DatabaseRefreshError;

        public delegate void DatabaseStatusChangedEventHandler(object sender, Backup.VirtualDatabase vdb, MountedDatabaseStatusCode newStatus);
        /// <summary>
        /// Raised before the stored status is overwritten, so handlers still see the old value in
        /// vdb.Status and the new one in newStatus.
        /// </summary>
        public event DatabaseStatusChangedEventHandler DatabaseStatusChanged;

        /// <summary>
        /// Entry point for every refresh. The timer is stopped here and restarted only by
        /// workerRefresh_RunWorkerCompleted, so polls never overlap. If the worker is already busy,
        /// the call starts nothing, and the timer stays off until that run completes. Only a
        /// full-refresh flag survives to the next run.
        /// </summary>
        internal void RequestRefresh(bool fullRefresh)
        {
            // In the designer there is no service to poll, so nothing is started.
            if (this.DesignMode) { return; }
            this.timerRefresh.Enabled = false;

            if (fullRefresh)
            {
                _fullRefresh = true;
            }

            if (workerRefresh != null && !workerRefresh.IsBusy) { workerRefresh.RunWorkerAsync(); }
        }


        /// <summary>
        /// Rebuilds every row and group from _databases. Selection is captured by key first and
        /// restored afterwards, because the old ListViewItems are discarded. Ends with
        /// UpdateDetails, so the panel matches the restored selection. With _databases null, the
        /// list is left empty and the details are cleared.
        /// </summary>
        private void RefreshView()
        {
            ListViewItem lvi;
            List<Guid> selKeys = GetSelectedKeys();
            // True until the first reselected item has been scrolled into view. Later selected
            // items are selected but not scrolled to.
            bool v = true;

            Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();

            lvDatabases.Groups.Clear();
            lvDatabases.Items.Clear();
            lvDatabases.ShowGroups = true;

            lblCount.Text = "Count: " + 0;

            if (null == _databases)
            {
                UpdateDetails();
                return;
            }

            // A newly created database is selected only when the user had nothing selected. Either
            // way the stored key is cleared below.
            if (_lastCreateVDBKey != Guid.Empty && selKeys.Count == 0)
            {
                selKeys.Add(_lastCreateVDBKey);
            }

            _lastCreateVDBKey = Guid.Empty;

            foreach (Backup.VirtualDatabase vdb in _databases)
            {
                lvi = new ListViewItem(vdb.Name);
                lvi.SubItems.Add(vdb.GetStatusDescription());
                lvi.Tag = vdb;
                // Tooltip shows instance and name on two lines, for example "HOST\INST" then
                // "Sales_vdb".
                lvi.ToolTipText = vdb.SqlInstance + "\n" + vdb.Name;
                // Runs before the item is added, so the icon, colour and progress tag are already
                // set when the row first paints.
                UpdateStatus(lvi);

                // One group per distinct SqlInstance string, created on first sight. Grouping
                // relies on exact string equality, so instance names that differ only in case form
                // separate groups.
                if (!groups.ContainsKey(vdb.SqlInstance))
                {
                    groups.Add(vdb.SqlInstance, new ListViewGroup("Instance: " + vdb.SqlInstance));
                    lvDatabases.Groups.Add(groups[vdb.SqlInstance]);
                }

                // The item is added both to its group and to the list's Items collection. A
                // ListView shows an item only when it is in Items; group membership only places it
                // under a header.
                groups[vdb.SqlInstance].Items.Add(lvi);
                lvDatabases.Items.Add(lvi);

                if (selKeys.Contains(vdb.Key))
                {
                    lvi.Selected = true;

                    if (v)
                    {
                        lvDatabases.EnsureVisible(lvi.Index);
                        v = false;
                    }
                }
            }

            // Counts _databases, which here equals the number of rows just added.
            lblCount.Text = "Count: " + _databases.Count;

            lvDatabases.ShowGroups = true;
            UpdateDetails();
        }

        /// <summary>
        /// Returns the keys of the selected rows whose Tag is a virtual database, or an empty list
        /// when nothing is selected or reading the selection throws. It never returns null, so
        /// callers can call Add and Contains without checks.
        /// </summary>
        private List<Guid> GetSelectedKeys()
        {
            try
            {
                if (lvDatabases.SelectedItems != null)
                {
                    List<Guid> keys = new List<Guid>(lvDatabases.SelectedItems.Count);

                    foreach (ListViewItem lviThisItem in lvDatabases.SelectedItems)
                    {
                        if (lviThisItem.Tag is Core.BackupInfo.VirtualDatabase)
                        {
                            keys.Add(((Core.BackupInfo.VirtualDatabase)lviThisItem.Tag).Key);
                        }
                    }

                    return keys;
                }
            }
            catch(Exception e)
            {
                Logger.Debug("GetSelectedKeys() Exception: ", e);
            }
            return new List<Guid>();
        }

        /// <summary>
        /// Sets the row icon, status text, colour and progress tag from vdb.Status. The status
        /// subitem's Tag holds an int percentage only for the two creating states;
        /// lvDatabases_DrawSubItem draws a bar for an int Tag and default text otherwise. Any other
        /// Tag value goes back to null here so a finished row stops showing a bar.
        /// </summary>
        private void UpdateStatus(ListViewItem item)
        {
            // A direct cast: a Tag of another type throws, and a null Tag takes the else branch.
            Backup.VirtualDatabase vdb = (Backup.VirtualDatabase)item.Tag;

            if (vdb != null)
            {
                item.ImageKey = vdb.Status.ToString();
                item.SubItems[colStatus.Index].Text = vdb.GetStatusDescription();

                // Without this, WinForms draws subitems with the item's own style and ignores the
                // per-subitem ForeColor set below.
                item.UseItemStyleForSubItems = false;

                if (vdb.Status == MountedDatabaseStatusCode.Online)
                {
                    item.SubItems[colStatus.Index].ForeColor = Color.Green;
                    item.SubItems[colStatus.Index].Tag = null;
                }
                else
                {
                    item.SubItems[colStatus.Index].Tag = null;

                    switch (vdb.Status)
                    {
                    case MountedDatabaseStatusCode.CreatingContentMap:
                        // Fixed progress values, not measured ones: content-map building shows 20%
                        // and creating shows 50%.
                        item.SubItems[colStatus.Index].Tag = 20;
                        break;
                    case MountedDatabaseStatusCode.Creating:
                        item.SubItems[colStatus.Index].Tag = 50;
                        break;
                    }

                    // Every status other than Online, including the in-progress ones, gets red
                    // text. The bar still replaces the text while a percentage Tag is set.
                    item.SubItems[colStatus.Index].ForeColor = Color.Red;
                }
            }
            else
            {
                item.ImageKey = null;
                item.SubItems[colStatus.Index].Text = string.Empty;
                item.SubItems[colStatus.Index].Tag = null;
            }
        }

        /// <summary>
        /// Applies the first selected database to the detail labels, the error indicator, the
        /// context-menu items and the button states, then picks the toolstrip through
        /// UpdateRetryTools. With no selection, every detail field and tooltip is cleared and Edit
        /// and Remove are disabled.
        /// </summary>
        private void UpdateDetails()
        {
            Backup.VirtualDatabase vdb = GetSelection();


            // The error image, the error link and the Retry menu item appear only for a database
            // whose creation failed. Attach appears only for a detached one.
            imageError.Visible = vdb != null && ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status);
            linkError.Visible = vdb != null && ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status);
            menuRetry.Visible = vdb != null && ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status);
            menuAttachVirtualDatabase.Visible = vdb != null && ((int)MountedDatabaseStatusCode.Detached == (int)vdb.Status);
            // Edit requires one selected database that is Online and a valid license. Remove only
            // requires a selection.
            tbEditVirtualDatabase.Enabled = vdb != null && vdb.Status == MountedDatabaseStatusCode.Online && (!_licenseExpired);
            tbRemoveVirtualDatabase.Enabled = (vdb != null);

            if (vdb == null)
            {
                lblSourceInstance.Text = String.Empty;
                lblSourceDatabase.Text = String.Empty;
                lblPointInTime.Text = String.Empty;
                linkDescription.Text = string.Empty;
                linkBackupFiles.Text = string.Empty;
                toolTips.SetToolTip(lblSourceInstance, string.Empty);
                toolTips.SetToolTip(lblSourceDatabase, string.Empty);
                toolTips.SetToolTip(linkDescription, string.Empty);
                toolTips.SetToolTip(linkBackupFiles, string.Empty);
            }
            else
            {
                string backupFile = string.Empty;
                StringBuilder sbFile = new StringBuilder();
                // The backup-files tooltip is cleared first, so it stays empty when the selected
                // database has no file sets.
                toolTips.SetToolTip(linkBackupFiles, string.Empty);

                if (vdb.FileSets != null)
                {
                    // Each label is assigned only when its text differs, so timer-driven calls
                    // leave unchanged values untouched.
                    if (!lblSourceInstance.Text.Equals(vdb.FileSets.Server))
                        lblSourceInstance.Text = vdb.FileSets.Server;

                    if (!lblSourceDatabase.Text.Equals(vdb.FileSets.Database))
                        lblSourceDatabase.Text = vdb.FileSets.Database;

                    // The link text names the first data-set file of the first file set and
                    // appends " ..." when there is more than one set or file. With two file sets,
                    // for example, it shows "first.bak ...". A first set with no data sets gives
                    // just " ..." when other sets exist.
                    if (vdb.FileSets.Count > 0)
                    {
                        if (vdb.FileSets[0].DataSets != null)
                        {
                            if (vdb.FileSets[0].DataSets.Count > 0)
                                backupFile = vdb.FileSets[0].DataSets[0].File;

                            if (vdb.FileSets.Count > 1 || vdb.FileSets[0].DataSets.Count > 1)
                                backupFile += " ...";
                        }

                        // The tooltip lists every file set's start date, followed by each of its
                        // data sets' file and data set with a blank line after each. File sets
                        // without data sets contribute only their date line.
                        foreach (Backup.BackupFileSet fileSet in vdb.FileSets)
                        {
                            sbFile.AppendLine("Backup Date: " + fileSet.StartDate.ToString());
                            if (fileSet.DataSets == null) continue;
                            foreach (Backup.DataSetInfo dataSet in fileSet.DataSets)
                            {
                                sbFile.AppendLine("  File: " + dataSet.File);
                                sbFile.AppendLine("  Data Set: " + dataSet.DataSet);
                                sbFile.AppendLine();
                            }
                        }
                        // Trailing CR and LF are stripped so the tooltip does not end with the
                        // blank separator lines added above.
                        string newTooltip = sbFile.ToString().TrimEnd(new char[] { '\r', '\n' });
                        if (!toolTips.GetToolTip(linkBackupFiles).Equals(newTooltip))
                        {
                            toolTips.SetToolTip(linkBackupFiles, newTooltip);
                        }
                    }
                }
                else
                {
                    lblSourceInstance.Text = string.Empty;
                    lblSourceDatabase.Text = string.Empty;
                }

                if (!linkBackupFiles.Text.Equals(backupFile))
                    linkBackupFiles.Text = backupFile;

                // An empty description shows a prompt instead, and the link opens the description
                // editor either way.
                string linkText = string.IsNullOrEmpty(vdb.Description) ? "Click here to enter a description" : vdb.Description;

                if (!linkDescription.Text.Equals(linkText))
                {
                    linkDescription.Text = linkText;
                }

                if (!toolTips.GetToolTip(linkDescription).Equals(linkText))
                {
                    toolTips.SetToolTip(linkDescription, linkText);
                }

                // The display string comes from the database object itself; this method only
                // copies it when it changed.
                string pointInTimeText = vdb.GetPITDisplayString();

                if (!lblPointInTime.Text.Equals(pointInTimeText))
                    lblPointInTime.Text = pointInTimeText;
            }

            UpdateRetryTools(vdb);
        }

        /// <summary>
        /// Shows tsRetry only for a database whose creation failed and keeps tsCommands as its
        /// opposite. Both strips are docked right in the same panel, so exactly one of them is
        /// visible after this call.
        /// </summary>
        private void UpdateRetryTools(Backup.VirtualDatabase vdbs)
        {
            if (vdbs == null)
            {
                tsRetry.Visible = false;
            }
            else
            {
                tsRetry.Visible = ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdbs.Status);
            }

            // Only flips tsCommands when both strips currently have the same visibility, so the
            // value is not rewritten when they already differ.
            if (tsCommands.Visible == tsRetry.Visible)
            {
                tsCommands.Visible = !tsRetry.Visible;
            }

            UpdateToolStripPos();

        }

        /// <summary>
        /// The context-menu items copy the toolbar buttons' state, which UpdateDetails keeps
        /// current, so the menu and buttons always agree when the menu opens.
        /// </summary>
        private void menuListItem_Opening(object sender, CancelEventArgs e)
        {
            this.menuEditVirtualDatabase.Enabled = tbEditVirtualDatabase.Enabled;
            this.menuRemoveVirtualDatabase.Enabled = tbRemoveVirtualDatabase.Enabled;
        }

        /// <summary>
        /// Raised once for each item whose selection changes. A click that moves the selection from
        /// one row to another fires it twice, and the details are rebuilt each time.
        /// </summary>
        private void lvDatabases_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            UpdateDetails();
            if (DatabaseSelectionChanged != null)
            {
                DatabaseSelectionChanged.Invoke();
            }
        }

        /// <summary>
        /// Acts on the first selected database only. With an expired license it refuses. A failed
        /// creation offers retry. An online, created database opens the wizard. Any other status
        /// gets an explanatory error.
        /// </summary>
        internal void EditSelection()
        {
            Backup.VirtualDatabase vdb = GetSelection();

            if (vdb != null)
            {
                if (_licenseExpired)
                {
                    Dialogs.ApplicationMessageBox.ShowError(this, "The virtual database cannot be edited because the product license is expired.");
                    return;
                }

                if ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status)
                {
                    if (DialogResult.Retry ==
                        Dialogs.ApplicationMessageBox.ShowQuestion(this, "The creation of the virtual database has failed.\n\nWould you like to retry the creation of the virtual database?", MessageBoxButtons.RetryCancel))
                    {
                        RetryCreation(vdb);
                    }
                }
                else if (vdb.IsCreated && vdb.Status == MountedDatabaseStatusCode.Online)
                {
                    using (Wizards.VirtualDatabaseWizard vdw = new Wizards.VirtualDatabaseWizard(vdb))
                    {
                        if (DialogResult.OK == vdw.ShowDialog(this.FindForm()))
                        {
                            if (vdw.VirtualDatabase != null)
                            {
                                // On OK the edited database replaces the old entry by key, and the
                                // collection is re-sorted. RefreshView then shows the change at
                                // once, and the status refresh confirms it with the service.
                                _databases.RemoveByKey(vdw.VirtualDatabase.Key);
                                _databases.Add(vdw.VirtualDatabase);
                                _databases.SortByName();
                            }

                            RefreshView();
                            RequestRefresh(false);
                        }
                    }
                }
                else
                {
                    Dialogs.ApplicationMessageBox.ShowError(this, String.Format("The virtual database is in '{0}' status.  You cannot edit the virtual database unless it is in 'Online' status.", vdb.GetStatusDescription()));
                }
            }
        }

        /// <summary>
        /// Retry is remove-then-create. The failed database is removed through the Remove action
        /// dialog, reset with CleanForRecreate, and submitted to a Create action dialog. If the
        /// removal is not confirmed, nothing is recreated. A confirmed create requests a full
        /// refresh so the new entry and its status are reloaded.
        /// </summary>
        private void RetryCreation(Backup.VirtualDatabase vdb)
        {
            if (RemoveVirtualDatabase(new Backup.VirtualDatabaseCollection(vdb)))
            {
                vdb.CleanForRecreate();

                using (Dialogs.VirtualDatabaseActionDialog vdad = new Dialogs.VirtualDatabaseActionDialog(Dialogs.VirtualDatabaseAction.Create, new Backup.VirtualDatabaseCollection(vdb)))
                {
                    if (DialogResult.OK == vdad.ShowDialog(this))
                    {
                        RequestRefresh(true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns clones of every selected database, so dialogs can change them without touching
        /// the objects stored in the list and in _databases. An empty selection yields an empty
        /// collection.
        /// </summary>
        internal Backup.VirtualDatabaseCollection GetAllSelections()
        {
            Backup.VirtualDatabaseCollection vdbs = new Backup.VirtualDatabaseCollection();

            foreach(ListViewItem item in lvDatabases.SelectedItems)
            {
                if (item.Tag is Backup.VirtualDatabase)
                {
                    vdbs.Add((Backup.VirtualDatabase)((Backup.VirtualDatabase)item.Tag).Clone());
                }
            }

            return vdbs;
        }


        /// <summary>
        /// Removes the selected databases through RemoveVirtualDatabaseDialog. Only the databases
        /// the dialog reports in Removed are taken out of the list. If some selected rows survive,
        /// the selection is left as it is. Otherwise the row now at the lowest removed index is
        /// selected, clamped to the last row.
        /// </summary>
        internal void RemoveSelection()
        {

            if (lvDatabases.SelectedItems != null)
            {
                Backup.VirtualDatabaseCollection vdbs = GetAllSelections();
                // The index is captured before the dialog, because rows are removed afterwards and
                // their Index values are then no longer available.
                int minIndex = GetMinSelectionIndex();

                using (Dialogs.RemoveVirtualDatabaseDialog vdrd = new Dialogs.RemoveVirtualDatabaseDialog(vdbs))
                {
                    if (DialogResult.OK == vdrd.ShowDialog(this))
                    {
                        if (vdrd.Removed != null)
                        {
                            foreach (Backup.VirtualDatabase vdb in vdrd.Removed)
                            {
                                RemoveFromList(vdb);
                            }
                        }

                       vdbs = GetAllSelections();

                        // there are still selected items selected, so lets just return
                        if (null != vdbs && vdbs.Count > 0)
                            return;

                       if (lvDatabases.Items.Count > 0)
                       {
                           // Example: with rows 0 to 4, rows 3 and 4 removed leaves three rows, so
                           // minIndex 3 becomes 2 and the new last row is selected.
                           if (minIndex >= lvDatabases.Items.Count)
                               minIndex = lvDatabases.Items.Count - 1;

                           if (minIndex >= 0)
                           {
                               lvDatabases.Items[minIndex].Selected = true;
                               lvDatabases.FocusedItem = lvDatabases.Items[minIndex];
                           }
                       }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest index among the selected rows. It starts from the last row's index,
        /// so with no selection it returns Count - 1, which is -1 for an empty list. Example: five
        /// rows with rows 2 and 4 selected returns 2.
        /// </summary>
        private int GetMinSelectionIndex()
        {
            int minIndex = lvDatabases.Items.Count - 1;

            if (lvDatabases.SelectedItems != null)
            {
                foreach(ListViewItem item in lvDatabases.SelectedItems)
                {
                    minIndex = Math.Min(item.Index, minIndex);
                }
            }

            return minIndex;
        }

        /// <summary>
        /// Runs the Remove action on a clone of the given collection and returns true only when the
        /// dialog returns OK. On OK each database is taken out of _databases and the list by key.
        /// On any other result with more than one database, a full refresh reloads the list from
        /// the service.
        /// </summary>
        private bool RemoveVirtualDatabase(Backup.VirtualDatabaseCollection vdbs)
        {
            bool removed = false;

            using (Dialogs.VirtualDatabaseActionDialog vdad = new Dialogs.VirtualDatabaseActionDialog(Dialogs.VirtualDatabaseAction.Remove, (Backup.VirtualDatabaseCollection)vdbs.Clone()))
            {
                if (DialogResult.OK == vdad.ShowDialog(this.FindForm()))
                {
                    removed = true;

                    foreach (Backup.VirtualDatabase vdb in vdbs)
                    {
                        RemoveFromList(vdb);

                    }
                }
                else if (vdbs.Count > 1)
                {
                    RequestRefresh(true);
                }

            }

            return removed;
        }

        /// <summary>
        /// Removes the database from _databases and the first list row with the same key. Matching
        /// is by Key, so a clone passed in still finds the original. The count label follows
        /// _databases.Count.
        /// </summary>
        private void RemoveFromList(Backup.VirtualDatabase vdbs)
        {
            if (null != _databases)
                _databases.RemoveByKey(vdbs.Key);

            if (null != lvDatabases.Items)
            {
                foreach (ListViewItem lvi in lvDatabases.Items)
                {
                    if (lvi.Tag is Backup.VirtualDatabase)
                    {
                        if (vdbs.Key.Equals(((Backup.VirtualDatabase)lvi.Tag).Key))
                        {
                            lvDatabases.Items.Remove(lvi);
                            break;
                        }
                    }
                }
            }

            lblCount.Text = "Count: " + _databases.Count;

            // Forces a repaint after the row removal.
            lvDatabases.Refresh();
        }

        /// <summary>
        /// Returns the first selected row's database, or null when nothing is selected or its Tag
        /// holds something else. With several rows selected, single-item actions such as edit,
        /// retry and details use only this first one.
        /// </summary>
        private Backup.VirtualDatabase GetSelection()
        {
            if (null != lvDatabases.SelectedItems &&
                0 < lvDatabases.SelectedItems.Count &&
                lvDatabases.SelectedItems[0].Tag is Backup.VirtualDatabase)
            {
                return (Backup.VirtualDatabase)lvDatabases.SelectedItems[0].Tag;
            }

            return null;
        }

        private void menuEditVirtualDatabase_Click(object sender, EventArgs e)
        {
            EditSelection();
        }

        private void menuRemoveVirtualDatabase_Click(object sender, EventArgs e)
        {
            RemoveSelection();
        }

        /// <summary>
        /// Holding Shift skips the external tool and opens the built-in query dialog straight away.
        /// So does a false return from LaunchSSMS, meaning the tool could not be started and the
        /// user chose the built-in one. The dialog receives a clone of all databases, or null
        /// before the first load, plus clones of the current selection.
        /// </summary>
        public void QuerySelection()
        {
            if (Indispensable.KeyboardAid.GetKeyState(Keys.ShiftKey).IsPressed || !LaunchSSMS())
            {
                using (Dialogs.QueryDatabaseDialog qdb = new Dialogs.QueryDatabaseDialog((_databases != null ? (Backup.VirtualDatabaseCollection)_databases.Clone() : null), GetAllSelections()))
                {
                    qdb.ShowDialog(this.FindForm());
                }
            }
        }

        /// <summary>
        /// Returns true once Process.Start returns. A failure to start the executable surfaces as
        /// an exception for the caller. The returned Process is disposed at once, which releases
        /// the handle without affecting the started program.
        /// </summary>
        public bool LaunchSSMS(string exeName, string args)
        {
            using (Process newProcess = Process.Start(exeName, args))
            {
                return true;
            }
        }

        /// <summary>
        /// Quotes one command-line argument using the Windows argument-parsing rules. Backslashes
        /// before a quote are doubled and the quote is escaped, and trailing backslashes are
        /// doubled so they do not escape the closing quote. Example: a"b becomes "a\"b", and
        /// C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Starts ssms.exe, falling back to SqlWB.exe, with the selected database's instance and
        /// name as -S and -d. With no selection both arguments are omitted. It returns true when a
        /// program started or the user declined the built-in tool, and false when the built-in tool
        /// should be opened.
        /// </summary>
        public bool LaunchSSMS()
        {
            try
            {
                string args = string.Empty;

                Backup.VirtualDatabase vdb = GetSelection();

                if (vdb != null)
                {
                    args = string.Format("-S {0} -d {1} ", QuoteArgument(vdb.SqlInstance), QuoteArgument(vdb.Name));
                }

                // lets try to launch ssms
                try
                {
                    // The first launch failure is only logged. The second executable is tried, and
                    // a failure there falls to the outer catch.
                    return LaunchSSMS("ssms.exe", args);
                }
                catch (Exception e)
                {
                    Logger.Debug("LaunchSSMS() ssms.exe Exception: ", e);
                    // lets try to launch express
                    return LaunchSSMS("SqlWB.exe", args);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("LaunchSSMS() Exception: ", e);
              
                DialogResult dr = DialogResult.None;
                try
                {
                    // The saved preference is stored as an int DialogResult. A read failure leaves
                    // None, which means ask the user.
                    dr = (DialogResult)Console.Properties.Settings.Default.OpenQueryTool;
                }
                catch (Exception se)
                {
                    Logger.Debug("LaunchSSMS() Settings Exception: ", se);
                }
                // user has not chosen their default yet, so ask them
                if (dr == DialogResult.None)
                {
                    string msg =
                        "SQL Server Management Studio could not be located on this computer." +
                        " Would you like to start the SQLvdb Query Database tool instead?";

                    // The caption comes from the hosting form, so this assumes the view sits on a
                    // form.
                    using (Dialogs.QuestionWithCheckBox qwc = new Dialogs.QuestionWithCheckBox())
                    {
                        qwc.Message = msg;
                        qwc.Caption = this.FindForm().Text;
                        qwc.CheckBoxText = "Use the SQLvdb Query Database tool as my default query application";

                        // When the box is ticked and the dialog gave an answer, Yes is saved as
                        // the preference. Later launch failures then return false without asking,
                        // and the built-in tool opens.
                        dr = qwc.ShowDialog(this);
                        // store preferences if answered
                        if (dr != DialogResult.None && qwc.IsCheckBoxChecked)
                        {
                            // store preferences
                            try
                            {
                                Console.Properties.Settings.Default.OpenQueryTool = (int)DialogResult.Yes;
                                Console.Properties.Settings.Default.Save();
                            }
                            catch (Exception save)
                            {
                                Logger.Debug("LaunchSSMS() Save Settings Exception: ", save);
                            }
                        }
                    }
                }

                // return true if they didn't want to open the query tool
                return !(dr == DialogResult.Yes);
            }
        }

        private void lvDatabases_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            EditSelection();
        }

        private void lvDatabases_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter edits the selection and Delete removes it, the same as the Edit and Remove
            // commands.
            if (Keys.Return == e.KeyCode)
            {
                EditSelection();
            }
            else if (Keys.Delete == e.KeyCode)
            {
                RemoveSelection();
            }
        }

        /// <summary>
        /// Applies a key-to-status map from the service to the existing rows without rebuilding the
        /// list. Matched keys are removed from the map, which the caller hands over and this method
        /// changes. Leftover entries are databases the list does not show, so the method requests a
        /// full refresh and returns false. A change to CreateFailed also requests a full refresh.
        /// </summary>
        internal bool UpdateStatuses(Backup.VirtualDatabaseStatusCollection vdbStatuses)
        {
            bool needRefresh = false;

            // BeginUpdate and EndUpdate bracket all row changes, so the list repaints once at the
            // end.
            lvDatabases.BeginUpdate();
            List<ListViewItem> items = new List<ListViewItem>();

            foreach (ListViewItem item in lvDatabases.Items)
            {
                try
                {
                    if (item.Tag is Backup.VirtualDatabase)
                    {
                        Backup.VirtualDatabase vdb = (Backup.VirtualDatabase)item.Tag;
                        Guid key = vdb.Key;

                        if (key == Guid.Empty)
                        {
                            // Rows with no key, or whose key the service no longer reports, are
                            // collected and handled after the loop, because removing items while
                            // enumerating Items would break the enumeration.
                            items.Add(item);
                        }
                        else if (vdbStatuses.ContainsKey(key))
                        {
                            // Only a changed status raises DatabaseStatusChanged and updates the
                            // row. Unchanged rows are left untouched.
                            if (vdb.Status != vdbStatuses[key])
                            {
                                OnDatabaseStatusChanged(vdb, vdbStatuses[key]);
                                vdb.Status = vdbStatuses[key];

                                if ((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status)
                                {
                                    needRefresh = true;
                                }

                                UpdateStatus(item);
                            }

                            vdbStatuses.Remove(key);
                        }
                        else
                        {
                            items.Add(item);
                        }
                    }
                }
                catch(Exception e)
                {
                    Logger.Debug("UpdateStatuses Exception: ", e);
                }
            }

            foreach (ListViewItem item in items)
            {
                Backup.VirtualDatabase vdb = (Backup.VirtualDatabase)item.Tag;

                // Unreported rows are removed unless they are CreateFailed, Detached or
                // ServerOffline. Those states are kept so the user can still retry, reattach or
                // remove them. Rows without a key are always removed.
                if ((vdb.Key == Guid.Empty) ||
                          ((int)MountedDatabaseStatusCode.CreateFailed != (int)vdb.Status &&
                          (int)MountedDatabaseStatusCode.Detached != (int)vdb.Status &&
                          (int)MountedDatabaseStatusCode.ServerOffline != (int)vdb.Status))
                {
                    lvDatabases.Items.Remove(item);
                }
            }

            lvDatabases.EndUpdate();


            // The details are recomputed because the selected row may have been removed or changed
            // status.
            UpdateDetails();

            // Example: the service reports three keys and the list matches two, so one entry is
            // left, a full refresh is requested and the method returns false.
            if (needRefresh || 0 < vdbStatuses.Count)
                RequestRefresh(true);

            return (0 >= vdbStatuses.Count);
        }

        private void timerRefresh_Tick(object sender, EventArgs e)
        {
            RequestRefresh(false);
        }

        /// <summary>
        /// Runs on the worker thread, so it must not touch controls. It leaves exactly one result
        /// in e.Result: a VirtualDatabaseCollection for a full poll, a
        /// VirtualDatabaseStatusCollection for a status poll, the caught exception on failure, or
        /// null when no filter service is available.
        /// </summary>
        private void workerRefresh_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                IFilterRemoting filterService = Service.ServiceInterface.FilterService;

                if (filterService != null)
                {
                    List<MountOperationConfig> mountConfigs = filterService.GetMountOperationConfigs();

                    if (_fullRefresh)
                    {
                        Backup.VirtualDatabaseCollection vdbs = new Backup.VirtualDatabaseCollection();

                        foreach (MountOperationConfig config in mountConfigs)
                        {
                            Backup.BackupFileSetCollection backupFileSets = null;

                            // Reads _databases from the worker thread. Matching is by
                            // OperationGuid, the same value later used as the database key.
                            Backup.VirtualDatabase existingVdb = (null != _databases) ? _databases.Find(delegate(Core.BackupInfo.VirtualDatabase item) 
                               { return item.Key == config.OperationGuid;}) : null;

                            // File sets come only from the matching existing entry, cloned so the
                            // new object does not share them. New databases start with null file
                            // sets.
                            if (existingVdb != null && existingVdb.FileSets != null)
                                backupFileSets = (Backup.BackupFileSetCollection)existingVdb.FileSets.Clone();

                            vdbs.Add(new Backup.VirtualDatabase(config, backupFileSets));
                        }

                        e.Result = vdbs;
                    }
                    else
                    {
                        Backup.VirtualDatabaseStatusCollection vdbStatuses = new Backup.VirtualDatabaseStatusCollection();

                        foreach (MountOperationConfig config in mountConfigs)
                        {
                            // The raw status code from each config is cast straight to
                            // MountedDatabaseStatusCode and keyed by operation GUID.
                            vdbStatuses.Add(config.OperationGuid, (MountedDatabaseStatusCode)config.MountStatusCode);
                        }
                        
                        e.Result = vdbStatuses;
                    }

                    // if we haven't defaulted
                    if (!_defaultedInstance)
                    {
                        _defaultedInstance = true;

                        // if previous host is not defined
                        if (string.IsNullOrEmpty(Console.Properties.Settings.Default.PreviousHostInstance))
                        {
                            // try to set the first server
                            try
                            {
                                DataTable servers = filterService.GetServers();

                                // An empty table makes Rows[0] throw. That exception is caught
                                // below and only logged, and the flag above stays true, so the
                                // lookup is not retried.
                                if (null != servers && null != servers.Rows && servers.Rows[0]["InstanceName"] != null)
                                {
                                    Console.Properties.Settings.Default.PreviousHostInstance = servers.Rows[0]["InstanceName"].ToString();
                                }
                            }
                            catch(Exception ex)
                            {
                                Logger.Debug("workerRefresh_DoWork GetServer Exception: ", ex);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("workerRefresh_DoWork Exception: ", ex);
                // The exception becomes the result, so the completion handler raises
                // DatabaseRefreshError instead of applying data.
                e.Result = ex;
            }
        }


        /// <summary>
        /// Runs on the UI thread after each worker run and applies its result. The timer interval
        /// is reset to 15 s first, and only a full result shortens it to 2 s. The timer is
        /// re-enabled at the end on every path, which resumes the polling that RequestRefresh
        /// paused.
        /// </summary>
        private void workerRefresh_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timerRefresh.Interval = _REFRESH_STATUS_DURATION;

            if (e.Result is Exception)
            {
                // HANDLE ERROR
                if (DatabaseRefreshError != null)
                {
                    DatabaseRefreshError.Invoke(this, (Exception)e.Result);
                }
                Logger.Debug("workerRefresh_RunWorkerCompleted Exception: ", (Exception)e.Result);
            }
            else
            {
                // A null result, meaning no filter service, is treated as a full refresh with no
                // data and clears the list.
                if (e.Result is Backup.VirtualDatabaseCollection || (e.Result == null))
                {
                    // _fullRefresh is cleared only here, after a full result has been applied.
                    _fullRefresh = false;
                    timerRefresh.Interval = _REFRESH_STATUS_AFTER_CHANGE_DURATION;

                    if (null == e.Result)
                    {
                        _databases = null;
                    }
                    else
                    {
                        Backup.VirtualDatabaseCollection currentDatabases = _databases;
                        Backup.VirtualDatabaseCollection newDatabases = (Backup.VirtualDatabaseCollection)e.Result;

                        if (null != currentDatabases)
                        {
                            // Local CreateFailed, Detached and ServerOffline entries that the
                            // service no longer returns are carried into the new list, unless an
                            // entry with the same instance and name is already there. Failed or
                            // detached databases stay visible until the user removes them.
                            newDatabases.AddRange(currentDatabases.FindAll(delegate(Backup.VirtualDatabase v)
                                { 
                                    if ((int)MountedDatabaseStatusCode.CreateFailed == (int)v.Status ||
                                        (int)MountedDatabaseStatusCode.Detached == (int)v.Status ||
                                        (int)MountedDatabaseStatusCode.ServerOffline == (int)v.Status)
                                    {
                                        return (!newDatabases.Exists(delegate(Backup.VirtualDatabase n) { return n.SqlInstance.Equals(v.SqlInstance) && n.Name.Equals(v.Name); }));
                                    }

                                    return false;
                                }));
                        }

                        // Sorted before it is assigned and shown, so the rows within each instance
                        // group appear in name order.
                        newDatabases.SortByName();
                        _databases = newDatabases;
                    }

                    RefreshView();
                    OnDatabaseViewRefreshed();
                }

                if (e.Result is Backup.VirtualDatabaseStatusCollection)
                {
                    // UpdateStatuses may itself call RequestRefresh(true). The worker is no longer
                    // busy at this point, so that starts a full run at once, and that run's
                    // completion re-enables the timer again.
                    UpdateStatuses((Backup.VirtualDatabaseStatusCollection)e.Result);
                    OnDatabaseViewRefreshed();
                }
            }

            timerRefresh.Enabled = true;
        }

        private void OnDatabaseViewRefreshed()
        {
            if (DatabaseViewRefreshed != null)
            {
                DatabaseViewRefreshed.Invoke(this);
            }
        }

        private void OnDatabaseStatusChanged(Backup.VirtualDatabase vdb, MountedDatabaseStatusCode newStatus)
        {
            if (DatabaseStatusChanged != null)
            {
                DatabaseStatusChanged.Invoke(this, vdb, newStatus);
            }
        }


        private void imageError_Click(object sender, EventArgs e)
        {
            ShowSelectedError();
        }

        private void linkError_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowSelectedError();
        }

        private void ShowSelectedError()
        {
            Backup.VirtualDatabase vdb = GetSelection();

            if (vdb != null)
            {

                if (vdb.GetExceptionOnCreation() is Core.Exceptions.CreateFailedException)
                {
                    Dialogs.ApplicationMessageBox.ShowError(this, vdb.GetExceptionOnCreation(), Dialogs.ShowExceptionProperties.IncludeMessageInDetail);
                }
                else
                {
                    Dialogs.ApplicationMessageBox.ShowError(this, 
                        "The creation of the database failed.  Please review the exception and remove the virtual database.",
                        vdb.GetExceptionOnCreation());
                }
            }
        }

        private void tbRefresh_Click(object sender, EventArgs e)
        {
            if (RefreshRequested != null)
            {
                RefreshRequested.Invoke(this);
            }
        }

        private void linkBackupFiles_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using (Dialogs.VirtualDatabaseFilesDialog vdfd = new Dialogs.VirtualDatabaseFilesDialog(GetSelection()))
            {
                vdfd.ShowDialog(this);
            }
        }

        /// <summary>
        /// Edits a clone of the selected database in the description dialog. On OK the new text is
        /// copied to the original only if the same object is still selected. If the selection
        /// changed, or the list was rebuilt with new objects while the dialog was open, a full
        /// refresh is requested instead.
        /// </summary>
        private void linkDescription_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Backup.VirtualDatabase vdbOrig = GetSelection();

            if (vdbOrig != null)
            {
                Backup.VirtualDatabase vdb = (Backup.VirtualDatabase)vdbOrig.Clone();

                using (Dialogs.VirtualDatabaseDescriptionDialog vdd =
                        new Dialogs.VirtualDatabaseDescriptionDialog(vdb))
                {
                    if (DialogResult.OK == vdd.ShowDialog(this))
                    {
                        // Reference comparison: a full refresh replaces every database object, so
                        // after one this is false even when the same row looks selected.
                        if (vdbOrig == GetSelection())
                        {
                            vdbOrig.Description = vdb.Description;
                            linkDescription.Text = vdbOrig.Description;
                            toolTips.SetToolTip(linkDescription, linkDescription.Text);

                            // The tooltip keeps the real, possibly empty, description, and only
                            // the link text falls back to the prompt.
                            if (string.IsNullOrEmpty(linkDescription.Text))
                            {
                                linkDescription.Text = "Click here to enter a description";
                            }
                        }
                        else
                        {
                            RequestRefresh(true);
                        }
                    }
                }
            }
        }
    
        /// <summary>
        /// OwnerDraw is on for the list, so headers and items must ask for default drawing, or they
        /// would not be painted.
        /// </summary>
        private void lvDatabases_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }
    
        private void lvDatabases_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// For the status column of a row whose status subitem Tag is an int, draws a progress bar
        /// instead of text. Other cells use default drawing. Example: a cell 86 px wide is inset 2
        /// px on each side to 82 px, so a Tag of 50 fills 41 px in blue and a Tag of 20 fills 16
        /// px.
        /// </summary>
        private void lvDatabases_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            if ((colStatus.Index == e.ColumnIndex) && (e.SubItem.Tag is int))
            {
                int percent = (int)e.SubItem.Tag;
                Pen p = Pens.Black;

                e.Graphics.FillRectangle(Brushes.White, e.Bounds);

                // Integer division would give 0 for any value under 100, so the percentage is
                // converted to a float fraction first.
                float percentWidth = (float)percent / 100f;

                Rectangle r = Rectangle.Inflate(e.Bounds, -2, -2);
                Rectangle r2 = r;

                e.Graphics.FillRectangle(Brushes.White, r);

                r2.Width = (int)(r.Width * percentWidth);

                e.Graphics.FillRectangle(Brushes.Blue, r2);

                e.Graphics.DrawRectangle(p, r);
            }
            else
            {
                e.DrawDefault = true;
            }

        }

        private void ManageDatabasesView_VisibleChanged(object sender, EventArgs e)
        {
           
        }

        private void ManageDatabasesView_SizeChanged(object sender, EventArgs e)
        {
            UpdateToolStripPos();
        }

        /// <summary>
        /// Only shown in the context menu when the first selected database is Detached, but the
        /// action applies to every selected database.
        /// </summary>
        private void menuAttachVirtualDatabase_Click(object sender, EventArgs e)
        {
            ReattachVirtualDatabase();
        }

        /// <summary>
        /// Reattaches clones of all selected databases through the Reattach action dialog. On OK it
        /// requests a status refresh rather than a full one, since the rows already exist.
        /// </summary>
        private void ReattachVirtualDatabase()
        {
            if (lvDatabases.SelectedItems != null)
            {
                Core.BackupInfo.VirtualDatabaseCollection vdbs = GetAllSelections();

                if (vdbs.Count > 0)
                {
                    using (Dialogs.VirtualDatabaseActionDialog vdad = new Dialogs.VirtualDatabaseActionDialog(Dialogs.VirtualDatabaseAction.Reattach, (Backup.VirtualDatabaseCollection)vdbs.Clone()))
                    {
                        if (DialogResult.OK == vdad.ShowDialog(this.FindForm()))
                        {
                            RequestRefresh(false);
                        }
                    }
                }
            }
        }

        private void menuRetry_Click(object sender, EventArgs e)
        {
            RetryCreation();
        }

        private void tbRetry_Click(object sender, EventArgs e)
        {
            RetryCreation();
        }

        /// <summary>
        /// Used by the Retry menu item and button. The first selected database must be in
        /// CreateFailed status. Otherwise an error explains the requirement and nothing is removed.
        /// </summary>
        private void RetryCreation()
        {
            Backup.VirtualDatabase vdb = GetSelection();

            if (vdb != null)
            {
                if (!((int)MountedDatabaseStatusCode.CreateFailed == (int)vdb.Status))
                {
                    Dialogs.ApplicationMessageBox.ShowError(this, "To retry the creation of the virtual database, the status must be 'Create Failed'.");
                }
                else
                {
                    RetryCreation(vdb);
                }
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Container for the menu, image list, timer and tooltips created in InitializeComponent,
        /// disposed together in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ColumnHeader colVirtualDatabase;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.ContextMenuStrip menuListItem;
        /// <summary>
        /// Owner-drawn details list whose row Tags hold the VirtualDatabase objects from
        /// _databases. Every selection helper in this class reads its data through those Tags.
        /// </summary>
        private ListViews.SortListView lvDatabases;
        private System.Windows.Forms.ToolStripMenuItem menuEditVirtualDatabase;
        private System.Windows.Forms.ToolStripMenuItem menuRemoveVirtualDatabase;
        private System.Windows.Forms.ImageList imagesVDBState;
        private System.Windows.Forms.Label lblSourceInstanceLit;
        private System.Windows.Forms.Label lblSourceInstance;
        private System.Windows.Forms.Label lblSourceDatabase;
        private System.Windows.Forms.Label lblSourceDatabaseLit;
        private System.Windows.Forms.Label lblPointInTimeLit;
        private System.Windows.Forms.Label lblPointInTime;
        private System.Windows.Forms.Label lblDescriptionLit;
        private System.Windows.Forms.ToolStrip tsCommands;
        private System.Windows.Forms.ToolStripButton tbEditVirtualDatabase;
        private System.Windows.Forms.ToolStripButton tbRemoveVirtualDatabase;
        private System.Windows.Forms.GroupBox groupDetails;
        /// <summary>
        /// Performs the service polls. Its DoWork and RunWorkerCompleted handlers are wired in
        /// InitializeComponent, and RequestRefresh starts it only when it is idle.
        /// </summary>
        private System.ComponentModel.BackgroundWorker workerRefresh;
        /// <summary>
        /// Enabled from construction with a 15 s interval. Each tick calls RequestRefresh(false),
        /// which stops the timer until the poll completes.
        /// </summary>
        private System.Windows.Forms.Timer timerRefresh;
        private System.Windows.Forms.PictureBox imageError;
        private System.Windows.Forms.LinkLabel linkError;
        private System.Windows.Forms.ToolStripButton tbRefresh;
        private System.Windows.Forms.LinkLabel linkDescription;
        private System.Windows.Forms.LinkLabel linkBackupFiles;
        private System.Windows.Forms.Label lblBackupFilesLit;
        private System.Windows.Forms.ToolTip toolTips;
        private System.Windows.Forms.Label lblCount;
        private System.Windows.Forms.ToolStripMenuItem menuAttachVirtualDatabase;
        private System.Windows.Forms.ToolStripMenuItem menuRetry;
        /// <summary>
        /// Shown instead of tsCommands when the selected database's creation failed. Its Remove and
        /// Refresh buttons reuse the handlers of the normal strip.
        /// </summary>
        private System.Windows.Forms.ToolStrip tsRetry;
        private System.Windows.Forms.ToolStripButton tbRetryRemove;
        private System.Windows.Forms.ToolStripButton tbRetryRefresh;
        private System.Windows.Forms.ToolStripButton tbRetry;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel panel1;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuListItem = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuEditVirtualDatabase = new System.Windows.Forms.ToolStripMenuItem();
            this.menuRetry = new System.Windows.Forms.ToolStripMenuItem();
            this.menuAttachVirtualDatabase = new System.Windows.Forms.ToolStripMenuItem();
            this.menuRemoveVirtualDatabase = new System.Windows.Forms.ToolStripMenuItem();
            this.imagesVDBState = new System.Windows.Forms.ImageList(this.components);
            this.lblSourceInstanceLit = new System.Windows.Forms.Label();
            this.lblSourceInstance = new System.Windows.Forms.Label();
            this.lblSourceDatabase = new System.Windows.Forms.Label();
            this.lblSourceDatabaseLit = new System.Windows.Forms.Label();
            this.lblPointInTimeLit = new System.Windows.Forms.Label();
            this.lblPointInTime = new System.Windows.Forms.Label();
            this.lblDescriptionLit = new System.Windows.Forms.Label();
            this.tsCommands = new System.Windows.Forms.ToolStrip();
            this.tbEditVirtualDatabase = new System.Windows.Forms.ToolStripButton();
            this.tbRemoveVirtualDatabase = new System.Windows.Forms.ToolStripButton();
            this.tbRefresh = new System.Windows.Forms.ToolStripButton();
            this.groupDetails = new System.Windows.Forms.GroupBox();
            this.linkDescription = new System.Windows.Forms.LinkLabel();
            this.linkBackupFiles = new System.Windows.Forms.LinkLabel();
            this.lblBackupFilesLit = new System.Windows.Forms.Label();
            this.linkError = new System.Windows.Forms.LinkLabel();
            this.imageError = new System.Windows.Forms.PictureBox();
            this.workerRefresh = new System.ComponentModel.BackgroundWorker();
            this.timerRefresh = new System.Windows.Forms.Timer(this.components);
            this.toolTips = new System.Windows.Forms.ToolTip(this.components);
            this.lblCount = new System.Windows.Forms.Label();
            this.tsRetry = new System.Windows.Forms.ToolStrip();
            this.tbRetry = new System.Windows.Forms.ToolStripButton();
            this.tbRetryRemove = new System.Windows.Forms.ToolStripButton();
            this.tbRetryRefresh = new System.Windows.Forms.ToolStripButton();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lvDatabases = new ListViews.SortListView();
            this.colVirtualDatabase = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.panel1 = new System.Windows.Forms.Panel();
            this.menuListItem.SuspendLayout();
            this.tsCommands.SuspendLayout();
            this.groupDetails.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imageError)).BeginInit();
            this.tsRetry.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuListItem
            // 
            this.menuListItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuEditVirtualDatabase,
            this.menuRetry,
            this.menuAttachVirtualDatabase,
            this.menuRemoveVirtualDatabase});
            this.menuListItem.Name = "menuListItem";
            this.menuListItem.Size = new System.Drawing.Size(238, 92);
            this.menuListItem.Opening += new System.ComponentModel.CancelEventHandler(this.menuListItem_Opening);
            // 
            // menuEditVirtualDatabase
            // 
            this.menuEditVirtualDatabase.Image = global::Console.Properties.Resources._24_Database_Options;
            this.menuEditVirtualDatabase.Name = "menuEditVirtualDatabase";
            this.menuEditVirtualDatabase.Size = new System.Drawing.Size(237, 22);
            this.menuEditVirtualDatabase.Text = "&Edit Virtual Database Options";
            this.menuEditVirtualDatabase.Click += new System.EventHandler(this.menuEditVirtualDatabase_Click);
            // 
            // menuRetry
            // 
            this.menuRetry.Image = global::Console.Properties.Resources._16_DatabaseRollback;
            this.menuRetry.Name = "menuRetry";
            this.menuRetry.Size = new System.Drawing.Size(237, 22);
            this.menuRetry.Text = "Retry Virtual Database Creation";
            this.menuRetry.Click += new System.EventHandler(this.menuRetry_Click);
            // 
            // menuAttachVirtualDatabase
            // 
            this.menuAttachVirtualDatabase.Name = "menuAttachVirtualDatabase";
            this.menuAttachVirtualDatabase.Size = new System.Drawing.Size(237, 22);
            this.menuAttachVirtualDatabase.Text = "Attach Virtual Database";
            this.menuAttachVirtualDatabase.Visible = false;
            this.menuAttachVirtualDatabase.Click += new System.EventHandler(this.menuAttachVirtualDatabase_Click);
            // 
            // menuRemoveVirtualDatabase
            // 
            this.menuRemoveVirtualDatabase.Image = global::Console.Properties.Resources._24_Delete_Database;
            this.menuRemoveVirtualDatabase.Name = "menuRemoveVirtualDatabase";
            this.menuRemoveVirtualDatabase.Size = new System.Drawing.Size(237, 22);
            this.menuRemoveVirtualDatabase.Text = "&Remove Virtual Database";
            this.menuRemoveVirtualDatabase.Click += new System.EventHandler(this.menuRemoveVirtualDatabase_Click);
            // 
            // imagesVDBState
            // 
            this.imagesVDBState.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imagesVDBState.ImageSize = new System.Drawing.Size(16, 16);
            this.imagesVDBState.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lblSourceInstanceLit
            // 
            this.lblSourceInstanceLit.AutoSize = true;
            this.lblSourceInstanceLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSourceInstanceLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblSourceInstanceLit.Location = new System.Drawing.Point(10, 22);
            this.lblSourceInstanceLit.Name = "lblSourceInstanceLit";
            this.lblSourceInstanceLit.Size = new System.Drawing.Size(85, 13);
            this.lblSourceInstanceLit.TabIndex = 3;
            this.lblSourceInstanceLit.Text = "Source Instance";
            // 
            // lblSourceInstance
            // 
            this.lblSourceInstance.AutoSize = true;
            this.lblSourceInstance.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSourceInstance.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblSourceInstance.Location = new System.Drawing.Point(107, 22);
            this.lblSourceInstance.Name = "lblSourceInstance";
            this.lblSourceInstance.Size = new System.Drawing.Size(85, 13);
            this.lblSourceInstance.TabIndex = 4;
            this.lblSourceInstance.Text = "Source Instance";
            // 
            // lblSourceDatabase
            // 
            this.lblSourceDatabase.AutoSize = true;
            this.lblSourceDatabase.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSourceDatabase.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblSourceDatabase.Location = new System.Drawing.Point(108, 43);
            this.lblSourceDatabase.Name = "lblSourceDatabase";
            this.lblSourceDatabase.Size = new System.Drawing.Size(90, 13);
            this.lblSourceDatabase.TabIndex = 6;
            this.lblSourceDatabase.Text = "Source Database";
            // 
            // lblSourceDatabaseLit
            // 
            this.lblSourceDatabaseLit.AutoSize = true;
            this.lblSourceDatabaseLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSourceDatabaseLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblSourceDatabaseLit.Location = new System.Drawing.Point(10, 43);
            this.lblSourceDatabaseLit.Name = "lblSourceDatabaseLit";
            this.lblSourceDatabaseLit.Size = new System.Drawing.Size(89, 13);
            this.lblSourceDatabaseLit.TabIndex = 5;
            this.lblSourceDatabaseLit.Text = "Source Database";
            // 
            // lblPointInTimeLit
            // 
            this.lblPointInTimeLit.AutoSize = true;
            this.lblPointInTimeLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPointInTimeLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblPointInTimeLit.Location = new System.Drawing.Point(10, 64);
            this.lblPointInTimeLit.Name = "lblPointInTimeLit";
            this.lblPointInTimeLit.Size = new System.Drawing.Size(67, 13);
            this.lblPointInTimeLit.TabIndex = 7;
            this.lblPointInTimeLit.Text = "Point in Time";
            // 
            // lblPointInTime
            // 
            this.lblPointInTime.AutoSize = true;
            this.lblPointInTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPointInTime.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblPointInTime.Location = new System.Drawing.Point(108, 64);
            this.lblPointInTime.Name = "lblPointInTime";
            this.lblPointInTime.Size = new System.Drawing.Size(112, 13);
            this.lblPointInTime.TabIndex = 8;
            this.lblPointInTime.Text = "11/11/11 12:12:12am";
            // 
            // lblDescriptionLit
            // 
            this.lblDescriptionLit.AutoSize = true;
            this.lblDescriptionLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDescriptionLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblDescriptionLit.Location = new System.Drawing.Point(10, 106);
            this.lblDescriptionLit.Name = "lblDescriptionLit";
            this.lblDescriptionLit.Size = new System.Drawing.Size(60, 13);
            this.lblDescriptionLit.TabIndex = 9;
            this.lblDescriptionLit.Text = "Description";
            // 
            // tsCommands
            // 
            this.tsCommands.Dock = System.Windows.Forms.DockStyle.Right;
            this.tsCommands.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsCommands.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsCommands.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbEditVirtualDatabase,
            this.tbRemoveVirtualDatabase,
            this.tbRefresh});
            this.tsCommands.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.tsCommands.Location = new System.Drawing.Point(94, 0);
            this.tsCommands.Name = "tsCommands";
            this.tsCommands.Size = new System.Drawing.Size(179, 23);
            this.tsCommands.TabIndex = 11;
            // 
            // tbEditVirtualDatabase
            // 
            this.tbEditVirtualDatabase.Image = global::Console.Properties.Resources._16_Database_Options;
            this.tbEditVirtualDatabase.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbEditVirtualDatabase.Name = "tbEditVirtualDatabase";
            this.tbEditVirtualDatabase.Size = new System.Drawing.Size(45, 20);
            this.tbEditVirtualDatabase.Text = "Edit";
            this.tbEditVirtualDatabase.Click += new System.EventHandler(this.menuEditVirtualDatabase_Click);
            // 
            // tbRemoveVirtualDatabase
            // 
            this.tbRemoveVirtualDatabase.Image = global::Console.Properties.Resources._16_Delete_Database;
            this.tbRemoveVirtualDatabase.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRemoveVirtualDatabase.Name = "tbRemoveVirtualDatabase";
            this.tbRemoveVirtualDatabase.Size = new System.Drawing.Size(66, 20);
            this.tbRemoveVirtualDatabase.Text = "Remove";
            this.tbRemoveVirtualDatabase.Click += new System.EventHandler(this.menuRemoveVirtualDatabase_Click);
            // 
            // tbRefresh
            // 
            this.tbRefresh.Image = global::Console.Properties.Resources.refresh;
            this.tbRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRefresh.Name = "tbRefresh";
            this.tbRefresh.Size = new System.Drawing.Size(65, 20);
            this.tbRefresh.Text = "Refresh";
            this.tbRefresh.Click += new System.EventHandler(this.tbRefresh_Click);
            // 
            // groupDetails
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.groupDetails, 2);
            this.groupDetails.Controls.Add(this.linkDescription);
            this.groupDetails.Controls.Add(this.linkBackupFiles);
            this.groupDetails.Controls.Add(this.lblBackupFilesLit);
            this.groupDetails.Controls.Add(this.linkError);
            this.groupDetails.Controls.Add(this.imageError);
            this.groupDetails.Controls.Add(this.lblSourceInstance);
            this.groupDetails.Controls.Add(this.lblDescriptionLit);
            this.groupDetails.Controls.Add(this.lblSourceInstanceLit);
            this.groupDetails.Controls.Add(this.lblSourceDatabase);
            this.groupDetails.Controls.Add(this.lblPointInTimeLit);
            this.groupDetails.Controls.Add(this.lblSourceDatabaseLit);
            this.groupDetails.Controls.Add(this.lblPointInTime);
            this.groupDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupDetails.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupDetails.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(18)))));
            this.groupDetails.Location = new System.Drawing.Point(3, 227);
            this.groupDetails.Name = "groupDetails";
            this.groupDetails.Size = new System.Drawing.Size(450, 129);
            this.groupDetails.TabIndex = 12;
            this.groupDetails.TabStop = false;
            this.groupDetails.Text = "Details";
            // 
            // linkDescription
            // 
            this.linkDescription.AutoEllipsis = true;
            this.linkDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkDescription.ForeColor = System.Drawing.SystemColors.WindowText;
            this.linkDescription.Location = new System.Drawing.Point(108, 106);
            this.linkDescription.Name = "linkDescription";
            this.linkDescription.Size = new System.Drawing.Size(336, 13);
            this.linkDescription.TabIndex = 1;
            this.linkDescription.TabStop = true;
            this.linkDescription.Text = "linkLabel1";
            this.linkDescription.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkDescription_LinkClicked);
            // 
            // linkBackupFiles
            // 
            this.linkBackupFiles.AutoEllipsis = true;
            this.linkBackupFiles.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkBackupFiles.ForeColor = System.Drawing.SystemColors.WindowText;
            this.linkBackupFiles.Location = new System.Drawing.Point(108, 85);
            this.linkBackupFiles.Name = "linkBackupFiles";
            this.linkBackupFiles.Size = new System.Drawing.Size(336, 13);
            this.linkBackupFiles.TabIndex = 0;
            this.linkBackupFiles.TabStop = true;
            this.linkBackupFiles.Text = "linkLabel1";
            this.linkBackupFiles.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkBackupFiles_LinkClicked);
            // 
            // lblBackupFilesLit
            // 
            this.lblBackupFilesLit.AutoSize = true;
            this.lblBackupFilesLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBackupFilesLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblBackupFilesLit.Location = new System.Drawing.Point(10, 85);
            this.lblBackupFilesLit.Name = "lblBackupFilesLit";
            this.lblBackupFilesLit.Size = new System.Drawing.Size(65, 13);
            this.lblBackupFilesLit.TabIndex = 16;
            this.lblBackupFilesLit.Text = "Backup Files";
            // 
            // linkError
            // 
            this.linkError.AutoSize = true;
            this.linkError.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkError.LinkColor = System.Drawing.Color.Red;
            this.linkError.Location = new System.Drawing.Point(351, 52);
            this.linkError.Name = "linkError";
            this.linkError.Size = new System.Drawing.Size(69, 13);
            this.linkError.TabIndex = 14;
            this.linkError.TabStop = true;
            this.linkError.Text = "Create failed";
            this.linkError.Visible = false;
            this.linkError.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkError_LinkClicked);
            // 
            // imageError
            // 
            this.imageError.BackgroundImage = global::Console.Properties.Resources.error;
            this.imageError.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.imageError.Location = new System.Drawing.Point(335, 50);
            this.imageError.Name = "imageError";
            this.imageError.Size = new System.Drawing.Size(16, 16);
            this.imageError.TabIndex = 13;
            this.imageError.TabStop = false;
            this.imageError.Visible = false;
            this.imageError.Click += new System.EventHandler(this.imageError_Click);
            // 
            // workerRefresh
            // 
            this.workerRefresh.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerRefresh_DoWork);
            this.workerRefresh.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerRefresh_RunWorkerCompleted);
            // 
            // timerRefresh
            // 
            this.timerRefresh.Enabled = true;
            this.timerRefresh.Interval = 15000;
            this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
            // 
            // lblCount
            // 
            this.lblCount.AutoSize = true;
            this.lblCount.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblCount.Location = new System.Drawing.Point(3, 201);
            this.lblCount.Name = "lblCount";
            this.lblCount.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.lblCount.Size = new System.Drawing.Size(40, 18);
            this.lblCount.TabIndex = 18;
            this.lblCount.Text = "Count:";
            this.toolTips.SetToolTip(this.lblCount, "Total count of virtual databases");
            // 
            // tsRetry
            // 
            this.tsRetry.Dock = System.Windows.Forms.DockStyle.Right;
            this.tsRetry.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsRetry.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsRetry.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbRetry,
            this.tbRetryRemove,
            this.tbRetryRefresh});
            this.tsRetry.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.tsRetry.Location = new System.Drawing.Point(-125, 0);
            this.tsRetry.Name = "tsRetry";
            this.tsRetry.Size = new System.Drawing.Size(219, 23);
            this.tsRetry.TabIndex = 19;
            this.tsRetry.Visible = false;
            // 
            // tbRetry
            // 
            this.tbRetry.Image = global::Console.Properties.Resources._16_DatabaseRollback;
            this.tbRetry.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRetry.Name = "tbRetry";
            this.tbRetry.Size = new System.Drawing.Size(54, 20);
            this.tbRetry.Text = "Retry";
            this.tbRetry.Click += new System.EventHandler(this.tbRetry_Click);
            // 
            // tbRetryRemove
            // 
            this.tbRetryRemove.Image = global::Console.Properties.Resources._16_Delete_Database;
            this.tbRetryRemove.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRetryRemove.Name = "tbRetryRemove";
            this.tbRetryRemove.Size = new System.Drawing.Size(66, 20);
            this.tbRetryRemove.Text = "Remove";
            this.tbRetryRemove.Click += new System.EventHandler(this.menuRemoveVirtualDatabase_Click);
            // 
            // tbRetryRefresh
            // 
            this.tbRetryRefresh.Image = global::Console.Properties.Resources.refresh;
            this.tbRetryRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRetryRefresh.Name = "tbRetryRefresh";
            this.tbRetryRefresh.Size = new System.Drawing.Size(65, 20);
            this.tbRetryRefresh.Text = "Refresh";
            this.tbRetryRefresh.Click += new System.EventHandler(this.tbRefresh_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 183F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.lvDatabases, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.groupDetails, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.lblCount, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 23F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 135F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(456, 359);
            this.tableLayoutPanel1.TabIndex = 20;
            // 
            // lvDatabases
            // 
            this.lvDatabases.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvDatabases.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colVirtualDatabase,
            this.colStatus});
            this.tableLayoutPanel1.SetColumnSpan(this.lvDatabases, 2);
            this.lvDatabases.ContextMenuStrip = this.menuListItem;
            this.lvDatabases.FullRowSelect = true;
            this.lvDatabases.HideSelection = false;
            this.lvDatabases.Location = new System.Drawing.Point(3, 3);
            this.lvDatabases.Name = "lvDatabases";
            this.lvDatabases.OwnerDraw = true;
            this.lvDatabases.ShowItemToolTips = true;
            this.lvDatabases.Size = new System.Drawing.Size(450, 195);
            this.lvDatabases.SmallImageList = this.imagesVDBState;
            this.lvDatabases.TabIndex = 0;
            this.lvDatabases.UseCompatibleStateImageBehavior = false;
            this.lvDatabases.View = System.Windows.Forms.View.Details;
            this.lvDatabases.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lvDatabases_MouseDoubleClick);
            this.lvDatabases.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.lvDatabases_DrawColumnHeader);
            this.lvDatabases.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.lvDatabases_DrawItem);
            this.lvDatabases.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lvDatabases_ItemSelectionChanged);
            this.lvDatabases.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lvDatabases_KeyDown);
            this.lvDatabases.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.lvDatabases_DrawSubItem);
            // 
            // colVirtualDatabase
            // 
            this.colVirtualDatabase.Text = "Virtual Database";
            this.colVirtualDatabase.Width = 331;
            // 
            // colStatus
            // 
            this.colStatus.Text = "Status";
            this.colStatus.Width = 86;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tsRetry);
            this.panel1.Controls.Add(this.tsCommands);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(183, 201);
            this.panel1.Margin = new System.Windows.Forms.Padding(0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(273, 23);
            this.panel1.TabIndex = 19;
            // 
            // ManageDatabasesView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "ManageDatabasesView";
            this.Size = new System.Drawing.Size(456, 359);
            this.VisibleChanged += new System.EventHandler(this.ManageDatabasesView_VisibleChanged);
            this.SizeChanged += new System.EventHandler(this.ManageDatabasesView_SizeChanged);
            this.menuListItem.ResumeLayout(false);
            this.tsCommands.ResumeLayout(false);
            this.tsCommands.PerformLayout();
            this.groupDetails.ResumeLayout(false);
            this.groupDetails.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imageError)).EndInit();
            this.tsRetry.ResumeLayout(false);
            this.tsRetry.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

    }

}
