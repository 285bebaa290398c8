using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Console.Dialogs
{
    /// <summary>
    /// What an error box shows of an exception besides its message.
    /// </summary>
    [Flags]
    public enum ShowExceptionProperties
    {
        None = 0,
        /// <summary>
        /// The details list the exception's own message too, not only its inner exceptions.
        /// </summary>
        IncludeMessageInDetail = 1
    }

    /// <summary>
    /// The console's message box: an icon, the message, an optional read-only details box (error
    /// lists and exception chains) and the buttons asked for.
    /// </summary>
    public class ApplicationMessageBox : BaseForm
    {
        /// <summary>
        /// Result of the "OK to All" button of <see cref="ShowOkToAllError"/>.
        /// </summary>
        private const DialogResult OkToAll = DialogResult.Ignore;

        private ApplicationMessageBox(string message, string details, MessageBoxType type, MessageBoxButtons buttons, bool okToAll)
        {
            this.Text = Application.ProductName;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(12);

            PictureBox icon = new PictureBox();
            icon.Size = new Size(32, 32);
            icon.Location = new Point(12, 12);
            icon.Image = GetIcon(type).ToBitmap();

            Label lblMessage = new Label();
            lblMessage.Location = new Point(56, 12);
            lblMessage.Text = message;
            // Sized to the wrapped text: an auto-sized label keeps one line where the toolkit does not wrap it.
            lblMessage.Size = TextRenderer.MeasureText(message, lblMessage.Font, new Size(400, 0), TextFormatFlags.WordBreak);
            this.Controls.Add(icon);
            this.Controls.Add(lblMessage);

            int top = Math.Max(icon.Bottom, lblMessage.Bottom) + 12;
            if (!string.IsNullOrEmpty(details))
            {
                TextBox txtDetails = new TextBox();
                txtDetails.Multiline = true;
                txtDetails.ReadOnly = true;
                txtDetails.TabStop = false;
                txtDetails.ScrollBars = ScrollBars.Vertical;
                txtDetails.Text = details;
                txtDetails.SetBounds(56, top, 400, 100);
                this.Controls.Add(txtDetails);
                top = txtDetails.Bottom + 12;
            }

            FlowLayoutPanel panelButtons = new FlowLayoutPanel();
            panelButtons.FlowDirection = FlowDirection.RightToLeft;
            panelButtons.SetBounds(56, top, 400, 30);
            this.Controls.Add(panelButtons);

            // Added right to left, so the last button of each set is added first.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    AddButton(panelButtons, "Cancel", DialogResult.Cancel);
                    AddButton(panelButtons, "OK", DialogResult.OK);
                    break;
                case MessageBoxButtons.YesNo:
                    AddButton(panelButtons, "No", DialogResult.No);
                    AddButton(panelButtons, "Yes", DialogResult.Yes);
                    break;
                case MessageBoxButtons.YesNoCancel:
                    AddButton(panelButtons, "Cancel", DialogResult.Cancel);
                    AddButton(panelButtons, "No", DialogResult.No);
                    AddButton(panelButtons, "Yes", DialogResult.Yes);
                    break;
                case MessageBoxButtons.RetryCancel:
                    AddButton(panelButtons, "Cancel", DialogResult.Cancel);
                    AddButton(panelButtons, "Retry", DialogResult.Retry);
                    break;
                default:
                    if (okToAll)
                        AddButton(panelButtons, "OK to All", OkToAll);
                    AddButton(panelButtons, "OK", DialogResult.OK);
                    break;
            }

            // Enter takes the leftmost button (Yes, OK, Retry); Escape the rightmost (No, Cancel,
            // OK), except that Escape never means "OK to All".
            this.AcceptButton = (IButtonControl)panelButtons.Controls[panelButtons.Controls.Count - 1];
            this.CancelButton = okToAll ? this.AcceptButton : (IButtonControl)panelButtons.Controls[0];
        }

        private void AddButton(FlowLayoutPanel panel, string text, DialogResult result)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            panel.Controls.Add(button);
        }

        private static Icon GetIcon(MessageBoxType type)
        {
            switch (type)
            {
                case MessageBoxType.Error:
                    return SystemIcons.Error;
                case MessageBoxType.Warning:
                    return SystemIcons.Warning;
                case MessageBoxType.Question:
                    return SystemIcons.Question;
                default:
                    return SystemIcons.Information;
            }
        }

        private static DialogResult Show(IWin32Window owner, string message, string details, MessageBoxType type, MessageBoxButtons buttons, bool okToAll)
        {
            using (ApplicationMessageBox box = new ApplicationMessageBox(message, details, type, buttons, okToAll))
            {
                return box.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The messages of the exception's inner exceptions, one a line, starting with its own
        /// message when asked to.
        /// </summary>
        private static string GetDetails(Exception ex, ShowExceptionProperties properties)
        {
            StringBuilder details = new StringBuilder();
            Exception current = ((properties & ShowExceptionProperties.IncludeMessageInDetail) != 0) ? ex : ex.InnerException;
            for (; current != null; current = current.InnerException)
            {
                details.AppendLine(current.Message);
            }
            return details.ToString();
        }

        #region Public Methods

        public static void ShowError(IWin32Window owner, string message)
        {
            Show(owner, message, null, MessageBoxType.Error, MessageBoxButtons.OK, false);
        }

        public static void ShowError(IWin32Window owner, Exception ex)
        {
            ShowError(owner, ex, ShowExceptionProperties.None);
        }

        public static void ShowError(IWin32Window owner, Exception ex, ShowExceptionProperties properties)
        {
            Show(owner, ex.Message, GetDetails(ex, properties), MessageBoxType.Error, MessageBoxButtons.OK, false);
        }

        public static void ShowError(IWin32Window owner, string message, Exception ex)
        {
            Show(owner, message, GetDetails(ex, ShowExceptionProperties.IncludeMessageInDetail), MessageBoxType.Error, MessageBoxButtons.OK, false);
        }

        public static void ShowError(IWin32Window owner, string message, List<string> errors)
        {
            Show(owner, message, (errors == null) ? null : string.Join(Environment.NewLine, errors.ToArray()), MessageBoxType.Error, MessageBoxButtons.OK, false);
        }

        /// <summary>
        /// True when the user chose "OK to All", asking not to be told of the remaining items.
        /// </summary>
        public static bool ShowOkToAllError(IWin32Window owner, string message)
        {
            return OkToAll == Show(owner, message, null, MessageBoxType.Error, MessageBoxButtons.OK, true);
        }

        public static void ShowInfo(IWin32Window owner, string message)
        {
            Show(owner, message, null, MessageBoxType.Information, MessageBoxButtons.OK, false);
        }

        public static DialogResult ShowQuestion(IWin32Window owner, string message)
        {
            return ShowQuestion(owner, message, MessageBoxButtons.YesNo);
        }

        public static DialogResult ShowQuestion(IWin32Window owner, string message, MessageBoxButtons buttons)
        {
            return Show(owner, message, null, MessageBoxType.Question, buttons, false);
        }

        #endregion
    }
}
