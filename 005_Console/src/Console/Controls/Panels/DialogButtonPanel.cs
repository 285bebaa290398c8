/*
 * A panel for dialog buttons that uses the system control color and draws a one-pixel ControlLight
 * line across its top edge, separating it from the content above. The line is drawn during
 * background painting, right after the base background, so it sits on top of the filled color.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;

using Category=System.ComponentModel.CategoryAttribute;
using Description=System.ComponentModel.DescriptionAttribute;
using ToolboxBitmap=System.Drawing.ToolboxBitmapAttribute;

namespace Console.Controls.Panels
{
public class DialogButtonPanel : Panel
{
	private System.ComponentModel.IContainer components=null;

	public DialogButtonPanel()
	{
		InitializeComponent();

		this.BackColor=SystemColors.Control;
	}

	protected override void OnPaintBackground(PaintEventArgs pevent)
	{
		base.OnPaintBackground(pevent);

		pevent.Graphics.DrawLine(SystemPens.ControlLight, new Point(0, 0), new Point(Width, 0));
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) {
			if (null!=components)
				components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.components=new System.ComponentModel.Container();
	}
	#endregion
}
}
