/*
 * Bit-flag usage values for a network resource.
 */
namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    public enum ResourceUsage

    {
        Connectable = 0x00000001,
        Container = 0x00000002,
        NoLocalDevice = 0x00000004,
        Sibling = 0x00000008,
        Attached = 0x00000010,
        /// <summary>
        /// All is 0x13, leaving out NoLocalDevice and Sibling.
        /// </summary>
        All = (Connectable | Container | Attached)

    }
}
