namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// Marks a device that reads or writes an archive's compressed blocks.
    /// </summary>
    public interface ICompressedBlockDevice
    {
    }
}
