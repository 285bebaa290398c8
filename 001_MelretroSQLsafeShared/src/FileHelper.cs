/*
 * File-system checks that report on a file without changing it. IsFileLocked tries to open the
 * file and uses the low 16 bits of the HRESULT of any IOException to tell sharing or lock
 * violations from other errors. GetFileProcessName scans running processes for one that has loaded
 * a module with the file's name. CheckFilePathExists tests the path cut at the first space of its
 * file name. The methods share no state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    public static class FileHelper
    {
        /// <summary>
        /// HRESULT codes for file functions
        /// </summary>
        private enum Hresult : int
        {
            S_OK = 0x0000,
            E_ACCESSDENIED = unchecked((Int32)0x80070005),
            /// <summary>
            /// These are Win32 error codes 32 and 33, compared below against the low word of an
            /// HRESULT.
            /// </summary>
            ERROR_SHARING_VIOLATION = 0x20,
            ERROR_LOCK_VIOLATION = 0x21,
        }
        /// <summary>
        /// Determines if a file is locked or available for read/write
        /// </summary>
        /// <param name="filePath">full path to check</param>
        /// <returns>whether or not the file path is accessible</returns>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                // FileMode.Open with the default read/write access and no sharing fails while
                // another handle holds the file. A missing file throws FileNotFoundException,
                // whose code matches neither, so the result is false.
                using (File.Open(filePath, FileMode.Open))
                {
                }
            }
            catch (IOException ex)
            {
                // For example, a sharing violation has HRESULT 0x80070020; masking with 0xffff
                // leaves 0x20, which matches.
                var hr = Marshal.GetHRForException(ex) & 0xffff;
                return ((hr) == (int)Hresult.ERROR_SHARING_VIOLATION) ||
                       ((hr) == (int)Hresult.ERROR_LOCK_VIOLATION);
            }
            catch (Exception e)
            {
                // Other failures, such as an UnauthorizedAccessException, are only logged and
                // reported as not locked.
                Logger.DebugFormat("FileHelper.IsFileLocked({0}) - {1}", filePath, e.Message);
            }
            return false;
        }

        public static string GetFileProcessName(string filePath)
        {
            try
            {
                var processes = Process.GetProcesses();

                var fileName = Path.GetFileName(filePath);

                foreach (var process in processes)
                {
                    try
                    {
                        // Only processes with a main window are checked. Reading Modules can throw
                        // for processes that cannot be inspected, and the inner catch skips those.
                        if (process.MainWindowHandle != IntPtr.Zero && !process.HasExited)
                            foreach (ProcessModule processModule in process.Modules)
                                if (string.Compare(processModule.ModuleName, fileName, true) == 0)
                                    return process.ProcessName;
                    }
                    catch
                    {
                        // Just keep going with other processes
                    }
                }
            }
            catch (Exception e)
            {
                // If the process list cannot be read, the exception message is returned in place
                // of a process name.
                return e.Message;
            }

            // Empty means no windowed process has a module with this file name.
            return string.Empty;
        }

        /// <summary>
        /// Moved logic from Shared.Native_Backup.BackupDiskFile.CheckFile and BackupDiskHelper.FileExists into this function
        /// </summary>
        /// <param name="filePath">The disk backup file to look for</param>
        /// <returns>FileExists</returns>
        public static bool CheckFilePathExists(string filePath)
        {
            try
            {
        
                var fileInfo = new FileInfo(filePath);

                if (fileInfo != null)
                {
                    // The file name is cut at its first space, e.g. C:\bak\db.bak 2 checks
                    // C:\bak\db.bak. A name with no space is checked as is.
                    var mainFile = Convert.ToString(fileInfo.DirectoryName + "\\" + fileInfo.Name.Split(' ')[0]);
                    return File.Exists(mainFile);
                }

                return false;
            }
            catch
            {
                // Paths that FileInfo rejects throw and are reported as not existing.
                return false;
            }
        }
    }

}
