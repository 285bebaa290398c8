/*
 * Shows a virtual database's Windows credentials split into username, password and domain boxes,
 * and writes them back to that same object when the dialog closes with OK. The constructor fills
 * the boxes and then clears the changed flag, because filling them raises the same TextChanged
 * handlers that set it. Any other close after an edit asks for confirmation and can cancel the
 * close. Help opens from F1 or from the help link.
 */
using System.Windows.Forms;
using System.ComponentModel;
using Console.Helpers;
using Console.Controls;
using Console.Controls.Panels;
using System;
using System.Drawing;
using Core;


namespace Console.Dialogs
{
    public class EditCredentialsDialog : BaseForm
    {
        #region Fields

        private Core.BackupInfo.VirtualDatabase _virtualDatabase;
        private bool _fieldChanged;

        private IContainer components;
        private LinkLabel linkTellMeMore;
        private Button btnCancel;
        private Button btnOK;
        private Label lblUsername;
        private Label lblPassword;
        private TextBox txtUsername;
        private TextBox txtPasword;
        private TextBox txtDomain;
        private Label lblDomain;
        private ClearTypeLabel label1;
        private DialogButtonPanel dialogButtonPanel1;
        private Label label2;
        private DialogButtonPanel dialogButtonPanel2;

        #endregion
        
        #region Constructor

        private EditCredentialsDialog()
        {
            
        }

        public EditCredentialsDialog(Core.BackupInfo.VirtualDatabase virtualDatabase)
        {
            InitializeComponent();
            _virtualDatabase = virtualDatabase;
            if (null != _virtualDatabase)
            {
                if (!string.IsNullOrEmpty(_virtualDatabase.WindowsPassword))
                {
                    txtPasword.Text = _virtualDatabase.WindowsPassword;
                }
                if (!string.IsNullOrEmpty(_virtualDatabase.WindowsUsername))
                {
                    // Example: "CORP\jdoe" gives domain "CORP" and username "jdoe"; "a\b\c" gives
                    // domain "a" and username "b", and "c" is not shown.
                    string[] splitName = _virtualDatabase.WindowsUsername.Split(new char[] { '\\' });
                    if (splitName.Length > 1)
                    {// Split the domain out as well
                        txtDomain.Text = splitName[0];
                        txtUsername.Text = splitName[1];
                    }
                    else if (1 == splitName.Length)
                    {
                        txtUsername.Text = splitName[0];
                    }
                }
            }
            // The Text assignments above fire the TextChanged handlers, so the flag must be
            // cleared last or an unedited dialog would ask to discard changes.
            _fieldChanged = false;
        }

        #endregion
       
