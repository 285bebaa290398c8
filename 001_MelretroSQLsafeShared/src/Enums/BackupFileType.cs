namespace Melretro.SQLsafe.Shared.Enums
{
    /// <summary>
    /// An enumeration of the types of backup storage methods.
    /// </summary>
    public enum BackupFileType
    {
        //
        // Summary:
        //     Backups created by SQLsafe
        Safe,
        //
        // Summary:
        //     Backups created by SQL Server native
        Bak,
    }
}
