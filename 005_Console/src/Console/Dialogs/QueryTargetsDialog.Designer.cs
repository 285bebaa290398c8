using Console.Controls;

namespace Console.Dialogs
{
    partial class QueryTargetsDialog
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
            this.colInstance = new System.Windows.Forms.ColumnHeader();
            this.colDatabase = new System.Windows.Forms.ColumnHeader();
            this.lvTargets = new System.Windows.Forms.ListView();
            this.lblInstance = new System.Windows.Forms.Label();
            this.txtInstance = new System.Windows.Forms.TextBox();
            this.btnBrowseInstances = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.workerLoadDatabases = new System.ComponentModel.BackgroundWorker();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.ctlStatus = new Console.Controls.StatusControl();
            this.lblSubtitleText = new Console.Controls.ClearTypeLabel();
            this.dialogButtonPanel1 = new Console.Controls.Panels.DialogButtonPanel();
            this.dialogButtonPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // colInstance
            // 
            this.colInstance.Text = "Instance";
            this.colInstance.Width = 183;
            // 
            // colDatabase
            // 
            this.colDatabase.Text = "Database";
            this.colDatabase.Width = 183;
            // 
            // lvTargets
            // 
            this.lvTargets.CheckBoxes = true;
            this.lvTargets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colInstance,
            this.colDatabase});
            this.lvTargets.FullRowSelect = true;
            this.lvTargets.Location = new System.Drawing.Point(20, 87);
            this.lvTargets.Name = "lvTargets";
            this.lvTargets.Size = new System.Drawing.Size(450, 203);
            this.lvTargets.TabIndex = 5;
            this.lvTargets.UseCompatibleStateImageBehavior = false;
            this.lvTargets.View = System.Windows.Forms.View.Details;
            this.lvTargets.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvTargets_ItemChecked);
            // 
            // lblInstance
            // 
            this.lblInstance.AutoSize = true;
            this.lblInstance.Location = new System.Drawing.Point(20, 57);
            this.lblInstance.Name = "lblInstance";
            this.lblInstance.Size = new System.Drawing.Size(53, 13);
            this.lblInstance.TabIndex = 1;
            this.lblInstance.Text = "Instance:";
            // 
            // txtInstance
            // 
            this.txtInstance.Location = new System.Drawing.Point(79, 54);
            this.txtInstance.Name = "txtInstance";
            this.txtInstance.Size = new System.Drawing.Size(200, 21);
            this.txtInstance.TabIndex = 2;
            // 
            // btnBrowseInstances
            // 
            this.btnBrowseInstances.BackColor = System.Drawing.SystemColors.Control;
            this.btnBrowseInstances.Location = new System.Drawing.Point(284, 52);
            this.btnBrowseInstances.Name = "btnBrowseInstances";
            this.btnBrowseInstances.Size = new System.Drawing.Size(75, 23);
            this.btnBrowseInstances.TabIndex = 3;
            this.btnBrowseInstances.Text = "Select...";
            this.btnBrowseInstances.UseVisualStyleBackColor = true;
            this.btnBrowseInstances.Click += new System.EventHandler(this.btnBrowseInstances_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.BackColor = System.Drawing.SystemColors.Control;
            this.btnAdd.Image = global::Console.Properties.Resources.downarrow_16;
            this.btnAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAdd.Location = new System.Drawing.Point(369, 52);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 4;
            this.btnAdd.Text = "Add";
            this.btnAdd.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAdd.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // workerLoadDatabases
            // 
            this.workerLoadDatabases.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerLoadDatabases_DoWork);
            this.workerLoadDatabases.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerLoadDatabases_RunWorkerCompleted);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(325, 10);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(405, 10);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ctlStatus
            // 
            this.ctlStatus.BackColor = System.Drawing.Color.Transparent;
            this.ctlStatus.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ctlStatus.Location = new System.Drawing.Point(25, 109);
            this.ctlStatus.Margin = new System.Windows.Forms.Padding(4);
            this.ctlStatus.Name = "ctlStatus";
            this.ctlStatus.Size = new System.Drawing.Size(439, 175);
            this.ctlStatus.StatusText = "Loading...";
            this.ctlStatus.TabIndex = 6;
            this.ctlStatus.Visible = false;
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
            this.lblSubtitleText.Size = new System.Drawing.Size(490, 44);
            this.lblSubtitleText.TabIndex = 0;
            this.lblSubtitleText.Text = "Select the targets that the query should execute against";
            // 
            // dialogButtonPanel1
            // 
            this.dialogButtonPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.dialogButtonPanel1.Controls.Add(this.btnOK);
            this.dialogButtonPanel1.Controls.Add(this.btnCancel);
            this.dialogButtonPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dialogButtonPanel1.Location = new System.Drawing.Point(0, 310);
            this.dialogButtonPanel1.Name = "dialogButtonPanel1";
            this.dialogButtonPanel1.Size = new System.Drawing.Size(490, 43);
            this.dialogButtonPanel1.TabIndex = 7;
            // 
            // QueryTargetsDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(490, 353);
            this.Controls.Add(this.dialogButtonPanel1);
            this.Controls.Add(this.lblSubtitleText);
            this.Controls.Add(this.ctlStatus);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnBrowseInstances);
            this.Controls.Add(this.txtInstance);
            this.Controls.Add(this.lblInstance);
            this.Controls.Add(this.lvTargets);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QueryTargetsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Query Targets";
            this.dialogButtonPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Console.Controls.ClearTypeLabel lblSubtitleText;
        private Console.Controls.StatusControl ctlStatus;
        private Console.Controls.Panels.DialogButtonPanel dialogButtonPanel1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.ColumnHeader colInstance;
        private System.Windows.Forms.ColumnHeader colDatabase;
        private System.Windows.Forms.ListView lvTargets;
        private System.Windows.Forms.Label lblInstance;
        private System.Windows.Forms.TextBox txtInstance;
        private System.Windows.Forms.Button btnBrowseInstances;
        private System.Windows.Forms.Button btnAdd;
        private System.ComponentModel.BackgroundWorker workerLoadDatabases;
    }
}
