using System;

using Melretro.SQLsafe.Shared;

namespace Core.Win32
{
    /// <summary>
    /// Handles all interaction with native Win32 calls regarding windowing.
    /// </summary>
    public class NativeHelper
    {
        /// <summary>
        /// Do not allow outside classes to construct
        /// </summary>
        private NativeHelper() { } 

        public static void SetButtonShield(IntPtr hButton, bool showShield)
        {
            Logger.DebugFormat(DebugFlag.Methods, "SetButtonShield({0}, {1})", hButton, showShield);
            // BCM_SETSHIELD reads the flag from lParam; true is sent as -1 cast to uint, which
            // sets all bits, and false as zero.
            NativeMethods.SendMessage(hButton, NativeMethods.BCM_SETSHIELD, 0, (uint)(showShield ? -1 : 0));
        }
    }
}
