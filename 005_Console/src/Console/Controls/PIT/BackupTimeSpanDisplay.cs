/*
 * Pairs a BackupTimeSpan with the row rectangle it is drawn in, and widens that rectangle when the
 * span's backup rectangles reach past its right edge.
 */
using System;
using System.Drawing;
using Core.BackupInfo;

namespace Console.Controls.PIT
{
    internal class BackupTimeSpanDisplay
    {
        private Rectangle _rect;
        private BackupTimeSpan _span;

        BackupTimeSpanDisplay() { }
        internal BackupTimeSpanDisplay(BackupTimeSpan span, Rectangle rect)
        {
            _span = span;
            _rect = rect;
        }

        internal Rectangle Rect
        {
            get { return _rect; }
            set { _rect = value; }
        }
        internal BackupTimeSpan Span
        {
            get { return _span; }
        }

        /// <summary>
        /// Passes a copy of _rect, so the span takes its Y and Height from it. Example: X 0, width
        /// 100 and a returned right edge of 150 widen the row to 150.
        /// </summary>
        internal void CalcBackupRects(DateTime start, DateTime end, float pixelsPerMinute)
        {
            int sub_max = _span.CalcBackupRects(_rect, start, end, pixelsPerMinute);
            if (_rect.Right < sub_max)
            {
                _rect.Width = sub_max - _rect.X;
            }
        }

        internal void DrawItem(Graphics graphics)
        {
            _span.DrawItem(graphics);
        }
    }
}
