/*
 * Lists the network resources below a container through the Windows network enumeration calls,
 * yielding each entry as a NetworkResource. The method is an iterator, so nothing is opened until
 * the caller starts enumerating. Each pass of the loop fills one unmanaged buffer with a batch of
 * entries and yields them in order. Any nonzero status other than the end-of-items code becomes a
 * Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    /// <summary>
    /// Lists the network resources (domains, servers, shares) below a container, through the
    /// Windows network enumeration functions.
    /// </summary>
    public static class NetworkResourceEnumerator
    {
        /// <summary>
        /// Status WNetEnumResource returns once every entry has been read; it ends the sequence
        /// instead of raising an error.
        /// </summary>
        private const int ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Buffer size in bytes, used both for the allocation and as the size passed on every call.
        /// </summary>
        private const int BufferSize = 16384;

        /// <summary>
        /// Enumerates the resources below <paramref name="root"/>, or at the top of the network when
        /// it is null. The enumeration handle is closed when the sequence is finished or disposed.
        /// </summary>
        public static IEnumerable<NetworkResource> EnumerateResources(NetworkResource? root, ResourceScope scope, ResourceType type, ResourceUsage usage)
        {
            IntPtr handle;
            int result;
            if (root.HasValue)
            {
                NetworkResource container = root.Value;
                // The nullable's value is copied to a local because a ref argument needs a
                // variable.
                result = WNetOpenEnum(scope, type, usage, ref container, out handle);
            }
            else
            {
                result = WNetOpenEnum(scope, type, usage, IntPtr.Zero, out handle);
            }
            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
            try
            {
                int entrySize = Marshal.SizeOf(typeof(NetworkResource));
                while (true)
                {
                    // A count of -1 asks for as many entries as fit, and both values are reset on
                    // each pass because the call overwrites them.
                    int count = -1;
                    int size = BufferSize;
                    result = WNetEnumResource(handle, ref count, buffer, ref size);
                    if (result == ERROR_NO_MORE_ITEMS)
                    {
                        yield break;
                    }
                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Entries lie back to back from the buffer start, so with a 32-byte entry
                        // the third entry (i = 2) is read at offset 64.
                        yield return (NetworkResource)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * entrySize), typeof(NetworkResource));
                    }
                }
            }
            finally
            {
                // Runs when the loop ends, when it throws, or when the caller stops early and
                // disposes the enumerator.
                Marshal.FreeHGlobal(buffer);
                WNetCloseEnum(handle);
            }
        }

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetOpenEnum(ResourceScope scope, ResourceType type, ResourceUsage usage, ref NetworkResource container, out IntPtr handle);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetOpenEnum(ResourceScope scope, ResourceType type, ResourceUsage usage, IntPtr container, out IntPtr handle);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetEnumResource(IntPtr handle, ref int count, IntPtr buffer, ref int bufferSize);

        [DllImport("mpr.dll")]
        private static extern int WNetCloseEnum(IntPtr handle);
    }
}
