/*
 * Fixed dialog with a question icon, a message label, a check box, and Yes and No buttons. Callers
 * set Caption, Message and CheckBoxText before showing it. ShowDialog returns the answer, with
 * Enter answering Yes and Escape answering No, and IsCheckBoxChecked is read afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Console.Dialogs
{
    /// <summary>
    /// Yes / No question with a check box under it, for answers the user may keep as the
    /// default.
    /// </summary>
    public class QuestionWithCheckBox : BaseForm
    {
        private readonly Label _lblMessage;
        private readonly CheckBox _checkBox;

        public QuestionWithCheckBox()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(500, 150);

            PictureBox icon = new PictureBox();
            icon.SetBounds(12, 12, 32, 32);
            // Draws the system question icon as a bitmap in the picture box.
            icon.Image = SystemIcons.Question.ToBitmap();

            _lblMessage = new Label();
            _lblMessage.SetBounds(56, 12, 432, 60);

            _checkBox = new CheckBox();
            _checkBox.SetBounds(56, 76, 432, 24);

            Button btnYes = new Button();
            btnYes.Text = "&Yes";
            btnYes.DialogResult = DialogResult.Yes;
            btnYes.SetBounds(332, 112, 75, 23);

            Button btnNo = new Button();
            btnNo.Text = "&No";
            btnNo.DialogResult = DialogResult.No;
            btnNo.SetBounds(413, 112, 75, 23);

            this.Controls.AddRange(new Control[] { icon, _lblMessage, _checkBox, btnYes, btnNo });
            this.AcceptButton = btnYes;
            this.CancelButton = btnNo;
        }

        public string Message
        {
            get { return _lblMessage.Text; }
            set { _lblMessage.Text = value; }
        }

        /// <summary>
        /// Maps to the form's title bar text.
        /// </summary>
        public string Caption
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        public string CheckBoxText
        {
            get { return _checkBox.Text; }
            set { _checkBox.Text = value; }
        }

        /// <summary>
        /// Read-only. The check box starts unchecked and no member sets it, so only the user can
        /// check it.
        /// </summary>
        public bool IsCheckBoxChecked
        {
            get { return _checkBox.Checked; }
        }
    }
}
