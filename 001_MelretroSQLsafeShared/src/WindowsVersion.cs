using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Windows releases by their version numbers, for comparison with
    /// <see cref="Environment.OSVersion"/>.
    /// </summary>
    public static class WindowsVersion
    {
        /// <summary>
        /// Windows 8 and Windows Server 2012.
        /// </summary>
        public static readonly Version Eight = new Version(6, 2);
    }
}
