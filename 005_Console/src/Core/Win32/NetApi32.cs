using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security;

namespace Core.Win32
{
    /// <summary>
    /// Exposes required API calls from NetApi32.dll
    /// </summary>
    public sealed class NetApi32
    {
        /// <summary>
        /// Needed to determine which servers are on the network
        /// </summary>
        public struct _SERVER_INFO_100
        {
            /// <summary>
            /// Field order and types follow the native SERVER_INFO_100 layout, which PtrToStructure
            /// uses to read each buffer entry, so the fields must not be reordered or retyped.
            /// </summary>
            internal int sv100_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string sv100_name;
        }

        /// <summary>
        /// Values are bit flags and can be combined with OR into one server-type filter for
        /// NetServerEnum.
        /// </summary>
        [Flags]
        public enum ServerType : uint
        {
            Workstation = 0x00000001,
                Server = 0x00000002,
                Sqlserver = 0x00000004,
                Domain_Ctrl = 0x00000008,
                Domain_Bakctrl = 0x00000010,
                Time_Source = 0x00000020,
                SFP = 0x00000040,
                Novell = 0x00000080,
                Domain_Member = 0x00000100 ,
                Printq_Server = 0x00000200 ,
                Dialin_Server = 0x00000400 ,
                Xenix_Server = 0x00000800,
                /// <summary>
                /// Server_UNIX has the same value as Xenix_Server, so the two names cannot be told
                /// apart when tested or combined.
                /// </summary>
                Server_UNIX = 0x00000800,
                NT = 0x00001000 ,
                WFW = 0x00002000 ,
                Server_MFPN    = 0x00004000 ,
                Server_NT      = 0x00008000 ,
                Potential_Browser = 0x00010000 ,
                Backup_Browser = 0x00020000 ,
                Master_Browser = 0x00040000 ,
                Domain_Master  = 0x00080000 ,
                Server_OSF     = 0x00100000 ,
                Server_VMW     = 0x00200000 ,
                Windows        = unchecked((int)0x00400000) ,
                DFS            = unchecked((int)0x00800000),
                Cluster_NT     = unchecked((int)0x01000000),
                Terminalserver = unchecked((int)0x02000000),
                Cluster_VS_NT  = unchecked((int)0x04000000),
                DCE            = unchecked((int)0x10000000),
                Alternate_Xport = unchecked((int)0x20000000),
                Local_List_Only = unchecked((int)0x40000000),
                /// <summary>
                /// Domain_Enum and All exceed int range; the (int) cast in GetNetworkComputers
                /// turns them into negative values with the same bits, so All is passed as -1.
                /// </summary>
                Domain_Enum    = 0x80000000,
                All            = 0xFFFFFFFF
        }

        #region DLL Accessors

        /// <summary>
        /// Retrieves a list of servers of a specified type.
        /// </summary>
        [DllImport("Netapi32",  EntryPoint="NetServerEnum", SetLastError=true, CharSet=CharSet.Auto), SuppressUnmanagedCodeSecurity]
        public static extern int NetServerEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string ServerNane, // machine to execute on
            int dwLevel, // level of information required
            ref IntPtr pBuf,// pointer to buffer that receives the data
            int dwPrefMaxLen,// max. length of returned data
            out int dwEntriesRead,   // number of servers enumed
            out int dwTotalEntries,   // total number of servers
            int dwServerType,  // server types to include in enumeration
            [MarshalAs(UnmanagedType.LPWStr)]string domain, // domain to enumerate
            out int dwResumeHandle   // handle used to resume enumeration
            );

        /// <summary>
        /// Frees the memory that the NetApiBufferAllocate function allocates.
        /// </summary>
        [DllImport("Netapi32", SetLastError=true), SuppressUnmanagedCodeSecurity]
        public static extern int NetApiBufferFree(
            IntPtr pBuf // buffer returned by another Net™ function
            );

        #endregion


        private NetApi32(){} // disallow instantiation.

        /// <summary>
        /// Returns a list of all menchines of a given type on the network
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetNetworkComputers(ServerType serverType)
        {
            // Returns the server names as strings in enumeration order; a non-zero status from
            // NetServerEnum yields an empty list with no error reported.
            ArrayList networkComputers = new ArrayList();

            IntPtr pBuf = IntPtr.Zero;
            IntPtr current = IntPtr.Zero;
            int entriesRead=0, totalEntries=0, resumeHandle=0;
            // Stride between entries in the returned buffer.
            int structSize = Marshal.SizeOf(typeof(_SERVER_INFO_100));

            try
            {
                // Level 100 matches _SERVER_INFO_100, and -1 as the preferred maximum length lets
                // the API allocate all entries in one call, so resumeHandle is not used again. A
                // null server runs the enumeration on the local machine, and a null domain means
                // the primary domain.
                int nStatus = NetApi32.NetServerEnum (null, 100, ref pBuf, -1, out entriesRead, out totalEntries, (int)serverType, null, out resumeHandle);

                if (nStatus == 0)
                {
                    for (int i = 0; i < entriesRead; i++)
                    {
                        // Entry address is the base plus i * structSize; with 8-byte pointers
                        // structSize is 16, so entry 2 starts at offset 32.
                        current = new IntPtr(pBuf.ToInt64() + (i * structSize));
                        _SERVER_INFO_100 serverInfo=(_SERVER_INFO_100)Marshal.PtrToStructure(current, typeof(_SERVER_INFO_100));
                    
                        networkComputers.Add(serverInfo.sv100_name);
                    }

                }
            }
            finally
            {
                // The buffer is allocated by NetServerEnum and must be released with
                // NetApiBufferFree; the finally block also runs if marshalling throws.
                NetApi32.NetApiBufferFree(pBuf);
            }


            return networkComputers;
        }
    }
}
