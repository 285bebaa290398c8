using System;
using System.Windows.Forms;

namespace Console
{
    /// <summary>
    /// Start of the SQLvdb console.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // These must run before any window exists; the second call throws once one does.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
