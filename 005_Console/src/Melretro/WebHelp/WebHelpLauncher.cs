using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Melretro.WebHelp
{
    /// <summary>
    /// Opens a page of the help installed with the program in the user's browser.
    /// </summary>
    public static class WebHelpLauncher
    {
        /// <summary>
        /// Opens the page, a web address or a path relative to the program's folder. False when
        /// the local page is not installed or nothing could open it; window is the handle of the
        /// window that shows it, when known.
        /// </summary>
        public static bool TryShowWebHelp(string page, out IntPtr window)
        {
            window = IntPtr.Zero;

            string target = page;
            if (!page.StartsWith("http:", StringComparison.OrdinalIgnoreCase) && !page.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                target = Path.Combine(folder, page.Replace('\\', Path.DirectorySeparatorChar));
                if (!File.Exists(target))
                    return false;
            }

            using (Process process = Process.Start(target))
            {
                if (process != null)
                {
                    try
                    {
                        process.WaitForInputIdle(5000);
                        window = process.MainWindowHandle;
                    }
                    catch (InvalidOperationException)
                    {
                        // The viewer has no window of its own (another instance showed the page).
                    }
                }
            }
            return true;
        }
    }
}
