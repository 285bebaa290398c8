namespace Console.Dialogs
{
	partial class QueryDatabaseDialog
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QueryDatabaseDialog));
			this.mssqlParser1 = new QWhale.Syntax.Parsers.MSSQLParser();
			this.splitMain = new System.Windows.Forms.SplitContainer();
			this.textSQL = new QWhale.Editor.SyntaxEdit(this.components);
			this.tsQuery = new System.Windows.Forms.ToolStrip();
			this.tbExecuteAgainstTarget = new System.Windows.Forms.ToolStripButton();
			this.tbCancel = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.tslblTargets = new System.Windows.Forms.ToolStripLabel();
			this.cbSelectedDatabase = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tbOptions = new System.Windows.Forms.ToolStripButton();
			this.workerQuery = new System.ComponentModel.BackgroundWorker();
			this.workerCancel = new System.ComponentModel.BackgroundWorker();
			this.tsContainer = new System.Windows.Forms.ToolStripContainer();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
			this.lblDuration = new System.Windows.Forms.ToolStripStatusLabel();
			this.lblOptions = new System.Windows.Forms.ToolStripStatusLabel();
			this.timerRunning = new System.Windows.Forms.Timer(this.components);
			this.itemAnimated = new Console.Controls.ToolstripItems.AnimatedToolStripItem();
			this.resultsView = new Console.Controls.Views.MultipleQueryResultView();
			this.splitMain.Panel1.SuspendLayout();
			this.splitMain.Panel2.SuspendLayout();
			this.splitMain.SuspendLayout();
			this.tsQuery.SuspendLayout();
			this.tsContainer.BottomToolStripPanel.SuspendLayout();
			this.tsContainer.ContentPanel.SuspendLayout();
			this.tsContainer.TopToolStripPanel.SuspendLayout();
			this.tsContainer.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// mssqlParser1
			// 
			this.mssqlParser1.CodeCompletionChars = new char[] { '.' };
			this.mssqlParser1.DefaultState = 0;
			this.mssqlParser1.Options = QWhale.Syntax.SyntaxOptions.Outline
				| QWhale.Syntax.SyntaxOptions.SmartIndent
				| QWhale.Syntax.SyntaxOptions.CodeCompletion
				| QWhale.Syntax.SyntaxOptions.SyntaxErrors;
			this.mssqlParser1.XmlScheme = resources.GetString("mssqlParser1.XmlScheme");
			// 
			// splitMain
			// 
			this.splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitMain.Location = new System.Drawing.Point(0, 0);
			this.splitMain.Name = "splitMain";
			this.splitMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
			this.splitMain.Panel1.Controls.Add(this.textSQL);
			this.splitMain.Panel2.Controls.Add(this.resultsView);
			this.splitMain.Size = new System.Drawing.Size(841, 482);
			this.splitMain.SplitterDistance = 218;
			this.splitMain.TabIndex = 0;
			// 
			// textSQL
			// 
			this.textSQL.BackColor = System.Drawing.SystemColors.Window;
			this.textSQL.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.textSQL.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textSQL.Font = new System.Drawing.Font("Courier New", 10F);
			this.textSQL.Gutter.LineModificatorChangedColor = System.Drawing.Color.Gold;
			this.textSQL.Gutter.LineModificatorSavedColor = System.Drawing.Color.Transparent;
			this.textSQL.Gutter.Options = QWhale.Editor.GutterOptions.PaintLineNumbers
				| QWhale.Editor.GutterOptions.PaintLineModificators
				| QWhale.Editor.GutterOptions.PaintUsingGradient;
			this.textSQL.Lexer = this.mssqlParser1;
			this.textSQL.Location = new System.Drawing.Point(0, 0);
			this.textSQL.MaxLength = 262144;
			this.textSQL.Name = "textSQL";
			this.textSQL.Size = new System.Drawing.Size(841, 218);
			this.textSQL.TabIndex = 9;
			this.textSQL.Text = "";
			// 
			// tsQuery
			// 
			this.tsQuery.Dock = System.Windows.Forms.DockStyle.None;
			this.tsQuery.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.tsQuery.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tbExecuteAgainstTarget,
				this.tbCancel,
				this.toolStripSeparator2,
				this.tslblTargets,
				this.cbSelectedDatabase,
				this.toolStripSeparator1,
				this.tbOptions});
			this.tsQuery.Location = new System.Drawing.Point(3, 0);
			this.tsQuery.Name = "tsQuery";
			this.tsQuery.Size = new System.Drawing.Size(593, 25);
			this.tsQuery.TabIndex = 0;
			this.tsQuery.Text = "toolStrip1";
			// 
			// tbExecuteAgainstTarget
			// 
			this.tbExecuteAgainstTarget.Image = Console.Properties.Resources._16_query_execute;
			this.tbExecuteAgainstTarget.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tbExecuteAgainstTarget.Name = "tbExecuteAgainstTarget";
			this.tbExecuteAgainstTarget.Size = new System.Drawing.Size(128, 22);
			this.tbExecuteAgainstTarget.Text = "Click here to execute";
			this.tbExecuteAgainstTarget.Click += new System.EventHandler(this.tbExecuteAgainstTarget_Click);
			// 
			// tbCancel
			// 
			this.tbCancel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tbCancel.Image = Console.Properties.Resources._16_query_stop;
			this.tbCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tbCancel.Name = "tbCancel";
			this.tbCancel.Size = new System.Drawing.Size(23, 22);
			this.tbCancel.Text = "Cancel Executing Query";
			this.tbCancel.Click += new System.EventHandler(this.tbCancel_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// tslblTargets
			// 
			this.tslblTargets.Name = "tslblTargets";
			this.tslblTargets.Size = new System.Drawing.Size(105, 22);
			this.tslblTargets.Text = "Target Database(s):";
			// 
			// cbSelectedDatabase
			// 
			this.cbSelectedDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbSelectedDatabase.DropDownWidth = 121;
			this.cbSelectedDatabase.Name = "cbSelectedDatabase";
			this.cbSelectedDatabase.Size = new System.Drawing.Size(256, 25);
			this.cbSelectedDatabase.SelectedIndexChanged += new System.EventHandler(this.cbSelectedDatabase_SelectedIndexChanged);
			this.cbSelectedDatabase.DropDown += new System.EventHandler(this.cbSelectedDatabase_DropDown);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// tbOptions
			// 
			this.tbOptions.Image = Console.Properties.Resources._16_DocumentEdit;
			this.tbOptions.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.tbOptions.Name = "tbOptions";
			this.tbOptions.Size = new System.Drawing.Size(64, 22);
			this.tbOptions.Text = "Options";
			this.tbOptions.Click += new System.EventHandler(this.tbOptions_Click);
			// 
			// workerQuery
			// 
			this.workerQuery.WorkerReportsProgress = true;
			this.workerQuery.WorkerSupportsCancellation = true;
			this.workerQuery.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerQuery_DoWork);
			this.workerQuery.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerQuery_RunWorkerCompleted);
			// 
			// workerCancel
			// 
			this.workerCancel.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerCancel_DoWork);
			this.workerCancel.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerCancel_RunWorkerCompleted);
			// 
			// tsContainer
			// 
			this.tsContainer.BottomToolStripPanel.Controls.Add(this.statusStrip1);
			this.tsContainer.ContentPanel.Controls.Add(this.splitMain);
			this.tsContainer.ContentPanel.Size = new System.Drawing.Size(841, 482);
			this.tsContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tsContainer.Location = new System.Drawing.Point(0, 0);
			this.tsContainer.Name = "tsContainer";
			this.tsContainer.Size = new System.Drawing.Size(841, 529);
			this.tsContainer.TabIndex = 1;
			this.tsContainer.Text = "toolStripContainer1";
			this.tsContainer.TopToolStripPanel.Controls.Add(this.tsQuery);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Dock = System.Windows.Forms.DockStyle.None;
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.itemAnimated,
				this.lblStatus,
				this.lblDuration,
				this.lblOptions});
			this.statusStrip1.Location = new System.Drawing.Point(0, 0);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(841, 22);
			this.statusStrip1.TabIndex = 1;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// lblStatus
			// 
			this.lblStatus.AutoSize = false;
			this.lblStatus.BackColor = System.Drawing.Color.Transparent;
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(200, 17);
			this.lblStatus.Text = "Ready";
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblDuration
			// 
			this.lblDuration.AutoSize = false;
			this.lblDuration.BackColor = System.Drawing.Color.Transparent;
			this.lblDuration.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.lblDuration.Name = "lblDuration";
			this.lblDuration.Size = new System.Drawing.Size(200, 17);
			this.lblDuration.Text = "00:00:00.000";
			this.lblDuration.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblOptions
			// 
			this.lblOptions.BackColor = System.Drawing.Color.Transparent;
			this.lblOptions.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.lblOptions.Name = "lblOptions";
			this.lblOptions.Size = new System.Drawing.Size(48, 17);
			this.lblOptions.Text = "Options:";
			// 
			// timerRunning
			// 
			this.timerRunning.Tick += new System.EventHandler(this.timerRunning_Tick);
			// 
			// itemAnimated
			// 
			this.itemAnimated.AnimateImage = Console.Properties.Resources.executing_animation;
			this.itemAnimated.BackColor = System.Drawing.Color.Transparent;
			this.itemAnimated.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.itemAnimated.FrameCount = 24;
			this.itemAnimated.FrameDimensions = new System.Drawing.Size(100, 100);
			this.itemAnimated.Image = Console.Properties.Resources.check;
			this.itemAnimated.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.itemAnimated.MaxAspectRatio = 1.25F;
			this.itemAnimated.Name = "itemAnimated";
			this.itemAnimated.Size = new System.Drawing.Size(20, 20);
			this.itemAnimated.Text = "Ready";
			// 
			// resultsView
			// 
			this.resultsView.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.resultsView.BackColor = System.Drawing.Color.FromArgb(215, 230, 248);
			this.resultsView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.resultsView.Location = new System.Drawing.Point(0, 0);
			this.resultsView.Name = "resultsView";
			this.resultsView.Size = new System.Drawing.Size(841, 260);
			this.resultsView.TabIndex = 0;
			// 
			// QueryDatabaseDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(215, 230, 248);
			this.ClientSize = new System.Drawing.Size(841, 529);
			this.Controls.Add(this.tsContainer);
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.MinimizeBox = false;
			this.Name = "QueryDatabaseDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SQL virtual database - Query Database Tool";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.QueryDatabaseDialog_FormClosing);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.QueryDatabaseDialog_HelpRequested);
			this.splitMain.Panel1.ResumeLayout(false);
			this.splitMain.Panel2.ResumeLayout(false);
			this.splitMain.ResumeLayout(false);
			this.tsQuery.ResumeLayout(false);
			this.tsQuery.PerformLayout();
			this.tsContainer.BottomToolStripPanel.ResumeLayout(false);
			this.tsContainer.BottomToolStripPanel.PerformLayout();
			this.tsContainer.ContentPanel.ResumeLayout(false);
			this.tsContainer.TopToolStripPanel.ResumeLayout(false);
			this.tsContainer.TopToolStripPanel.PerformLayout();
			this.tsContainer.ResumeLayout(false);
			this.tsContainer.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
		}

		private QWhale.Syntax.Parsers.MSSQLParser mssqlParser1;
		private System.Windows.Forms.SplitContainer splitMain;
		private System.Windows.Forms.ToolStrip tsQuery;
		private QWhale.Editor.SyntaxEdit textSQL;
		private System.Windows.Forms.ToolStripButton tbExecuteAgainstTarget;
		private System.Windows.Forms.ToolStripButton tbCancel;
		private System.Windows.Forms.ToolStripButton tbOptions;
		private System.Windows.Forms.ToolStripComboBox cbSelectedDatabase;
		private System.ComponentModel.BackgroundWorker workerQuery;
		private Console.Controls.Views.MultipleQueryResultView resultsView;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.ComponentModel.BackgroundWorker workerCancel;
		private System.Windows.Forms.ToolStripContainer tsContainer;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel lblStatus;
		private Console.Controls.ToolstripItems.AnimatedToolStripItem itemAnimated;
		private System.Windows.Forms.Timer timerRunning;
		private System.Windows.Forms.ToolStripStatusLabel lblDuration;
		private System.Windows.Forms.ToolStripLabel tslblTargets;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripStatusLabel lblOptions;
	}
}
