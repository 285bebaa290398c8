using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Core.Win32
{
    /// <summary>
    /// Windows networking (mpr.dll): the UNC form of paths on mapped drives.
    /// </summary>
    public static class WNet
    {
        private const int UNIVERSAL_NAME_INFO_LEVEL = 1;
        private const int NO_ERROR = 0;
        private const int ERROR_MORE_DATA = 234;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// The UNC path of a path on a mapped drive; any other path, or one that cannot be
        /// resolved, is returned as it is.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            // Only a drive-letter path can be on a mapped drive.
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
                return path;

            int size = 1024;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int result = WNetGetUniversalName(path, UNIVERSAL_NAME_INFO_LEVEL, buffer, ref size);
                if (result == ERROR_MORE_DATA)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(size);
                    result = WNetGetUniversalName(path, UNIVERSAL_NAME_INFO_LEVEL, buffer, ref size);
                }
                if (result != NO_ERROR)
                    return path;

                // UNIVERSAL_NAME_INFO holds one pointer, to the UNC name in the same buffer.
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
            }
            catch (DllNotFoundException)
            {
                return path;
            }
            catch (EntryPointNotFoundException)
            {
                return path;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// False for a UNC path (\\server\share); mapped drives are told apart by their drive
        /// type.
        /// </summary>
        public static bool IsLocalPath(string path)
        {
            return !(path.StartsWith(@"\\") || path.StartsWith("//"));
        }
    }
}
