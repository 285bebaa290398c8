/*
 * Reads the debug mode and the two log limits from RegistrySettings when the dialog is built, and
 * keeps them in fields while the dialog is open. The checkbox turns debug mode on or off and
 * enables the Advanced button, whose child dialog edits only these fields. Nothing is written back
 * until the form closes through the user or through code, when the checkbox and the fields are
 * saved together. The large feature button opens a separate dialog that collects logs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Melretro.SQLsafe.Shared;
using Console.Controls;
using Console.Controls.Buttons;

namespace Console.Dialogs
{
    #region DiagnosticsDialog

    public class DiagnosticsDialog : BaseForm
    {
        private DebugFlag debugFlag;
        private int logRecycleLimit;
        private Melretro.SQLsafe.Shared.ByteSize logSizeLimit;

        private IContainer components;
        private Button btnClose;
        private DividerPanel panelFooter;
        private Button btnAdvanced;
        private CheckBox cbDebugMode;
        private Label label2;
        private ClearTypeLabel label3;
        private FeatureButton featureButton1;

        public DiagnosticsDialog()
        {
            InitializeComponent();

            debugFlag = RegistrySettings.DebugMode;
            logRecycleLimit = RegistrySettings.LogfileRecycleLimit;
            logSizeLimit = RegistrySettings.LogfileSizeLimitMB;

            // The checkbox and the Advanced button both start on whenever the stored flag is
            // anything but Disabled.
            cbDebugMode.Checked = btnAdvanced.Enabled = debugFlag != DebugFlag.Disabled;
        }

        private void btnCancel_Click(object sender, EventArgs e) { }

        private void cbDebugMode_CheckedChanged(object sender, EventArgs e)
        {
            btnAdvanced.Enabled = cbDebugMode.Checked;
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            AdvancedLogSettingsDialog.Model model = new AdvancedLogSettingsDialog.Model(debugFlag, logRecycleLimit, logSizeLimit);
            using (AdvancedLogSettingsDialog dlg = new AdvancedLogSettingsDialog(model))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Fields change only when the child dialog returns OK, so cancelling it keeps
                    // the values it was opened with.
                    model = dlg.DialogValue;

                    debugFlag = model.DebugFlag;
                    logRecycleLimit = model.LogFileRecycleLimit;
                    logSizeLimit = model.LogFileSizeLimit;
                }
        }

        private void DiagnosticsDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Only a close by the user or by code saves anything, so a close caused by, say,
                // Windows shutdown leaves the registry as it was.
                if (e.CloseReason == CloseReason.None || e.CloseReason == CloseReason.UserClosing)
                {
                    // A ticked box with a Disabled flag (debug was off on opening and Advanced was
                    // never used) saves ServiceLevel1, and an unticked box saves Disabled whatever
                    // Advanced chose, while both limits are saved either way.
                    RegistrySettings.DebugMode = cbDebugMode.Checked ? (debugFlag == DebugFlag.Disabled ? DebugFlag.ServiceLevel1 : debugFlag) : DebugFlag.Disabled;
                    RegistrySettings.LogfileRecycleLimit = logRecycleLimit;
                    RegistrySettings.LogfileSizeLimitMB = logSizeLimit;
                }
            }
            catch (Exception ex)
            {
                // e.Cancel is not set here, so the dialog still closes after the error message.
                ApplicationMessageBox.ShowError(this, "Error saving Logging settings", ex);
            }
        }

        private void featureButton1_ButtonClicked(object sender)
        {
            using (CollectDialog dialog = new CollectDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DiagnosticsDialog));
            this.cbDebugMode = new CheckBox();
            this.btnAdvanced = new Button();
            this.label2 = new Label();
            this.btnClose = new Button();
            this.label3 = new ClearTypeLabel();
            this.panelFooter = new DividerPanel();
            this.featureButton1 = new FeatureButton();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbDebugMode
            // 
            this.cbDebugMode.AutoSize = true;
            this.cbDebugMode.Location = new Point(20, 92);
            this.cbDebugMode.Name = "cbDebugMode";
            this.cbDebugMode.Size = new Size(121, 17);
            this.cbDebugMode.TabIndex = 2;
            this.cbDebugMode.Text = "Enable Debug Mode";
            this.cbDebugMode.UseVisualStyleBackColor = true;
            this.cbDebugMode.CheckedChanged += new EventHandler(this.cbDebugMode_CheckedChanged);
            // 
            // btnAdvanced
            // 
            this.btnAdvanced.BackColor = SystemColors.ButtonFace;
            this.btnAdvanced.Location = new Point(147, 88);
            this.btnAdvanced.Name = "btnAdvanced";
            this.btnAdvanced.Size = new Size(75, 23);
            this.btnAdvanced.TabIndex = 3;
            this.btnAdvanced.Text = "Advanced...";
            this.btnAdvanced.UseVisualStyleBackColor = true;
            this.btnAdvanced.Click += new EventHandler(this.btnAdvanced_Click);
            // 
            // label2
            // 
            this.label2.Dock = DockStyle.Top;
            this.label2.Location = new Point(0, 41);
            this.label2.Name = "label2";
            this.label2.Padding = new Padding(15, 0, 0, 0);
            this.label2.Size = new Size(554, 31);
            this.label2.TabIndex = 1;
            this.label2.Text = resources.GetString("label2.Text");
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = DialogResult.OK;
            this.btnClose.Location = new Point(467, 12);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.BackColor = Color.Transparent;
            this.label3.Dock = DockStyle.Top;
            this.label3.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = Color.FromArgb(0, 51, 153);
            this.label3.Location = new Point(0, 0);
            this.label3.Name = "label3";
            this.label3.Padding = new Padding(15, 15, 15, 0);
            this.label3.Size = new Size(554, 41);
            this.label3.TabIndex = 0;
            this.label3.Text = "Configure diagnostic and troubleshooting settings";
            // 
            // panelFooter
            // 
            this.panelFooter.BackColor = SystemColors.Control;
            this.panelFooter.Border3DStyle = Border3DStyle.Etched;
            this.panelFooter.BorderSide = Border3DSide.Top;
            this.panelFooter.Controls.Add(this.btnClose);
            this.panelFooter.Dock = DockStyle.Bottom;
            this.panelFooter.Location = new Point(0, 213);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new Size(554, 47);
            this.panelFooter.TabIndex = 5;
            // 
            // featureButton1
            // 
            this.featureButton1.Cursor = Cursors.Hand;
            this.featureButton1.DescriptionFont = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.featureButton1.DescriptionText = "Once you've enabled debug mode and successfully reproduced your issue, click here to gather logs and other diagnostic data into a compressed file that can be easily sent to support.";
            this.featureButton1.DescriptionTextColor = SystemColors.ControlText;
            this.featureButton1.DialogResult = DialogResult.None;
            this.featureButton1.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.featureButton1.HeaderFont = new Font("Tahoma", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.featureButton1.HeaderText = "Click here to collect and prepare logs for Melretro Support";
            this.featureButton1.HeaderTextColor = Color.FromArgb(0, 110, 18);
            this.featureButton1.Image = ((Image)(resources.GetObject("featureButton1.Image")));
            this.featureButton1.Location = new Point(14, 130);
            this.featureButton1.MinimumSize = new Size(0, 40);
            this.featureButton1.Name = "featureButton1";
            this.featureButton1.Padding = new Padding(6);
            this.featureButton1.ShowBorder = false;
            this.featureButton1.Size = new Size(526, 66);
            this.featureButton1.TabIndex = 4;
            this.featureButton1.ButtonClicked += new FeatureButton.ButtonClickedEventHandler(this.featureButton1_ButtonClicked);
            // 
            // DiagnosticsDialog
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(554, 260);
            this.Controls.Add(this.cbDebugMode);
            this.Controls.Add(this.btnAdvanced);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.featureButton1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DiagnosticsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "System Diagnostics";
            this.FormClosing += new FormClosingEventHandler(this.DiagnosticsDialog_FormClosing);
            this.panelFooter.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    #endregion
}
