using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    ///     The category within SQLsafe to use for the metadata.  Used
    ///     to reference different methods to pull data back out when
    ///     necessary.
    /// </summary>
    [Serializable]
    public enum MetadataType : byte
    {
        /// <summary>
        /// Backed by byte and starting at 1, so 0 names no member.
        /// </summary>
        Olr = 1,
        // NOTE: Deprecated meta block for database contents (used by Cluster restore)
        CrossbladeContentMap = 2,
        CrossbladeExtentMap = 3,
    }
}
