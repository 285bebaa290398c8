namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Marks a status that only tells how things stand at the moment it is sent, so it may be
    /// dropped when the status queue is long.
    /// </summary>
    public interface ITemporalStatus
    {
    }
}
