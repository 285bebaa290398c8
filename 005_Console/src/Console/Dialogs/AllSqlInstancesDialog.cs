using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Core.Win32;
using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
    /// <summary>
    /// Lists the computers that announce a SQL Server on the network (NetServerEnum), read in the
    /// background; the chosen name, or one typed in, is <see cref="SelectedInstance"/>.
    /// </summary>
    public class AllSqlInstancesDialog : BaseForm
    {
        private readonly ListBox _lstInstances;
        private readonly TextBox _txtInstance;
        private readonly Label _lblStatus;
        private readonly BackgroundWorker _worker;

        public AllSqlInstancesDialog()
        {
            this.Text = "SQL Server Instances";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(320, 300);

            _lblStatus = new Label();
            _lblStatus.Text = "Searching the network...";
            _lblStatus.SetBounds(12, 9, 296, 20);

            _lstInstances = new ListBox();
            _lstInstances.SetBounds(12, 32, 296, 186);
            _lstInstances.SelectedIndexChanged += delegate { if (_lstInstances.SelectedItem != null) _txtInstance.Text = _lstInstances.SelectedItem.ToString(); };
            _lstInstances.DoubleClick += delegate { if (_lstInstances.SelectedItem != null) DialogResult = DialogResult.OK; };

            _txtInstance = new TextBox();
            _txtInstance.SetBounds(12, 228, 296, 20);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.SetBounds(152, 264, 75, 23);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(233, 264, 75, 23);

            this.Controls.AddRange(new Control[] { _lblStatus, _lstInstances, _txtInstance, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            _worker = new BackgroundWorker();
            _worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = NetApi32.GetNetworkComputers(NetApi32.ServerType.Sqlserver); };
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        public string SelectedInstance
        {
            get { return _txtInstance.Text.Trim(); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _worker.RunWorkerAsync();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed)
                return;

            if (e.Error != null)
            {
                // Where the network browse is not available the name can still be typed in.
                Logger.Debug("AllSqlInstancesDialog: ", e.Error);
                _lblStatus.Text = "Network search failed; type the name below.";
                return;
            }

            ArrayList computers = (ArrayList)e.Result;
            computers.Sort();
            foreach (string computer in computers)
            {
                _lstInstances.Items.Add(computer);
            }
            _lblStatus.Text = string.Format("{0} server(s) found:", computers.Count);
        }
    }
}
