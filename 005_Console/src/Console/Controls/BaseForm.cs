using System;
using System.Drawing;
using System.Windows.Forms;

namespace Console.Controls
{
    /// <summary>
    /// Base of the console's forms: the console icon and the Tahoma font the dialogs are laid out
    /// in. Designers that set their own icon or font override these.
    /// </summary>
    public class BaseForm : Form
    {
        public BaseForm()
        {
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Icon = global::Console.Properties.Resources.SQLvr;
        }
    }
}
