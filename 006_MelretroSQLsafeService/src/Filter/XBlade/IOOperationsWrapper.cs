using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// Wrapper for the IOOperations functions provided from XBlade.dll.
    /// </summary>
    internal static class IOOperationsWrapper
    {
        /// <summary>
        /// Initialize all the internal data structures and resources needed to Clean the IO operations
        /// </summary>
        /// <returns>boolean true if successfull</returns>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeIOOperations();

        /// <summary>
        /// Attach a volume to the filesystem by parsing its instance id
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IOAttachVolume([MarshalAs(UnmanagedType.LPWStr)]string volName);

        /// <summary>
        /// Cleans up filter names
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CleanupFilterNames();

        /// <summary>
        /// Delete mounted volume reference
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearMountKeyNames([MarshalAs(UnmanagedType.LPWStr)]string XBKey);

    }
}
