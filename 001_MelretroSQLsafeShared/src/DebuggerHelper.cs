using System.Diagnostics;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Helpers for looking at objects from an attached debugger.
    /// </summary>
    public static class DebuggerHelper
    {
        /// <summary>
        /// When a comparison found two objects not equal and a debugger is attached, writes both
        /// to the debugger's output.
        /// </summary>
        public static void DumpNotEqualObject(bool equal, object first, object second)
        {
            if (equal || !Debugger.IsAttached)
                return;
            Debugger.Log(0, "NotEqual", string.Format("Objects are not equal:\n  {0}\n  {1}\n", first, second));
        }
    }
}
