/*
 * A user control holding two image buttons, one for scrolling up and one for scrolling down. Each
 * button's click is re-raised as this control's ScrollUp or ScrollDown event. The enabled state of
 * each button is exposed as a property, so a host can switch off a direction that has nowhere left
 * to go.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Console.Controls.Panels
{
	public class ScrollControl : System.Windows.Forms.UserControl
	{
		public delegate void ScrollUpEventHandler(object sender);
		public event ScrollUpEventHandler ScrollUp;

		public delegate void ScrollDownEventHandler(object sender);
		public event ScrollDownEventHandler ScrollDown;
		#region Designer
		private System.ComponentModel.IContainer components;
		#endregion
		private Buttons.MouseOverButton btnScrollUp;
		private Buttons.MouseOverButton btnScrollDown;

		public ScrollControl()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Reads and writes the up button's Enabled flag directly; this control keeps no copy of
        /// the state.
        /// </summary>
        public bool ScrollUpEnabled 
        {
            get
            {
                return btnScrollUp.Enabled;
            }
            set
            {
                btnScrollUp.Enabled = value;
            }
        }

        public bool ScrollDownEnabled
        {
            get
            {
                return btnScrollDown.Enabled;
            }
            set
            {
                btnScrollDown.Enabled = value;
            }
        }

        #region Events
        /// <summary>
        /// Re-raises the click with this control as sender rather than the inner button. The null
        /// check skips raising when nothing has subscribed.
        /// </summary>
        private void btnScrollUp_ButtonClicked(object sender)
		{
			if (ScrollUp != null)
			{
				ScrollUp(this);
			}
		}

		private void btnScrollDown_ButtonClicked(object sender)
		{
			if (ScrollDown != null)
			{
				ScrollDown(this);
			}
		}
		#endregion

		#region Dispose
		/// <summary>
		/// The components container is only disposed on an explicit dispose, not from a finalizer.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.btnScrollUp = new Console.Controls.Buttons.MouseOverButton();
            this.btnScrollDown = new Console.Controls.Buttons.MouseOverButton();
            this.SuspendLayout();
            // 
            // btnScrollUp
            // 
            this.btnScrollUp.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnScrollUp.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnScrollUp.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnScrollUp.DisabledImage = global::Console.Properties.Resources._24_ArrowUpDisabled;
            this.btnScrollUp.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnScrollUp.ImageSize = new System.Drawing.Size(24, 24);
            this.btnScrollUp.Location = new System.Drawing.Point(65, 10);
            this.btnScrollUp.MouseClickImage = global::Console.Properties.Resources._24_ArrowUpClicked;
            this.btnScrollUp.MouseOverImage = global::Console.Properties.Resources._24_ArrowUpHover;
            this.btnScrollUp.Name = "btnScrollUp";
            this.btnScrollUp.NormalImage = global::Console.Properties.Resources._24_ArrowUpNormal;
            this.btnScrollUp.ShowBorder = false;
            this.btnScrollUp.Size = new System.Drawing.Size(28, 28);
            this.btnScrollUp.TabIndex = 0;
            this.btnScrollUp.ButtonClicked += new Console.Controls.Buttons.MouseOverButton.ButtonClickedEventHandler(this.btnScrollUp_ButtonClicked);
            // 
            // btnScrollDown
            // 
            this.btnScrollDown.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnScrollDown.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnScrollDown.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnScrollDown.DisabledImage = global::Console.Properties.Resources._24_ArrowDownDisabled;
            this.btnScrollDown.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnScrollDown.ImageSize = new System.Drawing.Size(24, 24);
            this.btnScrollDown.Location = new System.Drawing.Point(101, 10);
            this.btnScrollDown.MouseClickImage = global::Console.Properties.Resources._24_ArrowDownClicked;
            this.btnScrollDown.MouseOverImage = global::Console.Properties.Resources._24_ArrowDownHover;
            this.btnScrollDown.Name = "btnScrollDown";
            this.btnScrollDown.NormalImage = global::Console.Properties.Resources._24_ArrowDownNormal;
            this.btnScrollDown.ShowBorder = false;
            this.btnScrollDown.Size = new System.Drawing.Size(28, 28);
            this.btnScrollDown.TabIndex = 1;
            this.btnScrollDown.ButtonClicked += new Console.Controls.Buttons.MouseOverButton.ButtonClickedEventHandler(this.btnScrollDown_ButtonClicked);
            // 
            // ScrollControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnScrollDown);
            this.Controls.Add(this.btnScrollUp);
            this.Name = "ScrollControl";
            this.Size = new System.Drawing.Size(194, 48);
            this.ResumeLayout(false);

		}
		#endregion
	}
}
