using System;
using System.Drawing;
using System.Windows.Forms;

namespace Console.Controls.Views
{
    /// <summary>
    /// Strip shown above the result grids for a failed query or batch: the error icon and the
    /// exception's message in red.
    /// </summary>
    public class ResultExceptionView : UserControl
    {
        private readonly PictureBox _image;
        private readonly Label _lblMessage;
        private Exception _error;

        public ResultExceptionView()
        {
            _image = new PictureBox();
            _image.Image = global::Console.Properties.Resources.error;
            _image.SizeMode = PictureBoxSizeMode.CenterImage;
            _image.Dock = DockStyle.Left;
            _image.Width = 24;

            _lblMessage = new Label();
            _lblMessage.Dock = DockStyle.Fill;
            _lblMessage.ForeColor = Color.DarkRed;
            _lblMessage.TextAlign = ContentAlignment.MiddleLeft;

            this.Controls.Add(_lblMessage);
            this.Controls.Add(_image);
            this.BackColor = Color.White;
            this.Size = new Size(300, 40);
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                _error = value;
                _lblMessage.Text = (value == null) ? string.Empty : value.Message;
            }
        }
    }
}
