/*
 * Runs one action (create, remove, update or reattach) against each virtual database in a queue,
 * one at a time, on a BackgroundWorker, and shows progress in a modal dialog. The constructor
 * fills the queue and the details list, then calls Pop. Pop updates the labels and starts the
 * worker on the next database. The completion handler calls Pop again until the queue is empty or
 * a run fails. Each action method returns null on success or an Exception object instead of
 * throwing, and the first such object closes the dialog with Cancel. When a file access error
 * needs new credentials, the worker thread blocks on an EventWaitHandle while the UI thread shows
 * the prompts and then signals it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Console.Controls;
using Console.Controls.Animation;
using Console.Controls.ListViews;
using Console.Controls.Panels;
using Core.BackupInfo;
using Core.Exceptions;
using Core.Service;
using Core.SQL;
using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
	public class VirtualDatabaseActionDialog : BaseForm
	{
		/// <summary>
		/// Lets PromptUserForCredentials re-invoke itself on the UI thread through BeginInvoke.
		/// </summary>
		private delegate void PromptUserForCredentialsDelegate(Exception ex, VirtualDatabase vdb);

		public delegate void VirtualDatabaseCreatedEventHandler(object sender, Guid key);

		/// <summary>
		/// Static, so a subscriber hears creations from every dialog instance; it is raised from
		/// CreateVirtualDatabase on the worker thread, not the UI thread.
		/// </summary>
		public static event VirtualDatabaseCreatedEventHandler VirtualDatabaseCreated;

		/// <summary>
		/// Databases not yet started; Pop dequeues one per worker run.
		/// </summary>
		private Queue<VirtualDatabase> _vdbQueue;

		private int _total;

		/// <summary>
		/// One-based number of the database being processed, advanced in the completion handler;
		/// with three databases the second shows "2 of 3" and a progress value of 1.
		/// </summary>
		private int _current = 1;

		/// <summary>
		/// List row of the database in progress, or null when Pop's Find finds no row with its key.
		/// </summary>
		private ListViewItem _activeItem;

		private VirtualDatabaseAction _action;

		/// <summary>
		/// Number of animation frames, image indices 0 to 3; index 4 is the pending icon and 5 the
		/// check mark.
		/// </summary>
		private static readonly int STEP_COUNT = 4;

		private int _currentStep;

		/// <summary>
		/// Full designer client height, captured before the constructor collapses the form;
		/// btnDetails_Click compares against it to tell expanded from collapsed.
		/// </summary>
		private int _defaultHeight;

		/// <summary>
		/// Handshake between the worker and the UI thread during a credential prompt; it is created
		/// lazily and closed after every worker run.
		/// </summary>
		private EventWaitHandle _eventWait;

		/// <summary>
		/// Written on the UI thread by the prompt and read by the worker after the wait handle is
		/// signalled.
		/// </summary>
		private bool _promptResult;

		private VirtualDatabaseActionOptions _vdbOptions;

		/// <summary>
		/// Result of the last finished run: null on success or cancellation, an Exception on
		/// failure.
		/// </summary>
		public object ActionResult;

		private System.ComponentModel.IContainer components;

		private System.ComponentModel.BackgroundWorker workerAction;

		private ProgressBar progress;

		private LoadingCircle loading;

		private ClearTypeLabel lblTitleText;

		private Label lblSubtitleText;

		private Label lblStatus;

		private Button btnCancel;

		private Button btnDetails;

		private SortListView lvDatabases;

		private ColumnHeader colInstance;

		private ImageList imageStatus;

		private ColumnHeader colDatabase;

		private System.Windows.Forms.Timer timerWorking;

		private ColumnHeader ColStatus;

		private Label lblInstanceLit;

		private Label lblInstance;

		private Label lblDatabaseLit;

		private Label lblDatabase;

		private GroupBox groupAction;

		private Label lblDatabaseStatus;

		private Label lblStatusLit;

		private DialogButtonPanel buttonPanel;

		private VirtualDatabaseActionDialog()
		{
		}

		public VirtualDatabaseActionDialog(VirtualDatabaseAction action, VirtualDatabase vdb)
			: this(action, new VirtualDatabaseCollection(vdb), null)
		{
		}

		public VirtualDatabaseActionDialog(VirtualDatabaseAction action, VirtualDatabase vdb, VirtualDatabaseActionOptions vdbOptions)
			: this(action, new VirtualDatabaseCollection(vdb), vdbOptions)
		{
		}

		public VirtualDatabaseActionDialog(VirtualDatabaseAction action, VirtualDatabaseCollection vdbs)
			: this(action, vdbs, null)
		{
		}

		public VirtualDatabaseActionDialog(VirtualDatabaseAction action, VirtualDatabaseCollection vdbs, VirtualDatabaseActionOptions vdbOptions)
		{
			_vdbOptions = vdbOptions;
			// The queue has its own ordering, so dequeuing leaves the caller's collection
			// unchanged.
			_vdbQueue = new Queue<VirtualDatabase>(vdbs);
			_total = vdbs.Count;
			_action = action;
			InitializeComponent();
			// For example, Create gives the title "Create virtual database".
			Text = Enum.GetName(typeof(VirtualDatabaseAction), action) + " virtual database";
			lblTitleText.Text = Text;
			// Read after InitializeComponent, so this is the designer's 481-pixel expanded height.
			_defaultHeight = ClientRectangle.Size.Height;
			// Collapsed panel height is the button height plus twice its left margin: 23 + 10 * 2
			// = 43. The client height then becomes progress.Bottom 220 + 43 + 15 = 278.
			buttonPanel.Height = btnDetails.Height + btnDetails.Left * 2;
			Size clientSize = ClientRectangle.Size;
			clientSize.Height = progress.Bottom + buttonPanel.Height + progress.Left;
			lvDatabases.Visible = false;
			Size = SizeFromClientSize(clientSize);
			// The order of these images fixes the indices that Pop and timerWorking_Tick use.
			imageStatus.Images.Add(Console.Properties.Resources._16_ScanStep1);
			imageStatus.Images.Add(Console.Properties.Resources._16_ScanStep2);
			imageStatus.Images.Add(Console.Properties.Resources._16_ScanStep3);
			imageStatus.Images.Add(Console.Properties.Resources._16_ScanStep4);
			imageStatus.Images.Add(Console.Properties.Resources._16_ScanStepPending);
			imageStatus.Images.Add(Console.Properties.Resources.check);
			foreach (VirtualDatabase vdb in vdbs)
			{
				// The "[instance].[name]" key is what Pop searches for, and image 4 marks the row
				// as pending.
				ListViewItem listViewItem = lvDatabases.Items.Add(string.Format("[{0}].[{1}]", vdb.SqlInstance, vdb.Name), vdb.SqlInstance, 4);
				listViewItem.SubItems.Add(vdb.Name);
				listViewItem.SubItems.Add("Pending " + Enum.GetName(typeof(VirtualDatabaseAction), _action));
				listViewItem.Tag = vdb;
			}
			// The first database starts here, before the dialog is shown; an empty collection
			// starts nothing.
			Pop();
		}

		/// <summary>
		/// Returns true only when it started the worker on another database.
		/// </summary>
		private bool Pop()
		{
			if (_vdbQueue.Count > 0)
			{
				VirtualDatabase virtualDatabase = _vdbQueue.Peek();
				progress.Maximum = _total;
				progress.Minimum = 0;
				progress.Value = _current - 1;
				lblStatus.Text = $"Processing virtual database {_current} of {_total}";
				groupAction.Text = Enum.GetName(typeof(VirtualDatabaseAction), _action);
				lblInstance.Text = virtualDatabase.SqlInstance;
				lblDatabase.Text = virtualDatabase.Name;
				lblDatabaseStatus.Text = "Pending " + Enum.GetName(typeof(VirtualDatabaseAction), _action);
				// The previous row is marked complete only when the next database begins.
				if (_activeItem != null)
				{
					_activeItem.ImageIndex = 5;
					_activeItem.SubItems[ColStatus.Index].Text = "Complete";
				}
				_activeItem = null;
				// Searches item keys only; with duplicate keys the first match becomes active.
				ListViewItem[] array = lvDatabases.Items.Find($"[{virtualDatabase.SqlInstance}].[{virtualDatabase.Name}]", false);
				if (array != null && array.Length > 0)
				{
					_activeItem = array[0];
				}
				_currentStep = 0;
				// Pop is called only from the constructor and the completion handler, when the
				// worker is idle, so RunWorkerAsync does not meet a busy worker.
				workerAction.RunWorkerAsync(_vdbQueue.Dequeue());
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs on a pool thread. The result is null on success or an Exception, which the
		/// completion handler checks.
		/// </summary>
		private void workerAction_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			if (e.Argument is VirtualDatabase)
			{
				VirtualDatabase vdb = (VirtualDatabase)e.Argument;
				switch (_action)
				{
				case VirtualDatabaseAction.Create:
					e.Result = CreateVirtualDatabase(vdb);
					break;
				case VirtualDatabaseAction.Remove:
					e.Result = RemoveVirtualDatabase(vdb);
					break;
				case VirtualDatabaseAction.Update:
					e.Result = UpdateVirtualDatabase(vdb);
					break;
				case VirtualDatabaseAction.Reattach:
					e.Result = ReattachVirtualDatabase(vdb);
					break;
				default:
					e.Result = new Exception("Not a valid action!");
					break;
				}
			}
			// When cancellation was requested, Cancelled is set and the completion handler ignores
			// any result.
			e.Cancel = workerAction.CancellationPending;
		}

		private object UpdateVirtualDatabase(VirtualDatabase vdb)
		{
			try
			{
				CheckCancelPending();
				workerAction.ReportProgress(0, "Testing service connection... ");
				if (!ServiceHelper.IsConnected())
				{
					return new ApplicationException("Could not connect to the SQLvdb Service.  Verify the service is running prior to continuing.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Verifying permissions...");
				if (!SQLHelper.AllowDatabaseCreation(vdb.SqlInstance))
				{
					return new ApplicationException("Your permissions do not allow the update of a virtual database on '" + vdb.SqlInstance + "'.");
				}
				// The file sets are kept so they can be restored on the vdb if removal or
				// re-creation fails.
				BackupFileSetCollection fileSets = vdb.FileSets;
				vdb.RemoveUnusedBackups();
				CheckCancelPending();
				workerAction.ReportProgress(0, "Updating virtual database...");
				// Update is a remove followed by a create; if Remove fails, Create is never
				// attempted because of short-circuit evaluation.
				if (!vdb.Remove(_vdbOptions) || !vdb.Create(true))
				{
					vdb.FileSets = fileSets;
					return new ApplicationException("Could not update the virtual database!");
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("UpdateVirtualDatabase() Exception: ", ex);
				return ex;
			}
			return null;
		}

		/// <summary>
		/// Same service and permission checks as removal, then a single Reattach call.
		/// </summary>
		private object ReattachVirtualDatabase(VirtualDatabase vdb)
		{
			try
			{
				CheckCancelPending();
				workerAction.ReportProgress(0, "Testing service connection... ");
				if (!ServiceHelper.IsConnected())
				{
					return new ApplicationException("Could not connect to the SQLvdb Service.  Verify the service is running prior to continuing.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Verifying permissions...");
				if (!SQLHelper.AllowDatabaseCreation(vdb.SqlInstance))
				{
					return new ApplicationException("Your permissions do not allow the reattach of a virtual database on '" + vdb.SqlInstance + "'.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Reattaching virtual database...");
				if (!vdb.Reattach())
				{
					return new ApplicationException("Could not reattach the virtual database!");
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("ReattachVirtualDatabase() Exception: ", ex);
				return ex;
			}
			return null;
		}

		/// <summary>
		/// Checks cancellation before each step, so a cancel request stops it between steps but not
		/// during Remove itself.
		/// </summary>
		private object RemoveVirtualDatabase(VirtualDatabase vdb)
		{
			try
			{
				CheckCancelPending();
				workerAction.ReportProgress(0, "Testing service connection... ");
				if (!ServiceHelper.IsConnected())
				{
					return new ApplicationException("Could not connect to the SQLvdb Service.  Verify the service is running prior to continuing.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Verifying permissions...");
				if (!SQLHelper.AllowDatabaseCreation(vdb.SqlInstance))
				{
					return new ApplicationException("Your permissions do not allow the removal of a virtual database on '" + vdb.SqlInstance + "'.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Removing virtual database...");
				if (!vdb.Remove(_vdbOptions))
				{
					return new ApplicationException("Could not remove the database!");
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("RemoveVirtualDatabase() Exception: ", ex);
				return ex;
			}
			return null;
		}

		private object CreateVirtualDatabase(VirtualDatabase vdb)
		{
			try
			{
				CheckCancelPending();
				workerAction.ReportProgress(0, "Testing service connection... ");
				if (!ServiceHelper.IsConnected())
				{
					return new ApplicationException("Could not connect to the SQLvdb Service.  Verify the service is running prior to continuing.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Verifying instance...");
				// Only creation checks the name first, so an existing database fails before any
				// file sets are touched.
				if (SQLHelper.DatabaseExists(vdb.SqlInstance, vdb.Name))
				{
					return new ApplicationException("The database name '" + vdb.Name + "' is already in use.");
				}
				CheckCancelPending();
				workerAction.ReportProgress(0, "Verifying permissions...");
				if (!SQLHelper.AllowDatabaseCreation(vdb.SqlInstance))
				{
					return new ApplicationException("Your permissions do not allow the creation of a virtual database on '" + vdb.SqlInstance + "'.");
				}
				BackupFileSetCollection fileSets = vdb.FileSets;
				vdb.RemoveUnusedBackups();
				CheckCancelPending();
				workerAction.ReportProgress(0, "Creating virtual database...");
				bool flag = false;
				// Retries Create as long as the user supplies new credentials after a file access
				// error. A declined prompt rethrows, and the outer catch returns that exception.
				do
				{
					try
					{
						flag = false;
						if (!vdb.Create(true))
						{
							vdb.FileSets = fileSets;
							return new ApplicationException("Could not create the virtual database!");
						}
					}
					catch (FileReadWriteAccessException exParm)
					{
						flag = PromptForCredentials(exParm, vdb);
						if (!flag)
						{
							throw exParm;
						}
					}
				}
				while (flag);
				if (VirtualDatabaseCreated != null)
				{
					VirtualDatabaseCreated(this, vdb.Key);
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("CreateVirtualDatabase() Exception: ", ex);
				return ex;
			}
			return null;
		}

		/// <summary>
		/// The thrown exception is caught by the action's own catch and returned, but DoWork then
		/// reports cancellation, so the message is never shown.
		/// </summary>
		private void CheckCancelPending()
		{
			if (workerAction.CancellationPending)
			{
				throw new Exception("The processed has been canceled.");
			}
		}

		/// <summary>
		/// Runs on the UI thread; only the status text is used, as every report passes 0 percent.
		/// </summary>
		private void workerAction_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			if (e.UserState is string && _activeItem != null)
			{
				_activeItem.SubItems[ColStatus.Index].Text = (string)e.UserState;
				lblDatabaseStatus.Text = (string)e.UserState;
			}
		}

		/// <summary>
		/// Called on the worker thread and blocks it until the UI thread signals the handle. Reset
		/// clears any signal left from an earlier prompt.
		/// </summary>
		private bool PromptForCredentials(Exception exParm, VirtualDatabase vdb)
		{
			if (_eventWait == null)
			{
				_eventWait = new EventWaitHandle(false, EventResetMode.AutoReset);
			}
			_eventWait.Reset();
			_promptResult = false;
			PromptUserForCredentials(exParm, vdb);
			_eventWait.WaitOne();
			return _promptResult;
		}

		private void PromptUserForCredentials(Exception exParm, VirtualDatabase vdb)
		{
			_promptResult = false;
			// The worker's call posts itself to the UI thread and returns at once, before the try,
			// so only the UI-thread call reaches the finally that signals the handle.
			if (InvokeRequired)
			{
				BeginInvoke(new PromptUserForCredentialsDelegate(PromptUserForCredentials), exParm, vdb);
				return;
			}
			try
			{
				// If a username and password are both already set, the user is asked first, and No
				// leaves the result false. If either is blank, the credentials dialog opens
				// directly.
				if (!string.IsNullOrEmpty(vdb.WindowsPassword.Trim()) && !string.IsNullOrEmpty(vdb.WindowsUsername.Trim()) && DialogResult.Yes != ApplicationMessageBox.ShowQuestion(this, string.Format("{0}\n\nWould you like to enter a new username or password?", exParm.Message), MessageBoxButtons.YesNo))
				{
					return;
				}
				using (EditCredentialsDialog editCredentialsDialog = new EditCredentialsDialog(vdb))
				{
					if (DialogResult.OK == editCredentialsDialog.ShowDialog(this))
					{
						_promptResult = true;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("PromptUserForCredentials Exception: ", ex);
				_promptResult = false;
			}
			finally
			{
				// The handle is signalled on every path, including declines and exceptions, so the
				// blocked worker always resumes.
				if (_eventWait != null)
				{
					_eventWait.Set();
				}
			}
		}

		private void workerAction_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			// The handle is closed after each run, and the next prompt creates a new one.
			if (_eventWait != null)
			{
				_eventWait.Close();
				_eventWait = null;
			}
			// The form may already be disposed if it closed while the worker was still running.
			if (!IsDisposed)
			{
				_current++;
				ActionResult = e.Cancelled ? null : e.Result;
				if (ActionResult is Exception)
				{
					ApplicationMessageBox.ShowError(this, ((Exception)ActionResult).Message);
					DialogResult = DialogResult.Cancel;
				}
				else
				{
					// Starting the next database returns early, keeping the dialog open; OK is set
					// only after the last one.
					if (!e.Cancelled && Pop())
					{
						return;
					}
					DialogResult = DialogResult.OK;
				}
				Close();
			}
		}

		private void VirtualDatabaseActionDialog_VisibleChanged(object sender, EventArgs e)
		{
			loading.Active = Visible;
		}

		private void VirtualDatabaseActionDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Only user closes, or closes with no stated reason, ask for confirmation while the
			// worker is busy.
			if ((CloseReason.UserClosing == e.CloseReason || CloseReason.None == e.CloseReason) && workerAction.IsBusy)
			{
				if (DialogResult.Yes != ApplicationMessageBox.ShowQuestion(this, Enum.GetName(typeof(VirtualDatabaseAction), _action) + " in progress.  Are you sure you want to exit?", MessageBoxButtons.YesNo))
				{
					// The worker may have finished while the question was open, in which case the
					// close goes ahead.
					if (workerAction.IsBusy)
					{
						e.Cancel = true;
						// Cancel is the form's CancelButton and sets DialogResult, so this resets
						// it to keep the form open.
						DialogResult = DialogResult.None;
					}
				}
				else
				{
					// This only requests cancellation; the worker stops at its next
					// CheckCancelPending while the form closes.
					workerAction.CancelAsync();
				}
			}
		}

		private void timerWorking_Tick(object sender, EventArgs e)
		{
			if (_activeItem != null)
			{
				// Cycles the row icon through frames 0 to 3 every 500 ms, for example 3 becomes (3
				// + 1) % 4 = 0.
				_activeItem.ImageIndex = (_currentStep = (_currentStep + 1) % STEP_COUNT);
			}
		}

		private void btnDetails_Click(object sender, EventArgs e)
		{
			Size clientSize = ClientRectangle.Size;
			Size size = buttonPanel.Size;
			// When collapsed, the form expands back to 481, and the panel takes the remaining
			// height, 481 - 220 - 15 = 246, so the list shows.
			if (_defaultHeight != clientSize.Height)
			{
				clientSize.Height = _defaultHeight;
				size.Height = clientSize.Height - progress.Bottom - progress.Left;
				btnDetails.Text = "Details <<";
				lvDatabases.Visible = true;
				Size = SizeFromClientSize(clientSize);
				buttonPanel.Size = size;
			}
			else
			{
				size.Height = btnDetails.Height + btnDetails.Left * 2;
				clientSize.Height = progress.Bottom + size.Height + progress.Left;
				btnDetails.Text = "Details >>";
				lvDatabases.Visible = false;
				buttonPanel.Size = size;
				Size = SizeFromClientSize(clientSize);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Wires the worker's events and starts the 500 ms animation timer enabled from the start.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			workerAction = new System.ComponentModel.BackgroundWorker();
			progress = new ProgressBar();
			lblStatus = new Label();
			imageStatus = new ImageList(components);
			timerWorking = new System.Windows.Forms.Timer(components);
			lblInstanceLit = new Label();
			lblInstance = new Label();
			lblDatabaseLit = new Label();
			lblDatabase = new Label();
			groupAction = new GroupBox();
			lblDatabaseStatus = new Label();
			lblStatusLit = new Label();
			lblTitleText = new ClearTypeLabel();
			lblSubtitleText = new Label();
			btnCancel = new Button();
			buttonPanel = new DialogButtonPanel();
			btnDetails = new Button();
			lvDatabases = new SortListView();
			colInstance = new ColumnHeader();
			colDatabase = new ColumnHeader();
			ColStatus = new ColumnHeader();
			loading = new LoadingCircle();
			groupAction.SuspendLayout();
			buttonPanel.SuspendLayout();
			SuspendLayout();
			workerAction.WorkerReportsProgress = true;
			workerAction.WorkerSupportsCancellation = true;
			workerAction.DoWork += workerAction_DoWork;
			workerAction.RunWorkerCompleted += workerAction_RunWorkerCompleted;
			workerAction.ProgressChanged += workerAction_ProgressChanged;
			progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			progress.BackColor = SystemColors.Control;
			progress.Location = new Point(15, 204);
			progress.Name = "progress";
			progress.Size = new Size(610, 16);
			progress.TabIndex = 4;
			lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lblStatus.AutoSize = true;
			lblStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblStatus.Location = new Point(15, 183);
			lblStatus.Name = "lblStatus";
			lblStatus.Size = new Size(113, 13);
			lblStatus.TabIndex = 3;
			lblStatus.Text = "Virtual database 1 of n";
			imageStatus.ColorDepth = ColorDepth.Depth32Bit;
			imageStatus.ImageSize = new Size(16, 16);
			imageStatus.TransparentColor = Color.Transparent;
			timerWorking.Enabled = true;
			timerWorking.Interval = 500;
			timerWorking.Tick += timerWorking_Tick;
			lblInstanceLit.AutoSize = true;
			lblInstanceLit.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
			lblInstanceLit.ForeColor = SystemColors.ControlText;
			lblInstanceLit.Location = new Point(44, 22);
			lblInstanceLit.Name = "lblInstanceLit";
			lblInstanceLit.Size = new Size(60, 13);
			lblInstanceLit.TabIndex = 1;
			lblInstanceLit.Text = "Instance:";
			lblInstance.AutoSize = true;
			lblInstance.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblInstance.ForeColor = SystemColors.ControlText;
			lblInstance.Location = new Point(117, 22);
			lblInstance.Name = "lblInstance";
			lblInstance.Size = new Size(23, 13);
			lblInstance.TabIndex = 2;
			lblInstance.Text = "n/a";
			lblDatabaseLit.AutoSize = true;
			lblDatabaseLit.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
			lblDatabaseLit.ForeColor = SystemColors.ControlText;
			lblDatabaseLit.Location = new Point(44, 43);
			lblDatabaseLit.Name = "lblDatabaseLit";
			lblDatabaseLit.Size = new Size(64, 13);
			lblDatabaseLit.TabIndex = 3;
			lblDatabaseLit.Text = "Database:";
			lblDatabase.AutoSize = true;
			lblDatabase.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblDatabase.ForeColor = SystemColors.ControlText;
			lblDatabase.Location = new Point(117, 43);
			lblDatabase.Name = "lblDatabase";
			lblDatabase.Size = new Size(23, 13);
			lblDatabase.TabIndex = 4;
			lblDatabase.Text = "n/a";
			groupAction.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			groupAction.Controls.Add(lblDatabaseStatus);
			groupAction.Controls.Add(lblStatusLit);
			groupAction.Controls.Add(loading);
			groupAction.Controls.Add(lblDatabaseLit);
			groupAction.Controls.Add(lblDatabase);
			groupAction.Controls.Add(lblInstanceLit);
			groupAction.Controls.Add(lblInstance);
			groupAction.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
			groupAction.ForeColor = Color.FromArgb(0, 110, 18);
			groupAction.Location = new Point(15, 76);
			groupAction.Name = "groupAction";
			groupAction.Size = new Size(610, 92);
			groupAction.TabIndex = 2;
			groupAction.TabStop = false;
			groupAction.Text = "Action";
			lblDatabaseStatus.AutoSize = true;
			lblDatabaseStatus.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblDatabaseStatus.ForeColor = SystemColors.ControlText;
			lblDatabaseStatus.Location = new Point(117, 64);
			lblDatabaseStatus.Name = "lblDatabaseStatus";
			lblDatabaseStatus.Size = new Size(23, 13);
			lblDatabaseStatus.TabIndex = 6;
			lblDatabaseStatus.Text = "n/a";
			lblStatusLit.AutoSize = true;
			lblStatusLit.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
			lblStatusLit.ForeColor = SystemColors.ControlText;
			lblStatusLit.Location = new Point(45, 64);
			lblStatusLit.Name = "lblStatusLit";
			lblStatusLit.Size = new Size(47, 13);
			lblStatusLit.TabIndex = 5;
			lblStatusLit.Text = "Status:";
			lblTitleText.BackColor = Color.Transparent;
			lblTitleText.Dock = DockStyle.Top;
			lblTitleText.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblTitleText.ForeColor = Color.FromArgb(0, 51, 153);
			lblTitleText.Location = new Point(0, 0);
			lblTitleText.Name = "lblTitleText";
			lblTitleText.Padding = new Padding(15, 15, 15, 0);
			lblTitleText.Size = new Size(640, 41);
			lblTitleText.TabIndex = 0;
			lblTitleText.Text = "Action";
			lblSubtitleText.BackColor = Color.Transparent;
			lblSubtitleText.Dock = DockStyle.Top;
			lblSubtitleText.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lblSubtitleText.Location = new Point(0, 41);
			lblSubtitleText.Name = "lblSubtitleText";
			lblSubtitleText.Padding = new Padding(15, 0, 0, 0);
			lblSubtitleText.Size = new Size(640, 26);
			lblSubtitleText.TabIndex = 1;
			lblSubtitleText.Text = "Please wait for the requested action to complete";
			btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			btnCancel.BackColor = SystemColors.Control;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(555, 10);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 1;
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			buttonPanel.BackColor = SystemColors.Control;
			buttonPanel.Controls.Add(btnCancel);
			buttonPanel.Controls.Add(btnDetails);
			buttonPanel.Controls.Add(lvDatabases);
			buttonPanel.Dock = DockStyle.Bottom;
			buttonPanel.Location = new Point(0, 234);
			buttonPanel.Name = "buttonPanel";
			buttonPanel.Size = new Size(640, 247);
			buttonPanel.TabIndex = 5;
			btnDetails.BackColor = SystemColors.Control;
			btnDetails.Location = new Point(10, 10);
			btnDetails.Name = "btnDetails";
			btnDetails.Size = new Size(75, 23);
			btnDetails.TabIndex = 0;
			btnDetails.Text = "Details >>";
			btnDetails.UseVisualStyleBackColor = true;
			btnDetails.Click += btnDetails_Click;
			lvDatabases.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			lvDatabases.Columns.AddRange(new ColumnHeader[] { colInstance, colDatabase, ColStatus });
			lvDatabases.FullRowSelect = true;
			lvDatabases.Location = new Point(10, 43);
			lvDatabases.Name = "lvDatabases";
			lvDatabases.Size = new Size(620, 193);
			lvDatabases.SmallImageList = imageStatus;
			lvDatabases.TabIndex = 2;
			lvDatabases.UseCompatibleStateImageBehavior = false;
			lvDatabases.View = View.Details;
			colInstance.Text = "Instance";
			colInstance.Width = 140;
			colDatabase.Text = "Database";
			colDatabase.Width = 167;
			ColStatus.Text = "Status";
			ColStatus.Width = 192;
			loading.Active = false;
			loading.BackColor = Color.Transparent;
			loading.Color = Color.DarkGray;
			loading.InnerCircleRadius = 8;
			loading.Location = new Point(10, 22);
			loading.Name = "loading";
			loading.NumberSpoke = 24;
			loading.OuterCircleRadius = 9;
			loading.RotationSpeed = 20;
			loading.Size = new Size(24, 24);
			loading.SpokeThickness = 4;
			loading.StylePreset = LoadingCircle.StylePresets.IE7;
			loading.TabIndex = 0;
			loading.Text = "loadingCircle1";
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.White;
			CancelButton = btnCancel;
			ClientSize = new Size(640, 481);
			Controls.Add(buttonPanel);
			Controls.Add(lblSubtitleText);
			Controls.Add(lblTitleText);
			Controls.Add(groupAction);
			Controls.Add(lblStatus);
			Controls.Add(progress);
			Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "VirtualDatabaseActionDialog";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Virtual Database Action";
			VisibleChanged += VirtualDatabaseActionDialog_VisibleChanged;
			FormClosing += VirtualDatabaseActionDialog_FormClosing;
			groupAction.ResumeLayout(false);
			groupAction.PerformLayout();
			buttonPanel.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
