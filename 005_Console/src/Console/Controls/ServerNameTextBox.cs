using System;
using System.Drawing;
using System.Windows.Forms;

using Console.Dialogs;

namespace Console.Controls
{
    /// <summary>
    /// Composite of a SQL Server instance text box and a Browse button that lists the instances
    /// found on the network and writes the chosen one back into the box.
    /// </summary>
    public class ServerNameTextBox : UserControl
    {
        public event EventHandler InputTextChanged;

        public TextBox txtInput;
        public Button btnBrowse;

        public ServerNameTextBox()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (AllSqlInstancesDialog dialog = new AllSqlInstancesDialog())
            {
                // Only an OK result with a choice changes the text.
                if (DialogResult.OK == dialog.ShowDialog(this.FindForm()) && !string.IsNullOrEmpty(dialog.SelectedInstance))
                {
                    txtInput.Text = dialog.SelectedInstance;
                }
            }
        }

        private void txtInput_TextChanged(object sender, EventArgs e)
        {
            if (null != this.InputTextChanged)
                this.InputTextChanged(sender, e);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.txtInput = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // txtInput
            //
            this.txtInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtInput.Location = new System.Drawing.Point(0, 1);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(170, 20);
            this.txtInput.TabIndex = 0;
            this.txtInput.TextChanged += new System.EventHandler(this.txtInput_TextChanged);
            //
            // btnBrowse
            //
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(175, 0);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            //
            // ServerNameTextBox
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtInput);
            this.Name = "ServerNameTextBox";
            this.Size = new System.Drawing.Size(250, 23);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
