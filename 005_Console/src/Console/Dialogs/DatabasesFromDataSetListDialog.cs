/*
 * Lists one row per DataSetInfoCollection passed in, showing its server and database and storing
 * the collection itself in the row's Tag. The first row is selected up front, so OK on an
 * untouched list returns the first collection. The OK button, Enter and a double-click on a
 * selected row all close with DialogResult.OK, and the caller then reads
 * SelectedDataSetCollection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Core.BackupInfo;

namespace Console.Dialogs
{
    /// <summary>
    /// Asks which database to use when the backup files hold backups of more than one server and
    /// database; one row per server and database.
    /// </summary>
    public class DatabasesFromDataSetListDialog : BaseForm
    {
        private readonly ListView _lvDatabases;

        /// <summary>
        /// databases is enumerated once, here; passing null throws in the loop below.
        /// </summary>
        public DatabasesFromDataSetListDialog(IEnumerable<DataSetInfoCollection> databases)
        {
            this.Text = "Select Database";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(420, 250);

            Label lblPrompt = new Label();
            lblPrompt.Text = "The backup files hold backups of more than one database. Select the database to use:";
            lblPrompt.SetBounds(12, 9, 396, 30);

            _lvDatabases = new ListView();
            _lvDatabases.View = View.Details;
            _lvDatabases.FullRowSelect = true;
            _lvDatabases.MultiSelect = false;
            // Keeps the selected row highlighted while focus is on the buttons.
            _lvDatabases.HideSelection = false;
            _lvDatabases.SetBounds(12, 42, 396, 160);
            _lvDatabases.Columns.Add("Server", 190);
            _lvDatabases.Columns.Add("Database", 190);
            foreach (DataSetInfoCollection dataSets in databases)
            {
                ListViewItem item = _lvDatabases.Items.Add(dataSets.Server);
                item.SubItems.Add(dataSets.Database);
                // The row carries its collection, so reading the selection needs no lookup.
                item.Tag = dataSets;
            }
            if (_lvDatabases.Items.Count > 0)
                _lvDatabases.Items[0].Selected = true;
            // Closes only when a row is selected, so a double-click on an empty list does nothing.
            // The OK button has no such check and can return OK with a null selection.
            _lvDatabases.DoubleClick += delegate { if (SelectedDataSetCollection != null) DialogResult = DialogResult.OK; };

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.SetBounds(252, 214, 75, 23);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(333, 214, 75, 23);

            this.Controls.AddRange(new Control[] { lblPrompt, _lvDatabases, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// The backups of the chosen server and database, or null when none is selected.
        /// </summary>
        public DataSetInfoCollection SelectedDataSetCollection
        {
            // MultiSelect is off, so at most one item is selected and the first selected item is
            // the chosen one.
            get { return (_lvDatabases.SelectedItems.Count > 0) ? (DataSetInfoCollection)_lvDatabases.SelectedItems[0].Tag : null; }
        }
    }
}
