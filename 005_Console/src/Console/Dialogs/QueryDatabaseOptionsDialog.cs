/*
 * Builds a column of labelled number boxes, a batch separator box and check boxes, each loaded
 * from Settings.Default. On OK it writes them all back and calls Settings.Default.Save. AddNumber
 * and AddCheck both place their row at the shared _top offset and then advance it, so the order of
 * calls in the constructor is the order on screen. Cancel closes without touching the settings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Console.Properties;

namespace Console.Dialogs
{
    /// <summary>
    /// Options of the query tool, kept in the user settings: the limits and batch separator the
    /// queries run with and how the editor shows the text.
    /// </summary>
    public class QueryDatabaseOptionsDialog : BaseForm
    {
        private readonly NumericUpDown _numTimeout;
        private readonly NumericUpDown _numMaxRows;
        private readonly NumericUpDown _numMaxText;
        private readonly NumericUpDown _numThreads;
        private readonly TextBox _txtSeparator;
        private readonly CheckBox _chkLineNumbers;
        private readonly CheckBox _chkSyntaxColor;
        private readonly CheckBox _chkSyntaxErrors;
        private readonly CheckBox _chkWordWrap;
        /// <summary>
        /// Y position of the next row. Number and separator rows advance it by 30, check boxes by
        /// 26.
        /// </summary>
        private int _top = 12;

        public QueryDatabaseOptionsDialog()
        {
            this.Text = "Query Options";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(360, 320);

            // Rows land at 12, 42, 72 and 102, the separator at 132, and the check boxes at 162,
            // 188, 214 and 240. The last one ends above the buttons at 284.
            _numTimeout = AddNumber("Command timeout (s, 0 = none):", Settings.Default.QueryCommandTimeOut);
            _numMaxRows = AddNumber("Maximum rows (0 = all):", Settings.Default.QueryMaxRowCount);
            _numMaxText = AddNumber("Maximum text size (KB):", Settings.Default.QueryMaxTextSize);
            _numThreads = AddNumber("Targets queried at once:", Settings.Default.QueryThreadCount);
            // The range is set after AddNumber has placed the stored value, and NumericUpDown
            // moves its Value into the new range. A stored 0 therefore shows as 1, and a stored
            // 250 shows as 100.
            _numThreads.Minimum = 1;
            _numThreads.Maximum = 100;

            Label lblSeparator = new Label();
            lblSeparator.Text = "Batch separator:";
            lblSeparator.SetBounds(12, _top + 2, 220, 20);
            _txtSeparator = new TextBox();
            _txtSeparator.SetBounds(240, _top, 108, 20);
            _txtSeparator.Text = Settings.Default.QueryBatchSeparator;
            this.Controls.Add(lblSeparator);
            this.Controls.Add(_txtSeparator);
            _top += 30;

            _chkLineNumbers = AddCheck("Show line numbers", Settings.Default.QueryShowLineNumbers);
            _chkSyntaxColor = AddCheck("Show syntax colors", Settings.Default.QueryShowSyntaxColor);
            _chkSyntaxErrors = AddCheck("Show syntax errors", Settings.Default.QueryShowSyntaxErrors);
            _chkWordWrap = AddCheck("Wrap long lines", Settings.Default.QueryShowWordWrap);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.SetBounds(192, 284, 75, 23);
            btnOk.Click += new EventHandler(btnOk_Click);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(273, 284, 75, 23);

            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private NumericUpDown AddNumber(string text, int value)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(12, _top + 2, 220, 20);
            NumericUpDown number = new NumericUpDown();
            // Raised to int.MaxValue so any stored int fits. Minimum stays at the control's
            // default of 0.
            number.Maximum = int.MaxValue;
            number.SetBounds(240, _top, 108, 20);
            // Clamps the stored value into the box's range before assigning it, since an
            // out-of-range Value throws. For example, a stored -5 shows as 0.
            number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, value));
            this.Controls.Add(label);
            this.Controls.Add(number);
            _top += 30;
            return number;
        }

        private CheckBox AddCheck(string text, bool value)
        {
            CheckBox check = new CheckBox();
            check.Text = text;
            check.Checked = value;
            check.SetBounds(12, _top, 336, 22);
            this.Controls.Add(check);
            _top += 26;
            return check;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The check is made on the trimmed text, so a separator of only spaces is refused.
            if (string.IsNullOrEmpty(_txtSeparator.Text.Trim()))
            {
                ApplicationMessageBox.ShowError(this, "A batch separator must be entered.");
                _txtSeparator.Focus();
                return;
            }

            // The cast cannot overflow, since no box's Maximum is above int.MaxValue.
            Settings.Default.QueryCommandTimeOut = (int)_numTimeout.Value;
            Settings.Default.QueryMaxRowCount = (int)_numMaxRows.Value;
            Settings.Default.QueryMaxTextSize = (int)_numMaxText.Value;
            Settings.Default.QueryThreadCount = (int)_numThreads.Value;
            Settings.Default.QueryBatchSeparator = _txtSeparator.Text.Trim();
            Settings.Default.QueryShowLineNumbers = _chkLineNumbers.Checked;
            Settings.Default.QueryShowSyntaxColor = _chkSyntaxColor.Checked;
            Settings.Default.QueryShowSyntaxErrors = _chkSyntaxErrors.Checked;
            Settings.Default.QueryShowWordWrap = _chkWordWrap.Checked;
            // Without Save the new values last only for this run of the program.
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
