using System;

namespace Melretro.SQLsafe.Service.Backup.Operations
{
    /// <summary>
    /// Recommends engine settings from the machine's resources.
    /// </summary>
    internal static class SQLsafeOptimizer
    {
        /// <summary>
        /// One virtual device per processor, within the 1..64 devices that a backup accepts.
        /// </summary>
        public static int GetRecommendedVDIDeviceCount()
        {
            return Math.Max(1, Math.Min(Environment.ProcessorCount, 64));
        }
    }
}
