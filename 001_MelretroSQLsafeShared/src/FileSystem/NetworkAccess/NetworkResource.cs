/*
 * Managed mirror of the Win32 NETRESOURCE record; as a struct it is marshaled sequentially, so
 * field order must stay as declared.
 */
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    public struct NetworkResource
    {
        public ResourceScope Scope;
        public ResourceType Type;
        public ResourceDisplayType DisplayType;
        public ResourceUsage Usage;
        /// <summary>
        /// LPTStr marshals each string as an ANSI or Unicode pointer, depending on the calling
        /// declaration's character set.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpLocalName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpRemoteName;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpComment;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpProvider;
    }
}
