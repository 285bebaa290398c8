/*
 * Shows a VirtualDatabase's description in a multiline box. On OK it sends the text to
 * ServiceInterface.FilterService.SetVdbDescription under the database's Key, then copies it onto
 * the object. The object changes only after the service call returns. A failed call therefore
 * leaves the object as it was and keeps the dialog open with the error shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Core.BackupInfo;
using Core.Service;
using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
    /// <summary>
    /// Edits the description of a virtual database. OK stores it with the filter service, which
    /// keeps it with the database's operation, and then on the object passed in.
    /// </summary>
    public class VirtualDatabaseDescriptionDialog : BaseForm
    {
        private readonly VirtualDatabase _virtualDatabase;
        private readonly TextBox _txtDescription;

        public VirtualDatabaseDescriptionDialog(VirtualDatabase virtualDatabase)
        {
            _virtualDatabase = virtualDatabase;

            // virtualDatabase must not be null; its Name and Description are read right away.
            this.Text = "Description - " + virtualDatabase.Name;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(400, 160);

            _txtDescription = new TextBox();
            _txtDescription.Multiline = true;
            _txtDescription.ScrollBars = ScrollBars.Vertical;
            _txtDescription.SetBounds(12, 12, 376, 100);
            _txtDescription.Text = virtualDatabase.Description;

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.SetBounds(232, 124, 75, 23);
            btnOk.Click += new EventHandler(btnOk_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(313, 124, 75, 23);

            this.Controls.AddRange(new Control[] { _txtDescription, btnOk, btnCancel });
            this.CancelButton = btnCancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // The service is called first, so the in-memory Description never differs from
                // what the service accepted.
                ServiceInterface.FilterService.SetVdbDescription(_virtualDatabase.Key, _txtDescription.Text);
                _virtualDatabase.Description = _txtDescription.Text;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and DialogResult stays unset, so the user can
                // retry or cancel.
                Logger.Debug("VirtualDatabaseDescriptionDialog.btnOk_Click Exception: ", ex);
                ApplicationMessageBox.ShowError(this, "The description could not be saved.", ex);
            }
        }
    }
}
