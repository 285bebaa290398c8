using System;

namespace Melretro.SQLsafe.Service.Backup.Win32
{
    /// <summary>
    /// Win32 constants and error texts used by the backup archive stream.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// WaitForSingleObject result: the time-out elapsed before the object was signalled.
        /// </summary>
        public const uint WAIT_TIMEOUT = 0x00000102;

        /// <summary>
        /// The system's text for a Win32 error code.
        /// </summary>
        public static string GetWin32ErrorDescription(int errorCode)
        {
            return Melretro.SQLsafe.Shared.NativeMethods.GetErrorMessage(errorCode);
        }
    }
}
