/*
 * Product editions stored as 16-bit values, each with a Description display name; Unknown is 0 and
 * editions start at 1300.
 */
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// An enumration of SQLsafe product types
    /// </summary>
    public enum SQLsafeProductType : short
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("Enterprise Edition")]
        Enterprise = 1300,
        [Description("Freeware Edition")]
        Free = 1301,
        [Description("Lite Edition")]
        Lite = 1302,
    }
}
