/*
 * Lets the user locate the stripe files that are missing from a striped backup and add the data
 * sets they contain to the caller's collection. The constructor fills a list with one row per
 * stripe sequence number. Rows for stripes already present carry their data set in Tag, and rows
 * for missing stripes carry none. Chosen files are read on a BackgroundWorker, which keeps only
 * data sets that belong to the same striped backup and fill a missing number. The completion
 * handler fills the matching rows and enables OK once every row has a data set. Clicking OK
 * appends the newly found sets to the collection passed in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Console.Helpers;
using Console.Properties;

namespace Console.Dialogs
{
    public class MissingStripeDialog : BaseForm
    {
        /// <summary>
        /// Used only for its Windows credentials and as input to file validation.
        /// </summary>
        private Core.BackupInfo.VirtualDatabase _virtualDatabase;
        /// <summary>
        /// Every data set read from every processed file, whether or not it matched a missing
        /// stripe.
        /// </summary>
        private Core.BackupInfo.DataSetInfoCollection _outputDataSets = new Core.BackupInfo.DataSetInfoCollection();
        /// <summary>
        /// The caller's collection, shared by reference. Its first element is the reference for
        /// matching stripes, and OK appends to it.
        /// </summary>
        private Core.BackupInfo.DataSetInfoCollection _backupDataSets;
        /// <summary>
        /// Data sets placed into previously missing rows, in the order they were found; held back
        /// until OK is clicked.
        /// </summary>
        private Core.BackupInfo.DataSetInfoCollection _selectedBackupDataSets = new Core.BackupInfo.DataSetInfoCollection(); 
        /// <summary>
        /// Stripe sequence numbers to look for; a data set is accepted only if its StripeSeqNo is
        /// in this list.
        /// </summary>
        private List<int> _missingSeqNo;

        private IContainer components;
        private Label lblSubtitleText;
        private Button btnCancel;
        private Button btnOK;
        private Console.Controls.ListViews.SortListView lvDataSets;
        private ColumnHeader colSeq;
        private Console.Controls.Panels.ServiceProcessingStatus ctlStatus;
        private ColumnHeader colFilename;
        private GroupBox groupBackupInfo;
        private Label lblDatabase;
        private Label lblDatabaseList;
        private Label lblInstance;
        private Label lblInstanceLit;
        private Label lblDate;
        private Label lblDateLit;
        private Console.Controls.FileNameTextBox fileNameInput;
        private Button btnAdd;
        private Label lblFileLit;
        private BackgroundWorker workerGetBackupInfo;
        private ImageList imgListState;
        private Label lblBackupType;
        private Label lblTypeLit;
        private Console.Controls.ClearTypeLabel label1;
        private Console.Controls.Panels.DialogButtonPanel dialogButtonPanel1;

        /// <summary>
        /// Does not call InitializeComponent, so a dialog built this way has no controls; the
        /// public constructor is the usable one.
        /// </summary>
        private MissingStripeDialog()
        {
        }

        public MissingStripeDialog(Core.BackupInfo.VirtualDatabase vdb, Core.BackupInfo.DataSetInfoCollection backup, List<int> missing)
        {
            ListViewItem item = null;
            InitializeComponent();
            lblDatabase.Text = backup.Database;
            lblInstance.Text = backup.Server;
            lblBackupType.Text = backup.BackupType.ToString();
            lblDate.Text = backup.StartDate.ToString("dddd, MMMM dd, yyyy h:mm:ss tt");

            _virtualDatabase = vdb;
            _backupDataSets = backup;
            _missingSeqNo = missing;

            imgListState.Images.Add("missing", Resources.warning_16);
            imgListState.Images.Add("found", Resources.check);

            foreach (Core.BackupInfo.DataSetInfo ds in backup)
            {
                // The sequence number is used both as the item key and as its text, so the
                // completion handler can find the row with Items.Find.
                item = lvDataSets.Items.Add(ds.StripeSeqNo.ToString(), ds.StripeSeqNo.ToString(), "found");
                item.SubItems.Add(Path.GetFileName(ds.File));
                item.Tag = ds;
            }

            // Missing rows get a null Tag, and that null is how the rest of the dialog tells which
            // stripes are still unfilled.
            foreach (int seqNumber in _missingSeqNo)
            {
                item = lvDataSets.Items.Add(seqNumber.ToString(), seqNumber.ToString(), "missing");
                item.SubItems.Add("missing data set information");
                item.ImageKey = "missing";
                item.ForeColor = System.Drawing.Color.Red;
            }

            // Interleaves missing and found rows by sequence number.
            lvDataSets.Sort(0, SortOrder.Ascending);
            // OK stays off until every row holds a data set; when missing has no entries, it still
            // stays off until a successful run of the worker.
            btnOK.Enabled = false;
        }

        /// <summary>
        /// Returns everything read from processed files, including data sets that matched no
        /// missing stripe.
        /// </summary>
        public Core.BackupInfo.DataSetInfoCollection OutputDataSets
        {
            get { return _outputDataSets; }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Blocks user-initiated closing (or an unspecified reason) while the worker runs, so the
        /// completion handler never touches a closed form; other close reasons proceed.
        /// </summary>
        private void MissingStripeDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (workerGetBackupInfo.IsBusy)
            {
                if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None)
                {
                    e.Cancel = true;
                    ApplicationMessageBox.ShowInfo(this, "Please wait until the backup information has been processed.");
                }
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            ProcessFiles();
        }

        /// <summary>
        /// Shared by the Add button and the file picker's FilenameSelected event. It validates
        /// input, builds the file list, and starts the worker.
        /// </summary>
        void ProcessFiles()
        {
            if (string.IsNullOrEmpty(fileNameInput.txtInput.Text))
            {
                ApplicationMessageBox.ShowError(this, "Filename input is required.");
                fileNameInput.txtInput.Focus();
                return;
            }

            if (_backupDataSets == null)
            {
                ApplicationMessageBox.ShowError(this, "Cannot process the file due to not having the needed parent backup information.");
                return;
            }

            // The worker compares each read set with element 0, so an empty parent collection has
            // to be rejected here.
            if (_backupDataSets.Count <= 0)
            {
                ApplicationMessageBox.ShowError(this, "No parent backup information found.");
                return;
            }

            if (!workerGetBackupInfo.IsBusy)
            {
                try
                {
                    // The input is split on '|', so several selected files become separate
                    // entries.
                    string[] files = fileNameInput.txtInput.Text.Trim().Split('|');
                    List<string> fileList = new List<string>();
                    List<string> lstTemp = null;
                    foreach (string f in files)
                    {
                        // Each entry passes through the drive-mapping call and then GetValidFiles;
                        // a null result adds nothing, and one entry can expand into several files.
                        lstTemp = InputHelper.GetValidFiles(Core.Win32.NativeMethods.GetMappedDriveUncPath(f), _virtualDatabase);
                        if (lstTemp != null)
                        {
                            fileList.AddRange(lstTemp);
                        }
                    }

                    if (fileList.Count <= 0)
                    {
                        ApplicationMessageBox.ShowError(this, "No valid file names found.");
                        fileNameInput.txtInput.Focus();
                        return;
                    }

                    ctlStatus.Visible = true;
                    ctlStatus.BringToFront();
                    // Add and Cancel are disabled for the duration of the run and re-enabled in
                    // RunWorkerCompleted.
                    btnAdd.Enabled = false;
                    btnCancel.Enabled = false;
                    workerGetBackupInfo.RunWorkerAsync(fileList);
                    // Cleared after the worker has started, since the worker received its own
                    // list.
                    fileNameInput.txtInput.Text = string.Empty;

                }
                catch (Exception ex)
                {
                    ApplicationMessageBox.ShowError(this, ex);
                }

            }
            else
            {
                ApplicationMessageBox.ShowInfo(this, "Add is not allowed until the existing backup has been processed.");
            }
        }

        /// <summary>
        /// Runs off the UI thread, so it only reads fields and reports back through e.Result. Each
        /// file is handled in its own try block, so one failing file does not stop the rest.
        /// </summary>
        private void workerGetBackupInfo_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<string> fileList = (List<string>)e.Argument;
                List<string> lstErrors = new List<string>();

                Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable rm = Core.Service.ServiceInterface.Configuration;

                Core.BackupInfo.DataSetInfoCollection tempResult = null;
                Core.BackupInfo.DataSetInfoCollection dataSets = new Core.BackupInfo.DataSetInfoCollection();

                if (rm == null)
                {
                    throw new ApplicationException("Configuration object interface not found!");
                }

                IList<Melretro.SQLsafe.Shared.Service.Backup.BackupSetHeaderWithArchive> backupSets;
                foreach (string file in fileList)
                {
                    try
                    {
                        tempResult = new Core.BackupInfo.DataSetInfoCollection();

                        // The credentials flag is true only when the virtual database has a
                        // Windows user name; one file is sent per call.
                        backupSets = rm.GetBackupSetMetadata(new string[] { file }, false
                                                                             , !string.IsNullOrEmpty(_virtualDatabase.WindowsUsername)
                                                                             , _virtualDatabase.WindowsUsername
                                                                             , _virtualDatabase.WindowsPassword);

                        foreach (Melretro.SQLsafe.Shared.Service.Backup.BackupSetHeaderWithArchive backupSet in backupSets)
                        {
                            tempResult.Add(new Core.BackupInfo.DataSetInfo(backupSet));
                        }

                        if (tempResult.Count == 0)
                        {
                            lstErrors.Add("Data set information not found for file " + file);
                        }

                        // Every set read is recorded in the output before filtering, including
                        // non-matching ones.
                        _outputDataSets.AddRange(tempResult);

                        foreach (Core.BackupInfo.DataSetInfo backupSet in tempResult)
                        {
                            // A set is kept only if it belongs to the same striped backup as the
                            // first parent set and its sequence number is one of the missing ones.
                            if (_backupDataSets[0].IsSameStripeBackup(backupSet) 
                             && _missingSeqNo.Contains(backupSet.StripeSeqNo))
                            {
                                dataSets.Add(backupSet);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Melretro.SQLsafe.Shared.Logger.Debug("GetBackupFileInfo Exception: ", ex);
                        lstErrors.Add(ex.Message + " occurred for file " + file);
                    }
                }

                // Any match wins over errors. For example, if file A fails and file B supplies
                // stripe 3, the result is the match and A's error is only logged. If nothing
                // matched, the first error is reported; if there were no errors either, a generic
                // message is used.
                if (dataSets.Count > 0)
                {
                    e.Result = dataSets;
                }
                else if (lstErrors.Count > 0)
                {
                    foreach (string s in lstErrors)
                    {
                        Melretro.SQLsafe.Shared.Logger.Debug(s);
                    }
                    throw new ApplicationException(lstErrors[0]);
                }
                else
                {
                    throw new ApplicationException(string.Format("File does not contain any of the needed data sets."));
                }

            }
            catch (Exception ex)
            {
                // Failures are returned as the result instead of escaping, so the completion
                // handler can tell them apart from data by type.
                e.Result = ex;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It restores the controls, then fills only rows whose Tag is still
        /// null.
        /// </summary>
        private void workerGetBackupInfo_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ctlStatus.Visible = false;
            btnAdd.Enabled = true;
            btnCancel.Enabled = true;

            if (e.Result is Exception)
            {
                ApplicationMessageBox.ShowError(this, (Exception)e.Result);
            }
            else if (e.Result is Core.BackupInfo.DataSetInfoCollection)
            {
                Core.BackupInfo.DataSetInfoCollection results = (Core.BackupInfo.DataSetInfoCollection)e.Result;
                ListViewItem[] item = null;
                foreach(Core.BackupInfo.DataSetInfo ds in results)
                {
                    item = lvDataSets.Items.Find(ds.StripeSeqNo.ToString(), false);
                    // Rows that already hold a data set are left alone, so a duplicate stripe or a
                    // stripe that was never missing is ignored. The first set found for a number
                    // wins.
                    if (item != null 
                     && item.Length > 0
                     && item[0].Tag == null)
                    {
                        item[0].Tag = ds;
                        _selectedBackupDataSets.Add(ds);
                        item[0].SubItems[colFilename.Index].Text = Path.GetFileName(ds.File);
                        item[0].ImageKey = "found";
                        item[0].ForeColor = lvDataSets.ForeColor;
                    }
                }

                // With missing numbers 2 and 3, a file supplying only 2 leaves row 3 without a
                // Tag, so the method returns here with OK still disabled. A later file supplying 3
                // reaches the line below.
                foreach(ListViewItem i in lvDataSets.Items)
                {
                    if (i.Tag == null)
                    {
                        return;
                    }
                }

                btnOK.Enabled = true;
            }
            else
            {
                ApplicationMessageBox.ShowError(
                    this, "Unknown result of reading data set information.");
            }
        }

        /// <summary>
        /// Appends directly to the caller's collection. The button's DialogResult of OK then closes
        /// the dialog.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            _backupDataSets.AddRange(_selectedBackupDataSets);
        }

        private void fileNameInput_FilenameSelected(object sender)
        {
            ProcessFiles();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It wires the worker's DoWork and RunWorkerCompleted handlers and the
        /// picker's FilenameSelected event, starts OK disabled, and sets the OK and Cancel buttons
        /// as the form's Accept and Cancel buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MissingStripeDialog));
            this.imgListState = new System.Windows.Forms.ImageList(this.components);
            this.groupBackupInfo = new System.Windows.Forms.GroupBox();
            this.lblBackupType = new System.Windows.Forms.Label();
            this.lblTypeLit = new System.Windows.Forms.Label();
            this.btnAdd = new System.Windows.Forms.Button();
            this.lblFileLit = new System.Windows.Forms.Label();
            this.lblDate = new System.Windows.Forms.Label();
            this.lblDateLit = new System.Windows.Forms.Label();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.lblDatabaseList = new System.Windows.Forms.Label();
            this.lblInstance = new System.Windows.Forms.Label();
            this.lblInstanceLit = new System.Windows.Forms.Label();
            this.workerGetBackupInfo = new System.ComponentModel.BackgroundWorker();
            this.lblSubtitleText = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.dialogButtonPanel1 = new Console.Controls.Panels.DialogButtonPanel();
            this.fileNameInput = new Console.Controls.FileNameTextBox();
            this.ctlStatus = new Console.Controls.Panels.ServiceProcessingStatus();
            this.lvDataSets = new Console.Controls.ListViews.SortListView();
            this.colSeq = new System.Windows.Forms.ColumnHeader();
            this.colFilename = new System.Windows.Forms.ColumnHeader();
            this.label1 = new Console.Controls.ClearTypeLabel();
            this.groupBackupInfo.SuspendLayout();
            this.dialogButtonPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imgListState
            // 
            this.imgListState.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgListState.ImageSize = new System.Drawing.Size(16, 16);
            this.imgListState.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // groupBackupInfo
            // 
            this.groupBackupInfo.Controls.Add(this.lblBackupType);
            this.groupBackupInfo.Controls.Add(this.lblTypeLit);
            this.groupBackupInfo.Controls.Add(this.btnAdd);
            this.groupBackupInfo.Controls.Add(this.lblFileLit);
            this.groupBackupInfo.Controls.Add(this.fileNameInput);
            this.groupBackupInfo.Controls.Add(this.lblDate);
            this.groupBackupInfo.Controls.Add(this.lblDateLit);
            this.groupBackupInfo.Controls.Add(this.lblDatabase);
            this.groupBackupInfo.Controls.Add(this.lblDatabaseList);
            this.groupBackupInfo.Controls.Add(this.lblInstance);
            this.groupBackupInfo.Controls.Add(this.lblInstanceLit);
            this.groupBackupInfo.Controls.Add(this.ctlStatus);
            this.groupBackupInfo.Controls.Add(this.lvDataSets);
            this.groupBackupInfo.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBackupInfo.ForeColor = System.Drawing.Color.FromArgb(0, 110, 18);
            this.groupBackupInfo.Location = new System.Drawing.Point(10, 85);
            this.groupBackupInfo.Name = "groupBackupInfo";
            this.groupBackupInfo.Size = new System.Drawing.Size(620, 306);
            this.groupBackupInfo.TabIndex = 2;
            this.groupBackupInfo.TabStop = false;
            this.groupBackupInfo.Text = "Striped Backup Information";
            // 
            // lblBackupType
            // 
            this.lblBackupType.AutoSize = true;
            this.lblBackupType.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblBackupType.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblBackupType.Location = new System.Drawing.Point(85, 64);
            this.lblBackupType.Name = "lblBackupType";
            this.lblBackupType.Size = new System.Drawing.Size(68, 13);
            this.lblBackupType.TabIndex = 5;
            this.lblBackupType.Text = "Backup Type";
            // 
            // lblTypeLit
            // 
            this.lblTypeLit.AutoSize = true;
            this.lblTypeLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTypeLit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblTypeLit.Location = new System.Drawing.Point(10, 64);
            this.lblTypeLit.Name = "lblTypeLit";
            this.lblTypeLit.Size = new System.Drawing.Size(38, 13);
            this.lblTypeLit.TabIndex = 4;
            this.lblTypeLit.Text = "Type:";
            // 
            // btnAdd
            // 
            this.btnAdd.BackColor = System.Drawing.SystemColors.Control;
            this.btnAdd.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAdd.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnAdd.Image = Resources.downarrow_16;
            this.btnAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAdd.Location = new System.Drawing.Point(477, 103);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 10;
            this.btnAdd.Text = "Add";
            this.btnAdd.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAdd.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // lblFileLit
            // 
            this.lblFileLit.AutoSize = true;
            this.lblFileLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFileLit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblFileLit.Location = new System.Drawing.Point(11, 106);
            this.lblFileLit.Name = "lblFileLit";
            this.lblFileLit.Size = new System.Drawing.Size(29, 13);
            this.lblFileLit.TabIndex = 8;
            this.lblFileLit.Text = "File:";
            // 
            // lblDate
            // 
            this.lblDate.AutoSize = true;
            this.lblDate.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblDate.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblDate.Location = new System.Drawing.Point(85, 85);
            this.lblDate.Name = "lblDate";
            this.lblDate.Size = new System.Drawing.Size(128, 13);
            this.lblDate.TabIndex = 7;
            this.lblDate.Text = "00/00/0000 12:00:00 AM";
            // 
            // lblDateLit
            // 
            this.lblDateLit.AutoSize = true;
            this.lblDateLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDateLit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblDateLit.Location = new System.Drawing.Point(11, 85);
            this.lblDateLit.Name = "lblDateLit";
            this.lblDateLit.Size = new System.Drawing.Size(37, 13);
            this.lblDateLit.TabIndex = 6;
            this.lblDateLit.Text = "Date:";
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblDatabase.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblDatabase.Location = new System.Drawing.Point(85, 43);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(53, 13);
            this.lblDatabase.TabIndex = 3;
            this.lblDatabase.Text = "Database";
            // 
            // lblDatabaseList
            // 
            this.lblDatabaseList.AutoSize = true;
            this.lblDatabaseList.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDatabaseList.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblDatabaseList.Location = new System.Drawing.Point(10, 43);
            this.lblDatabaseList.Name = "lblDatabaseList";
            this.lblDatabaseList.Size = new System.Drawing.Size(64, 13);
            this.lblDatabaseList.TabIndex = 2;
            this.lblDatabaseList.Text = "Database:";
            // 
            // lblInstance
            // 
            this.lblInstance.AutoSize = true;
            this.lblInstance.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.lblInstance.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblInstance.Location = new System.Drawing.Point(85, 22);
            this.lblInstance.Name = "lblInstance";
            this.lblInstance.Size = new System.Drawing.Size(49, 13);
            this.lblInstance.TabIndex = 1;
            this.lblInstance.Text = "Instance";
            // 
            // lblInstanceLit
            // 
            this.lblInstanceLit.AutoSize = true;
            this.lblInstanceLit.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInstanceLit.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblInstanceLit.Location = new System.Drawing.Point(10, 22);
            this.lblInstanceLit.Name = "lblInstanceLit";
            this.lblInstanceLit.Size = new System.Drawing.Size(60, 13);
            this.lblInstanceLit.TabIndex = 0;
            this.lblInstanceLit.Text = "Instance:";
            // 
            // workerGetBackupInfo
            // 
            this.workerGetBackupInfo.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerGetBackupInfo_DoWork);
            this.workerGetBackupInfo.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerGetBackupInfo_RunWorkerCompleted);
            // 
            // lblSubtitleText
            // 
            this.lblSubtitleText.BackColor = System.Drawing.Color.Transparent;
            this.lblSubtitleText.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblSubtitleText.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSubtitleText.Location = new System.Drawing.Point(0, 41);
            this.lblSubtitleText.Name = "lblSubtitleText";
            this.lblSubtitleText.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.lblSubtitleText.Size = new System.Drawing.Size(640, 37);
            this.lblSubtitleText.TabIndex = 1;
            this.lblSubtitleText.Text = resources.GetString("lblSubtitleText.Text");
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(475, 10);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(555, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // dialogButtonPanel1
            // 
            this.dialogButtonPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.dialogButtonPanel1.Controls.Add(this.btnOK);
            this.dialogButtonPanel1.Controls.Add(this.btnCancel);
            this.dialogButtonPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dialogButtonPanel1.Location = new System.Drawing.Point(0, 401);
            this.dialogButtonPanel1.Name = "dialogButtonPanel1";
            this.dialogButtonPanel1.Size = new System.Drawing.Size(640, 43);
            this.dialogButtonPanel1.TabIndex = 3;
            // 
            // fileNameInput
            // 
            this.fileNameInput.BackColor = System.Drawing.Color.Transparent;
            this.fileNameInput.Filter = "All files (*.*)|*.*|Backup Archives (*.bak; *.safe)|*.bak;*safe|Native Backup Archives (*.bak)|*.bak|SQLsafe Backup Archives (*.safe)|*.safe";
            this.fileNameInput.FilterIndex = 2;
            this.fileNameInput.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fileNameInput.ForeColor = System.Drawing.SystemColors.ControlText;
            this.fileNameInput.Location = new System.Drawing.Point(88, 103);
            this.fileNameInput.MultiFileSelect = true;
            this.fileNameInput.Multiline = false;
            this.fileNameInput.Name = "fileNameInput";
            this.fileNameInput.Size = new System.Drawing.Size(383, 23);
            this.fileNameInput.TabIndex = 9;
            this.fileNameInput.FilenameSelected += new Console.Controls.FileNameTextBox.FilenameSelectedEventHandler(this.fileNameInput_FilenameSelected);
            // 
            // ctlStatus
            // 
            this.ctlStatus.BackColor = System.Drawing.Color.White;
            this.ctlStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ctlStatus.Location = new System.Drawing.Point(186, 180);
            this.ctlStatus.Name = "ctlStatus";
            this.ctlStatus.Padding = new System.Windows.Forms.Padding(10);
            this.ctlStatus.Size = new System.Drawing.Size(249, 79);
            this.ctlStatus.Status = "Loading Backup Info...";
            this.ctlStatus.TabIndex = 12;
            this.ctlStatus.Visible = false;
            // 
            // lvDataSets
            // 
            this.lvDataSets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colSeq,
            this.colFilename});
            this.lvDataSets.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lvDataSets.FullRowSelect = true;
            this.lvDataSets.HideSelection = false;
            this.lvDataSets.Location = new System.Drawing.Point(10, 132);
            this.lvDataSets.MultiSelect = false;
            this.lvDataSets.Name = "lvDataSets";
            this.lvDataSets.Size = new System.Drawing.Size(600, 163);
            this.lvDataSets.SmallImageList = this.imgListState;
            this.lvDataSets.TabIndex = 11;
            this.lvDataSets.UseCompatibleStateImageBehavior = false;
            this.lvDataSets.View = System.Windows.Forms.View.Details;
            // 
            // colSeq
            // 
            this.colSeq.Text = "Seq Number";
            this.colSeq.Width = 84;
            // 
            // colFilename
            // 
            this.colFilename.Text = "Filename";
            this.colFilename.Width = 482;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.FromArgb(0, 51, 153);
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.label1.Size = new System.Drawing.Size(640, 41);
            this.label1.TabIndex = 0;
            this.label1.Text = "Locate missing stripe backup files";
            // 
            // MissingStripeDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(640, 444);
            this.Controls.Add(this.dialogButtonPanel1);
            this.Controls.Add(this.lblSubtitleText);
            this.Controls.Add(this.groupBackupInfo);
            this.Controls.Add(this.label1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MissingStripeDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Locate Backup Files";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MissingStripeDialog_FormClosing);
            this.groupBackupInfo.ResumeLayout(false);
            this.groupBackupInfo.PerformLayout();
            this.dialogButtonPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
