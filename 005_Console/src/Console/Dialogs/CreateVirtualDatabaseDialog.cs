/*
 * A dialog that turns one or more backup files into virtual databases on a chosen SQL Server
 * instance. The Create button path validates the three inputs, parses the backup file text into a
 * VirtualDatabase, asks for passwords when any file set needs one, saves the inputs to user
 * settings and hands the result to VirtualDatabaseActionDialog. A hidden Ctrl+Alt+B shortcut runs
 * a batch path instead, building one virtual database per selected file that contains a full
 * backup. Both paths set DialogResult to OK only after the progress dialog reports OK, so any
 * failure or cancel leaves this dialog open.
 */
namespace Console.Dialogs
{
    using System;
    using System.Collections.Generic;

    using System.Windows.Forms;

    using Melretro.SQLsafe.Shared;
    using Console.Controls;
    using Core.BackupInfo;
    using Console.Helpers;
    using Console = global::Console;
    using NativeMethods = Core.Win32.NativeMethods;

    public partial class CreateVirtualDatabaseDialog : Console.Controls.BaseForm
    {
        /// <summary>
        /// Set to true by each of the three input change handlers.
        /// </summary>
        private bool _modified;
        
        public CreateVirtualDatabaseDialog()
        {
            InitializeComponent();
            txtServerName.txtInput.Text = Console.Properties.Settings.Default.PreviousHostInstance;
            // Reset after the host instance is prefilled, so that prefilled value does not count
            // as a user edit even if setting the text raises the change handler.
            _modified = false;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Matches only the exact Ctrl+Alt+B combination; extra modifiers such as Shift fall
            // through to the base handling.
            if ((Keys.B | Keys.Control | Keys.Alt) == keyData)
            {
                if (DialogResult.Yes == ApplicationMessageBox.ShowQuestion(this, "Do you want to perform a batch create for all Full backups?", MessageBoxButtons.YesNo))
                {
                    BatchCreate();
                }
                // Returns true whether the user answers Yes or No, so the key press is consumed
                // either way.
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        private void BatchCreate()
        {
            Logger.Debug(DebugFlag.Uninteresting, "BatchCreate()");

            if (!ValidateInput())
            {
                return;
            }

            VirtualDatabase vdb = null;
            VirtualDatabaseCollection vdbs = new VirtualDatabaseCollection();
            try
            {
                int counter = 0;
                // The file box allows multi-select and its text holds '|'-separated names; each
                // name is parsed on its own.
                string[] splitNames = fileName.txtInput.Text.Split('|');

                foreach (string currentFileName in splitNames)
                {
                    vdb = new VirtualDatabase();
                    vdb.SqlInstance = txtServerName.txtInput.Text;
                    // Each file gets its own VirtualDatabase on the same instance; a null result
                    // (cancelled) or false (no backups) skips just that file.
                    bool? fileParserSuccess = InputHelper.ParseBackupFileInput(NativeMethods.GetMappedDriveUncPath(currentFileName), vdb);

                    if (!fileParserSuccess.HasValue || !fileParserSuccess.Value)
                    {
                        Logger.Debug("Batch parse of backup file failed " + currentFileName);
                        continue;
                    }

                    if (null != vdb.FileSets)
                    {
                        // Look for the first full fileset in the backup set.
                        foreach (BackupFileSet fileSet in vdb.FileSets)
                        {
                            if (BackupType.Full == fileSet.BackupType)
                            {
                                // use the "current" database name in a "custom" generated name
                                vdb.Name = txtDatabase.Text + "-" + ++counter;
                                vdbs.Add(vdb);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception from any file abandons the whole batch; nothing collected so far is
                // created.
                Logger.Debug("BatchCreate() Exception: ", exception);
                ApplicationMessageBox.ShowError(this, "Failed to add all of the files.", exception);
                return;
            }

            if (0 >= vdbs.Count)
            {
                ApplicationMessageBox.ShowError(this, "Failed to find any full backups to use in creating a vdb.");
                return;
            }

            try
            {
                using (VirtualDatabaseActionDialog progressDialog = new VirtualDatabaseActionDialog(VirtualDatabaseAction.Create, vdbs))
                {
                    if (DialogResult.OK != progressDialog.ShowDialog(this))
                    {
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Debug("CreateVirtualDatabase Exception: ", exception);
                ApplicationMessageBox.ShowError(this, "Failed to add all of the files.", exception);
                return;
            }

            // Close is called explicitly here, after the progress dialog reports OK.
            DialogResult = DialogResult.OK;
            Close();
        }
 
        private bool ValidateInput()
        {
            // Collects every failure so the user sees all problems in one message.
            List<string> validationFailed = new List<string>();

            // The Create button carries no DialogResult (under Mono a modal form closes as soon as
            // one is set), so only a successful create sets OK; an early return keeps the dialog open.
            DialogResult = DialogResult.None;

            // The file name is checked without trimming, unlike the other two fields.
            if (string.IsNullOrEmpty(fileName.txtInput.Text))
            {
                validationFailed.Add("A backup filename must be entered.");
                fileName.txtInput.Focus();
            }

            if (string.IsNullOrEmpty(txtServerName.txtInput.Text.Trim()))
            {
                validationFailed.Add("The SQL Server Instance name is required for creating the virtual database.");
                // Focus goes only to the first failing field; later failures are listed but do not
                // take focus.
                if (1 == validationFailed.Count)
                {
                    txtServerName.txtInput.Focus();
                }
            }

            if (string.IsNullOrEmpty(txtDatabase.Text.Trim()))
            {
                validationFailed.Add("The database name is required for creating the virtual database.");
                if (1 == validationFailed.Count)
                {
                    txtDatabase.Focus();
                }
            }

            if (0 < validationFailed.Count)
            {
                ApplicationMessageBox.ShowError(this, "Input validation failed!", validationFailed);
                foreach (string validationFailure in validationFailed)
                {
                    Logger.Debug(validationFailure);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the progress dialog reports OK; a null argument, an exception or
        /// any other dialog result gives false after logging, with an error shown for the first
        /// two.
        /// </summary>
        private bool CreateVirtualDatabase(VirtualDatabase vdb)
        {
            try
            {
                Logger.Debug(DebugFlag.Uninteresting, "CreateVirtualDatabase()");

                if (null == vdb)
                {
                    // Thrown so the catch below reports it like any other creation failure.
                    throw new ApplicationException("Internal failure creation virtual database from user input.");
                }

                using (VirtualDatabaseActionDialog progressDialog = new VirtualDatabaseActionDialog(VirtualDatabaseAction.Create, vdb))
                {
                    if (DialogResult.OK != progressDialog.ShowDialog(this))
                    {
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Debug("CreateVirtualDatabase Exception: ", exception);
                ApplicationMessageBox.ShowError(this, "Failed to add all of the files.", exception);
                return false;
            }

            return true;
        }

        private void CreateVirtualDatabaseDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // F1 and the help icon both open the same help page.
            ShowHelp(); 
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            Console.Helpers.WebHelp.Show(Console.Helpers.WebHelp.BasicCreate);
        }


        private void btnCreate_Click(object sender, EventArgs e)
        {
            Logger.Debug(DebugFlag.Uninteresting, "btnCreate_Click()");

            if (!ValidateInput())
            {
                return;
            }

            // Name and instance are set before parsing, so the parser fills in the file sets on an
            // already named object.
            VirtualDatabase vdb = new VirtualDatabase();
            vdb.SqlInstance = txtServerName.txtInput.Text;
            vdb.Name = txtDatabase.Text;

            try
            {
                // The whole input text is passed in one call, letting the parser handle one file
                // or several.
                bool? fileParserSuccess = InputHelper.ParseBackupFileInput(NativeMethods.GetMappedDriveUncPath(fileName.txtInput.Text), vdb);
                // The nullable result has three outcomes: false means no backups were found, null
                // means the user cancelled a selection, and true continues.
                if (fileParserSuccess.HasValue && !fileParserSuccess.Value)
                {
                    Logger.Debug("Parse backup files failed.");
                    ApplicationMessageBox.ShowError(this, "No backups could be found.  Please validate the filename input.");
                    fileName.txtInput.Focus();
                    return;
                }
                else if (!fileParserSuccess.HasValue)
                {
                    ApplicationMessageBox.ShowInfo(this, "Database selection cancelled by user.");
                    fileName.txtInput.Focus();
                    return;
                }
            }
            catch(Exception exception)
            {
                Logger.Debug("btnCreate_Click Exception: ", exception);
                ApplicationMessageBox.ShowError(this, "Failed to add all of the files.", exception);
                return;
            }

            if (null != vdb.FileSets)
            {
                // Only file sets flagged as needing a password are gathered, so the password
                // dialog appears only when at least one exists.
                BackupFileSetCollection encryptedBackupSetCollection = new BackupFileSetCollection();
                foreach (BackupFileSet backupSet in vdb.FileSets)
                {
                    if (backupSet.PasswordRequired)
                    {
                        encryptedBackupSetCollection.Add(backupSet);
                    }
                }

                if (0 < encryptedBackupSetCollection.Count)
                {
                    using (EncryptionPasswordDialog passwordDialog = new EncryptionPasswordDialog(encryptedBackupSetCollection, null, true))
                    {
                        if (DialogResult.OK != passwordDialog.ShowDialog(this))
                        {
                            // Cancelling the password prompt aborts the create and keeps this
                            // dialog open.
                            ApplicationMessageBox.ShowError(this, "The encryption password is required to access the backup file.");
                            return;
                        }
                    }
                }
            }

            // Save previous inputs and settings
            Console.Properties.Settings.Default.PreviousBackupFile = fileName.txtInput.Text;

            // These settings are saved before the create runs, so they persist even if the create
            // fails or is cancelled; the host instance is read back by the constructor next time.
            Console.Properties.Settings.Default.PreviousDatabaseName = txtDatabase.Text;
            Console.Properties.Settings.Default.PreviousHostInstance = txtServerName.txtInput.Text;

            // Save user changed settings
            Console.Properties.Settings.Default.Save();

            if (CreateVirtualDatabase(vdb))
            {
                // Because the Create button has no DialogResult of its own, setting it here is
                // what closes the modal dialog with OK.
                DialogResult = DialogResult.OK;
            }
            else
            {
                // On failure DialogResult stays None, as set by ValidateInput, so the dialog stays
                // open for another try.
                Logger.Debug("Create Virtual Database failed.");
            }
        }

        private void fileName_InputTextChanged(object sender, EventArgs e)
        {
            _modified = true;
        }

        private void txtServerName_InputTextChanged(object sender, EventArgs e)
        {
            _modified = true;
        }

        private void txtDatabase_TextChanged(object sender, EventArgs e)
        {
            _modified = true;
        }
    }
}
