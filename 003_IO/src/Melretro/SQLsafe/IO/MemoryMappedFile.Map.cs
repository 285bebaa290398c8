/*
 * Backs memory with a disk file through Win32 calls: Create opens the file, Extend builds a
 * mapping whose size is rounded up to the allocation granularity, and MapView and UnmapView hand
 * out and release raw pointers into that mapping. Extend replaces the mapping handle and size
 * fields shared with the rest of the partial class, so views taken before it grows still point at
 * the old, smaller mapping and must be mapped again to reach the new bytes. The granularity is
 * read from GetSystemInfo on the first Extend and kept in a field.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Melretro.SQLsafe.IO {
    public partial class MemoryMappedFile {
        /// <summary>
        /// Access, creation, flag and protection values passed to CreateFile, CreateFileMapping and
        /// MapViewOfFile.
        /// </summary>
        const uint GENERIC_READ                 = 0x80000000u;
        const uint GENERIC_WRITE                = 0x40000000u;
        const uint CREATE_ALWAYS                = 2u;
        const uint FILE_ATTRIBUTE_TEMPORARY     = 0x00000100u;
        const uint FILE_FLAG_DELETE_ON_CLOSE    = 0x04000000u;
        const uint PAGE_READWRITE               = 0x04u;
        const uint FILE_MAP_WRITE               = 0x0002u;

        /// <summary>
        /// Sequential layout matching the native structure that GetSystemInfo fills; only
        /// allocationGranularity is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEM_INFO {
            public ushort   processorArchitecture;
            public ushort   reserved;
            public uint     pageSize;
            public IntPtr   minimumApplicationAddress;
            public IntPtr   maximumApplicationAddress;
            public UIntPtr  activeProcessorMask;
            public uint     numberOfProcessors;
            public uint     processorType;
            public uint     allocationGranularity;
            public ushort   processorLevel;
            public ushort   processorRevision;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileMapping(SafeFileHandle file, IntPtr attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr MapViewOfFile(SafeFileHandle fileMapping, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, UIntPtr numberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr baseAddress);

        [DllImport("kernel32.dll")]
        static extern void GetSystemInfo(out SYSTEM_INFO systemInfo);

        ~MemoryMappedFile() {
            ReleaseOnFinalize();
        }

        /// <summary>
        /// Creates (or overwrites) the file and maps initialSize bytes of it. A temporary file is
        /// deleted when it is closed.
        /// </summary>
        public static MemoryMappedFile Create(string fileName, long initialSize, bool temporary) {
            // A temporary file gets FILE_FLAG_DELETE_ON_CLOSE, so the system removes it once its
            // last handle closes; otherwise no flags are set.
            uint flags = temporary ? (FILE_ATTRIBUTE_TEMPORARY | FILE_FLAG_DELETE_ON_CLOSE) : 0u;
            // Share mode 0 keeps other handles from opening the file while this one is held, and
            // CREATE_ALWAYS truncates any existing file.
            SafeFileHandle handle = CreateFile(fileName, GENERIC_READ | GENERIC_WRITE, 0u, IntPtr.Zero, CREATE_ALWAYS, flags, IntPtr.Zero);
            // SetLastError on the import lets GetLastWin32Error report why the open failed.
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            MemoryMappedFile file = new MemoryMappedFile(handle, initialSize);
            file.fileName = fileName;
            return file;
        }

        public string FileName {
            get { return fileName; }
        }

        /// <summary>
        /// The mapped size, a multiple of the allocation granularity.
        /// </summary>
        public long Size {
            get { return size; }
        }

        /// <summary>
        /// Grows the file and its mapping to at least newSize bytes, rounded up to the allocation
        /// granularity. Views of the old mapping stay valid until they are unmapped.
        /// </summary>
        public void Extend(long newSize) {
            // Zero means not yet fetched, so GetSystemInfo runs only on the first call.
            if (granularity == 0u) {
                SYSTEM_INFO info;
                GetSystemInfo(out info);
                granularity = info.allocationGranularity;
            }
            // Only growth is done: once a mapping exists, a request no larger than the current
            // size returns at once; with no mapping yet, any size goes on to create one.
            if (mapHandle != null && newSize <= size)
                return;

            // With a 65536 granularity, newSize 100000 gives (100000 + 65535) / 65536 = 2, so
            // 131072 bytes; newSize 0 gives 0, raised by Max to 1, so 65536.
            long rounded = Math.Max(1L, (newSize + granularity - 1) / granularity) * granularity;
            // The 64-bit size is split into high and low halves; a maximum size past the end of
            // the file makes the system grow the file on disk to that length.
            SafeFileHandle map = CreateFileMapping(fileHandle, IntPtr.Zero, PAGE_READWRITE, (uint)(rounded >> 32), (uint)rounded, null);
            if (map.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The old handle is closed only after the new mapping succeeds, so a failure leaves
            // the previous mapping and size in place.
            if (mapHandle != null)
                mapHandle.Close();
            mapHandle = map;
            size = rounded;
        }

        /// <summary>
        /// Maps length bytes from offset, which must be a multiple of the allocation granularity.
        /// </summary>
        public IntPtr MapView(long offset, long length) {
            IntPtr view = MapViewOfFile(mapHandle, FILE_MAP_WRITE, (uint)(offset >> 32), (uint)offset, new UIntPtr((ulong)length));
            if (view == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return view;
        }

        public void UnmapView(IntPtr view) {
            if (view != IntPtr.Zero)
                UnmapViewOfFile(view);
        }
    }
}
