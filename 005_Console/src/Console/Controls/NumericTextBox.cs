/*
 * A text box meant to hold only decimal digits: key presses other than digits and control
 * characters are dropped, and any text change that leaves a non-digit, such as a paste, is undone
 * by restoring the last all-digit text. NumericValue parses the current text as an int.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace Console.Controls
{
public class NumericTextBox : TextBox
{
	private Container components=null;

	public int NumericValue {
		get
		{
			int val=0;

			try
			{
				// Blank text gives 0, and text Convert.ToInt32 rejects, such as "9999999999" which
				// exceeds int.MaxValue, also falls to 0 in the catch.
				if (0==this.Text.Trim().Length)
					val=0;
				else
					val=Convert.ToInt32(this.Text);
			}
			catch
			{
				val=0;
			}
			return val;
		}
	}

	private string lastValue="";


	public NumericTextBox()
	{
		InitializeComponent();
	}

	protected override void OnKeyPress(KeyPressEventArgs e)
	{
		// Control characters (Backspace and the paste, copy and cut shortcuts) pass through, so editing still works.
		if(!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
			e.Handled = true;

		base.OnKeyPress(e);
	}

	protected override void OnTextChanged(EventArgs e)
	{
		base.OnTextChanged(e);

		if(!string.IsNullOrEmpty(this.Text))
		{
			bool allNumeric=true;
			for(int i=0;i<this.Text.Length;i++)
			{
				if(!char.IsDigit(Text[i]))
				{
					allNumeric=false;
					break;
				}
			}

			if(!allNumeric)
			{
				// Setting Text re-enters this method; the restored value is all digits or empty,
				// so that second pass just records it again.
				this.Text=lastValue;
				return;
			}

			lastValue = this.Text;
			return;
		}
		else
			lastValue = this.Text;
	}

	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
				components.Dispose();
		}

		base.Dispose( disposing );
	}

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.components = new Container();
	}
	#endregion
}
}
