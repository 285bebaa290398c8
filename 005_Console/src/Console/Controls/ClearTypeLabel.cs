using System.Drawing.Text;
using System.Windows.Forms;

namespace Console.Controls
{
    /// <summary>
    /// Label that draws its text with ClearType anti-aliasing, used for the dialogs' title lines.
    /// </summary>
    public class ClearTypeLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            base.OnPaint(e);
        }
    }
}
