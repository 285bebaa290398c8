using System.Windows.Forms;
using System.Drawing;
using Console.Controls;
using Console.Controls.ListViews;
namespace Console.Dialogs
{
    partial class RemoveVirtualDatabaseDialog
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblSubtitleText = new ClearTypeLabel();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.panelFooter = new DividerPanel();
            this.chkCloseConnections = new System.Windows.Forms.CheckBox();
            this.chkDeleteMaps = new System.Windows.Forms.CheckBox();
            this.lvDatabases = new SortListView();
            this.colInstanceName = new System.Windows.Forms.ColumnHeader();
            this.colVirtualDatabase = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblSubtitleText
            // 
            this.lblSubtitleText.BackColor = System.Drawing.Color.Transparent;
            this.lblSubtitleText.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblSubtitleText.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSubtitleText.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(51)))), ((int)(((byte)(153)))));
            this.lblSubtitleText.Location = new System.Drawing.Point(0, 0);
            this.lblSubtitleText.Name = "lblSubtitleText";
            this.lblSubtitleText.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.lblSubtitleText.Size = new System.Drawing.Size(510, 41);
            this.lblSubtitleText.TabIndex = 8;
            this.lblSubtitleText.Text = "Remove the selected virtual databases";
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemove.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnRemove.Location = new System.Drawing.Point(342, 12);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(75, 23);
            this.btnRemove.TabIndex = 2;
            this.btnRemove.Text = "&Remove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(423, 12);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = System.Drawing.SystemColors.Control;
            this.panelFooter.Border3DStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.panelFooter.BorderSide = System.Windows.Forms.Border3DSide.Top;
            this.panelFooter.Controls.Add(this.chkCloseConnections);
            this.panelFooter.Controls.Add(this.chkDeleteMaps);
            this.panelFooter.Controls.Add(this.btnRemove);
            this.panelFooter.Controls.Add(this.btnCancel);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 263);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(510, 47);
            this.panelFooter.TabIndex = 5;
            // 
            // chkCloseConnections
            // 
            this.chkCloseConnections.AutoSize = true;
            this.chkCloseConnections.Location = new System.Drawing.Point(12, 15);
            this.chkCloseConnections.Name = "chkCloseConnections";
            this.chkCloseConnections.Size = new System.Drawing.Size(241, 17);
            this.chkCloseConnections.TabIndex = 1;
            this.chkCloseConnections.Text = "Close any connections to the virtual database";
            this.chkCloseConnections.UseVisualStyleBackColor = true;
            // 
            // chkDeleteMaps
            // 
            this.chkDeleteMaps.AutoSize = true;
            this.chkDeleteMaps.Location = new System.Drawing.Point(12, 30);
            this.chkDeleteMaps.Name = "chkDeleteMaps";
            this.chkDeleteMaps.Size = new System.Drawing.Size(151, 17);
            this.chkDeleteMaps.TabIndex = 0;
            this.chkDeleteMaps.Text = "Delete the virtual data files";
            this.chkDeleteMaps.UseVisualStyleBackColor = true;
            this.chkDeleteMaps.Visible = false;
            // 
            // lvDatabases
            // 
            this.lvDatabases.CheckBoxes = true;
            this.lvDatabases.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colInstanceName,
            this.colVirtualDatabase});
            this.lvDatabases.FullRowSelect = true;
            this.lvDatabases.HideSelection = false;
            this.lvDatabases.Location = new System.Drawing.Point(12, 80);
            this.lvDatabases.Name = "lvDatabases";
            this.lvDatabases.ShowGroups = false;
            this.lvDatabases.ShowItemToolTips = true;
            this.lvDatabases.Size = new System.Drawing.Size(486, 170);
            this.lvDatabases.TabIndex = 0;
            this.lvDatabases.UseCompatibleStateImageBehavior = false;
            this.lvDatabases.View = System.Windows.Forms.View.Details;
            // 
            // colInstanceName
            // 
            this.colInstanceName.Text = "Instance";
            this.colInstanceName.Width = 198;
            // 
            // colVirtualDatabase
            // 
            this.colVirtualDatabase.Text = "Virtual Database";
            this.colVirtualDatabase.Width = 262;
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(0, 41);
            this.label1.Name = "label1";
            this.label1.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            this.label1.Size = new System.Drawing.Size(510, 36);
            this.label1.TabIndex = 9;
            this.label1.Text = "The databases checked below will be permanently deleted.  Please confirm you want" +
                " to delete these databases before continuing.  Click on the Remove button to con" +
                "tinue.";
            // 
            // RemoveVirtualDatabaseDialog
            // 
            this.AcceptButton = this.btnRemove;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(510, 310);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblSubtitleText);
            this.Controls.Add(this.lvDatabases);
            this.Controls.Add(this.panelFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RemoveVirtualDatabaseDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Remove Virtual Database";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RemoveVirtualDatabaseDialog_FormClosing);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.RemoveVirtualDatabaseDialog_HelpRequested);
            this.panelFooter.ResumeLayout(false);
            this.panelFooter.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private ClearTypeLabel lblSubtitleText;
        private DividerPanel panelFooter;
        private Button btnCancel;
        private Button btnRemove;
        private SortListView lvDatabases;
        private ColumnHeader colInstanceName;
        private ColumnHeader colVirtualDatabase;
        private System.Windows.Forms.CheckBox chkCloseConnections;
        private System.Windows.Forms.CheckBox chkDeleteMaps;
        private Label label1;
    }
}
