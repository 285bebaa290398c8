using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// Native entry points exported by XBlade.dll; every import uses the Cdecl convention, so a new
    /// export declared here must use it too or the stack is unbalanced on return.
    /// </summary>
    internal static class IOOperationsWrapper
    {
        /************************************************************************
       - Initializes all needed resources for the XBlade Driver IO operations.
       * Caller must call this exactly once,
       * before calling any of the other XBlade IO operations.
       -----------------------------------------------------------------
       Return: boolean result - Operation was successful; false if failed

       Parameter(s): none
       -----------------------------------------------------------------*/
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean InitializeIOOperations();

        /************************************************************************
       IOAttachVolume - Marks a volume as protected
       As such, all writes to the volume will be recorded in the safe file
       -----------------------------------------------------------------
       Return: boolean result - Operation was successful; false if failed

       Parameter(s): [in] String volName - cannonical volume name,
                     as returned by FindFirstVolume() on which to attach
       -----------------------------------------------------------------*/
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean IOAttachVolume(
        [MarshalAs(UnmanagedType.LPWStr)] String volName);

        /************************************************************************
       CleanupFilterNames - Frees all memory allocated for logical filter names
       -----------------------------------------------------------------
       Return: no return value

       Parameter(s): none
       -----------------------------------------------------------------*/
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CleanupFilterNames();

        /// <summary>
        /// Clears the mount key names held natively for the given key; the key string is marshalled
        /// as a wide, null-terminated string, matching the other imports here.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearMountKeyNames([MarshalAs(UnmanagedType.LPWStr)] string XBKey);


    }
}
