using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Win32 calls: logon and token handling, network connections, console modes, disk geometry,
    /// cluster membership and the FIPS setting.
    /// </summary>
    public static class NativeMethods
    {
        #region Constants and enums

        public const int STD_INPUT_HANDLE = -10;
        public const uint ENABLE_LINE_INPUT = 0x0002;
        public const uint ENABLE_ECHO_INPUT = 0x0004;

        private const uint CLUSTER_ENUM_NODE = 0x00000001;

        public enum LogonType
        {
            Network = 3,
            NewCredentials = 9,
        }

        public enum LogonProvider
        {
            WinNT50 = 3,
        }

        public enum SecurityImpersonationLevel
        {
            Impersonation = 2,
        }

        public enum ResourceScope : uint
        {
            GlobalNetwork = 0x00000002,
        }

        public enum ResourceType : uint
        {
            Disk = 0x00000001,
        }

        public enum ResourceUsage : uint
        {
            Connectable = 0x00000001,
        }

        public enum ERROR
        {
            SUCCESS = 0,
        }

        /// <summary>
        /// The Win32 NETRESOURCE layout; do not reorder the fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NETRESOURCE
        {
            public uint dwScope;
            public uint dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        #endregion Constants and enums

        #region Logon and tokens

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                                            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr existingTokenHandle, int securityImpersonationLevel,
                                                 ref IntPtr duplicateTokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The system's text for a Win32 error code.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            return new Win32Exception(errorCode).Message;
        }

        #endregion Logon and tokens

        #region Network connections

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern int WNetCancelConnection2(string name, int flags, bool force);

        #endregion Network connections

        #region Console

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

        #endregion Console

        #region Files and disks

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector,
                                                    out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

        /// <summary>
        /// The sector size of the volume at <paramref name="rootPath"/>; 512 when it cannot be read.
        /// </summary>
        [Obsolete]
        public static bool GetBytesPerSector(string rootPath, out int bytesPerSector)
        {
            uint sectorsPerCluster, sectorSize, freeClusters, totalClusters;
            try
            {
                if (GetDiskFreeSpace(rootPath, out sectorsPerCluster, out sectorSize, out freeClusters, out totalClusters))
                {
                    bytesPerSector = (int)sectorSize;
                    return true;
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            bytesPerSector = 512;
            return false;
        }

        #endregion Files and disks

        #region Cluster

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode, EntryPoint = "GetNodeClusterState")]
        private static extern uint GetNodeClusterStateNative(string nodeName, out uint clusterState);

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenCluster(string clusterName);

        [DllImport("clusapi.dll")]
        private static extern bool CloseCluster(IntPtr hCluster);

        [DllImport("clusapi.dll")]
        private static extern IntPtr ClusterOpenEnum(IntPtr hCluster, uint dwType);

        [DllImport("clusapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint ClusterEnum(IntPtr hEnum, uint dwIndex, out uint lpdwType, StringBuilder lpszName, ref uint lpcchName);

        [DllImport("clusapi.dll")]
        private static extern uint ClusterCloseEnum(IntPtr hEnum);

        /// <summary>
        /// The cluster state of this computer; NotInstalled when there is no cluster software.
        /// </summary>
        public static ClusterState GetNodeClusterState()
        {
            uint state;
            try
            {
                if (GetNodeClusterStateNative(null, out state) != 0)
                    return ClusterState.NotInstalled;
            }
            catch (DllNotFoundException)
            {
                return ClusterState.NotInstalled;
            }
            return (ClusterState)state;
        }

        /// <summary>
        /// The names of the nodes of the cluster this computer runs in, or null when it runs in none.
        /// </summary>
        public static string[] GetNodeClusterNodeNames()
        {
            if (GetNodeClusterState() != ClusterState.Running)
                return null;

            IntPtr cluster = OpenCluster(null);
            if (cluster == IntPtr.Zero)
                return null;
            try
            {
                IntPtr nodes = ClusterOpenEnum(cluster, CLUSTER_ENUM_NODE);
                if (nodes == IntPtr.Zero)
                    return null;
                try
                {
                    List<string> names = new List<string>();
                    for (uint i = 0; ; i++)
                    {
                        uint type;
                        StringBuilder name = new StringBuilder(260);
                        uint length = (uint)name.Capacity;
                        if (ClusterEnum(nodes, i, out type, name, ref length) != 0)
                            break;
                        names.Add(name.ToString());
                    }
                    return names.ToArray();
                }
                finally
                {
                    ClusterCloseEnum(nodes);
                }
            }
            finally
            {
                CloseCluster(cluster);
            }
        }

        #endregion Cluster

        #region Cryptography

        [DllImport("bcrypt.dll")]
        public static extern uint BCryptGetFipsAlgorithmMode([MarshalAs(UnmanagedType.U1)] out bool pfEnabled);

        #endregion Cryptography
    }
}
