using System;
using System.Runtime.InteropServices;

namespace Core.Win32
{
    /// <summary>
    /// The console's user32 calls, and the mapped-drive conversion of the paths users enter.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Button message that shows or hides the elevation shield.
        /// </summary>
        public const uint BCM_SETSHIELD = 0x160C;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shows the window as asked; false where the system has no user32 window calls.
        /// </summary>
        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            try
            {
                return NativeShowWindow(hWnd, nCmdShow);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Brings the window to the front; false where the system has no user32 window calls.
        /// </summary>
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            try
            {
                return NativeSetForegroundWindow(hWnd);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// The input with every path on a mapped drive replaced by its UNC path, so the service,
        /// which does not see the user's drive mappings, can open it. Several paths are separated
        /// by '|'.
        /// </summary>
        public static string GetMappedDriveUncPath(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            string[] paths = input.Split('|');
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = WNet.GetUNCPath(paths[i].Trim());
            }
            return string.Join("|", paths);
        }
    }
}
