using System;
using System.Drawing;
using System.Windows.Forms;

namespace Console.Dialogs
{
    /// <summary>
    /// The console's own help window, used when no help viewer is installed. It is kept for the
    /// life of the process: closing it only hides it.
    /// </summary>
    public class WebHelpDialog : BaseForm
    {
        private readonly WebBrowser _browser;

        public WebHelpDialog()
        {
            this.Text = "SQLvdb Help";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(800, 600);

            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            this.Controls.Add(_browser);
        }

        /// <summary>
        /// Shows the page at the address.
        /// </summary>
        public void GoTo(string url)
        {
            this.Text = "SQLvdb Help - " + url;
            _browser.Navigate(url);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
