namespace Console.Controls.PIT
{
    partial class PointInTimeView
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.toolbar = new System.Windows.Forms.ToolStrip();
            this.tbCalendar = new System.Windows.Forms.ToolStripButton();
            this.tbSep = new System.Windows.Forms.ToolStripSeparator();
            this.tbStart = new System.Windows.Forms.ToolStripButton();
            this.tbBack = new System.Windows.Forms.ToolStripButton();
            this.tbForward = new System.Windows.Forms.ToolStripButton();
            this.tbEnd = new System.Windows.Forms.ToolStripButton();
            this.cbPitType = new System.Windows.Forms.ToolStripComboBox();
            this.tooltxtDateLsn = new System.Windows.Forms.ToolStripTextBox();
            this.tsApply = new System.Windows.Forms.ToolStripButton();
            this.hourDetailView = new System.Windows.Forms.SplitContainer();
            this.pitSelection = new Console.Controls.PIT.PointInTimeSelection();
            this.lvDataSets = new Console.Controls.ListViews.SortListView();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colCreated = new System.Windows.Forms.ColumnHeader();
            this.colFirstLSN = new System.Windows.Forms.ColumnHeader();
            this.colLastLSN = new System.Windows.Forms.ColumnHeader();
            this.colFilename = new System.Windows.Forms.ColumnHeader();
            this.backupCalendar = new Console.Controls.Calendar.BackupCalendar();
            this.toolbar.SuspendLayout();
            this.hourDetailView.Panel1.SuspendLayout();
            this.hourDetailView.Panel2.SuspendLayout();
            this.hourDetailView.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolbar
            // 
            this.toolbar.AutoSize = false;
            this.toolbar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolbar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbCalendar,
            this.tbSep,
            this.tbStart,
            this.tbBack,
            this.tbForward,
            this.tbEnd,
            this.cbPitType,
            this.tooltxtDateLsn,
            this.tsApply});
            this.toolbar.Location = new System.Drawing.Point(0, 0);
            this.toolbar.Name = "toolbar";
            this.toolbar.Size = new System.Drawing.Size(591, 25);
            this.toolbar.TabIndex = 2;
            this.toolbar.TabStop = true;
            this.toolbar.Text = "toolStrip1";
            // 
            // tbCalendar
            // 
            this.tbCalendar.CheckOnClick = true;
            this.tbCalendar.Image = global::Console.Properties.Resources._16_MonthCalendar;
            this.tbCalendar.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tbCalendar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbCalendar.Name = "tbCalendar";
            this.tbCalendar.Size = new System.Drawing.Size(74, 22);
            this.tbCalendar.Text = "Calendar";
            this.tbCalendar.CheckedChanged += new System.EventHandler(this.tbCalendar_CheckedChanged);
            // 
            // tbSep
            // 
            this.tbSep.Name = "tbSep";
            this.tbSep.Size = new System.Drawing.Size(6, 25);
            // 
            // tbStart
            // 
            this.tbStart.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbStart.Image = global::Console.Properties.Resources._16_GoToStart;
            this.tbStart.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbStart.Name = "tbStart";
            this.tbStart.Size = new System.Drawing.Size(23, 22);
            this.tbStart.Text = "Go To Oldest Backup";
            this.tbStart.Click += new System.EventHandler(this.tbStart_Click);
            // 
            // tbBack
            // 
            this.tbBack.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbBack.Image = global::Console.Properties.Resources._16_Back_Previous;
            this.tbBack.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbBack.Name = "tbBack";
            this.tbBack.Size = new System.Drawing.Size(23, 22);
            this.tbBack.Text = "Go To Previous Hour";
            this.tbBack.Click += new System.EventHandler(this.tbBack_Click);
            // 
            // tbForward
            // 
            this.tbForward.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbForward.Image = global::Console.Properties.Resources._16_Forward_Next;
            this.tbForward.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbForward.Name = "tbForward";
            this.tbForward.Size = new System.Drawing.Size(23, 22);
            this.tbForward.Text = "Go To Next Hour";
            this.tbForward.Click += new System.EventHandler(this.tbForward_Click);
            // 
            // tbEnd
            // 
            this.tbEnd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbEnd.Image = global::Console.Properties.Resources._16_GoToEnd;
            this.tbEnd.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbEnd.Name = "tbEnd";
            this.tbEnd.Size = new System.Drawing.Size(23, 22);
            this.tbEnd.Text = "Go To Most Recent Backup";
            this.tbEnd.Click += new System.EventHandler(this.tbEnd_Click);
            // 
            // cbPitType
            // 
            this.cbPitType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPitType.Items.AddRange(new object[] {
            "Date",
            "LSN"});
            this.cbPitType.Name = "cbPitType";
            this.cbPitType.Size = new System.Drawing.Size(80, 25);
            this.cbPitType.SelectedIndexChanged += new System.EventHandler(this.cbPitType_SelectedIndexChanged);
            // 
            // tooltxtDateLsn
            // 
            this.tooltxtDateLsn.Name = "tooltxtDateLsn";
            this.tooltxtDateLsn.Size = new System.Drawing.Size(125, 25);
            this.tooltxtDateLsn.Leave += new System.EventHandler(this.tooltxtDateLsn_Leave);
            this.tooltxtDateLsn.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tooltxtDateLsn_KeyDown);
            // 
            // tsApply
            // 
            this.tsApply.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsApply.Image = global::Console.Properties.Resources.nav_right_green;
            this.tsApply.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsApply.Name = "tsApply";
            this.tsApply.Size = new System.Drawing.Size(23, 22);
            this.tsApply.Text = "Apply LSN/Date";
            this.tsApply.Click += new System.EventHandler(this.tsApply_Click);
            // 
            // hourDetailView
            // 
            this.hourDetailView.Location = new System.Drawing.Point(40, 49);
            this.hourDetailView.Name = "hourDetailView";
            this.hourDetailView.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // hourDetailView.Panel1
            // 
            this.hourDetailView.Panel1.Controls.Add(this.pitSelection);
            // 
            // hourDetailView.Panel2
            // 
            this.hourDetailView.Panel2.Controls.Add(this.lvDataSets);
            this.hourDetailView.Size = new System.Drawing.Size(317, 204);
            this.hourDetailView.SplitterDistance = 53;
            this.hourDetailView.TabIndex = 1;
            // 
            // pitSelection
            // 
            this.pitSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pitSelection.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.pitSelection.Location = new System.Drawing.Point(0, 0);
            this.pitSelection.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pitSelection.Name = "pitSelection";
            this.pitSelection.SelectedDateTime = new System.DateTime(((long)(0)));
            this.pitSelection.Size = new System.Drawing.Size(317, 53);
            this.pitSelection.TabIndex = 0;
            this.pitSelection.VisibleDateTime = new System.DateTime(2009, 4, 30, 16, 41, 46, 819);
            this.pitSelection.PointInTimeSelected += new Console.Controls.PIT.PointInTimeSelection.PointInTimeSelectedEventHandler(this.pitSelection_PointInTimeSelected);
            // 
            // lvDataSets
            // 
            this.lvDataSets.CheckBoxes = true;
            this.lvDataSets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colType,
            this.colCreated,
            this.colFirstLSN,
            this.colLastLSN,
            this.colFilename});
            this.lvDataSets.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvDataSets.FullRowSelect = true;
            this.lvDataSets.HideSelection = false;
            this.lvDataSets.Location = new System.Drawing.Point(0, 0);
            this.lvDataSets.MultiSelect = false;
            this.lvDataSets.Name = "lvDataSets";
            this.lvDataSets.ShowItemToolTips = true;
            this.lvDataSets.Size = new System.Drawing.Size(317, 147);
            this.lvDataSets.TabIndex = 2;
            this.lvDataSets.UseCompatibleStateImageBehavior = false;
            this.lvDataSets.View = System.Windows.Forms.View.Details;
            this.lvDataSets.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvDataSets_ItemCheck);
            this.lvDataSets.Leave += new System.EventHandler(this.lvDataSets_Leave);
            this.lvDataSets.Enter += new System.EventHandler(this.lvDataSets_Enter);
            // 
            // colType
            // 
            this.colType.Text = "Type";
            this.colType.Width = 45;
            // 
            // colCreated
            // 
            this.colCreated.Text = "Created";
            this.colCreated.Width = 130;
            // 
            // colFirstLSN
            // 
            this.colFirstLSN.Text = "First LSN";
            this.colFirstLSN.Width = 85;
            // 
            // colLastLSN
            // 
            this.colLastLSN.Text = "Last LSN";
            this.colLastLSN.Width = 85;
            // 
            // colFilename
            // 
            this.colFilename.Text = "Filename";
            this.colFilename.Width = 260;
            // 
            // backupCalendar
            // 
            this.backupCalendar.CurrentDate = new System.DateTime(2009, 5, 4, 16, 55, 9, 568);
            this.backupCalendar.Location = new System.Drawing.Point(406, 49);
            this.backupCalendar.Name = "backupCalendar";
            this.backupCalendar.Size = new System.Drawing.Size(150, 150);
            this.backupCalendar.TabIndex = 0;
            this.backupCalendar.HourSelected += new Console.Controls.Calendar.BackupCalendar.HourSelectedEventHandler(this.backupCalendar_HourSelected);
            // 
            // PointInTimeView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.toolbar);
            this.Controls.Add(this.hourDetailView);
            this.Controls.Add(this.backupCalendar);
            this.Name = "PointInTimeView";
            this.Size = new System.Drawing.Size(591, 291);
            this.SizeChanged += new System.EventHandler(this.PointInTimeView_SizeChanged);
            this.toolbar.ResumeLayout(false);
            this.toolbar.PerformLayout();
            this.hourDetailView.Panel1.ResumeLayout(false);
            this.hourDetailView.Panel2.ResumeLayout(false);
            this.hourDetailView.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
