/*
 * Network resource scopes with explicit values 1 through 5; these are sequential, not bit flags.
 */
namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    public enum ResourceScope
    {
        Connected = 0x00000001,
        GlobalNetwork = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005
    }

}
