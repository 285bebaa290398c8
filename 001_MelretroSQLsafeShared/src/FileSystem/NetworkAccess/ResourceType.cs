/*
 * Resource types: Any = 0, Disk = 1, Print = 2, Reserved explicitly 8.
 */
namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    public enum ResourceType
    {
        Any,
        Disk,
        Print,
        Reserved = 0x00000008

    }
}
