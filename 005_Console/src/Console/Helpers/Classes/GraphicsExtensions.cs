using System.Drawing;
using System.Drawing.Drawing2D;

using Console.Helpers.UI;

namespace Console.Helpers.Classes
{
    /// <summary>
    /// Drawing shapes called on the rectangle or graphics they apply to.
    /// </summary>
    internal static class GraphicsExtensions
    {
        /// <summary>
        /// See <see cref="GraphicsHelper.RoundRect"/>.
        /// </summary>
        internal static GraphicsPath RoundRect(this Rectangle rect, int radius)
        {
            return GraphicsHelper.RoundRect(rect, radius);
        }

        /// <summary>
        /// Draws a tool-tip balloon with the text in rect: the body takes one half of the height
        /// and the pointer the other. With yDirUp the pointer is at the top, pointing up, else at
        /// the bottom; with xDirUp it sits at the left edge, else at the right edge.
        /// </summary>
        internal static void DrawBalloon(this Graphics graphics, string text, Font font, Rectangle rect, bool yDirUp, bool xDirUp)
        {
            int half = rect.Height / 2;
            Rectangle body = new Rectangle(rect.X, yDirUp ? rect.Y + half : rect.Y, rect.Width - 1, half - 1);
            int tipX = xDirUp ? rect.Left : rect.Right - 1;
            int baseX = xDirUp ? rect.Left + half : rect.Right - 1 - half;
            int tipY = yDirUp ? rect.Top : rect.Bottom - 1;
            int baseY = yDirUp ? body.Top : body.Bottom;

            using (GraphicsPath path = GraphicsHelper.RoundRect(body, 4))
            {
                path.AddPolygon(new Point[] { new Point(tipX, tipY), new Point(tipX, baseY), new Point(baseX, baseY) });
                graphics.FillPath(SystemBrushes.Info, path);
                graphics.DrawPath(SystemPens.InfoText, path);
            }

            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                graphics.DrawString(text, font, SystemBrushes.InfoText, body, format);
            }
        }
    }
}
