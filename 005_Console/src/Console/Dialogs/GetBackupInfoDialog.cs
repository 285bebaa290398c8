/*
 * Scans a list of backup files on a background worker, reads each file's backup set metadata
 * through the configuration service, and hands the resulting complete backup sets to a virtual
 * database. The worker thread blocks on a shared wait handle whenever it needs the user, either
 * for new Windows credentials or for missing stripe files. It marshals that dialog to the UI
 * thread with BeginInvoke, and the UI side sets the handle when done. Progress events drive the
 * file list icons and labels. The completion handler drops rejected or unselected sets, asks the
 * user to pick one database when several were found, and closes the dialog with a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;
using Core;
using Core.BackupInfo;
using Core.Exceptions;
using Console.Properties;
using Core.Service;

namespace Console.Dialogs
{
    public class GetBackupInfoDialog : BaseForm
    {
        #region Dialog Data Members
        /// <summary>
        /// Number of animated scan icons, images 0 to 3 in imageStatus, that the timer cycles
        /// through for the active file.
        /// </summary>
        private static readonly int STEP_COUNT = 4;
        /// <summary>
        /// Lets the prompt methods re-invoke themselves on the UI thread through BeginInvoke when
        /// called from the worker.
        /// </summary>
        private delegate void PromptUserForCredentialsDelegate(Exception ex, string file);
        private delegate void PromptUserToCompleteSetDelegate(DataSetInfoCollection backup, List<int> missing);
        #endregion

        #region Dialog Data Members

        /// <summary>
        /// Full paths to scan; each path is also the key of its list view item.
        /// </summary>
        private string[] _files;
        /// <summary>
        /// Written by the UI-thread prompt methods and read by the worker only after the wait
        /// handle is set.
        /// </summary>
        private bool _promptResult;

        /// <summary>
        /// Expanded client height from the designer, used by the Details toggle to tell the
        /// expanded layout from the collapsed one.
        /// </summary>
        private int _defaultHeight;

        private VirtualDatabase _virtualDatabase;
        /// <summary>
        /// Every data set read from every file, before grouping into backup sets.
        /// </summary>
        private DataSetInfoCollection _dataSets;
        /// <summary>
        /// Stripe data sets the user supplied in earlier missing-stripe prompts, reused to fill
        /// later incomplete sets before prompting again.
        /// </summary>
        private DataSetInfoCollection _promptForCompleteDataSets;
        private List<DataSetInfoCollection> _backupSets;
        /// <summary>
        /// Backup sets to drop in the completion handler: user-declined, invalid for the virtual
        /// database, or not the selected database.
        /// </summary>
        private List<DataSetInfoCollection> _removeSet;
        /// <summary>
        /// First backup set seen for each upper-cased "SERVER|DATABASE" key, used to detect whether
        /// more than one database was found.
        /// </summary>
        private Dictionary<string, DataSetInfoCollection> _databases;

        /// <summary>
        /// Auto-reset handle shared by both prompts. The worker waits on it, and the UI-thread
        /// prompt sets it in a finally block so the worker never stays blocked.
        /// </summary>
        private EventWaitHandle _eventWait;
        /// <summary>
        /// List item of the file being scanned, whose icon the timer animates.
        /// </summary>
        private ListViewItem _activeItem;
        private int _currentStep;
        /// <summary>
        /// Set by the Cancel button so that FormClosing can report DialogResult.Cancel.
        /// </summary>
        private bool _cancelPressed;

        #endregion

        #region Designer Controls

        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker workerGetInfo;
        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.Label lblReadinglit;
        private System.Windows.Forms.ProgressBar progress;
        private Console.Controls.Animation.LoadingCircle loading;
        private Console.Controls.ClearTypeLabel lblSubtitleText;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnDetails;
        private Console.Controls.ListViews.SortListView lvFiles;
        private System.Windows.Forms.ColumnHeader colFileName;
        private System.Windows.Forms.ImageList imageStatus;
        private System.Windows.Forms.ColumnHeader colPath;
        private System.Windows.Forms.Timer timerWorking;
        private Console.Controls.Panels.DialogButtonPanel buttonPanel;

        #endregion

        #region Begin Region TemplateCode

        /// <summary>
        /// Does not build controls or start the worker.
        /// </summary>
        private GetBackupInfoDialog()
        {
            _cancelPressed = false;
        }

        /// <summary>
        /// Starts the scan immediately, so the caller only needs to show the dialog and read
        /// DialogResult.
        /// </summary>
        public GetBackupInfoDialog(string[] files, VirtualDatabase virtualDatabase)
        {
            ListViewItem lvi = null;

            InitializeComponent();
            _virtualDatabase = virtualDatabase;
            _files = files;

            // The designer size is the expanded layout; it is saved before collapsing.
            Size szFrame = this.ClientRectangle.Size;
            _defaultHeight = szFrame.Height;

            // Collapses to a button panel one button high with equal margins. With the designer
            // sizes, 23 + 10*2 = 43 for the panel, and the client height becomes 114 (progress
            // bottom) + 43 + 15 = 172 instead of 352.
            buttonPanel.Height = btnDetails.Height + btnDetails.Left * 2;
            szFrame.Height = progress.Bottom + buttonPanel.Height + progress.Left;
            
            lvFiles.Visible = false;
            this.Size = this.SizeFromClientSize(szFrame);

            lblStatus.Text = string.Format("File 0 of {0}",files.Length);

            // Image order matters: indices 0 to 3 are the animation steps, 4 marks pending files
            // and 5 marks finished files.
            imageStatus.Images.Add(Resources._16_ScanStep1);
            imageStatus.Images.Add(Resources._16_ScanStep2);
            imageStatus.Images.Add(Resources._16_ScanStep3);
            imageStatus.Images.Add(Resources._16_ScanStep4);
            imageStatus.Images.Add(Resources._16_ScanStepPending);
            imageStatus.Images.Add(Resources.check);

            loading.Active = true;
            lvFiles.Items.Clear();
            foreach (string file in _files)
            {
                // The full path is used as the item key so ProgressChanged can find the item from
                // the path the worker reports.
                lvi = lvFiles.Items.Add(file, Path.GetFileName(file), 4);
                lvi.SubItems.Add(Path.GetDirectoryName(file));
            }

            StartWorker();
        }
        #endregion

        /// <summary>
        /// Resets all per-run collections before starting, so results from an earlier run are not
        /// mixed in.
        /// </summary>
        private void StartWorker()
        {
            _dataSets = new DataSetInfoCollection();
            _backupSets = null;
            _removeSet = new List<DataSetInfoCollection>();
            _databases = new Dictionary<string, DataSetInfoCollection>();
            progress.Minimum = 0;

            if (_files != null)
            {
                // Progress runs from 0 to the file count. ProgressChanged sets value file number
                // minus one, so the bar shows files already finished.
                progress.Maximum = _files.Length;
            }
            else
            {
                progress.Maximum = 1;
            }

            workerGetInfo.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. Any exception ends up in e.Result for the completion handler
        /// instead of propagating.
        /// </summary>
        private void workerGetInfo_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (_files != null)
            {
                int iFile = 0;
                
                try
                {
                    IBackupRemotable config = ServiceInterface.Configuration;
                    List<Exception> exArray = new List<Exception>();
                    bool _retry = false;

                    if (config == null)
                    {
                        throw new ApplicationException("Configuration object interface not found!");
                    }
                    if (!ServiceHelper.IsConnected())
                    {
                        throw new ApplicationException("Could not connect to the SQLvdb Service.  Verify the service is running prior to continuing.");
                    }

                    DataSetInfoCollection ds;
                    IList<BackupSetHeaderWithArchive> backupSetHeaderWithArchive;

                    // A file is retried for as long as the user keeps supplying new credentials;
                    // otherwise its exception is kept and the next file is read.
                    foreach (string file in _files)
                    {
                        iFile++;
                        do
                        { 
                            _retry = false;
                            // Checked inside the retry loop so that a cancel chosen in the
                            // credentials prompt stops the scan before the next attempt.
                            if (workerGetInfo.CancellationPending)
                            {
                                e.Cancel = true;
                                return;
                            }

                            // Reports the 1-based file number; 0 is reserved for the final phase
                            // message.
                            workerGetInfo.ReportProgress(iFile, file);
                            try
                            {
                                ds = new DataSetInfoCollection();
                                // Impersonation is requested only when the virtual database has a
                                // Windows username.
                                backupSetHeaderWithArchive = config.GetBackupSetMetadata(new string[]{file}, false, !String.IsNullOrEmpty(_virtualDatabase.WindowsUsername), _virtualDatabase.WindowsUsername, _virtualDatabase.WindowsPassword);
                                foreach(BackupSetHeaderWithArchive bimArchive in backupSetHeaderWithArchive)
                                {
                                    ds.Add(new DataSetInfo(bimArchive));
                                }
                                if (ds != null && ds != null)
                                {
                                    _dataSets.AddRange(ds);
                                }
                            }
                            catch(Exception ex)
                            {
                                Logger.Debug("config.GetBackupFileInfo Exception: ",ex);
                                // Blocks until the user answers; true means new credentials were
                                // entered and the same file is read again.
                                if (_virtualDatabase != null && PromptForCredentials(ex, file)) _retry = true;
                                if (!_retry) exArray.Add(ex);
                            }
                        } while (_retry);
                    }

                    if (workerGetInfo.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Failures are only fatal when no file produced any data set, and then the
                    // first one is rethrown. With 3 files where 1 fails, the error is dropped and
                    // the other 2 continue.
                    if (exArray.Count > 0 && _dataSets.Count == 0)
                    {
                        throw exArray[0];
                    }

                    workerGetInfo.ReportProgress(0,"Creating complete backup sets...");
                    // Groups all collected data sets into separate backup sets.
                    _backupSets = _dataSets.GetBackupSets();
                    if (_backupSets != null)
                    {
                        foreach (DataSetInfoCollection backup in _backupSets)
                        {
                            backup.Coalesce();
                            // Incomplete sets are kept only if the user supplies the missing
                            // stripes, and are then coalesced again.
                            if (!backup.IsCompleteBackupSet())
                            {
                                if (!PromptToCompleteSet(backup))
                                {
                                    _removeSet.Add(backup);
                                    continue;
                                }
                                backup.Coalesce();
                            }

                            if (_virtualDatabase != null && !_virtualDatabase.IsDataSetValid(backup))
                            {
                                _removeSet.Add(backup);
                            }
                            else if (!_databases.ContainsKey( backup.Server.ToUpper() + "|" + backup.Database.ToUpper()))
                            {
                                _databases.Add(backup.Server.ToUpper() + "|" + backup.Database.ToUpper(), backup);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    e.Result = ex;
                }
            }
        }

        #region Credentials Handling

        /// <summary>
        /// Called on the worker thread. Invalid backup files return false without prompting, since
        /// new credentials would not help.
        /// </summary>
        private bool PromptForCredentials(Exception ex, string file)
        {
            if (ex is InvalidBackupFileException) return false;
            if (_eventWait == null) _eventWait = new EventWaitHandle(false, EventResetMode.AutoReset);
            
            // Cleared before the prompt is queued so a stale signal cannot release the wait early.
            _eventWait.Reset();
            _promptResult = false;
            PromptUserForCredentials(ex, file);
            _eventWait.WaitOne();
            return _promptResult;
        }

        /// <summary>
        /// On the UI thread it shows the prompts. From the worker it only queues itself and
        /// returns, and the queued call sets the wait handle.
        /// </summary>
        private void PromptUserForCredentials(Exception ex, string file)
        {
            _promptResult = false;
            if (InvokeRequired)
            {
                BeginInvoke(new PromptUserForCredentialsDelegate(PromptUserForCredentials), ex, file);
                return;
            }
            try
            {
                // With stored credentials the user is first asked Yes/No/Cancel. Without them the
                // credentials dialog opens directly.
                if (!String.IsNullOrEmpty(_virtualDatabase.WindowsPassword) && !String.IsNullOrEmpty(_virtualDatabase.WindowsUsername))
                {
                    DialogResult result = ApplicationMessageBox.ShowQuestion(this, "Could not access backup file with the current credentials.\n\nFile: " + file + ".\n\nWould you like to enter a new username or password?", MessageBoxButtons.YesNoCancel);
                    if (result != DialogResult.Yes)
                    {
                        // Any non-Yes answer gives false, and Cancel also cancels the worker. The
                        // return still runs the finally block, which releases the worker.
                        if (DialogResult.Cancel == result) workerGetInfo.CancelAsync();
                        return;
                    }
                }

                using (EditCredentialsDialog dlg = new EditCredentialsDialog(_virtualDatabase))
                {
                    if (DialogResult.OK == dlg.ShowDialog(this))
                    {
                        _promptResult = true;
                    }
                    else
                    {
                        // Dismissing the credentials dialog cancels the whole scan, not just this
                        // file.
                        workerGetInfo.CancelAsync();
                    }
                }
            }
            catch(Exception iex)
            {
                Logger.Debug("PromptUserForCredentials Exception: ",iex);
                _promptResult = false;
            }
            finally
            {
                if (_eventWait != null) _eventWait.Set();
            }
        }

        #endregion

        #region Missing Backup Stripes

        /// <summary>
        /// Called on the worker thread. When nothing remains missing it returns what
        /// AddMissingStripedDataSets reported, which is false if no stripes were supplied earlier.
        /// </summary>
        private bool PromptToCompleteSet(DataSetInfoCollection backup)
        {
            bool result = false;
            if (_promptForCompleteDataSets != null)
            {
                // Stripes gathered for an earlier set may complete this one without asking the
                // user again.
                result = backup.AddMissingStripedDataSets(_promptForCompleteDataSets);
            }

            List<int> missing = backup.GetMissingStripeSeqNo();
            if (0 < missing.Count)
            {
                if (_eventWait == null) _eventWait = new EventWaitHandle(false, EventResetMode.AutoReset);
                _eventWait.Reset();
                _promptResult = false;
                PromptUserToCompleteSet(backup, missing);
                _eventWait.WaitOne();
                return _promptResult;
            }

            return result;
        }

        /// <summary>
        /// Runs on the UI thread, re-queuing itself when called from the worker, and always sets
        /// the wait handle in finally.
        /// </summary>
        private void PromptUserToCompleteSet(DataSetInfoCollection backup, List<int> missing)
        {
            _promptResult = false;
            if (InvokeRequired)
            {
                BeginInvoke(new PromptUserToCompleteSetDelegate(PromptUserToCompleteSet), backup, missing);
                return;
            }
            try
            {
                using (MissingStripeDialog dlg = new MissingStripeDialog(_virtualDatabase, backup, missing))
                {
                    if (DialogResult.OK == dlg.ShowDialog(this))
                    {
                        // Accumulates the chosen stripe data sets across prompts so later
                        // incomplete sets can use them.
                        if (_promptForCompleteDataSets == null)
                        {
                            _promptForCompleteDataSets = dlg.OutputDataSets;
                        }
                        else
                        {
                            _promptForCompleteDataSets.AddRange(dlg.OutputDataSets);
                        }
                        _promptResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("PromptUserToCompleteSet Exception: ",ex);
                _promptResult = false;
            }
            finally
            {
                if (_eventWait != null) _eventWait.Set();
            }
        }

        #endregion

        #region Bachground Worker Event Handlers

        /// <summary>
        /// Runs on the UI thread after the worker ends. The wait handle is closed first because no
        /// prompt can be pending anymore.
        /// </summary>
        private void workerGetInfo_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (_eventWait != null)
            {
                _eventWait.Close();
                _eventWait = null;
            }
            // The form may already be closed if the user confirmed exit while the worker was still
            // running.
            if (IsDisposed) return;

            if (e.Cancelled)
            {
                this.DialogResult = DialogResult.Abort;
                Close();
                return;
            }
            else if (e.Result is Exception)
            {
                ApplicationMessageBox.ShowError(this, (Exception)e.Result);
                this.DialogResult = DialogResult.Abort;
                Close();
                return;
            }

            if (_removeSet != null)
            {
                foreach (DataSetInfoCollection db in _removeSet)
                {
                    // Each rejected set gets its own message; a true return stops further
                    // messages.
                    if(ApplicationMessageBox.ShowOkToAllError(this,"The backup of database " + db.Database + " from " + db.Server + " on " + db.StartDate + " is not valid for the current virtual database or is missing one or more striped files and will be excluded."))
                        break;
                }
            }

            // Several distinct databases mean the user must choose one; every backup set of the
            // other databases is queued for removal.
            if (_virtualDatabase != null && 1 < _databases.Count)
            {
                using(DatabasesFromDataSetListDialog dlg = new DatabasesFromDataSetListDialog(_databases.Values))
                {
                    DialogResult result = dlg.ShowDialog(this);
                    if (result == DialogResult.OK)
                    {
                        DataSetInfoCollection dataset = dlg.SelectedDataSetCollection;
                        // Compares server and database names ignoring case, matching the
                        // upper-cased keys used to fill _databases.
                        foreach (DataSetInfoCollection backup in _backupSets)
                        {
                            //  only if the backup is not the one selected do we want to remove it.
                            if (dataset == null || String.Compare(backup.Database, dataset.Database, true) != 0 || String.Compare(backup.Server, dataset.Server, true) != 0)
                                _removeSet.Add(backup);
                        }
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                    else
                    {
                        DialogResult = DialogResult.Abort;
                        Close();
                        return;
                    }
                }
            }

            // Removal happens after the choice so sets rejected earlier and sets from unselected
            // databases are handled together.
            if (_removeSet.Count > 0)
            {
                foreach (DataSetInfoCollection removeSet in _removeSet)
                {
                    _backupSets.Remove(removeSet);
                }
            }

            if (_virtualDatabase != null) _virtualDatabase.AddBackupFileSets(_backupSets);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Closing by the user or by code while the worker runs needs confirmation. Declining keeps
        /// the form open and resets the DialogResult that the Cancel button assigns.
        /// </summary>
        private void GetBackupInfoDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (CloseReason.UserClosing == e.CloseReason || CloseReason.None == e.CloseReason)
            {
                if (workerGetInfo.IsBusy)
                {
                    if (DialogResult.Yes != ApplicationMessageBox.ShowQuestion(this, "Work in progress.  Are you sure you want to exit?", MessageBoxButtons.YesNo))
                    {
                        if (workerGetInfo.IsBusy)
                        {
                            e.Cancel = true;
                            DialogResult = DialogResult.None;
                            return;
                        }
                    }
                    else
                    {
                        // The form still closes; the worker stops at its next cancellation check
                        // and the completion handler sees the disposed form.
                        workerGetInfo.CancelAsync();
                    }
                }

                if (e.CloseReason == CloseReason.UserClosing && _cancelPressed)
                {
                    _cancelPressed = false;
                    DialogResult = DialogResult.Cancel;
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            _cancelPressed = true;
        }

        private void workerGetInfo_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Progress can still arrive after the form has closed.
            if (IsDisposed) return;

            // 0 is the total progress...
            if (0 == e.ProgressPercentage)
            {
                if (e.UserState is string)
                {
                    lblFile.Text = (string)e.UserState;
                    Refresh();
                }
                lblStatus.Text = "Complete";
                return;
            }

            // Example: reporting file 3 of 5 sets the bar to 2 out of 5.
            progress.Value = e.ProgressPercentage -1;
            lblStatus.Text = string.Format("File {0} of {1}",e.ProgressPercentage,_files.Length);
            if (e.UserState is string)
            {
                string file = (string)e.UserState;
                int itemIndex = lvFiles.Items.IndexOfKey(file);

                lblFile.Text = Path.GetFileName(file);
                if (_activeItem != null)
                {
                    // The previous file is marked finished with the check image.
                    _activeItem.ImageIndex = 5;
                }
                _activeItem = null;
                if (itemIndex >= 0)
                {
                    _activeItem = lvFiles.Items[itemIndex];
                    _activeItem.ImageIndex = 0;
                }
                // Restarts the icon animation for the new file.
                _currentStep = 0;
                Refresh();
            }
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            Size szFrame = this.ClientRectangle.Size;
            Size szButtons = buttonPanel.Size;

            // A height other than the default means the dialog is collapsed. Expanding gives the
            // panel everything below the progress bar, for example 352 - 114 - 15 = 223.
            if (_defaultHeight != szFrame.Height)
            {
                szFrame.Height = _defaultHeight;
                szButtons.Height = szFrame.Height - progress.Bottom - progress.Left;
                btnDetails.Text = "Details <<";
                lvFiles.Visible = true;
                this.Size = this.SizeFromClientSize(szFrame);
                buttonPanel.Size = szButtons;
            }
            else
            {
                szButtons.Height = btnDetails.Height + btnDetails.Left * 2;
                szFrame.Height = progress.Bottom + szButtons.Height + progress.Left;
                btnDetails.Text = "Details >>";
                lvFiles.Visible = false;
                // When collapsing, the panel shrinks before the form so the list and buttons do
                // not overflow the smaller frame.
                buttonPanel.Size = szButtons;
                this.Size = this.SizeFromClientSize(szFrame);
            }
        }

        /// <summary>
        /// Fires every 500 ms and advances the active file's icon. Example: step 0 becomes 1 and
        /// shows image 1, and the fourth tick wraps back to image 0.
        /// </summary>
        private void timerWorking_Tick(object sender, EventArgs e)
        {
            if (_activeItem != null)
            {
                _activeItem.ImageIndex = (_currentStep = _currentStep + 1) % STEP_COUNT;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Wires the worker events and enables the animation timer at start. The Cancel button also
        /// serves as the form's CancelButton with result Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.workerGetInfo = new System.ComponentModel.BackgroundWorker();
            this.lblFile = new System.Windows.Forms.Label();
            this.lblReadinglit = new System.Windows.Forms.Label();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnDetails = new System.Windows.Forms.Button();
            this.imageStatus = new System.Windows.Forms.ImageList(this.components);
            this.timerWorking = new System.Windows.Forms.Timer(this.components);
            this.lblSubtitleText = new Console.Controls.ClearTypeLabel();
            this.loading = new Console.Controls.Animation.LoadingCircle();
            this.lvFiles = new Console.Controls.ListViews.SortListView();
            this.colFileName = new System.Windows.Forms.ColumnHeader();
            this.colPath = new System.Windows.Forms.ColumnHeader();
            this.buttonPanel = new Console.Controls.Panels.DialogButtonPanel();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // workerGetInfo
            // 
            this.workerGetInfo.WorkerReportsProgress = true;
            this.workerGetInfo.WorkerSupportsCancellation = true;
            this.workerGetInfo.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerGetInfo_DoWork);
            this.workerGetInfo.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerGetInfo_RunWorkerCompleted);
            this.workerGetInfo.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.workerGetInfo_ProgressChanged);
            // 
            // lblFile
            // 
            this.lblFile.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblFile.AutoSize = true;
            this.lblFile.Location = new System.Drawing.Point(107, 51);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(139, 13);
            this.lblFile.TabIndex = 3;
            this.lblFile.Text = "file currently being scanned";
            // 
            // lblReadinglit
            // 
            this.lblReadinglit.AutoSize = true;
            this.lblReadinglit.Location = new System.Drawing.Point(46, 51);
            this.lblReadinglit.Name = "lblReadinglit";
            this.lblReadinglit.Size = new System.Drawing.Size(54, 13);
            this.lblReadinglit.TabIndex = 2;
            this.lblReadinglit.Text = "Scanning:";
            // 
            // progress
            // 
            this.progress.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.progress.BackColor = System.Drawing.SystemColors.Control;
            this.progress.Location = new System.Drawing.Point(15, 98);
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size(520, 16);
            this.progress.TabIndex = 5;
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(15, 82);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(98, 13);
            this.lblStatus.TabIndex = 4;
            this.lblStatus.Text = "Scanning file 1 of n";
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.SystemColors.Control;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(465, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnDetails
            // 
            this.btnDetails.BackColor = System.Drawing.SystemColors.Control;
            this.btnDetails.Location = new System.Drawing.Point(10, 10);
            this.btnDetails.Name = "btnDetails";
            this.btnDetails.Size = new System.Drawing.Size(75, 23);
            this.btnDetails.TabIndex = 0;
            this.btnDetails.Text = "Details >>";
            this.btnDetails.UseVisualStyleBackColor = true;
            this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
            // 
            // imageStatus
            // 
            this.imageStatus.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageStatus.ImageSize = new System.Drawing.Size(16, 16);
            this.imageStatus.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // timerWorking
            // 
            this.timerWorking.Enabled = true;
            this.timerWorking.Interval = 500;
            this.timerWorking.Tick += new System.EventHandler(this.timerWorking_Tick);
            // 
            // lblSubtitleText
            // 
            this.lblSubtitleText.BackColor = System.Drawing.Color.Transparent;
            this.lblSubtitleText.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblSubtitleText.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblSubtitleText.ForeColor = System.Drawing.Color.FromArgb(0, 51, 153);
            this.lblSubtitleText.Location = new System.Drawing.Point(0, 0);
            this.lblSubtitleText.Name = "lblSubtitleText";
            this.lblSubtitleText.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.lblSubtitleText.Size = new System.Drawing.Size(550, 41);
            this.lblSubtitleText.TabIndex = 0;
            this.lblSubtitleText.Text = "Scanning the selected files for backup information";
            // 
            // loading
            // 
            this.loading.Active = false;
            this.loading.BackColor = System.Drawing.Color.Transparent;
            this.loading.Color = System.Drawing.Color.DarkGray;
            this.loading.InnerCircleRadius = 8;
            this.loading.Location = new System.Drawing.Point(15, 46);
            this.loading.Name = "loading";
            this.loading.NumberSpoke = 24;
            this.loading.OuterCircleRadius = 9;
            this.loading.RotationSpeed = 20;
            this.loading.Size = new System.Drawing.Size(24, 24);
            this.loading.SpokeThickness = 4;
            this.loading.StylePreset = Console.Controls.Animation.LoadingCircle.StylePresets.IE7;
            this.loading.TabIndex = 1;
            // 
            // lvFiles
            // 
            this.lvFiles.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colFileName,
            this.colPath});
            this.lvFiles.FullRowSelect = true;
            this.lvFiles.Location = new System.Drawing.Point(10, 43);
            this.lvFiles.Name = "lvFiles";
            this.lvFiles.Size = new System.Drawing.Size(530, 168);
            this.lvFiles.SmallImageList = this.imageStatus;
            this.lvFiles.TabIndex = 2;
            this.lvFiles.UseCompatibleStateImageBehavior = false;
            this.lvFiles.View = System.Windows.Forms.View.Details;
            // 
            // colFileName
            // 
            this.colFileName.Text = "File";
            this.colFileName.Width = 185;
            // 
            // colPath
            // 
            this.colPath.Text = "Path";
            this.colPath.Width = 306;
            // 
            // buttonPanel
            // 
            this.buttonPanel.BackColor = System.Drawing.SystemColors.Control;
            this.buttonPanel.Controls.Add(this.lvFiles);
            this.buttonPanel.Controls.Add(this.btnDetails);
            this.buttonPanel.Controls.Add(this.btnCancel);
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.buttonPanel.Location = new System.Drawing.Point(0, 129);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(550, 223);
            this.buttonPanel.TabIndex = 6;
            // 
            // GetBackupInfoDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(550, 352);
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.lblSubtitleText);
            this.Controls.Add(this.loading);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblReadinglit);
            this.Controls.Add(this.lblFile);
            this.Controls.Add(this.progress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetBackupInfoDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Scanning Backup Files";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GetBackupInfoDialog_FormClosing);
            this.buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
