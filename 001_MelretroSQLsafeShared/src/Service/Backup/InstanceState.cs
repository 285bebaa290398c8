namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Values of <see cref="OperationStatus.InstanceState"/>.
    /// </summary>
    public static class InstanceState
    {
        public const int Starting = 3;
    }
}
