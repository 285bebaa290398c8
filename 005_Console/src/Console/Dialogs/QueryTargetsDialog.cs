/*
 * Lets the user pick which instance and database pairs a set of query batches should run against,
 * shown as checked rows in a list view whose Tag holds a QueryTarget. Rows come from the virtual
 * databases passed to AddDatabases(vdbs), from a static cache shared by every instance of the
 * dialog, and from a BackgroundWorker that fetches an instance's databases. A per-instance sorted
 * name list in addedDatabases keeps the same database from being listed twice. Batches should be
 * set before AddDatabases(vdbs), because each target is built with the current _batches reference;
 * Targets is filled only when OK is clicked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Core.BackupInfo;
using Core.SQL;
using Core.SQL.QueryHelpers;

namespace Console.Dialogs
{
    public partial class QueryTargetsDialog : BaseForm
    {
        /// <summary>
        /// Static, so databases loaded in one showing of the dialog are offered again the next
        /// time; it holds clones without results.
        /// </summary>
        static QueryTargetCollection _cacheTargets = new QueryTargetCollection();
        /// <summary>
        /// Maps an upper-cased instance name to a list of its database names, kept sorted so
        /// BinarySearch can test membership.
        /// </summary>
        Dictionary<string, List<string>> addedDatabases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<StringBuilder> _batches;
        QueryTargetCollection _targets;

        public QueryTargetsDialog()
        {
            InitializeComponent();
        }

        public void AddDatabases(VirtualDatabaseCollection vdbs)
        {
            // Add any virtual databases first
            if (vdbs != null)
            {
                ListViewItem item;

                foreach (VirtualDatabase vdb in vdbs)
                {
                    item = lvTargets.Items.Add(vdb.SqlInstance);
                    item.SubItems.Add(vdb.Name);
                    item.Tag = new QueryTarget(vdb.SqlInstance, vdb.Name, _batches);

                    // Keys are upper-cased here and when typed text is normalized, so the lookup
                    // matches however the instance was spelled.
                    if (!addedDatabases.ContainsKey(vdb.SqlInstance.ToUpper()))
                    {
                        addedDatabases[vdb.SqlInstance.ToUpper()] = new List<string>();
                    }
                    addedDatabases[vdb.SqlInstance.ToUpper()].Add(vdb.Name);
                }

                // Sorting here is required, because the cache loop below uses BinarySearch on
                // these lists.
                foreach (List<string> list in addedDatabases.Values)
                {
                    list.Sort();
                }
            }

            // Now add any targets from the cache
            foreach (QueryTarget target in _cacheTargets)
            {
                target.SetQueryBatches(_batches);
                if (!addedDatabases.ContainsKey(target.Instance.ToUpper()))
                {
                    addedDatabases[target.Instance.ToUpper()] = new List<string>();
                }
                // Cached targets are not added to the lists inside this loop, so the lists stay
                // sorted for each BinarySearch; the next loop records them.
                if (addedDatabases[target.Instance.ToUpper()].BinarySearch(target.Database) < 0)
                {
                    ListViewItem item = lvTargets.Items.Add(target.Instance);
                    item.SubItems.Add(target.Database);
                    item.Tag = target.CloneWithoutResults(_batches);
                }
            }

            // Now add the cached ones to the databases list in case a new one is added. this will prevent adding duplicates.
            foreach (QueryTarget target in _cacheTargets)
            {
                if (addedDatabases[target.Instance.ToUpper()].BinarySearch(target.Database) < 0)
                {
                    addedDatabases[target.Instance.ToUpper()].Add(target.Database);
                }
            }

            // Re-sort after the unsorted Adds above so later BinarySearch calls in
            // RunWorkerCompleted stay valid.
            foreach (List<string> list in addedDatabases.Values)
            {
                list.Sort();
            }
        }

        /// <summary>
        /// TSQL batches that are to be executed against the targets
        /// </summary>
        public List<StringBuilder> Batches
        {
            get { return _batches; }
            set { _batches = value; }
        }

        /// <summary>
        /// Targets that the batches are to be executed against
        /// </summary>
        public QueryTargetCollection Targets
        {
            get { return _targets; }
            set { _targets = value; }
        }

        private void btnBrowseInstances_Click(object sender, EventArgs e)
        {
            using (AllSqlInstancesDialog dialog = new AllSqlInstancesDialog())
            {
                if (DialogResult.OK == dialog.ShowDialog(this))
                {
                    this.txtInstance.Text = dialog.SelectedInstance;
                    // Uses the selected instance at once, the same as clicking Add.
                    AddDatabases();
                }
            }
        }

        /// <summary>
        /// OK is enabled only while at least one row is checked.
        /// </summary>
        private void lvTargets_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            bool enabled = false;
            if (lvTargets.CheckedItems != null)
            {
                enabled = (lvTargets.CheckedItems.Count > 0);
            }
            this.btnOK.Enabled = enabled;
        }

        /// <summary>
        /// btnOK has DialogResult.OK, so the form closes after this collects the Tag of every
        /// checked row.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            _targets = new QueryTargetCollection();
            if (lvTargets.CheckedItems != null)
            {
                foreach (ListViewItem item in lvTargets.CheckedItems)
                {
                    if (item.Tag is QueryTarget)
                    {
                        _targets.Add(((QueryTarget)item.Tag));
                    }
                }
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            AddDatabases();
        }

        private void AddDatabases()
        {
            // Only one load can run at a time; a second request while busy is refused with a
            // message.
            if (workerLoadDatabases.IsBusy)
            {
                ApplicationMessageBox.ShowError(this, "Please wait for the existing process to complete");
            }
            else
            {
                if (String.IsNullOrEmpty(txtInstance.Text))
                {
                    ApplicationMessageBox.ShowError(this, "Instance is a required entry");
                    txtInstance.Focus();
                }
                else
                {
                    // Normalizes to upper case so it matches the addedDatabases keys; the inputs
                    // stay disabled until the worker completes, so the text stays the same.
                    txtInstance.Text = txtInstance.Text.ToUpper().Trim();
                    this.btnAdd.Enabled = false;
                    this.txtInstance.Enabled = false;
                    this.btnBrowseInstances.Enabled = false;
                    this.ctlStatus.Visible = true;
                    workerLoadDatabases.RunWorkerAsync(txtInstance.Text);
                }
            }
        }

        /// <summary>
        /// Failures are stored in e.Result instead of being thrown, so RunWorkerCompleted handles
        /// them through the same Result check.
        /// </summary>
        private void workerLoadDatabases_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                e.Result = SQLHelper.GetDatabases((String)e.Argument);
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        /// <summary>
        /// Re-enables the inputs and hides the status first, so the dialog recovers on both failure
        /// and success.
        /// </summary>
        private void workerLoadDatabases_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.btnAdd.Enabled = true;
            this.txtInstance.Enabled = true;
            this.btnBrowseInstances.Enabled = true;
            this.ctlStatus.Visible = false;

            if (e.Result is Exception)
            {
                ApplicationMessageBox.ShowError(this, (Exception)e.Result);
            }
            else if (e.Result is List<string>)
            {
                List<string> list = (List<string>)e.Result;

                bool key = addedDatabases.ContainsKey(txtInstance.Text);

                foreach (String sDB in list)
                {
                    // Adds only names the instance does not already list; for example, with "SQL1"
                    // holding [A, C] and the server returning [A, B, C], only B is added.
                    if (!key || addedDatabases[txtInstance.Text].BinarySearch(sDB) < 0)
                    {
                        ListViewItem item = lvTargets.Items.Add(txtInstance.Text);
                        item.SubItems.Add(sDB);
                        QueryTarget target = new QueryTarget(txtInstance.Text, sDB, _batches);
                        item.Tag = target;

                        // Each newly listed database is also cached, so it appears in later
                        // showings of the dialog.
                        _cacheTargets.Add(target.CloneWithoutResults(_batches));
                    }
                }
                list.Sort();
                // Replaces the instance's entry with the sorted fetched list, so a later Add for
                // the same instance compares against it.
                addedDatabases[txtInstance.Text] = list;

                txtInstance.Text = String.Empty;
            }
        }
    }
}
