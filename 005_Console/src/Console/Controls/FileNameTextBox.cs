/*
 * Pairs a file name text box with a Browse button that opens a file dialog and writes the chosen
 * path or paths back into the box. The dialog takes its multi-select, filter and filter index from
 * this control's properties, and the text box's Multiline setting decides how several files are
 * written. Edits to the inner text box are passed on through InputTextChanged, and
 * FilenameSelected is raised after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Console.Controls
{
public class FileNameTextBox : UserControl
{
	public delegate void InputTextChangedEventHandler(object sender, EventArgs e);
	public event InputTextChangedEventHandler InputTextChanged;

	public delegate void FilenameSelectedEventHandler(object sender);
	public event FilenameSelectedEventHandler FilenameSelected;

	private string	_filter=string.Empty;
	private bool	_multiFileSelect;
	private int		_filterIndex;

	private System.ComponentModel.IContainer components=null;
	public TextBox txtInput;
	private Button btnBrowse;

	public FileNameTextBox()
	{
		InitializeComponent();
	}

	public bool Multiline {
		get { return (this.txtInput.Multiline); }
		set { this.txtInput.Multiline=value; }
	}

	public bool MultiFileSelect {
		get { return (this._multiFileSelect); }
		set { this._multiFileSelect=value; }
	}

	public string Filter {
		get { return (this._filter); }
		set { this._filter=value; }
	}

	public int FilterIndex {
		get { return (this._filterIndex); }
		set { this._filterIndex=value; }
	}

	private void btnBrowse_Click(object sender, EventArgs e)
	{
		OpenFileDialog openFileDialog=new OpenFileDialog();

		openFileDialog.Multiselect=this.MultiFileSelect;
		openFileDialog.Filter=this._filter;
		openFileDialog.FilterIndex=this._filterIndex;

		if (DialogResult.OK==openFileDialog.ShowDialog(this.FindForm()))
		{
			// Multiline puts one path per line; a single-line box with multi-select joins the
			// names with '|', so picking a.txt and b.txt gives "a.txt|b.txt"; otherwise only
			// FileName is used.
			if (this.Multiline)
				txtInput.Lines=openFileDialog.FileNames;
			else if (!this.MultiFileSelect)
				txtInput.Text=openFileDialog.FileName;
			else if (0<openFileDialog.FileNames.Length) {
				// Build Multidocument String
				StringBuilder str=new StringBuilder(1024);

				foreach (string name in openFileDialog.FileNames) {
					if (0<str.Length) str.Append("|");
					str.Append(name);
				}

				txtInput.Text=str.ToString();
			}
			else
				txtInput.Text=string.Empty;

			// Raised only after OK and after the text is set, so a handler reading txtInput sees
			// the new paths; any InputTextChanged caused by the same change has already fired.
			if (null!=this.FilenameSelected) this.FilenameSelected(this);
		}

	}

	private void txtInput_TextChanged(object sender, EventArgs e)
	{
		// The sender passed on is the inner text box, not this control.
		if (null!=this.InputTextChanged)
			this.InputTextChanged(sender, e);
	}

	private void txtInput_KeyDown(object sender, KeyEventArgs e)
	{

	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && null!=components)
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.txtInput=new System.Windows.Forms.TextBox();
		this.btnBrowse=new System.Windows.Forms.Button();
		this.SuspendLayout();
		//
		// txtInput
		//
		this.txtInput.Anchor=((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		this.txtInput.AutoCompleteMode=System.Windows.Forms.AutoCompleteMode.Suggest;
		this.txtInput.AutoCompleteSource=System.Windows.Forms.AutoCompleteSource.FileSystem;
		this.txtInput.Location=new System.Drawing.Point(0, 1);
		this.txtInput.Name="txtInput";
		this.txtInput.Size=new System.Drawing.Size(170, 20);
		this.txtInput.TabIndex=0;
		this.txtInput.TextChanged+=new System.EventHandler(this.txtInput_TextChanged);
		this.txtInput.KeyDown+=new System.Windows.Forms.KeyEventHandler(this.txtInput_KeyDown);
		//
		// btnBrowse
		//
		this.btnBrowse.Anchor=((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.btnBrowse.BackColor=System.Drawing.SystemColors.Control;
		this.btnBrowse.Location=new System.Drawing.Point(175, 0);
		this.btnBrowse.Name="btnBrowse";
		this.btnBrowse.Size=new System.Drawing.Size(75, 23);
		this.btnBrowse.TabIndex=1;
		this.btnBrowse.Text="Browse...";
		this.btnBrowse.UseVisualStyleBackColor=true;
		this.btnBrowse.Click+=new System.EventHandler(this.btnBrowse_Click);
		//
		// FileNameTextBox
		//
		this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Inherit;
		this.BackColor=System.Drawing.Color.Transparent;
		this.Controls.Add(this.btnBrowse);
		this.Controls.Add(this.txtInput);
		this.Name="FileNameTextBox";
		this.Size=new System.Drawing.Size(250, 23);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
	#endregion
}
}
