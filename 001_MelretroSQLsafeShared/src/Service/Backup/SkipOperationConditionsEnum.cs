using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of operations.
    /// </summary>
    [Flags]
    public enum SkipOperationConditionsEnum
    {
        /// <summary>
        /// Only None and All exist; All sets the low 16 bits.
        /// </summary>
        None = 0,
        All = 0xFFFF
    }
}
