using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Core.BackupInfo;

namespace Console.Dialogs
{
    /// <summary>
    /// Read-only list of the backup files a virtual database is built from: one row per file of
    /// every backup set, with the set's type and start date.
    /// </summary>
    public class VirtualDatabaseFilesDialog : BaseForm
    {
        public VirtualDatabaseFilesDialog(VirtualDatabase virtualDatabase)
        {
            this.Text = "Backup Files";
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(600, 300);

            ListView lvFiles = new ListView();
            lvFiles.Dock = DockStyle.Fill;
            lvFiles.View = View.Details;
            lvFiles.FullRowSelect = true;
            lvFiles.Columns.Add("Type", 60);
            lvFiles.Columns.Add("Created", 130);
            lvFiles.Columns.Add("File", 200);
            lvFiles.Columns.Add("Folder", 200);

            // With no database or no file sets, the list stays empty and the title has no name.
            if (virtualDatabase != null && virtualDatabase.FileSets != null)
            {
                this.Text = "Backup Files - " + virtualDatabase.Name;
                foreach (BackupFileSet fileSet in virtualDatabase.FileSets)
                {
                    if (fileSet.DataSets == null)
                        continue;
                    foreach (DataSetInfo dataSet in fileSet.DataSets)
                    {
                        // There is one row per file, so a set made of several files repeats its
                        // type and date on each row.
                        ListViewItem item = lvFiles.Items.Add(fileSet.BackupType.ToString());
                        item.SubItems.Add(fileSet.StartDate.ToString());
                        item.SubItems.Add(Path.GetFileName(dataSet.File));
                        item.SubItems.Add(Path.GetDirectoryName(dataSet.File));
                    }
                }
            }

            Button btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The button is anchored right at 515 in the 600-wide panel, so it keeps its 10-pixel
            // margin when the window is resized.
            btnClose.SetBounds(515, 8, 75, 23);

            Panel panelButtons = new Panel();
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 40;
            panelButtons.Controls.Add(btnClose);

            // The filling list is added before the bottom panel, so the panel is docked first and
            // the list takes only the space left.
            this.Controls.Add(lvFiles);
            this.Controls.Add(panelButtons);
            this.CancelButton = btnClose;
        }
    }
}
