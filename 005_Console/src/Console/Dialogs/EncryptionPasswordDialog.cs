/*
 * Shows a list describing each backup set the password is asked for, a masked password box and a
 * check box for reusing the password. OK refuses an empty password. Otherwise it writes the
 * password into every set of fileSets and, when allFileSets was given and the box is checked, into
 * each set of allFileSets whose PasswordRequired is true. The sets are changed in place, so the
 * caller reads the passwords from its own collections after OK; Cancel leaves them untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Core.BackupInfo;

namespace Console.Dialogs
{
    /// <summary>
    /// Asks for the password of encrypted backups. OK sets it on the given backup sets and, when
    /// the box under it is checked, on every other encrypted set of the virtual database.
    /// </summary>
    public class EncryptionPasswordDialog : BaseForm
    {
        private readonly BackupFileSetCollection _fileSets;
        private readonly BackupFileSetCollection _allFileSets;
        private readonly TextBox _txtPassword;
        private readonly CheckBox _chkApplyToAll;

        /// <param name="fileSets">The sets the password is asked for.</param>
        /// <param name="allFileSets">All sets of the virtual database, or null.</param>
        /// <param name="applyToAll">Whether the password goes to all encrypted sets by default.</param>
        public EncryptionPasswordDialog(BackupFileSetCollection fileSets, BackupFileSetCollection allFileSets, bool applyToAll)
        {
            _fileSets = fileSets;
            _allFileSets = allFileSets;

            this.Text = "Backup Encryption Password";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(420, 210);

            ListBox lstBackups = new ListBox();
            lstBackups.SetBounds(12, 12, 396, 82);
            // A null fileSets leaves the list empty. OK then writes only to allFileSets, if
            // anything.
            if (fileSets != null)
            {
                foreach (BackupFileSet fileSet in fileSets)
                {
                    // Each row joins the set's backup type, database, server and start date, using
                    // each value's default string form.
                    lstBackups.Items.Add(string.Format("{0} backup of {1} from {2}, {3}", fileSet.BackupType, fileSet.Database, fileSet.Server, fileSet.StartDate));
                }
            }

            Label lblPassword = new Label();
            lblPassword.Text = "Password:";
            lblPassword.SetBounds(12, 106, 80, 20);

            _txtPassword = new TextBox();
            _txtPassword.UseSystemPasswordChar = true;
            _txtPassword.SetBounds(96, 104, 312, 20);

            _chkApplyToAll = new CheckBox();
            _chkApplyToAll.Text = "Use this password for all encrypted backups";
            _chkApplyToAll.SetBounds(96, 132, 312, 24);
            _chkApplyToAll.Checked = applyToAll;
            // Shown only when a wider collection exists. When it is hidden its checked state has
            // no effect, because btnOk_Click also requires _allFileSets.
            _chkApplyToAll.Visible = (allFileSets != null);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.SetBounds(252, 174, 75, 23);
            btnOk.Click += new EventHandler(btnOk_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(333, 174, 75, 23);

            this.Controls.AddRange(new Control[] { lstBackups, lblPassword, _txtPassword, _chkApplyToAll, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Only the empty string is refused; a password of spaces is accepted as typed.
            if (string.IsNullOrEmpty(_txtPassword.Text))
            {
                ApplicationMessageBox.ShowError(this, "A password must be entered.");
                _txtPassword.Focus();
                return;
            }

            // The asked-for sets get the password whatever their PasswordRequired says.
            if (_fileSets != null)
            {
                foreach (BackupFileSet fileSet in _fileSets)
                {
                    fileSet.Password = _txtPassword.Text;
                }
            }
            // Only sets flagged PasswordRequired are touched, so sets that are not encrypted keep
            // their Password as it was.
            if (_allFileSets != null && _chkApplyToAll.Checked)
            {
                foreach (BackupFileSet fileSet in _allFileSets)
                {
                    if (fileSet.PasswordRequired)
                        fileSet.Password = _txtPassword.Text;
                }
            }
            DialogResult = DialogResult.OK;
        }
    }
}
