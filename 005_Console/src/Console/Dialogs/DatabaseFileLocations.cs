/*
 * Shows the virtual database's files from a Model in a three-column grid of logical name, original
 * file and new location. Only the location column can be edited. On OK the trimmed locations are
 * written back into that same Model. A Model is built with Model.New from backup file sets or
 * filled through AddDatafiles; in both, the first file seen for a logical name wins, compared
 * without case. Value must be set before the form is shown, because its setter fills the grid and
 * btnOk_Click writes into _model. The caller then reads the edits from the DatabaseFile objects of
 * the Model it passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Core.BackupInfo;
using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
    /// <summary>
    /// Lists the data and log files of the virtual database with the place each is created at;
    /// the places can be edited. The files are kept by logical name in <see cref="Model"/>.
    /// </summary>
    public class DatabaseFileLocations : BaseForm
    {
        /// <summary>
        /// The files by logical name, and the folder new files are placed in.
        /// </summary>
        public class Model
        {
            /// <summary>
            /// Folder the new locations are built in. When it is null or empty, each file keeps its
            /// original physical path as its location.
            /// </summary>
            private readonly string _defaultFolder;
            /// <summary>
            /// Keyed by logical file name, ignoring case, so names that differ only in case count
            /// as one file.
            /// </summary>
            private readonly Dictionary<string, DatabaseFile> _dataFiles = new Dictionary<string, DatabaseFile>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Private, so models are created through New.
            /// </summary>
            private Model(string defaultFolder)
            {
                _defaultFolder = defaultFolder;
            }

            /// <summary>
            /// fileSets may be null, which gives an empty model that holds only the default folder.
            /// </summary>
            public static Model New(string defaultFolder, BackupFileSetCollection fileSets)
            {
                Model model = new Model(defaultFolder);
                if (fileSets != null)
                    model.AddDatafiles(fileSets);
                return model;
            }

            public Dictionary<string, DatabaseFile> DataFiles
            {
                get { return _dataFiles; }
            }

            /// <summary>
            /// Adds DatabaseFile entries whose logical name is not listed yet, as they are.
            /// </summary>
            public void AddDatafiles(ArrayList files)
            {
                if (files == null)
                    return;
                // Each entry is cast to DatabaseFile, and an item of another type throws
                // InvalidCastException. Entries are stored as given, keeping their current
                // location.
                foreach (DatabaseFile file in files)
                {
                    // An existing entry is never replaced, so files already listed keep their
                    // edited locations.
                    if (!_dataFiles.ContainsKey(file.LogicalFilename))
                        _dataFiles[file.LogicalFilename] = file;
                }
            }

            /// <summary>
            /// Adds the files of each set's first backup whose logical name is not listed yet,
            /// placed in the default folder under their own file name.
            /// </summary>
            public void AddDatafiles(BackupFileSetCollection fileSets)
            {
                if (fileSets == null)
                    return;
                foreach (BackupFileSet fileSet in fileSets)
                {
                    // Sets with no data sets, or whose first data set has no file list, add
                    // nothing. Only DataSets[0] is read, so files listed only in later data sets
                    // are not added.
                    if (fileSet.DataSets == null || fileSet.DataSets.Count == 0 || fileSet.DataSets[0].DatabaseFiles == null)
                        continue;
                    foreach (DatabaseFile file in fileSet.DataSets[0].DatabaseFiles)
                    {
                        if (_dataFiles.ContainsKey(file.LogicalFilename))
                            continue;
                        // Example: default folder D:\Vdb and physical file C:\Data\Sales_log.ldf
                        // give the location D:\Vdb\Sales_log.ldf.
                        string move = string.IsNullOrEmpty(_defaultFolder) ? file.PhysicalFilename : Path.Combine(_defaultFolder, Path.GetFileName(file.PhysicalFilename));
                        // A new DatabaseFile is built instead of changing the backup's own object,
                        // so the set's file list keeps its original values.
                        _dataFiles[file.LogicalFilename] = new DatabaseFile(file.LogicalFilegroup, file.LogicalFilename, file.PhysicalFilename, move, file.Type);
                    }
                }
            }
        }

        private readonly DataGridView _grid;
        private Model _model;

        public DatabaseFileLocations()
        {
            this.Text = "Database Files";
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(640, 280);

            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add("colLogical", "Logical Name");
            _grid.Columns.Add("colOriginal", "Original File");
            _grid.Columns.Add("colLocation", "Virtual Database File");
            // Column 0 must keep the model's text because btnOk_Click uses it as the dictionary
            // key.
            _grid.Columns[0].ReadOnly = true;
            _grid.Columns[1].ReadOnly = true;

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOk.SetBounds(474, 8, 75, 23);
            btnOk.Click += new EventHandler(btnOk_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.SetBounds(555, 8, 75, 23);

            Panel panelButtons = new Panel();
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 40;
            panelButtons.Controls.Add(btnOk);
            panelButtons.Controls.Add(btnCancel);

            this.Controls.Add(_grid);
            this.Controls.Add(panelButtons);
            this.CancelButton = btnCancel;
        }

        public Model Value
        {
            get { return _model; }
            // Clears and refills the grid in the dictionary's enumeration order. A null value
            // throws at value.DataFiles after _model has already been set.
            set
            {
                _model = value;
                _grid.Rows.Clear();
                foreach (DatabaseFile file in value.DataFiles.Values)
                {
                    _grid.Rows.Add(file.LogicalFilename, file.PhysicalFilename, file.MovePhysicalFilename);
                }
            }
        }

        /// <summary>
        /// Every file needs a place; the edited places are written back into the model.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Commits a cell that is still being edited. Without this, its text is not yet in
            // Cell.Value and the last edit would be lost.
            _grid.EndEdit();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Convert.ToString turns a null cell into an empty string, so cleared cells and
                // cells of only spaces fail the check instead of throwing.
                if (string.IsNullOrEmpty(Convert.ToString(row.Cells[2].Value).Trim()))
                {
                    ApplicationMessageBox.ShowError(this, "Every database file needs a location.");
                    return;
                }
            }
            // Every row is checked before any is written, so the model is changed only when all
            // rows pass and is never left half-updated.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Column 0 holds the logical name the grid was filled with, so this finds the same
                // entry. The location is trimmed, as in the check.
                _model.DataFiles[(string)row.Cells[0].Value].MovePhysicalFilename = Convert.ToString(row.Cells[2].Value).Trim();
            }
            DialogResult = DialogResult.OK;
        }
    }
}
