using System;
using System.Drawing;
using System.Windows.Forms;

using Console.Controls.Animation;

namespace Console.Controls
{
    /// <summary>
    /// Panel shown over a list or result while it is loading: a turning busy circle and a line
    /// of status text, both centred.
    /// </summary>
    public class StatusControl : UserControl
    {
        private readonly LoadingCircle _loading;
        private readonly Label _lblStatus;

        public StatusControl()
        {
            _loading = new LoadingCircle();
            _loading.StylePreset = LoadingCircle.StylePresets.IE7;
            _loading.Size = new Size(40, 40);
            _loading.Color = Color.DarkGray;

            _lblStatus = new Label();
            _lblStatus.AutoSize = false;
            _lblStatus.TextAlign = ContentAlignment.TopCenter;
            _lblStatus.BackColor = Color.Transparent;

            this.Controls.Add(_loading);
            this.Controls.Add(_lblStatus);
        }

        /// <summary>
        /// The text under the busy circle.
        /// </summary>
        public string StatusText
        {
            get { return _lblStatus.Text; }
            set { _lblStatus.Text = value; }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);

            int top = Math.Max(0, (ClientSize.Height - _loading.Height - 30) / 2);
            _loading.Location = new Point((ClientSize.Width - _loading.Width) / 2, top);
            _lblStatus.SetBounds(0, _loading.Bottom + 4, ClientSize.Width, Math.Max(20, ClientSize.Height - _loading.Bottom - 4));
        }

        /// <summary>
        /// The circle turns only while the control is shown.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            _loading.Active = Visible;
        }
    }
}
