namespace Console.Dialogs {
    partial class CreateVirtualDatabaseDialog {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Console.Controls.ClearTypeLabel lblTitleText;
        private Console.Controls.DividerPanel panelFooter;
        private System.Windows.Forms.Button btnCancel;
        private Console.Controls.FileNameTextBox fileName;
        private Console.Controls.ServerNameTextBox txtServerName;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtDatabase;
        private System.Windows.Forms.Label lblVDBlit;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnCreate;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            lblTitleText = new Console.Controls.ClearTypeLabel();
            lblServer = new System.Windows.Forms.Label();
            txtDatabase = new System.Windows.Forms.TextBox();
            lblVDBlit = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            pictureBox1 = new System.Windows.Forms.PictureBox();
            label1 = new System.Windows.Forms.Label();
            btnCreate = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            fileName = new Console.Controls.FileNameTextBox();
            panelFooter = new Console.Controls.DividerPanel();
            txtServerName = new Console.Controls.ServerNameTextBox();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblTitleText
            // 
            lblTitleText.BackColor = System.Drawing.SystemColors.Window;
            lblTitleText.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitleText.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            lblTitleText.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(51)))), ((int)(((byte)(153)))));
            lblTitleText.Location = new System.Drawing.Point(0, 0);
            lblTitleText.Name = "lblTitleText";
            lblTitleText.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            lblTitleText.Size = new System.Drawing.Size(586, 41);
            lblTitleText.TabIndex = 0;
            lblTitleText.Text = "Choose a full backup set from which to create a virtual database";

            // 
            // lblServer
            // 
            lblServer.AutoSize = true;
            lblServer.Location = new System.Drawing.Point(15, 113);
            lblServer.Name = "lblServer";
            lblServer.Size = new System.Drawing.Size(78, 13);
            lblServer.TabIndex = 4;
            lblServer.Text = "Host Instance:";

            // 
            // txtDatabase
            // 
            txtDatabase.Location = new System.Drawing.Point(140, 139);
            txtDatabase.Name = "txtDatabase";
            txtDatabase.Size = new System.Drawing.Size(339, 21);
            txtDatabase.TabIndex = 7;
            txtDatabase.TextChanged += new System.EventHandler(txtDatabase_TextChanged);
            // 
            // lblVDBlit
            // 
            lblVDBlit.AutoSize = true;
            lblVDBlit.Location = new System.Drawing.Point(15, 142);
            lblVDBlit.Name = "lblVDBlit";
            lblVDBlit.Size = new System.Drawing.Size(120, 13);
            lblVDBlit.TabIndex = 6;
            lblVDBlit.Text = "Virtual Database Name:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(15, 85);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(114, 13);
            label2.TabIndex = 2;
            label2.Text = "Backup File (Full only):";
            // 
            // pictureBox1
            // 
            pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
            pictureBox1.Image = Console.Properties.Resources.help2;
            pictureBox1.Location = new System.Drawing.Point(558, 12);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(16, 16);
            pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 8;
            pictureBox1.TabStop = false;
            pictureBox1.Click += new System.EventHandler(pictureBox1_Click);
            // 
            // label1
            // 
            label1.BackColor = System.Drawing.SystemColors.Window;
            label1.Dock = System.Windows.Forms.DockStyle.Top;
            label1.Location = new System.Drawing.Point(0, 41);
            label1.Name = "label1";
            label1.Padding = new System.Windows.Forms.Padding(15, 0, 0, 0);
            label1.Size = new System.Drawing.Size(586, 23);
            label1.TabIndex = 1;
            label1.Text = "You may choose native backups from SQL server (including compressed), as well as " +
                "SQLsafe backup files.";
            // 
            // btnCreate
            // 
            btnCreate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            btnCreate.Location = new System.Drawing.Point(418, 12);
            btnCreate.Name = "btnCreate";
            btnCreate.Size = new System.Drawing.Size(75, 23);
            btnCreate.TabIndex = 0;
            btnCreate.Text = "Create";
            btnCreate.UseVisualStyleBackColor = true;

            btnCreate.Click += new System.EventHandler(this.btnCreate_Click);

            // 
            // btnCancel
            // 
            btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(499, 12);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            // 
            // fileName
            // 
            fileName.BackColor = System.Drawing.Color.Transparent;
            fileName.Filter = "All files (*.*)|*.*|Backup Archives (*.bak; *.safe)|*.bak;*safe|Native Backup Archiv" +
                "es (*.bak)|*.bak|SQLsafe Backup Archives (*.safe)|*.safe";
            fileName.FilterIndex = 2;
            fileName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            fileName.Location = new System.Drawing.Point(140, 82);
            fileName.MultiFileSelect = true;
            fileName.Multiline = false;
            fileName.Name = "fileName";
            fileName.Size = new System.Drawing.Size(419, 23);
            fileName.TabIndex = 3;
            fileName.InputTextChanged += new Console.Controls.FileNameTextBox.InputTextChangedEventHandler(this.fileName_InputTextChanged);

            // 
            // panelFooter
            // 
            panelFooter.BackColor = System.Drawing.SystemColors.Control;
            panelFooter.Border3DStyle = System.Windows.Forms.Border3DStyle.Etched;
            panelFooter.BorderSide = System.Windows.Forms.Border3DSide.Top;
            panelFooter.Controls.Add(btnCreate);
            panelFooter.Controls.Add(btnCancel);
            panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelFooter.Location = new System.Drawing.Point(0, 186);
            panelFooter.Name = "panelFooter";
            panelFooter.Size = new System.Drawing.Size(586, 47);
            panelFooter.TabIndex = 8;
            // 
            // txtServerName
            // 
            txtServerName.BackColor = System.Drawing.Color.Transparent;
            txtServerName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            txtServerName.Location = new System.Drawing.Point(140, 110);
            txtServerName.Name = "txtServerName";
            txtServerName.Size = new System.Drawing.Size(419, 23);
            txtServerName.TabIndex = 5;
            txtServerName.InputTextChanged += new System.EventHandler(txtServerName_InputTextChanged);
            // 
            // CreateVirtualDatabaseDialog
            // 
            AcceptButton = btnCreate;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.Window;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(586, 233);
            Controls.Add(label1);
            Controls.Add(pictureBox1);
            Controls.Add(fileName);
            Controls.Add(lblTitleText);
            Controls.Add(txtDatabase);
            Controls.Add(label2);
            Controls.Add(panelFooter);
            Controls.Add(lblVDBlit);
            Controls.Add(txtServerName);
            Controls.Add(lblServer);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CreateVirtualDatabaseDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Attach Full Backup";
            HelpRequested += new System.Windows.Forms.HelpEventHandler(this.CreateVirtualDatabaseDialog_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            panelFooter.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
