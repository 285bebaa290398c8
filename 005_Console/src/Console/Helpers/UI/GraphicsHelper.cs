using System.Drawing;
using System.Drawing.Drawing2D;

namespace Console.Helpers.UI
{
    /// <summary>
    /// Drawing shapes shared by the console's painted controls.
    /// </summary>
    internal static class GraphicsHelper
    {
        /// <summary>
        /// Path of a rectangle with rounded corners of the given radius; the radius shrinks to fit
        /// rectangles smaller than two radii. The caller disposes the path.
        /// </summary>
        internal static GraphicsPath RoundRect(Rectangle rect, int radius)
        {
            int diameter = System.Math.Min(radius * 2, System.Math.Min(rect.Width, rect.Height));
            GraphicsPath path = new GraphicsPath();
            if (diameter <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
