namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Values of <see cref="OperationStatus.DatabaseState"/>, as SQL Server numbers a database's state.
    /// </summary>
    public static class DatabaseState
    {
        public const int OnLine = 0;
    }
}
