/*
 * Network resource display kinds numbered from 0 in order; inserting a member renumbers every
 * later one.
 */
namespace Melretro.SQLsafe.Shared.FileSystem.NetworkAccess
{
    public enum ResourceDisplayType
    {
        Generic = 0,
        Domain,
        Server,
        Share,
        File,
        Group,
        Network,
        Root,
        ShareAdmin,
        Directory,
        Tree,
        NDSContainer
    }

}