        #region Event Handlers
        /// <summary>
        /// Stores the credentials when the form closes with OK, or asks before discarding changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditCredentialsDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // OK comes from btnOK, which is also the AcceptButton, so pressing Enter takes this
            // branch too.
            if (DialogResult.OK == this.DialogResult)
            {
                if (!string.IsNullOrEmpty(txtPasword.Text.Trim()))
                {
                    // The password is trimmed, so one made only of spaces is saved as empty.
                    _virtualDatabase.WindowsPassword = txtPasword.Text.Trim();
                }
                else
                {
                    _virtualDatabase.WindowsPassword = string.Empty;
                }

                // Example: domain "CORP" and username "jdoe" save "CORP\jdoe"; a username already
                // holding a backslash, such as "X\y", is saved as typed and the domain box is
                // ignored.
                if ((!string.IsNullOrEmpty(txtDomain.Text.Trim())) && (!txtUsername.Text.Contains(@"\")))
                {
                    _virtualDatabase.WindowsUsername = txtDomain.Text.Trim() + @"\" + txtUsername.Text.Trim();
                }
                else
                {
                    _virtualDatabase.WindowsUsername = txtUsername.Text.Trim();
                }
            }
            else
            {
                if(_fieldChanged)
                {
                    // Any answer but Yes keeps the dialog open with the edits intact.
                    if(DialogResult.Yes != ApplicationMessageBox.ShowQuestion(this, "The username and/or password has been changed.  Are you sure you want to exit without saving the changes?", MessageBoxButtons.YesNo))
                    {
                        e.Cancel = true;
                        // DialogResult goes back to None so the dialog, which stays open, no
                        // longer carries the Cancel result.
                        this.DialogResult = DialogResult.None;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the _fieldChanged field to true
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtPasword_TextChanged(object sender, System.EventArgs e)
        {
            _fieldChanged = true;
        }

        /// <summary>
        /// Sets the _fieldChanged field to true
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtUsername_TextChanged(object sender, System.EventArgs e)
        {
            _fieldChanged = true;
            // The domain box is disabled while the username holds its own domain, which matches
            // the closing step that ignores the domain in that case.
            this.txtDomain.Enabled = !txtUsername.Text.Contains(@"\");
        }

        #endregion

        #region Helper Methods

        private void ShowHelp()
        {
            WebHelp.Show(WebHelp.EditCredentials);
        }

        #endregion

        #region HelpMethods

        /// <summary>
        /// F1 and the help link both go through ShowHelp, so they open the same page.
        /// </summary>
        private void EditCredentialsDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            ShowHelp();
        }

        private void linkTellMeMore_Click(object sender, EventArgs e)
        {
            ShowHelp();
        }

        #endregion

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the TextChanged, FormClosing and HelpRequested handlers, and the constructor fills
        /// the boxes only after this has run.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblUsername = new Label();
            this.lblPassword = new Label();
            this.txtUsername = new TextBox();
            this.txtPasword = new TextBox();
            this.txtDomain = new TextBox();
            this.lblDomain = new Label();
            this.linkTellMeMore = new LinkLabel();
            this.label1 = new ClearTypeLabel();
            this.label2 = new Label();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.dialogButtonPanel2 = new DialogButtonPanel();
            this.dialogButtonPanel1 = new DialogButtonPanel();
            this.dialogButtonPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new Point(30, 75);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new Size(59, 13);
            this.lblUsername.TabIndex = 2;
            this.lblUsername.Text = "Username:";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new Point(30, 101);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(57, 13);
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "Password:";
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new Point(112, 72);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new Size(175, 21);
            this.txtUsername.TabIndex = 3;
            this.txtUsername.TextChanged += new EventHandler(this.txtUsername_TextChanged);
            // 
            // txtPasword
            // 
            this.txtPasword.Location = new Point(112, 98);
            this.txtPasword.Name = "txtPasword";
            this.txtPasword.Size = new Size(175, 21);
            this.txtPasword.TabIndex = 5;
            this.txtPasword.UseSystemPasswordChar = true;
            this.txtPasword.TextChanged += new EventHandler(this.txtPasword_TextChanged);
            // 
            // txtDomain
            // 
            this.txtDomain.Location = new Point(112, 124);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new Size(175, 21);
            this.txtDomain.TabIndex = 7;
            // 
            // lblDomain
            // 
            this.lblDomain.AutoSize = true;
            this.lblDomain.Location = new Point(30, 127);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new Size(46, 13);
            this.lblDomain.TabIndex = 6;
            this.lblDomain.Text = "Domain:";
            // 
            // linkTellMeMore
            // 
            this.linkTellMeMore.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.linkTellMeMore.BackColor = Color.Transparent;
            this.linkTellMeMore.Cursor = Cursors.Hand;
            this.linkTellMeMore.Image = Console.Properties.Resources.help2;
            this.linkTellMeMore.Location = new Point(349, 9);
            this.linkTellMeMore.Name = "linkTellMeMore";
            this.linkTellMeMore.Size = new Size(16, 16);
            this.linkTellMeMore.TabIndex = 1;
            this.linkTellMeMore.Click += new EventHandler(this.linkTellMeMore_Click);
            // 
            // label1
            // 
            this.label1.BackColor = Color.Transparent;
            this.label1.Dock = DockStyle.Top;
            this.label1.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(0, 51, 153);
            this.label1.Location = new Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Padding = new Padding(15, 10, 10, 0);
            this.label1.Size = new Size(377, 32);
            this.label1.TabIndex = 0;
            this.label1.Text = "Enter your credentials";
            // 
            // label2
            // 
            this.label2.BackColor = Color.Transparent;
            this.label2.Dock = DockStyle.Top;
            this.label2.Location = new Point(0, 32);
            this.label2.Name = "label2";
            this.label2.Padding = new Padding(15, 0, 0, 0);
            this.label2.Size = new Size(377, 22);
            this.label2.TabIndex = 9;
            this.label2.Text = "These credentials will be used to access your backup files.";
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(212, 10);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(292, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // dialogButtonPanel2
            // 
            this.dialogButtonPanel2.BackColor = Color.Transparent;
            this.dialogButtonPanel2.Location = new Point(15, 57);
            this.dialogButtonPanel2.Name = "dialogButtonPanel2";
            this.dialogButtonPanel2.Size = new Size(347, 2);
            this.dialogButtonPanel2.TabIndex = 10;
            // 
            // dialogButtonPanel1
            // 
            this.dialogButtonPanel1.BackColor = SystemColors.Control;
            this.dialogButtonPanel1.Controls.Add(this.btnCancel);
            this.dialogButtonPanel1.Controls.Add(this.btnOK);
            this.dialogButtonPanel1.Dock = DockStyle.Bottom;
            this.dialogButtonPanel1.Location = new Point(0, 168);
            this.dialogButtonPanel1.Name = "dialogButtonPanel1";
            this.dialogButtonPanel1.Size = new Size(377, 43);
            this.dialogButtonPanel1.TabIndex = 8;
            // 
            // EditCredentialsDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(377, 211);
            this.Controls.Add(this.dialogButtonPanel2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dialogButtonPanel1);
            this.Controls.Add(this.linkTellMeMore);
            this.Controls.Add(this.txtDomain);
            this.Controls.Add(this.lblDomain);
            this.Controls.Add(this.txtPasword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.label1);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditCredentialsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "File Access Credentials";
            this.FormClosing += new FormClosingEventHandler(this.EditCredentialsDialog_FormClosing);
            this.HelpRequested += new HelpEventHandler(this.EditCredentialsDialog_HelpRequested);
            this.dialogButtonPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
