/*
 * Wraps the Win32 FindFirstFile, FindNextFile and FindClose calls in one object that is both the
 * sequence and its enumerator. It yields either bare names or FileSystemItem records for entries
 * that match a search pattern. The static factories build an instance with a file or directory
 * filter. MoveNext opens the search handle lazily, advances it, closes it when the listing runs
 * out, and skips entries of the wrong kind as well as the '.' and '..' entries. The handle in
 * hFindFile is the only shared state: the Current getters, Reset and Dispose all test it against
 * -1. Because GetEnumerator returns the instance itself, one instance carries one search at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Implements IEnumerable and IEnumerator for both string and FileSystemItem, so the factories
    /// below can hand out the same instance as either sequence type.
    /// </summary>
    public sealed class FileSystemEnumerator : System.Collections.Generic.IEnumerator<string>, System.Collections.Generic.IEnumerator<FileSystemEnumerator.FileSystemItem>, System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerable<string>, System.Collections.Generic.IEnumerable<FileSystemEnumerator.FileSystemItem>, System.Collections.IEnumerable
    {
        /// <summary>
        /// Bit flags that MoveNext matches against an entry's kind; Both (1|2) would accept files
        /// and directories alike.
        /// </summary>
        private enum FileSystemObjectType
        {
            File = 1,
            Directory = 2,
            Both = 3
        }
        /// <summary>
        /// -1 is the Win32 invalid-handle value; the rest of the code compares hFindFile to new
        /// IntPtr(-1) directly to mean that no search is open.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private readonly string searchPath;
        /// <summary>
        /// Directory part of searchPath, for example C:\data for C:\data\*.safe; it is joined with
        /// each found name to build FileSystemItem.FullName.
        /// </summary>
        private readonly string searchPathDirectory;
        private readonly FileSystemEnumerator.FileSystemObjectType searchType;
        /// <summary>
        /// FindFirstFile and FindNextFile fill this in place through ref, so it describes the most
        /// recent entry the handle returned.
        /// </summary>
        private FileSystemEnumerator.WIN32_FIND_DATA currentFindData;
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "FindFirstFile", SetLastError = true)]
        private static extern System.IntPtr FindFirstFile(string pFileName, ref FileSystemEnumerator.WIN32_FIND_DATA pFindFileData);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "FindNextFile", SetLastError = true)]
        private static extern bool FindNextFile(System.IntPtr hFindFile, ref FileSystemEnumerator.WIN32_FIND_DATA lpFindFileData);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);
        /// <summary>
        /// Starts as -1 so that the first MoveNext calls FindFirstFile; it is set back to -1
        /// whenever the handle is closed.
        /// </summary>
        private IntPtr hFindFile = new IntPtr(-1);
        object System.Collections.IEnumerator.Current
        {
            get
            {
                // Returns null before the first MoveNext and after the search has ended, because
                // the find data is stale at those times.
                if (this.hFindFile == new IntPtr(-1))
                {
                    return null;
                }
                return this.currentFindData.cFilename;
            }
        }
        string IEnumerator<string>.Current
        {
            get
            {
                if (this.hFindFile == new IntPtr(-1))
                {
                    return null;
                }
                return this.currentFindData.cFilename;
            }
        }
        FileSystemEnumerator.FileSystemItem IEnumerator<FileSystemEnumerator.FileSystemItem>.Current
        {
            get
            {
                if (this.hFindFile == new IntPtr(-1))
                {
                    return null;
                }
                // Builds a new FileSystemItem on every read rather than caching one.
                return this.currentFindData.ToFileSystemItem(this.searchPathDirectory);
            }
        }
        private FileSystemEnumerator(string searchPath, FileSystemEnumerator.FileSystemObjectType searchType)
        {
            this.searchPath = searchPath;
            this.searchPathDirectory = Path.GetDirectoryName(searchPath);
            this.searchType = searchType;
        }
        /// <summary>
        /// Closes a handle that is still open when a caller stops enumerating without disposing.
        /// </summary>
        ~FileSystemEnumerator()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// searchPath goes unchanged to FindFirstFile, so it may hold wildcards; only entries
        /// without the directory attribute are returned.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<FileSystemEnumerator.FileSystemItem> GetFiles(string searchPath)
        {
            return new FileSystemEnumerator(searchPath, FileSystemEnumerator.FileSystemObjectType.File);
        }
        /// <summary>
        /// Builds the same file-only search as GetFiles.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<FileSystemEnumerator.FileSystemItem> GetVDBFiles(string searchPath)
        {
            return new FileSystemEnumerator(searchPath, FileSystemEnumerator.FileSystemObjectType.File);
        }
        public static System.Collections.Generic.IEnumerable<string> GetFileNames(string searchPath)
        {
            return new FileSystemEnumerator(searchPath, FileSystemEnumerator.FileSystemObjectType.File);
        }
        public static System.Collections.Generic.IEnumerable<string> GetDirectoryNames(string searchPath)
        {
            // Directory-only search; MoveNext still filters out '.' and '..'.
            return new FileSystemEnumerator(searchPath, FileSystemEnumerator.FileSystemObjectType.Directory);
        }

        private void Dispose(bool disposing)
        {
            // The guard means a second Dispose, or a Dispose after normal exhaustion, does not
            // call FindClose on a handle that is already closed.
            if (this.hFindFile != new IntPtr(-1))
            {
                FileSystemEnumerator.FindClose(this.hFindFile);
                this.hFindFile = new IntPtr(-1);
            }
        }

        void IDisposable.Dispose()
        {
            this.Dispose(true);
            // The handle is already closed, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            // Keeps advancing while a handle is open and the current entry is filtered out. The
            // kind test keeps an entry only when its kind bits fall within searchType: with
            // searchType File (1), a directory (2) gives 2 & 1 = 0, which is not 2, so it is
            // skipped.
            do
            {
                // No open handle means either the first call or a restart after the previous
                // search ended, so a new search begins.
                if (this.hFindFile == new IntPtr(-1))
                {
                    this.hFindFile = FileSystemEnumerator.FindFirstFile(this.searchPath, ref this.currentFindData);
                }
                else
                {
                    // FindNextFile returns false at the end of the listing or on error; in either
                    // case the handle is closed and set to -1, which ends the loop and makes
                    // MoveNext return false.
                    if (!FileSystemEnumerator.FindNextFile(this.hFindFile, ref this.currentFindData))
                    {
                        FileSystemEnumerator.FindClose(this.hFindFile);
                        this.hFindFile = new IntPtr(-1);
                    }
                }
            }
            while (this.hFindFile != new IntPtr(-1) && ((this.currentFindData.FileSystemObjectType & this.searchType) != this.currentFindData.FileSystemObjectType || this.currentFindData.cFilename == "." || this.currentFindData.cFilename == ".."));
            // If FindFirstFile finds nothing it returns -1, so the loop exits at once and this
            // returns false.
            return this.hFindFile != new IntPtr(-1);
        }

        void System.Collections.IEnumerator.Reset()
        {
            // Only closes the handle; the next MoveNext then restarts the search from the first
            // entry.
            if (this.hFindFile != new IntPtr(-1))
            {
                FileSystemEnumerator.FindClose(this.hFindFile);
                this.hFindFile = new IntPtr(-1);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Returns this instance, so every enumeration shares the same handle and position.
            return this;
        }

        System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator()
        {
            return this;
        }

        System.Collections.Generic.IEnumerator<FileSystemEnumerator.FileSystemItem> System.Collections.Generic.IEnumerable<FileSystemEnumerator.FileSystemItem>.GetEnumerator()
        {
            return this;
        }

        /// <summary>
        /// Immutable snapshot of one found entry, created by WIN32_FIND_DATA.ToFileSystemItem.
        /// </summary>
        public sealed class FileSystemItem
        {
            private readonly string fullname;
            private readonly string name;
            private readonly bool isDirectory;
            private readonly DateTime lastWriteTimeUtc;
            public string FullName
            {
                get
                {
                    return this.fullname;
                }
            }
            public string Name
            {
                get
                {
                    return this.name;
                }
            }
            public string DirectoryName
            {
                get
                {
                    // Computed from fullname on each call instead of being stored.
                    return Path.GetDirectoryName(this.fullname);
                }
            }
            public bool IsDirectory
            {
                get
                {
                    return this.isDirectory;
                }
            }
            public DateTime LastWriteTimeUtc
            {
                get
                {
                    return this.lastWriteTimeUtc;
                }
            }
            internal FileSystemItem(string fullname, string name, bool isDirectory, DateTime fileLastWriteTimeUtc)
            {
                this.fullname = fullname;
                this.name = name;
                this.isDirectory = isDirectory;
                this.lastWriteTimeUtc = fileLastWriteTimeUtc;
            }
        }
        /// <summary>
        /// Field order and the ByValTStr sizes mirror the native structure that FindFirstFile
        /// fills. CharSet.Auto must match the Auto entry points so that the string fields use the
        /// same character width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFilename;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
            public FileSystemEnumerator.FileSystemObjectType FileSystemObjectType
            {
                get
                {
                    // 0x10 is the Win32 directory attribute bit; any entry without it is reported
                    // as File, so this returns only File or Directory and never Both.
                    if ((this.dwFileAttributes & 16u) != 16u)
                    {
                        return FileSystemEnumerator.FileSystemObjectType.File;
                    }
                    return FileSystemEnumerator.FileSystemObjectType.Directory;
                }
            }
            internal FileSystemEnumerator.FileSystemItem ToFileSystemItem(string basePath)
            {
                // FILETIME holds 100-ns ticks since 1601 as two 32-bit halves. The low half is
                // cast through uint to stop sign extension: high 1 and low -1 combine to
                // 0x1FFFFFFFF instead of -1.
                return new FileSystemEnumerator.FileSystemItem(Path.Combine(basePath, this.cFilename), this.cFilename, this.FileSystemObjectType == FileSystemEnumerator.FileSystemObjectType.Directory, DateTime.FromFileTimeUtc((long)this.ftLastWriteTime.dwHighDateTime << 32 | (long)((uint)this.ftLastWriteTime.dwLowDateTime)));
            }
        }
    }
}
