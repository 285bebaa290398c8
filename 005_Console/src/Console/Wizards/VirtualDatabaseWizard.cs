/*
 * Runs a multi-page wizard that creates a virtual database from backup files, or edits one that
 * already exists. The user adds backup files, picks a point in time, names the host instance and
 * database, and reviews an HTML summary before finishing. Every page reads and writes one working
 * object, _virtualDatabase; when the caller passes an object, the constructor stores a Clone of
 * it. Adding or removing files changes that object, then rebuilds or re-colors the list, re-syncs
 * the point-in-time view and refreshes the finish state. On finish the pages are validated and a
 * second clone gets the text fields and point-in-time choice. A create or update action dialog
 * then runs on that clone, and only if it returns OK does the clone replace the working object and
 * the wizard close with OK.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Filter;

using Console.Controls;
using Console.Controls.ListViews;
using Console.Controls.PIT;
using Console.Controls.Wizard;
using Console.Dialogs;
using Console.Helpers;
using Console.Helpers.Html;

using Core.BackupInfo;
using Core.Service;
using NativeMethods = Core.Win32.NativeMethods;

#endregion // using Directives

namespace Console.Wizards
{
    #region VirtualDatabaseWizard Class

    /// <summary>
    /// Pages are reached by direct reference (pageBackupFiles, pagePIT and so on) and, in the
    /// constructor, by index into Pages. Those indices depend on the order set at the end of
    /// InitializeComponent and on whether the welcome page was removed.
    /// </summary>
    internal class VirtualDatabaseWizard : WizardBaseDialog
    {
        #region Fields

        /// <summary>
        /// Working object that every page edits. It starts as a new instance or a Clone of the
        /// caller's object. After a successful finish it is replaced by the clone that was handed
        /// to the action dialog.
        /// </summary>
        private VirtualDatabase _virtualDatabase;
        /// <summary>
        /// Button that the file name input makes the form's AcceptButton while it has focus. Null
        /// means the base class chooses the accept button.
        /// </summary>
        private IButtonControl _acceptButton = null;
        #endregion

        /// <summary>
        /// This constructor does not call InitializeComponent, so an instance made through it has
        /// no controls or pages.
        /// </summary>
        private VirtualDatabaseWizard()
        {
        }

        /// <summary>
        /// A null argument starts a new virtual database. Otherwise the wizard works on a Clone and
        /// sets passedVirtualDatabaseIsEdit, which later lets the point-in-time view load the
        /// existing selection.
        /// </summary>
        public VirtualDatabaseWizard(VirtualDatabase virtualDatabase)
        {
            //since we are cloning this will be set to true so we can allow the pit to be initialized.
            bool passedVirtualDatabaseIsEdit = false;
            if (null == virtualDatabase)
            {
                _virtualDatabase = new VirtualDatabase();
            }
            else
            {
                //used to clone.
                _virtualDatabase = (VirtualDatabase) virtualDatabase.Clone();
                passedVirtualDatabaseIsEdit = true;
            }

            InitializeComponent();
            // The handlers are attached to the inner text box so that Enter adds files while the
            // user is typing a path. See fileName_Enter and UpdateAcceptButton.
            fileName.txtInput.Leave += fileName_Leave;
            fileName.txtInput.Enter += fileName_Enter;
            // These keys are the ImageKey values that AddFileToList and UpdateEncryptionState
            // assign to list rows with encrypted backups.
            imageList.Images.Add("locked", Console.Properties.Resources._16_Lock);
            imageList.Images.Add("unlocked", Console.Properties.Resources._16_Unlock);
            // A new database with no instance is prefilled with the last host instance kept in the
            // user settings.
            if (String.IsNullOrEmpty(_virtualDatabase.SqlInstance))
            {
                txtServerName.txtInput.Text = Console.Properties.Settings.Default.PreviousHostInstance;
            }
            else
            {
                txtServerName.txtInput.Text = _virtualDatabase.SqlInstance;
            }
            txtDatabase.Text = _virtualDatabase.Name;
            txtDescription.Text = _virtualDatabase.Description;
            // The list is filled before any page is shown, so an edited database opens with its
            // existing backups listed.
            RefreshDataSetList();
            // The welcome page is removed when editing, or when the user has chosen to hide it.
            // Only the edit case renames pages and locks fields.
            if (_virtualDatabase.IsCreated || Console.Properties.Settings.Default.HideCreateWizardWelcomeScreen)
            {
                //Remove the welcome page
                Pages.RemoveAt(0);
                // After Pages.RemoveAt(0) the order is backup files (0), point in time (1), target
                // database (2), summary (3). So Pages[2] below is the target database page.
                if (_virtualDatabase.IsCreated)
                {
                    //initialize edit values
                    Text = "Edit Virtual Database Options";
                    lblTitleText.Text = "Edit Virtual Database Options";

                    lblSubtitleText.Text =
                        "This wizard will guide you through the process of editing the options of a virtual database.";

                    //Rename target Database
                    Pages[2].Text = "General Properties";
                    Pages[2].TitleText = Pages[2].Text;

                    //Disable changing these for the edit action.
                    txtServerName.txtInput.Enabled = false;
                    txtServerName.btnBrowse.Enabled = false;
                    txtDatabase.Enabled = false;
                    //this will disable the input so they cannot be edited.
                }
            }
            //only init if we cloned a current virtual database
            if (passedVirtualDatabaseIsEdit)
            {
                // The point-in-time view is given the clone before InitForEdit runs on it.
                pitView.InitVirtualDatabase(_virtualDatabase);
                _virtualDatabase.InitForEdit();
            }
            // Index 0 is the first page that remains: the welcome page, or backup files if the
            // welcome page was removed.
            ActivatePage(0, false);
        }

        #region Internal Properties

        /// <summary>
        /// Gives callers the result after the dialog closes. Following an OK finish this is the
        /// clone that was created or updated, not the object passed to the constructor.
        /// </summary>
        internal VirtualDatabase VirtualDatabase
        {
            get { return _virtualDatabase; }
        }

        #endregion // Internal Properties

        #region Private Methods

        /// <summary>
        /// Rebuilds the whole list from _virtualDatabase.FileSets and hides the missing-backup
        /// warning first; AddFileToList shows it again if any set needs it. When FileSets is null
        /// the list and the instance and database labels stay empty.
        /// </summary>
        private void RefreshDataSetList()
        {
            lvDataSets.Items.Clear();
            lblInstance.Text = string.Empty;
            lblDatabase.Text = string.Empty;
            panelMissingBackupInfo.Visible = false;
            if (_virtualDatabase.FileSets != null)
            {
                // File sets are sorted by start date before the range collection is built and the
                // rows are added.
                _virtualDatabase.FileSets.SortByStartDate();
                // One range collection, built from the whole virtual database, is shared by every
                // row to decide whether that set's prerequisite backups are present.
                FullBackupRangeCollection fullbackupRangeCollection = new FullBackupRangeCollection(_virtualDatabase);
                lblInstance.Text = _virtualDatabase.FileSets.Server;
                lblDatabase.Text = _virtualDatabase.FileSets.Database;
                foreach (BackupFileSet info in _virtualDatabase.FileSets)
                {
                    AddFileToList(info, fullbackupRangeCollection);
                }
            }
            // The final view is ordered by the Created column, newest first, whatever order the
            // rows were added in.
            lvDataSets.Sort(colCreated.Index, SortOrder.Descending);
        }

        private void btnAddFile_Click(object sender, EventArgs e)
        {
            AddFiles();
        }

        /// <summary>
        /// Parses the typed or browsed path into backup file sets on the working object. An empty
        /// input, or a parse result of null or false, shows an error and keeps focus in the input.
        /// On success the input is cleared and the list, point-in-time view and finish state are
        /// refreshed.
        /// </summary>
        private void AddFiles()
        {
            if (string.IsNullOrEmpty(fileName.txtInput.Text))
            {
                ApplicationMessageBox.ShowError(this, "A filename must be entered.");
                fileName.txtInput.Focus();
                return;
            }

            try
            {
                // Mapped drive letters are turned into UNC paths before parsing.
                bool? addedFiles = InputHelper.ParseBackupFileInput(NativeMethods.GetMappedDriveUncPath(fileName.txtInput.Text), _virtualDatabase);

                if (addedFiles != null && (bool) addedFiles)
                {
                    RefreshDataSetList();
                }
                else
                {
                    ApplicationMessageBox.ShowError(this, "No backups could be added.  Please validate the filename input.");
                    fileName.txtInput.Focus();
                    return;
                }
            }
            catch (Exception ex)
            {
                // On an exception the error is shown and the point-in-time view is re-synced, but
                // the list is not rebuilt and the input text is kept so the user can correct it.
                Logger.Debug("btnAddFile_Click Exception: ", ex);
                ApplicationMessageBox.ShowError(this, "Failed to add all of the files.", ex);
                VerifySelectedPointInTime();
                return;
            }
            fileName.txtInput.Text = string.Empty;
            VerifySelectedPointInTime();
            UpdateFinishedState();
        }

        /// <summary>
        /// Adds one row with these columns in order: lock icon, backup type, start date, first LSN,
        /// last LSN and file names. Each row's Tag is the BackupFileSet itself; removal and
        /// encryption handling rely on that. A null set adds nothing.
        /// </summary>
        private void AddFileToList(BackupFileSet info, FullBackupRangeCollection ranges)
        {
            if (info != null)
            {
                // The empty main text fills the encryption column, where only the image key is
                // shown.
                ListViewItem lvi = lvDataSets.Items.Add("");

                //File set is not full.  Check if the needed backups are missing
                if (BackupType.Full != info.BackupType &&
                    ranges.NeededBackupsMissing(info))
                {
                    //color red AND tell the user!
                    lvi.ForeColor = Color.OrangeRed;

                    // The warning panel is only ever turned on here. RefreshDataSetList hides it
                    // before the rows are re-added, and UpdateTextColor recomputes it after a
                    // removal.
                    if (!panelMissingBackupInfo.Visible)
                    {
                        //Set to visible
                        panelMissingBackupInfo.Visible = true;
                    }
                }

                // Only password-protected sets get an icon: locked while the password is missing,
                // unlocked once one has been supplied.
                if (info.PasswordRequired)
                {
                    if (info.PasswordMissing)
                    {
                        lvi.ImageKey = "locked";
                    }
                    else
                    {
                        lvi.ImageKey = "unlocked";
                    }
                }
                lvi.SubItems.Add(info.BackupType.ToString());
                // Date and LSN subitems keep the raw value in Tag next to the display text. An
                // empty LSN gets a blank subitem, so the column positions stay aligned.
                lvi.SubItems.Add(info.StartDate.ToString()).Tag = info.StartDate;
                if (!SqlLSN.IsNullOrEmpty(info.FirstLSN))
                {
                    lvi.SubItems.Add(info.FirstLSN.ToString()).Tag = info.FirstLSN;
                }
                else
                {
                    lvi.SubItems.Add("");
                }
                if (!SqlLSN.IsNullOrEmpty(info.LastLSN))
                {
                    lvi.SubItems.Add(info.LastLSN.ToString()).Tag = info.LastLSN;
                }
                else
                {
                    lvi.SubItems.Add("");
                }
                lvi.SubItems.Add(GetAllFileNames(info));
                lvi.ToolTipText = GetFileNameToolTip(info);
                lvi.Tag = info;
            }
        }

        /// <summary>
        /// Builds the row tooltip with one data set file per line, for example "a.bak", a line
        /// break, then "b.bak".
        /// </summary>
        private string GetFileNameToolTip(BackupFileSet set)
        {
            StringBuilder fileNameText = new StringBuilder(1024);
            foreach (DataSetInfo dataSet in set.DataSets)
            {
                if (fileNameText.Length > 0)
                {
                    fileNameText.AppendLine();
                }

                fileNameText.Append(dataSet.File);
            }

            return fileNameText.ToString();
        }

        /// <summary>
        /// Same file list as the tooltip but on one line for the Filename column. For example,
        /// a.bak and b.bak become "a.bak; b.bak".
        /// </summary>
        private string GetAllFileNames(BackupFileSet set)
        {
            StringBuilder fileNameText = new StringBuilder(1024);
            foreach (DataSetInfo dataSet in set.DataSets)
            {
                if (fileNameText.Length > 0)
                {
                    fileNameText.Append("; ");
                }

                fileNameText.Append(dataSet.File);
            }

            return fileNameText.ToString();
        }


        #endregion // private methods

        #region Events

        private void wizard_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The setting is saved as soon as the box is toggled, so it applies the next time the
        /// wizard opens.
        /// </summary>
        private void chkHideWelcomePage_CheckedChanged(object sender, EventArgs e)
        {
            Console.Properties.Settings.Default.HideCreateWizardWelcomeScreen = chkHideWelcomePage.Checked;
            Console.Properties.Settings.Default.Save();
        }

        private void btnRemoveFile_Click(object sender, EventArgs e)
        {
            DeletedSelectedFiles();
        }

        /// <summary>
        /// Removes the selected rows after the user confirms. Rows tagged with a BackupFileSet are
        /// removed from FileSets directly. Rows tagged with a DataSetInfo go through
        /// RemoveBackupFile, and any file set that call returns is then taken apart completely.
        /// </summary>
        private void DeletedSelectedFiles()
        {
            if (lvDataSets.SelectedItems != null)
            {
                if (DialogResult.Yes !=
                    ApplicationMessageBox.ShowQuestion(this, "Are you sure you want to remove the selected files?"))
                {
                    return;
                }
                // breakDownToAdd holds each returned file set only once (see the IndexOf check).
                // toReAdd collects every data set pulled out of them so their rows can be removed
                // afterwards.
                BackupFileSet primaryFileSetToReAdd = null;
                List<BackupFileSet> breakDownToAdd = new List<BackupFileSet>();
                List<DataSetInfo> toReAdd = new List<DataSetInfo>();
                foreach (ListViewItem lvi in lvDataSets.SelectedItems)
                {
                    if (lvi.Tag is BackupFileSet)
                    {
                        //One of these buggers?  Ok.  Remove them all!
                        _virtualDatabase.FileSets.Remove((BackupFileSet) lvi.Tag);
                    }
                    else if (lvi.Tag is DataSetInfo)
                    {
                        //Remove the data set
                        primaryFileSetToReAdd = _virtualDatabase.RemoveBackupFile((DataSetInfo) lvi.Tag);
                        if (null != primaryFileSetToReAdd &&//bring down the whole breaking file so that it does not stay around.
                            -1 == breakDownToAdd.IndexOf(primaryFileSetToReAdd))//make sure we dont re add this break table.
                        {
                            breakDownToAdd.Add(primaryFileSetToReAdd);
                        }
                    }
                    lvDataSets.Items.Remove(lvi);
                }
                //remove all sets in our breakDownToAdd
                foreach (BackupFileSet fileset in breakDownToAdd)
                {
                    // Removes the first data set of the file set again and again. The loop stops
                    // when the set has no data sets left, or when RemoveBackupFile returns null.
                    while(fileset.DataSets.Count > 0)
                    {
                        toReAdd.Add(fileset.DataSets[0]);
                        if (null == _virtualDatabase.RemoveBackupFile(fileset.DataSets[0]))
                        {
                            break;
                        }
                    }
                }
                // Each pulled data set's row is removed by reference. A data set without a row in
                // the list is ignored.
                foreach (DataSetInfo dataSet in toReAdd)
                {
                    //Remove from the collection
                    RemoveDataSetFromList(dataSet);
                }
                // After removal the colors, point-in-time view and finish state are recomputed,
                // because removing a full or differential backup can leave later backups without
                // their prerequisites.
                UpdateTextColor();
                VerifySelectedPointInTime();
                UpdateFinishedState();
            }
        }

        /// <summary>
        /// Rebuilds the range collection from the current file sets and re-colors each row that is
        /// not a full backup: OrangeRed when needed backups are missing, otherwise the normal
        /// window text color. Full-backup rows are never changed. The warning panel is shown only
        /// if at least one row was flagged.
        /// </summary>
        private void UpdateTextColor()
        {
            bool missingNeededFiles = false;
            if (lvDataSets.Items != null)
            {
                FullBackupRangeCollection ranges = new FullBackupRangeCollection(_virtualDatabase);
                foreach (ListViewItem item in lvDataSets.Items)
                {
                    if (item.Tag is BackupFileSet)
                    {
                        BackupFileSet originalFileSet = (BackupFileSet) item.Tag;
                        if( BackupType.Full != originalFileSet.BackupType )
                        {
                            if( ranges.NeededBackupsMissing(originalFileSet))
                            {
                                item.ForeColor = Color.OrangeRed;
                                missingNeededFiles = true;
                            }
                            else
                            {
                                item.ForeColor = SystemColors.WindowText;
                            }
                        }
                    }
                }
            }
            panelMissingBackupInfo.Visible = missingNeededFiles;
        }

        /// <summary>
        /// Pushes the working object into the point-in-time view. Exceptions are logged and
        /// swallowed, so a failed refresh does not stop the add or remove operation that called it.
        /// </summary>
        private void VerifySelectedPointInTime()
        {
            try
            {
                pitView.SetVirtualDatabase(_virtualDatabase);
            }
            catch (Exception ex)
            {
                Logger.Debug("VerifySelectedPointInTime() Exception: ", ex);
            }
        }

        /// <summary>
        /// Removes the first row whose Tag is this exact DataSetInfo instance. The break also ends
        /// the foreach right after the collection has changed.
        /// </summary>
        private void RemoveDataSetFromList(DataSetInfo dataSet)
        {
            foreach (ListViewItem lvi in lvDataSets.Items)
            {
                if (lvi.Tag is DataSetInfo &&
                    dataSet == (DataSetInfo) lvi.Tag)
                {
                    lvDataSets.Items.Remove(lvi);
                    break;
                }
            }
        }

        /// <summary>
        /// The Delete key triggers the same confirm-and-remove path as the Remove button.
        /// </summary>
        private void lvDataSets_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keys.Delete == e.KeyCode)
            {
                DeletedSelectedFiles();
            }
        }

        /// <summary>
        /// Renders the summary from a Clone that gets the current text boxes and point-in-time
        /// selection, so the working object itself is not given those values here. Exceptions from
        /// the HTML builder are logged and shown, and the page stays as it is.
        /// </summary>
        private void pageSummary_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                //Setting this causes the FirstUsedLSN and LastUsedLSN to become incorrect for the next 
                //call of pageSummary_VisibleChanged
                VirtualDatabase vDb = (VirtualDatabase) _virtualDatabase.Clone();
                vDb.SqlInstance = txtServerName.txtInput.Text;
                vDb.Name = txtDatabase.Text;
                vDb.Description = txtDescription.Text;
                //pit date?
                vDb.PointInTimeDate = pitView.SelectedPointInTimeDate;
                vDb.PointInTimeType = pitView.SelectedPointInTimeType;
                vDb.PointInTimeLSN = pitView.SelectedPointInTimeLSN;
                try
                {
                    wbSummary.DocumentText = HtmlSummaryBuilder.GetSummary(vDb);
                }
                catch( Exception ex )
                {
                    Logger.Debug("pageSummary_VisibleChanged Exception: ", ex);
                    ApplicationMessageBox.ShowError(this, ex);
                }
            }
        }

        #endregion // Event Handlers

        #region Validation

        /// <summary>
        /// Fails when the list is empty. Otherwise it checks each file set for a missing password.
        /// When setFocus is true the user is prompted for each such set before its error is
        /// recorded. The result is true only when errors is empty, which includes any entry already
        /// in the list when it was passed in.
        /// </summary>
        private bool pageBackupFiles_ValidatePage(bool setFocus, List<string> errors)
        {
            //at least one backup needs to have been added.
            if (0 >= lvDataSets.Items.Count)
            {
                errors.Add("At least one backup file must be added.");
                if (setFocus)
                {
                    fileName.txtInput.Focus();
                }
            }
            else
            {
                foreach (BackupFileSet fileSet in _virtualDatabase.FileSets)
                {
                    if (fileSet.PasswordMissing)
                    {
                        if (setFocus)
                        {
                            // The prompt covers just this set, and the full collection is passed
                            // along as well. On OK the list icons are refreshed.
                            using (EncryptionPasswordDialog epd = new EncryptionPasswordDialog(new BackupFileSetCollection(){fileSet}, _virtualDatabase.FileSets, false))
                            {
                                if (DialogResult.OK == epd.ShowDialog(this))
                                {
                                    UpdateEncryptionState();
                                }
                            }
                        }

                        //One of these didn't have a valid password applied.
                        //Remain on page
                        if (fileSet.PasswordMissing)
                        {
                            // PasswordMissing is checked again after the prompt, so an error is
                            // recorded only if the user did not supply a working password.
                            errors.Add(string.Format("Missing encryption password for the {0} backup from {1} for Server: {2} Database: {3}",
                                                     fileSet.BackupType.ToString(), fileSet.StartDate.ToString(), fileSet.Server, fileSet.Database));
                        }
                    }
                }
            }
            return (0 == errors.Count);
        }

        /// <summary>
        /// Both fields are checked after trimming, so a name made only of spaces counts as empty.
        /// </summary>
        private bool pageTargetDatabase_ValidatePage(bool setFocus, List<string> errors)
        {
            if (string.IsNullOrEmpty(txtServerName.txtInput.Text.Trim()))
            {
                errors.Add("The SQL Server Instance name is required for creating the virtual database.");
                if (setFocus)
                {
                    txtServerName.txtInput.Focus();    
                }
            }
            if (string.IsNullOrEmpty(txtDatabase.Text.Trim()))
            {
                errors.Add("The database name is required for creating the virtual database.");
                // The database box gets focus only when this is the only error. When the server
                // name is also missing, focus stays on the server box set above.
                if (1 == errors.Count)
                {
                    if (setFocus)
                    {
                        txtDatabase.Focus();    
                    }
                }
            }
            return (0 == errors.Count);
        }
        #endregion

        #region Wizard

        /// <summary>
        /// Calls UpdateFinishedState only when the field changes between empty and non-empty
        /// compared with the value stored last time, then stores the new text. For example, stored
        /// "" and typed "S" triggers a call; going from "S" to "SQ" does not.
        /// </summary>
        private void txtServerName_InputTextChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_virtualDatabase.SqlInstance.Trim()))
            {
                if (!string.IsNullOrEmpty(txtServerName.txtInput.Text.Trim()))
                {
                    UpdateFinishedState();
                }
            }
            else
            {
                if (string.IsNullOrEmpty(txtServerName.txtInput.Text.Trim()))
                {
                    UpdateFinishedState();
                }
            }
            _virtualDatabase.SqlInstance = txtServerName.txtInput.Text;
        }

        /// <summary>
        /// Same empty/non-empty transition rule as txtServerName_InputTextChanged, applied to the
        /// database name.
        /// </summary>
        private void txtDatabase_TextChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_virtualDatabase.Name.Trim()))
            {
                if (!string.IsNullOrEmpty(txtDatabase.Text.Trim()))
                {
                    UpdateFinishedState();
                }
            }
            else
            {
                if (string.IsNullOrEmpty(txtDatabase.Text.Trim()))
                {
                    UpdateFinishedState();
                }
            }
            _virtualDatabase.Name = txtDatabase.Text;
        }

        private void VirtualDatabaseWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Ctrl+Alt+H shows or hides the otherwise invisible credentials link. Returning true
        /// consumes the key; every other key goes to the base class.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == (Keys.H | Keys.Control | Keys.Alt))
            {
                linkCredentials.Visible = !linkCredentials.Visible;
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// The dialog works directly on the working object.
        /// </summary>
        private void linkCredentials_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using (EditCredentialsDialog ecd = new EditCredentialsDialog(_virtualDatabase))
            {
                ecd.ShowDialog(this);
            }
        }

        #endregion

        /// <summary>
        /// Runs on every visibility change of the point-in-time page, both when it appears and when
        /// it hides. Unlike VerifySelectedPointInTime, an exception here is not caught.
        /// </summary>
        private void pagePIT_VisibleChanged(object sender, EventArgs e)
        {
            pitView.SetVirtualDatabase(_virtualDatabase);
        }

        private void VirtualDatabaseWizard_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            ShowHelpForPage();
        }

        private void _lblTellMeMore_Click(object sender, EventArgs e)
        {
            ShowHelpForPage();
        }

        /// <summary>
        /// Chooses the help topic from the active page and, for the three editable pages, from
        /// whether the database already exists. Any page not listed uses the create topic set
        /// first.
        /// </summary>
        private void ShowHelpForPage()
        {
            // Default to CreateVirtualDatabase if the active page cannot be found.
            string help = WebHelp.CreateVirtualDatabase;
            if (ActivePage == pageBackupFiles)
            {
                if (_virtualDatabase.IsCreated)
                {
                    help = WebHelp.ChangeFiles;
                }
                else
                {
                    help = WebHelp.SelectBackupFiles;
                }
            }
            else if (ActivePage == pagePIT)
            {
                if (_virtualDatabase.IsCreated)
                {
                    help = WebHelp.EditPointInTime;
                }
                else
                {
                    help = WebHelp.SelectPointInTime;
                }
            }
            else if (ActivePage == pageTargetDatabase)
            {
                if (_virtualDatabase.IsCreated)
                {
                    help = WebHelp.EditGeneral;
                }
                else
                {
                    help = WebHelp.SelectCreateAs;
                }
            }
            else if (ActivePage == pageSummary)
            {
                help = WebHelp.CreateSummary;
            }
            else if (ActivePage == pageWelcome)
            {
                help = WebHelp.CreateVirtualDatabase;
            }
            WebHelp.Show(help);
        }

        private void VirtualDatabaseWizard_WizardCancel(object sender)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Validates every page with focus enabled, then runs a create or update action on a Clone
        /// that carries the current fields and point-in-time choice. If the action dialog does not
        /// return OK, the wizard stays open on the page most likely at fault. Any exception is
        /// logged and shown, and the wizard stays open.
        /// </summary>
        private void VirtualDatabaseWizard_WizardFinish(object sender)
        {
            if (_virtualDatabase != null)
            {
                try
                {
                    if (!ValidatePages(true))
                    {
                        return;
                    }
                    VirtualDatabase vDb = (VirtualDatabase) _virtualDatabase.Clone();
                    vDb.SqlInstance = txtServerName.txtInput.Text;
                    vDb.Name = txtDatabase.Text;
                    vDb.Description = txtDescription.Text;
                    //pit date?
                    vDb.PointInTimeDate = pitView.SelectedPointInTimeDate;
                    vDb.PointInTimeType = pitView.SelectedPointInTimeType;
                    vDb.PointInTimeLSN = pitView.SelectedPointInTimeLSN;
                    // IsCreated on the clone decides between Update and Create.
                    using (VirtualDatabaseActionDialog dlg = new VirtualDatabaseActionDialog(vDb.IsCreated? VirtualDatabaseAction.Update : VirtualDatabaseAction.Create, vDb))
                    {
                        if (DialogResult.OK != dlg.ShowDialog( this ))
                        {
                            // An LSN that cannot be found points to the point-in-time selection.
                            // Any other failure sends the user to the name settings.
                            if (dlg.ActionResult is Core.Exceptions.LsnNotFoundException)
                            {
                                ActivatePage(pagePIT);
                                pitView.Focus();
                            }
                            else
                            {
                                ActivatePage(pageTargetDatabase);
                                txtDatabase.Focus();
                            }
                            return;
                        }
                        // Only a successful action makes the clone the working object, so a later
                        // call to the VirtualDatabase property returns what was sent to the action
                        // dialog.
                        _virtualDatabase = vDb;
                    }
                }
                catch ( Exception ex )
                {
                    Logger.Debug("wizard_WizardFinish(object sender) Exception: ", ex);
                    ApplicationMessageBox.ShowError(this, "Virtual Database creation failed!", ex);
                    return;
                }
            }
            // Reached after a successful action, or directly when there is no working object.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A null page falls back to fixed wizard title and subtitle text; otherwise the page's own
        /// texts fill the header.
        /// </summary>
        private void VirtualDatabaseWizard_WizardPageEntered(object sender, WizardPage page)
        {
            if (page == null)
            {
                lblTitleText.Text = "Point-in-Time Recovery wizard";
                lblSubtitleText.Text = "Welcome to the Point-in-Time Recovery wizard";
            }
            else
            {
                lblTitleText.Text = page.TitleText;
                lblSubtitleText.Text = page.SubtitleText;
            }
        }

        /// <summary>
        /// Files are added as soon as the browse control reports a selection, as long as the input
        /// is not empty.
        /// </summary>
        private void fileName_FilenameSelected(object sender)
        {
            if (!string.IsNullOrEmpty(fileName.txtInput.Text))
            {
                AddFiles();
            }
        }

        /// <summary>
        /// Passes only if the point-in-time view validates and RemoveUnusedBackups runs without
        /// throwing; its exception message becomes the page error. FileSets is then set back to the
        /// collection reference taken before the call, whether the call succeeded or not.
        /// </summary>
        private bool pagePIT_ValidatePage(bool setFocus, List<string> errors)
        {
            if(pitView.Validate(setFocus, errors))
            {
                // Store the existing file set collection. In rare cases, RemoveUnusedBackups()
                // may somehow (!!) result in having no file sets.
                Core.BackupInfo.BackupFileSetCollection existing = _virtualDatabase.FileSets;
                // Record any success or failure, but remember that some error is OK(ish).
                bool ok = false;

                try
                {
                    _virtualDatabase.RemoveUnusedBackups();
                    ok = true;
                }
                catch (Exception ex)
                {
                    Logger.Debug("pagePIT_ValidatePage Exception: ", ex);
                    errors.Add(ex.Message);
                }

                // This won't hurt (no severity) if the original file set is empty or null.
                _virtualDatabase.FileSets = existing;

                return ok;
            }
            return false;
        }

        /// <summary>
        /// Enables Encryption Settings when at least one selected row is a password-protected set.
        /// The property is assigned only when the state actually changes.
        /// </summary>
        private void lvDataSets_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool showEncryption = false;
            if (lvDataSets.SelectedItems != null)
            {
                foreach (ListViewItem lvi in lvDataSets.SelectedItems)
                {
                    if (lvi.Tag is BackupFileSet)
                    {
                        BackupFileSet set = (BackupFileSet) lvi.Tag;
                        if (set.PasswordRequired)
                        {
                            showEncryption = true;
                            break;
                        }
                    }
                }
            }
            if (showEncryption != btnEncryptionSettings.Enabled)
            {
                btnEncryptionSettings.Enabled = showEncryption;
            }
        }

        /// <summary>
        /// Gathers the password-protected sets among the selected rows and opens the password
        /// dialog for them with the full collection. On OK the lock icons are refreshed.
        /// </summary>
        private void btnEncryptionSettings_Click(object sender, EventArgs e)
        {
            BackupFileSetCollection encryptedSets = new BackupFileSetCollection();
            if (lvDataSets.SelectedItems != null)
            {
                foreach (ListViewItem lvi in lvDataSets.SelectedItems)
                {
                    if (lvi.Tag is BackupFileSet)
                    {
                        BackupFileSet set = (BackupFileSet) lvi.Tag;
                        if (set.PasswordRequired)
                        {
                            encryptedSets.Add(set);
                        }
                    }
                }
            }
            using (EncryptionPasswordDialog epd = new EncryptionPasswordDialog(encryptedSets, _virtualDatabase.FileSets, true))
            {
                if (DialogResult.OK == epd.ShowDialog(this))
                {
                    UpdateEncryptionState();
                }
            }
        }

        /// <summary>
        /// Re-reads PasswordMissing for every password-protected row and swaps its icon. Rows that
        /// need no password are left unchanged.
        /// </summary>
        private void UpdateEncryptionState()
        {
            foreach (ListViewItem lvi in lvDataSets.Items)
            {
                if (lvi.Tag is BackupFileSet)
                {
                    BackupFileSet set = (BackupFileSet) lvi.Tag;
                    if (set.PasswordRequired)
                    {
                        if (set.PasswordMissing)
                        {
                            lvi.ImageKey = "locked";
                        }
                        else
                        {
                            lvi.ImageKey = "unlocked";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While the file name input has focus, the Add button is the accept button, so Enter adds
        /// the typed path instead of moving through the wizard.
        /// </summary>
        private void fileName_Enter(object sender, EventArgs e)
        {
            _acceptButton = btnAddFile;
            UpdateAcceptButton();
        }

        private void fileName_Leave(object sender, EventArgs e)
        {
            _acceptButton = null;
            UpdateAcceptButton();
        }

        /// <summary>
        /// A non-null _acceptButton overrides the base class's choice; setting it back to null
        /// hands control to the base class again.
        /// </summary>
        internal override void UpdateAcceptButton()
        {
            if (null != _acceptButton)
            {
                this.AcceptButton = _acceptButton;
            }
            else
            {
                base.UpdateAcceptButton();
            }
        }

        /// <summary>
        /// Opens the data file location editor. First the current point-in-time choice is written
        /// to the working object and unused backups are removed. The default folder is then the
        /// registry move location, or the filter service's metadata folder for the instance,
        /// combined with the instance name after invalid characters are replaced. Any exception
        /// there is logged and the dialog still opens, possibly with an empty or partial path.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            using (DatabaseFileLocations dlg = new DatabaseFileLocations())
            {
                string metadataPath = string.Empty;

                // Store the existing file set collection. In rare cases, RemoveUnusedBackups()
                // may somehow (!!) result in having no file sets.
                Core.BackupInfo.BackupFileSetCollection existing = _virtualDatabase.FileSets;

                try
                {
                    // Unlike finish, these values are written to the working object itself rather
                    // than to a clone.
                    _virtualDatabase.PointInTimeDate = pitView.SelectedPointInTimeDate;
                    _virtualDatabase.PointInTimeType = pitView.SelectedPointInTimeType;
                    _virtualDatabase.PointInTimeLSN = pitView.SelectedPointInTimeLSN;
                    _virtualDatabase.RemoveUnusedBackups();

                    IFilterRemoting filter = ServiceInterface.FilterService;

                    //Get default directory
                    metadataPath = RegistrySettings.DefaultMoveLocation;
                    if (string.IsNullOrEmpty(metadataPath))
                    {
                        // grab the filter svc metadata directory
                        metadataPath = filter.GetMetadataFolder(_virtualDatabase.SqlInstance);
                    }
                    //append the mapped drive host instance if specified
                    metadataPath = System.IO.Path.Combine(metadataPath,
                        FilenameMacro.ReplaceInvalidCharacters(_virtualDatabase.SqlInstance));
                }
                catch (Exception exc)
                {
                    Logger.Debug(exc);
                }

                // now setup the dlg widget to edit as appropriate
                DatabaseFileLocations.Model model = DatabaseFileLocations.Model.New(metadataPath, (BackupFileSetCollection) null);
                model.AddDatafiles(_virtualDatabase.MoveFiles);
                model.AddDatafiles(_virtualDatabase.FileSets);

                dlg.Value = model;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Only an OK result replaces MoveFiles, with the dialog's data file values. On
                    // cancel the earlier move files are kept.
                    _virtualDatabase.MoveFiles = new ArrayList(dlg.Value.DataFiles.Values);
                }

                // This won't hurt (no severity) if the original file set is empty or null.
                _virtualDatabase.FileSets = existing;
            }
        }

        #region Designer

        /// <summary>
        /// Container that holds the components created with it, such as imageList. Dispose releases
        /// it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Console.Controls.GradientPanel headerBar;
        private Console.Controls.ClearTypeLabel lblTitleText;
        private System.Windows.Forms.Label lblSubtitleText;
        private Console.Controls.Wizard.WizardPage pageWelcome;
        private System.Windows.Forms.CheckBox chkHideWelcomePage;
        private System.Windows.Forms.Label lblWelcomeProcess;
        private System.Windows.Forms.Label lblWelcomeIntro;
        private Console.Controls.Wizard.WizardPage pageBackupFiles;
        private System.Windows.Forms.GroupBox groupSelectedFiles;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.Label lblDatabaseLit;
        private System.Windows.Forms.Label lblInstance;
        private System.Windows.Forms.Label lblInstanceLit;
        private System.Windows.Forms.LinkLabel linkCredentials;
        private Console.Controls.ListViews.SortListView lvDataSets;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colCreated;
        private System.Windows.Forms.ColumnHeader colFirstLSN;
        private System.Windows.Forms.ColumnHeader colLastLSN;
        private System.Windows.Forms.ColumnHeader colFilename;
        private System.Windows.Forms.Button btnRemoveFile;
        private System.Windows.Forms.GroupBox groupAdd;
        private System.Windows.Forms.Button btnAddFile;
        private Console.Controls.FileNameTextBox fileName;
        private Console.Controls.Wizard.WizardPage pagePIT;
        private Console.Controls.PIT.PointInTimeView pitView;
        private Console.Controls.Wizard.WizardPage pageTargetDatabase;
        private System.Windows.Forms.TextBox txtDescription;
        private System.Windows.Forms.GroupBox groupDatabase;
        private Console.Controls.ServerNameTextBox txtServerName;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblVDBlit;
        private Console.Controls.Wizard.WizardPage pageSummary;
        private System.Windows.Forms.WebBrowser wbSummary;
        private System.Windows.Forms.ColumnHeader colEncrypted;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.Button btnEncryptionSettings;
        private System.Windows.Forms.Panel panelMissingBackupInfo;
        private System.Windows.Forms.PictureBox imageInfo;
        private System.Windows.Forms.Label lblMissingBackups;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label _lblTellMeMore;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox1;

        /// <summary>
        /// Disposes the designer container when called from Dispose() and not from a finalizer,
        /// then lets the base class release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control and wires the events. It also sets the Pages order (welcome, backup
        /// files, point in time, target database, summary); the constructor's index-based page
        /// edits depend on that order.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VirtualDatabaseWizard));
            this.headerBar = new Console.Controls.GradientPanel();
            this.lblSubtitleText = new System.Windows.Forms.Label();
            this.lblTitleText = new Console.Controls.ClearTypeLabel();
            this.panel2 = new System.Windows.Forms.Panel();
            this._lblTellMeMore = new System.Windows.Forms.Label();
            this.pageWelcome = new Console.Controls.Wizard.WizardPage();
            this.chkHideWelcomePage = new System.Windows.Forms.CheckBox();
            this.lblWelcomeProcess = new System.Windows.Forms.Label();
            this.lblWelcomeIntro = new System.Windows.Forms.Label();
            this.pageBackupFiles = new Console.Controls.Wizard.WizardPage();
            this.groupSelectedFiles = new System.Windows.Forms.GroupBox();
            this.panelMissingBackupInfo = new System.Windows.Forms.Panel();
            this.lblMissingBackups = new System.Windows.Forms.Label();
            this.imageInfo = new System.Windows.Forms.PictureBox();
            this.btnEncryptionSettings = new System.Windows.Forms.Button();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.lblDatabaseLit = new System.Windows.Forms.Label();
            this.lblInstance = new System.Windows.Forms.Label();
            this.lblInstanceLit = new System.Windows.Forms.Label();
            this.lvDataSets = new Console.Controls.ListViews.SortListView();
            this.colEncrypted = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colCreated = new System.Windows.Forms.ColumnHeader();
            this.colFirstLSN = new System.Windows.Forms.ColumnHeader();
            this.colLastLSN = new System.Windows.Forms.ColumnHeader();
            this.colFilename = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.btnRemoveFile = new System.Windows.Forms.Button();
            this.groupAdd = new System.Windows.Forms.GroupBox();
            this.btnAddFile = new System.Windows.Forms.Button();
            this.fileName = new Console.Controls.FileNameTextBox();
            this.linkCredentials = new System.Windows.Forms.LinkLabel();
            this.pagePIT = new Console.Controls.Wizard.WizardPage();
            this.pitView = new Console.Controls.PIT.PointInTimeView();
            this.pageTargetDatabase = new Console.Controls.Wizard.WizardPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtDescription = new System.Windows.Forms.TextBox();
            this.groupDatabase = new System.Windows.Forms.GroupBox();
            this.button1 = new System.Windows.Forms.Button();
            this.txtServerName = new Console.Controls.ServerNameTextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.txtDatabase = new System.Windows.Forms.TextBox();
            this.lblVDBlit = new System.Windows.Forms.Label();
            this.pageSummary = new Console.Controls.Wizard.WizardPage();
            this.wbSummary = new System.Windows.Forms.WebBrowser();
            this.headerBar.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pageWelcome.SuspendLayout();
            this.pageBackupFiles.SuspendLayout();
            this.groupSelectedFiles.SuspendLayout();
            this.panelMissingBackupInfo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imageInfo)).BeginInit();
            this.groupAdd.SuspendLayout();
            this.pagePIT.SuspendLayout();
            this.pageTargetDatabase.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupDatabase.SuspendLayout();
            this.pageSummary.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlButtons
            // 
            this.pnlButtons.Location = new System.Drawing.Point(0, 465);
            this.pnlButtons.Size = new System.Drawing.Size(807, 43);
            this.pnlButtons.TabIndex = 2;
            // 
            // wizardNavigation
            // 
            this.wizardNavigation.Size = new System.Drawing.Size(135, 465);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // headerBar
            // 
            this.headerBar.Controls.Add(this.lblSubtitleText);
            this.headerBar.Controls.Add(this.lblTitleText);
            this.headerBar.Controls.Add(this.panel2);
            this.headerBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerBar.GradientColor = System.Drawing.Color.Empty;
            this.headerBar.Location = new System.Drawing.Point(135, 0);
            this.headerBar.Name = "headerBar";
            this.headerBar.Rotation = 90F;
            this.headerBar.Size = new System.Drawing.Size(672, 72);
            this.headerBar.TabIndex = 0;
            // 
            // lblSubtitleText
            // 
            this.lblSubtitleText.BackColor = System.Drawing.Color.Transparent;
            this.lblSubtitleText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSubtitleText.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSubtitleText.ForeColor = System.Drawing.Color.Black;
            this.lblSubtitleText.Location = new System.Drawing.Point(0, 41);
            this.lblSubtitleText.Name = "lblSubtitleText";
            this.lblSubtitleText.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.lblSubtitleText.Size = new System.Drawing.Size(620, 31);
            this.lblSubtitleText.TabIndex = 2;
            this.lblSubtitleText.Text = "This wizard will guide you through the process of creating a virtual database";
            // 
            // lblTitleText
            // 
            this.lblTitleText.BackColor = System.Drawing.Color.Transparent;
            this.lblTitleText.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitleText.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitleText.ForeColor = System.Drawing.Color.FromArgb(0, 51, 153);
            this.lblTitleText.Location = new System.Drawing.Point(0, 0);
            this.lblTitleText.Name = "lblTitleText";
            this.lblTitleText.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.lblTitleText.Size = new System.Drawing.Size(620, 41);
            this.lblTitleText.TabIndex = 0;
            this.lblTitleText.Text = "Create Virtual Database";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this._lblTellMeMore);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel2.Location = new System.Drawing.Point(620, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(52, 72);
            this.panel2.TabIndex = 1;
            // 
            // _lblTellMeMore
            // 
            this._lblTellMeMore.BackColor = System.Drawing.Color.Transparent;
            this._lblTellMeMore.Cursor = System.Windows.Forms.Cursors.Hand;
            this._lblTellMeMore.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblTellMeMore.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblTellMeMore.ForeColor = System.Drawing.Color.FromArgb(0, 102, 204);
            this._lblTellMeMore.Image = Console.Properties.Resources.help2;
            this._lblTellMeMore.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblTellMeMore.Location = new System.Drawing.Point(0, 0);
            this._lblTellMeMore.Name = "_lblTellMeMore";
            this._lblTellMeMore.Padding = new System.Windows.Forms.Padding(0, 5, 5, 5);
            this._lblTellMeMore.Size = new System.Drawing.Size(52, 23);
            this._lblTellMeMore.TabIndex = 0;
            this._lblTellMeMore.Text = "Help";
            this._lblTellMeMore.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._lblTellMeMore.Click += new System.EventHandler(this._lblTellMeMore_Click);
            // 
            // pageWelcome
            // 
            this.pageWelcome.Controls.Add(this.chkHideWelcomePage);
            this.pageWelcome.Controls.Add(this.lblWelcomeProcess);
            this.pageWelcome.Controls.Add(this.lblWelcomeIntro);
            this.pageWelcome.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pageWelcome.Location = new System.Drawing.Point(135, 72);
            this.pageWelcome.Name = "pageWelcome";
            this.pageWelcome.Padding = new System.Windows.Forms.Padding(15);
            this.pageWelcome.Size = new System.Drawing.Size(672, 393);
            this.pageWelcome.SubtitleText = "This wizard helps you configure a virtual database based on one or more archived backup files.";
            this.pageWelcome.TabIndex = 3;
            this.pageWelcome.Text = "Welcome";
            this.pageWelcome.TitleText = "Welcome to the Attach Multiple Backups Wizard";
            // 
            // chkHideWelcomePage
            // 
            this.chkHideWelcomePage.AutoSize = true;
            this.chkHideWelcomePage.Location = new System.Drawing.Point(18, 361);
            this.chkHideWelcomePage.Name = "chkHideWelcomePage";
            this.chkHideWelcomePage.Size = new System.Drawing.Size(199, 17);
            this.chkHideWelcomePage.TabIndex = 12;
            this.chkHideWelcomePage.Text = "Don't show this welcome page again";
            this.chkHideWelcomePage.UseVisualStyleBackColor = true;
            this.chkHideWelcomePage.CheckedChanged += new System.EventHandler(this.chkHideWelcomePage_CheckedChanged);
            // 
            // lblWelcomeProcess
            // 
            this.lblWelcomeProcess.AutoEllipsis = true;
            this.lblWelcomeProcess.BackColor = System.Drawing.Color.White;
            this.lblWelcomeProcess.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblWelcomeProcess.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWelcomeProcess.Location = new System.Drawing.Point(15, 74);
            this.lblWelcomeProcess.Name = "lblWelcomeProcess";
            this.lblWelcomeProcess.Padding = new System.Windows.Forms.Padding(25, 0, 0, 0);
            this.lblWelcomeProcess.Size = new System.Drawing.Size(642, 304);
            this.lblWelcomeProcess.TabIndex = 16;
            this.lblWelcomeProcess.Text = resources.GetString("lblWelcomeProcess.Text");
            // 
            // lblWelcomeIntro
            // 
            this.lblWelcomeIntro.AutoEllipsis = true;
            this.lblWelcomeIntro.BackColor = System.Drawing.Color.White;
            this.lblWelcomeIntro.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblWelcomeIntro.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblWelcomeIntro.Location = new System.Drawing.Point(15, 15);
            this.lblWelcomeIntro.Name = "lblWelcomeIntro";
            this.lblWelcomeIntro.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.lblWelcomeIntro.Size = new System.Drawing.Size(642, 59);
            this.lblWelcomeIntro.TabIndex = 15;
            this.lblWelcomeIntro.Text = "Use this wizard to:";
            // 
            // pageBackupFiles
            // 
            this.pageBackupFiles.Controls.Add(this.groupSelectedFiles);
            this.pageBackupFiles.Controls.Add(this.groupAdd);
            this.pageBackupFiles.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pageBackupFiles.Location = new System.Drawing.Point(135, 72);
            this.pageBackupFiles.Name = "pageBackupFiles";
            this.pageBackupFiles.Padding = new System.Windows.Forms.Padding(15);
            this.pageBackupFiles.Size = new System.Drawing.Size(672, 393);
            this.pageBackupFiles.SubtitleText = resources.GetString("pageBackupFiles.SubtitleText");
            this.pageBackupFiles.TabIndex = 1;
            this.pageBackupFiles.Text = "Backup Files";
            this.pageBackupFiles.TitleText = "Select which backup files you would like to use for this virtual database";
            this.pageBackupFiles.ValidatePage += new Console.Controls.Wizard.WizardPage.ValidatePageEventHandler(this.pageBackupFiles_ValidatePage);
            // 
            // groupSelectedFiles
            // 
            this.groupSelectedFiles.Controls.Add(this.panelMissingBackupInfo);
            this.groupSelectedFiles.Controls.Add(this.btnEncryptionSettings);
            this.groupSelectedFiles.Controls.Add(this.lblDatabase);
            this.groupSelectedFiles.Controls.Add(this.lblDatabaseLit);
            this.groupSelectedFiles.Controls.Add(this.lblInstance);
            this.groupSelectedFiles.Controls.Add(this.lblInstanceLit);
            this.groupSelectedFiles.Controls.Add(this.lvDataSets);
            this.groupSelectedFiles.Controls.Add(this.btnRemoveFile);
            this.groupSelectedFiles.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupSelectedFiles.ForeColor = System.Drawing.Color.FromArgb(0, 110, 18);
            this.groupSelectedFiles.Location = new System.Drawing.Point(15, 90);
            this.groupSelectedFiles.Name = "groupSelectedFiles";
            this.groupSelectedFiles.Size = new System.Drawing.Size(642, 286);
            this.groupSelectedFiles.TabIndex = 1;
            this.groupSelectedFiles.TabStop = false;
            this.groupSelectedFiles.Text = "Selected Backups";
            // 
            // panelMissingBackupInfo
            // 
            this.panelMissingBackupInfo.BackColor = System.Drawing.Color.Transparent;
            this.panelMissingBackupInfo.Controls.Add(this.lblMissingBackups);
            this.panelMissingBackupInfo.Controls.Add(this.imageInfo);
            this.panelMissingBackupInfo.ForeColor = System.Drawing.Color.OrangeRed;
            this.panelMissingBackupInfo.Location = new System.Drawing.Point(186, 252);
            this.panelMissingBackupInfo.Name = "panelMissingBackupInfo";
            this.panelMissingBackupInfo.Size = new System.Drawing.Size(343, 23);
            this.panelMissingBackupInfo.TabIndex = 6;
            // 
            // lblMissingBackups
            // 
            this.lblMissingBackups.AutoSize = true;
            this.lblMissingBackups.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMissingBackups.Location = new System.Drawing.Point(22, 5);
            this.lblMissingBackups.Name = "lblMissingBackups";
            this.lblMissingBackups.Size = new System.Drawing.Size(293, 13);
            this.lblMissingBackups.TabIndex = 0;
            this.lblMissingBackups.Text = "Needed backups are missing for certain backup time ranges.";
            // 
            // imageInfo
            // 
            this.imageInfo.BackgroundImage = Console.Properties.Resources.warning_16;
            this.imageInfo.Location = new System.Drawing.Point(0, 3);
            this.imageInfo.Name = "imageInfo";
            this.imageInfo.Size = new System.Drawing.Size(16, 16);
            this.imageInfo.TabIndex = 0;
            this.imageInfo.TabStop = false;
            // 
            // btnEncryptionSettings
            // 
            this.btnEncryptionSettings.BackColor = System.Drawing.SystemColors.Control;
            this.btnEncryptionSettings.Enabled = false;
            this.btnEncryptionSettings.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnEncryptionSettings.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnEncryptionSettings.Image = Console.Properties.Resources._16_Lock;
            this.btnEncryptionSettings.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnEncryptionSettings.Location = new System.Drawing.Point(10, 252);
            this.btnEncryptionSettings.Name = "btnEncryptionSettings";
            this.btnEncryptionSettings.Size = new System.Drawing.Size(123, 23);
            this.btnEncryptionSettings.TabIndex = 5;
            this.btnEncryptionSettings.Text = "&Encryption Settings";
            this.btnEncryptionSettings.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnEncryptionSettings.UseVisualStyleBackColor = true;
            this.btnEncryptionSettings.Click += new System.EventHandler(this.btnEncryptionSettings_Click);
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.BackColor = System.Drawing.Color.Transparent;
            this.lblDatabase.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDatabase.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblDatabase.Location = new System.Drawing.Point(78, 36);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(53, 13);
            this.lblDatabase.TabIndex = 3;
            this.lblDatabase.Text = "Database";
            // 
            // lblDatabaseLit
            // 
            this.lblDatabaseLit.AutoSize = true;
            this.lblDatabaseLit.BackColor = System.Drawing.Color.Transparent;
            this.lblDatabaseLit.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblDatabaseLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblDatabaseLit.Location = new System.Drawing.Point(10, 36);
            this.lblDatabaseLit.Name = "lblDatabaseLit";
            this.lblDatabaseLit.Size = new System.Drawing.Size(57, 13);
            this.lblDatabaseLit.TabIndex = 2;
            this.lblDatabaseLit.Text = "Database:";
            // 
            // lblInstance
            // 
            this.lblInstance.AutoSize = true;
            this.lblInstance.BackColor = System.Drawing.Color.Transparent;
            this.lblInstance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInstance.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblInstance.Location = new System.Drawing.Point(79, 20);
            this.lblInstance.Name = "lblInstance";
            this.lblInstance.Size = new System.Drawing.Size(49, 13);
            this.lblInstance.TabIndex = 1;
            this.lblInstance.Text = "Instance";
            // 
            // lblInstanceLit
            // 
            this.lblInstanceLit.AutoSize = true;
            this.lblInstanceLit.BackColor = System.Drawing.Color.Transparent;
            this.lblInstanceLit.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblInstanceLit.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblInstanceLit.Location = new System.Drawing.Point(10, 20);
            this.lblInstanceLit.Name = "lblInstanceLit";
            this.lblInstanceLit.Size = new System.Drawing.Size(53, 13);
            this.lblInstanceLit.TabIndex = 0;
            this.lblInstanceLit.Text = "Instance:";
            // 
            // lvDataSets
            // 
            this.lvDataSets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colEncrypted,
            this.colType,
            this.colCreated,
            this.colFirstLSN,
            this.colLastLSN,
            this.colFilename});
            this.lvDataSets.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lvDataSets.FullRowSelect = true;
            this.lvDataSets.HideSelection = false;
            this.lvDataSets.Location = new System.Drawing.Point(10, 57);
            this.lvDataSets.Name = "lvDataSets";
            this.lvDataSets.ShowItemToolTips = true;
            this.lvDataSets.Size = new System.Drawing.Size(622, 189);
            this.lvDataSets.SmallImageList = this.imageList;
            this.lvDataSets.TabIndex = 4;
            this.lvDataSets.UseCompatibleStateImageBehavior = false;
            this.lvDataSets.View = System.Windows.Forms.View.Details;
            this.lvDataSets.SelectedIndexChanged += new System.EventHandler(this.lvDataSets_SelectedIndexChanged);
            this.lvDataSets.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lvDataSets_KeyDown);
            // 
            // colEncrypted
            // 
            this.colEncrypted.Text = "";
            this.colEncrypted.Width = 25;
            // 
            // colType
            // 
            this.colType.Text = "Type";
            this.colType.Width = 48;
            // 
            // colCreated
            // 
            this.colCreated.Text = "Created";
            this.colCreated.Width = 136;
            // 
            // colFirstLSN
            // 
            this.colFirstLSN.Text = "First LSN";
            this.colFirstLSN.Width = 71;
            // 
            // colLastLSN
            // 
            this.colLastLSN.Text = "Last LSN";
            this.colLastLSN.Width = 69;
            // 
            // colFilename
            // 
            this.colFilename.Text = "Filename";
            this.colFilename.Width = 241;
            // 
            // imageList
            // 
            this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // btnRemoveFile
            // 
            this.btnRemoveFile.BackColor = System.Drawing.SystemColors.Control;
            this.btnRemoveFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRemoveFile.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnRemoveFile.Location = new System.Drawing.Point(557, 252);
            this.btnRemoveFile.Name = "btnRemoveFile";
            this.btnRemoveFile.Size = new System.Drawing.Size(75, 23);
            this.btnRemoveFile.TabIndex = 7;
            this.btnRemoveFile.Text = "&Remove";
            this.btnRemoveFile.UseVisualStyleBackColor = true;
            this.btnRemoveFile.Click += new System.EventHandler(this.btnRemoveFile_Click);
            // 
            // groupAdd
            // 
            this.groupAdd.Controls.Add(this.btnAddFile);
            this.groupAdd.Controls.Add(this.fileName);
            this.groupAdd.Controls.Add(this.linkCredentials);
            this.groupAdd.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupAdd.ForeColor = System.Drawing.Color.FromArgb(0, 110, 18);
            this.groupAdd.Location = new System.Drawing.Point(15, 15);
            this.groupAdd.Name = "groupAdd";
            this.groupAdd.Size = new System.Drawing.Size(642, 68);
            this.groupAdd.TabIndex = 0;
            this.groupAdd.TabStop = false;
            this.groupAdd.Text = "Add Backup Files";
            // 
            // btnAddFile
            // 
            this.btnAddFile.BackColor = System.Drawing.SystemColors.Control;
            this.btnAddFile.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAddFile.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnAddFile.Image = Console.Properties.Resources.downarrow_16;
            this.btnAddFile.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAddFile.Location = new System.Drawing.Point(557, 20);
            this.btnAddFile.Name = "btnAddFile";
            this.btnAddFile.Size = new System.Drawing.Size(75, 23);
            this.btnAddFile.TabIndex = 1;
            this.btnAddFile.Text = "&Add";
            this.btnAddFile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAddFile.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnAddFile.UseVisualStyleBackColor = true;
            this.btnAddFile.Click += new System.EventHandler(this.btnAddFile_Click);
            // 
            // fileName
            // 
            this.fileName.BackColor = System.Drawing.Color.Transparent;
            this.fileName.Filter = "All files (*.*)|*.*|Backup Archives (*.bak; *.safe)|*.bak;*safe|Native Backup Archives (*.bak)|*.bak|SQLsafe Backup Archives (*.safe)|*.safe";
            this.fileName.FilterIndex = 2;
            this.fileName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fileName.ForeColor = System.Drawing.SystemColors.ControlText;
            this.fileName.Location = new System.Drawing.Point(10, 20);
            this.fileName.MultiFileSelect = true;
            this.fileName.Multiline = false;
            this.fileName.Name = "fileName";
            this.fileName.Size = new System.Drawing.Size(542, 23);
            this.fileName.TabIndex = 0;
            this.fileName.FilenameSelected += new Console.Controls.FileNameTextBox.FilenameSelectedEventHandler(this.fileName_FilenameSelected);
            // 
            // linkCredentials
            // 
            this.linkCredentials.AutoSize = true;
            this.linkCredentials.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkCredentials.Location = new System.Drawing.Point(320, 46);
            this.linkCredentials.Name = "linkCredentials";
            this.linkCredentials.Size = new System.Drawing.Size(152, 13);
            this.linkCredentials.TabIndex = 2;
            this.linkCredentials.TabStop = true;
            this.linkCredentials.Text = "Specify connection credentials";
            this.linkCredentials.Visible = false;
            this.linkCredentials.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkCredentials_LinkClicked);
            // 
            // pagePIT
            // 
            this.pagePIT.Controls.Add(this.pitView);
            this.pagePIT.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pagePIT.Location = new System.Drawing.Point(135, 72);
            this.pagePIT.Name = "pagePIT";
            this.pagePIT.Padding = new System.Windows.Forms.Padding(15);
            this.pagePIT.Size = new System.Drawing.Size(672, 393);
            this.pagePIT.SubtitleText = "You can specify a specific point in time by clicking inside the point in time slider.  To choose the start time of a log backupset, hover above the log in the slider and the selector will snap to it.";
            this.pagePIT.TabIndex = 5;
            this.pagePIT.Text = "Point in Time";
            this.pagePIT.TitleText = "Select the date and time, or LSN, up to which you want data to be restored";
            this.pagePIT.VisibleChanged += new System.EventHandler(this.pagePIT_VisibleChanged);
            this.pagePIT.ValidatePage += new Console.Controls.Wizard.WizardPage.ValidatePageEventHandler(this.pagePIT_ValidatePage);
            // 
            // pitView
            // 
            this.pitView.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pitView.BackColor = System.Drawing.Color.White;
            this.pitView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pitView.Location = new System.Drawing.Point(15, 15);
            this.pitView.Name = "pitView";
            this.pitView.Size = new System.Drawing.Size(642, 363);
            this.pitView.TabIndex = 1;
            // 
            // pageTargetDatabase
            // 
            this.pageTargetDatabase.Controls.Add(this.groupBox1);
            this.pageTargetDatabase.Controls.Add(this.groupDatabase);
            this.pageTargetDatabase.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pageTargetDatabase.Location = new System.Drawing.Point(135, 72);
            this.pageTargetDatabase.Name = "pageTargetDatabase";
            this.pageTargetDatabase.Size = new System.Drawing.Size(672, 393);
            this.pageTargetDatabase.SubtitleText = "Choose the SQL Server and a name for your virtual database.  You may customize the location of the virtual database's data files by clicking on the Database Files button.";
            this.pageTargetDatabase.TabIndex = 1;
            this.pageTargetDatabase.Text = "Create As";
            this.pageTargetDatabase.TitleText = "Configure how you want the virtual database to display in your tools";
            this.pageTargetDatabase.ValidatePage += new Console.Controls.Wizard.WizardPage.ValidatePageEventHandler(this.pageTargetDatabase_ValidatePage);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtDescription);
            this.groupBox1.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.ForeColor = System.Drawing.Color.FromArgb(0, 110, 18);
            this.groupBox1.Location = new System.Drawing.Point(15, 136);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(642, 97);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Description";
            // 
            // txtDescription
            // 
            this.txtDescription.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtDescription.Location = new System.Drawing.Point(15, 20);
            this.txtDescription.Multiline = true;
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.Size = new System.Drawing.Size(612, 62);
            this.txtDescription.TabIndex = 0;
            // 
            // groupDatabase
            // 
            this.groupDatabase.Controls.Add(this.button1);
            this.groupDatabase.Controls.Add(this.txtServerName);
            this.groupDatabase.Controls.Add(this.lblServer);
            this.groupDatabase.Controls.Add(this.txtDatabase);
            this.groupDatabase.Controls.Add(this.lblVDBlit);
            this.groupDatabase.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupDatabase.ForeColor = System.Drawing.Color.FromArgb(0, 110, 18);
            this.groupDatabase.Location = new System.Drawing.Point(15, 14);
            this.groupDatabase.Name = "groupDatabase";
            this.groupDatabase.Size = new System.Drawing.Size(642, 116);
            this.groupDatabase.TabIndex = 0;
            this.groupDatabase.TabStop = false;
            this.groupDatabase.Text = "Database Settings";
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.SystemColors.Control;
            this.button1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button1.Location = new System.Drawing.Point(135, 78);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(110, 23);
            this.button1.TabIndex = 4;
            this.button1.Text = "Database Files...";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // txtServerName
            // 
            this.txtServerName.BackColor = System.Drawing.Color.Transparent;
            this.txtServerName.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.txtServerName.ForeColor = System.Drawing.SystemColors.ControlText;
            this.txtServerName.Location = new System.Drawing.Point(135, 20);
            this.txtServerName.Name = "txtServerName";
            this.txtServerName.Size = new System.Drawing.Size(351, 23);
            this.txtServerName.TabIndex = 1;
            this.txtServerName.InputTextChanged += new System.EventHandler(this.txtServerName_InputTextChanged);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblServer.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblServer.Location = new System.Drawing.Point(10, 23);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(78, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "Host Instance:";
            // 
            // txtDatabase
            // 
            this.txtDatabase.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.txtDatabase.ForeColor = System.Drawing.SystemColors.ControlText;
            this.txtDatabase.Location = new System.Drawing.Point(135, 51);
            this.txtDatabase.Name = "txtDatabase";
            this.txtDatabase.Size = new System.Drawing.Size(271, 21);
            this.txtDatabase.TabIndex = 3;
            this.txtDatabase.TextChanged += new System.EventHandler(this.txtDatabase_TextChanged);
            // 
            // lblVDBlit
            // 
            this.lblVDBlit.AutoSize = true;
            this.lblVDBlit.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblVDBlit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblVDBlit.Location = new System.Drawing.Point(9, 54);
            this.lblVDBlit.Name = "lblVDBlit";
            this.lblVDBlit.Size = new System.Drawing.Size(120, 13);
            this.lblVDBlit.TabIndex = 2;
            this.lblVDBlit.Text = "Virtual Database Name:";
            // 
            // pageSummary
            // 
            this.pageSummary.Controls.Add(this.wbSummary);
            this.pageSummary.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pageSummary.Location = new System.Drawing.Point(135, 72);
            this.pageSummary.Name = "pageSummary";
            this.pageSummary.Padding = new System.Windows.Forms.Padding(15);
            this.pageSummary.Size = new System.Drawing.Size(672, 393);
            this.pageSummary.SubtitleText = "After confirming this information is correct, click \"Finish\" to begin.";
            this.pageSummary.TabIndex = 7;
            this.pageSummary.Text = "Summary";
            this.pageSummary.TitleText = "SQL virtual database is ready to begin creating your virtual database";
            this.pageSummary.VisibleChanged += new System.EventHandler(this.pageSummary_VisibleChanged);
            // 
            // wbSummary
            // 
            this.wbSummary.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.wbSummary.Location = new System.Drawing.Point(19, 21);
            this.wbSummary.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbSummary.Name = "wbSummary";
            this.wbSummary.Size = new System.Drawing.Size(635, 353);
            this.wbSummary.TabIndex = 0;
            // 
            // VirtualDatabaseWizard
            // 
            this.AcceptButton = null;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(807, 508);
            this.Controls.Add(this.pagePIT);
            this.Controls.Add(this.pageBackupFiles);
            this.Controls.Add(this.pageTargetDatabase);
            this.Controls.Add(this.pageWelcome);
            this.Controls.Add(this.pageSummary);
            this.Controls.Add(this.headerBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "VirtualDatabaseWizard";
            this.Pages.AddRange(new Console.Controls.Wizard.WizardPage[] {
            this.pageWelcome,
            this.pageBackupFiles,
            this.pagePIT,
            this.pageTargetDatabase,
            this.pageSummary});
            this.Text = "Attach Multiple Backups Wizard";
            this.WizardPageEntered += new Console.Dialogs.WizardBaseDialog.WizardPageEnteredEventHandler(this.VirtualDatabaseWizard_WizardPageEntered);
            this.WizardCancel += new Console.Dialogs.WizardBaseDialog.WizardCancelEventHandler(this.VirtualDatabaseWizard_WizardCancel);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.VirtualDatabaseWizard_FormClosing);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.VirtualDatabaseWizard_HelpRequested);
            this.WizardFinish += new Console.Dialogs.WizardBaseDialog.WizardFinishEventHandler(this.VirtualDatabaseWizard_WizardFinish);
            this.Controls.SetChildIndex(this.pnlButtons, 0);
            this.Controls.SetChildIndex(this.wizardNavigation, 0);
            this.Controls.SetChildIndex(this.headerBar, 0);
            this.Controls.SetChildIndex(this.pageSummary, 0);
            this.Controls.SetChildIndex(this.pageWelcome, 0);
            this.Controls.SetChildIndex(this.pageTargetDatabase, 0);
            this.Controls.SetChildIndex(this.pageBackupFiles, 0);
            this.Controls.SetChildIndex(this.pagePIT, 0);
            this.headerBar.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.pageWelcome.ResumeLayout(false);
            this.pageWelcome.PerformLayout();
            this.pageBackupFiles.ResumeLayout(false);
            this.groupSelectedFiles.ResumeLayout(false);
            this.groupSelectedFiles.PerformLayout();
            this.panelMissingBackupInfo.ResumeLayout(false);
            this.panelMissingBackupInfo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imageInfo)).EndInit();
            this.groupAdd.ResumeLayout(false);
            this.groupAdd.PerformLayout();
            this.pagePIT.ResumeLayout(false);
            this.pageTargetDatabase.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupDatabase.ResumeLayout(false);
            this.groupDatabase.PerformLayout();
            this.pageSummary.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
    #endregion
}
