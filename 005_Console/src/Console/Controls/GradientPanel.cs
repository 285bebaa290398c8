/*
 * Paints a panel background as a linear gradient from BackColor to GradientColor at the angle
 * given by Rotation. The brush is kept in a field and rebuilt when the control is created, when
 * any of those inputs changes and on every resize; each rebuild disposes the old brush and
 * invalidates the panel and its children. Painting fills the client area with the cached brush,
 * which is null while the client area has zero width or height.
 */
using System;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Category=System.ComponentModel.CategoryAttribute;
using Description=System.ComponentModel.DescriptionAttribute;
using ToolboxBitmap=System.Drawing.ToolboxBitmapAttribute;

namespace Console.Controls
{
[ToolboxBitmapAttribute(typeof(Panel))]
public class GradientPanel : Panel
{
   private LinearGradientBrush brush;

   public GradientPanel()
   {
		this.SetStyle(ControlStyles.UserPaint, true); 
		this.SetStyle(ControlStyles.AllPaintingInWmPaint, true); // don't erase the background 
		this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true); // no flickering 
		this.SetStyle(ControlStyles.ResizeRedraw, true);
		this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
   }

   private Color _gradientColor;
   public Color GradientColor
   {
      get
      {
         return _gradientColor;
      }
      set
      {
         _gradientColor = value;
         CreateBrush();
      }
   }

   private float _rotation;
   public float Rotation
   {
      get
      {
         return _rotation;
      }
      set
      {
         _rotation = value;
         CreateBrush();
      }
   }

   protected override void OnCreateControl()
   {
      CreateBrush();
      base.OnCreateControl();
   }

   protected override void Dispose(bool disposing)
   {
      if (disposing && brush != null)
      {
         brush.Dispose();
         brush = null;
      }
      base.Dispose(disposing);
   }

   private void CreateBrush()
   {
      if (brush != null)
      {
         brush.Dispose();
      }
      // A gradient brush needs a non-empty rectangle, so a zero-sized panel keeps no brush and
      // shows only the plain background.
      if (this.ClientRectangle.Width > 0 && this.ClientRectangle.Height > 0)
      {
         // The final true makes the brush scale the angle by the rectangle's proportions rather
         // than use it as a fixed screen angle.
         brush = new LinearGradientBrush(ClientRectangle, this.BackColor, _gradientColor, _rotation, true);
      }
      else
      {
         brush = null;
      }
      // Force invalidate of the whole client rectangle
      Invalidate(true);
   }

   protected override void OnPaintBackground(PaintEventArgs pevent)
   {
      // The base background is painted first, so BackColor still shows when no brush exists.
      base.OnPaintBackground(pevent);
      if (brush != null)
      {
         pevent.Graphics.FillRectangle(brush, this.ClientRectangle);
      }
   }

   protected override void OnResize(EventArgs e)
   {
      base.OnResize(e);

      CreateBrush();
   }

   protected override void OnBackColorChanged(EventArgs e)
   {
      base.OnBackColorChanged(e);
      CreateBrush();
   }
}
}
