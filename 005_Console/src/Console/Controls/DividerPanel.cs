/*
 * Draws a 3D border along one side of a panel so it can act as a divider, by default an etched
 * line on the top edge. Changing either border property repaints the panel only when the value
 * actually differs, and each paint draws the border over the client area after the normal panel
 * paint.
 */
using System;

using Category = System.ComponentModel.CategoryAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using ToolboxBitmap = System.Drawing.ToolboxBitmapAttribute;
using System.Windows.Forms;
using System.Drawing;

namespace Console.Controls
{
[ToolboxBitmapAttribute(typeof(Panel))]
public class DividerPanel : Panel
{
	private Border3DSide borderSide;
	private Border3DStyle border3DStyle;

	public DividerPanel() {
		borderSide = Border3DSide.Top;
		border3DStyle = Border3DStyle.Etched;
		this.DoubleBuffered = true;
	}

	public Border3DSide BorderSide {
		get { return borderSide; }
		set {
			if (borderSide != value) {
				borderSide = value;
				this.Invalidate();
			}
		}
	}

	public Border3DStyle Border3DStyle {
		get { return border3DStyle; }
		set {
			if (border3DStyle != value) {
				border3DStyle = value;
				this.Invalidate();
			}
		}
	}

	protected override void OnPaint(PaintEventArgs e) {
		if (e.ClipRectangle.IsEmpty)
			return;

		base.OnPaint(e);
		ControlPaint.DrawBorder3D(e.Graphics, this.ClientRectangle, border3DStyle, borderSide);
	}	
}
}
