/*
 * Builds a fixed-size dialog with a target path box, a Browse button that fills the box from a
 * save-file picker, and a Collect button that zips the Log folder under
 * RegistrySettings.SharedPath into that path. The path starts as a zip file on the user's desktop.
 * Collect sets DialogResult to OK only after the archive is written. A missing Log folder, or any
 * exception, shows an error and leaves the dialog open, so the user can change the path and try
 * again.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
    /// <summary>
    /// Gathers the product's log files into one compressed file that can be sent to support.
    /// </summary>
    public class CollectDialog : BaseForm
    {
        /// <summary>
        /// Holds the archive path and is read by both click handlers, so whatever is typed here is
        /// the file written, not only what the picker returns.
        /// </summary>
        private readonly TextBox _txtTarget;

        public CollectDialog()
        {
            this.Text = "Collect Logs";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(440, 120);

            Label lblTarget = new Label();
            lblTarget.Text = "Save the logs to:";
            lblTarget.SetBounds(12, 12, 416, 20);

            _txtTarget = new TextBox();
            _txtTarget.SetBounds(12, 36, 335, 20);
            _txtTarget.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SQLvdbLogs.zip");

            Button btnBrowse = new Button();
            btnBrowse.Text = "Browse...";
            btnBrowse.SetBounds(353, 34, 75, 23);
            btnBrowse.Click += new EventHandler(btnBrowse_Click);

            Button btnCollect = new Button();
            btnCollect.Text = "Collect";
            btnCollect.SetBounds(272, 84, 75, 23);
            btnCollect.Click += new EventHandler(btnCollect_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            // Cancel closes through its DialogResult alone. Collect has none set, so the form
            // stays open until btnCollect_Click sets one.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(353, 84, 75, 23);

            this.Controls.AddRange(new Control[] { lblTarget, _txtTarget, btnBrowse, btnCollect, btnCancel });
            // Enter runs Collect and Escape runs Cancel.
            this.AcceptButton = btnCollect;
            this.CancelButton = btnCancel;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Compressed files (*.zip)|*.zip";
                // Seeds the picker with the current path so it opens at that folder and name.
                dialog.FileName = _txtTarget.Text;
                if (DialogResult.OK == dialog.ShowDialog(this))
                    _txtTarget.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Zips the Log folder of the shared path; an existing target file is replaced.
        /// </summary>
        private void btnCollect_Click(object sender, EventArgs e)
        {
            try
            {
                string logFolder = Path.Combine(RegistrySettings.SharedPath, "Log");
                if (!Directory.Exists(logFolder))
                {
                    ApplicationMessageBox.ShowError(this, "No log files were found in " + logFolder + ".");
                    return;
                }
                // ZipFile.CreateFromDirectory throws when the destination already exists, so an
                // existing file is deleted first. That happens before the zip is built, so if
                // building then fails, the old file is already gone.
                if (File.Exists(_txtTarget.Text))
                    File.Delete(_txtTarget.Text);
                ZipFile.CreateFromDirectory(logFolder, _txtTarget.Text);
                ApplicationMessageBox.ShowInfo(this, "The logs were saved to " + _txtTarget.Text + ".");
                // Setting DialogResult closes the modal dialog with OK.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any failure, such as an invalid path, denied access or a locked file, is logged
                // and shown. DialogResult stays unset, so the dialog remains open.
                Logger.Debug("CollectDialog.btnCollect_Click Exception: ", ex);
                ApplicationMessageBox.ShowError(this, "The logs could not be collected.", ex);
            }
        }
    }
}
