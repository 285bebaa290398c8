using System;
using System.Drawing;
using System.Windows.Forms;

using Melretro.SQLsafe.Shared;

namespace Console.Dialogs
{
    /// <summary>
    /// Advanced debug logging settings: which parts log, how many log files are kept and how
    /// large one grows before the next is started.
    /// </summary>
    public class AdvancedLogSettingsDialog : BaseForm
    {
        /// <summary>
        /// The values the dialog edits.
        /// </summary>
        public class Model
        {
            private readonly DebugFlag _debugFlag;
            private readonly int _logFileRecycleLimit;
            private readonly ByteSize _logFileSizeLimit;

            public Model(DebugFlag debugFlag, int logFileRecycleLimit, ByteSize logFileSizeLimit)
            {
                _debugFlag = debugFlag;
                _logFileRecycleLimit = logFileRecycleLimit;
                _logFileSizeLimit = logFileSizeLimit;
            }

            public DebugFlag DebugFlag
            {
                get { return _debugFlag; }
            }

            public int LogFileRecycleLimit
            {
                get { return _logFileRecycleLimit; }
            }

            public ByteSize LogFileSizeLimit
            {
                get { return _logFileSizeLimit; }
            }
        }

        /// <summary>
        /// The flags offered, one check box each.
        /// </summary>
        private static readonly DebugFlag[] Flags = new DebugFlag[]
        {
            DebugFlag.ServiceLevel1, DebugFlag.ServiceLevel2, DebugFlag.BackupServiceEngine, DebugFlag.BackupServiceIO,
            DebugFlag.MapGeneration, DebugFlag.XBladeLevel1, DebugFlag.XBladeLevel2, DebugFlag.DriverTrace
        };

        private readonly CheckedListBox _lstFlags;
        private readonly NumericUpDown _numRecycle;
        private readonly NumericUpDown _numSize;
        private readonly ByteSizeUnit _sizeUnit;

        public AdvancedLogSettingsDialog(Model model)
        {
            this.Text = "Advanced Log Settings";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(340, 270);

            _lstFlags = new CheckedListBox();
            _lstFlags.CheckOnClick = true;
            _lstFlags.SetBounds(12, 12, 316, 140);
            foreach (DebugFlag flag in Flags)
            {
                _lstFlags.Items.Add(flag, (model.DebugFlag & flag) == flag);
            }

            Label lblRecycle = new Label();
            lblRecycle.Text = "Log files kept:";
            lblRecycle.SetBounds(12, 166, 180, 20);
            _numRecycle = new NumericUpDown();
            _numRecycle.SetBounds(200, 164, 128, 20);
            _numRecycle.Maximum = 1000;
            _numRecycle.Value = Math.Max(0, Math.Min(1000, model.LogFileRecycleLimit));

            _sizeUnit = model.LogFileSizeLimit.Unit;
            Label lblSize = new Label();
            lblSize.Text = "Log file size limit (" + _sizeUnit + "):";
            lblSize.SetBounds(12, 194, 180, 20);
            _numSize = new NumericUpDown();
            _numSize.SetBounds(200, 192, 128, 20);
            _numSize.Maximum = decimal.MaxValue;
            _numSize.Value = Math.Max(0, model.LogFileSizeLimit.Size);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.SetBounds(172, 234, 75, 23);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(253, 234, 75, 23);

            this.Controls.AddRange(new Control[] { _lstFlags, lblRecycle, _numRecycle, lblSize, _numSize, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// The values as edited.
        /// </summary>
        public Model DialogValue
        {
            get
            {
                DebugFlag debugFlag = DebugFlag.Disabled;
                foreach (DebugFlag flag in _lstFlags.CheckedItems)
                {
                    debugFlag |= flag;
                }
                return new Model(debugFlag, (int)_numRecycle.Value, new ByteSize(_numSize.Value, _sizeUnit));
            }
        }
    }
}
