/*
 * Lists the given virtual databases, each one checked, and lets the user confirm which to remove.
 * On Remove, the checked rows' VirtualDatabase tags are gathered; an empty selection shows an
 * error and keeps the dialog open. Otherwise the selection is kept as Removed and a clone of it,
 * with the two checkbox options, is passed to VirtualDatabaseActionDialog, whose result becomes
 * this dialog's result.
 */
using System;
using System.Windows.Forms;
using Core.BackupInfo;
using Console.Helpers;


namespace Console.Dialogs
{
    public partial class RemoveVirtualDatabaseDialog : BaseForm
    {
        VirtualDatabaseCollection _vdbs;
        VirtualDatabaseCollection _vdbsRemoved;

        /// <summary>
        /// Private, so callers must use the constructor that takes the collection.
        /// </summary>
        private RemoveVirtualDatabaseDialog()
        {
        }

        /// <summary>
        /// Null until Remove has been clicked with at least one row checked.
        /// </summary>
        public VirtualDatabaseCollection Removed
        {
            get { return _vdbsRemoved; }
        }

        public RemoveVirtualDatabaseDialog(VirtualDatabaseCollection vdbs)
        {
            _vdbs = vdbs;
            InitializeComponent();

            lvDatabases.Items.Clear();
            
            // A null collection leaves an empty list.
            if (_vdbs != null)
            {
                foreach (VirtualDatabase vdb in _vdbs)
                {
                    ListViewItem item = lvDatabases.Items.Add(vdb.SqlInstance);
                    item.SubItems.Add(vdb.Name);
                    item.Checked = true;
                    item.Tag = vdb;
                }
            }
        }

        private void RemoveVirtualDatabaseDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            return base.ProcessDialogKey(keyData);
        }

        private void RemoveVirtualDatabaseDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            WebHelp.Show(WebHelp.StartHelp);
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (lvDatabases.CheckedItems != null)
            {
                VirtualDatabaseCollection list = new VirtualDatabaseCollection();
                foreach (ListViewItem item in lvDatabases.CheckedItems)
                {
                    if (item.Tag is VirtualDatabase)
                    {
                        list.Add((VirtualDatabase)item.Tag);
                    }
                }

                if (list.Count <= 0)
                {
                    ApplicationMessageBox.ShowError(this, "At least one virtual database must be checked for the remove.");
                    // btnRemove carries DialogResult.OK; resetting it to None keeps the form open
                    // after the error.
                    DialogResult = DialogResult.None;
                    return;
                }
                else
                {
                    VirtualDatabaseActionOptions options = new VirtualDatabaseActionOptions();
                    options.DeleteMaps = chkDeleteMaps.Checked;
                    options.CloseConnections = chkCloseConnections.Checked;

                    _vdbsRemoved = list;
                    // The action dialog gets a clone, so Removed stays separate from the
                    // collection it is given; its result, for example Cancel, closes or sets this
                    // dialog's result.
                    using (VirtualDatabaseActionDialog dlg = new VirtualDatabaseActionDialog(VirtualDatabaseAction.Remove, (VirtualDatabaseCollection)list.Clone(), options))
                    {
                        DialogResult = dlg.ShowDialog(FindForm());
                    }
                }
            }
        }
    }
}
