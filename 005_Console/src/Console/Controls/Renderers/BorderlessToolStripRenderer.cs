/*
 * Draws tool strips without the professional renderer's background and border, by giving both
 * paint steps empty bodies.
 */
using System;
using System.Windows.Forms;


namespace Console.Controls.Renderers
{
    class BorderlessToolstripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {

        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {

        }
    }
}
