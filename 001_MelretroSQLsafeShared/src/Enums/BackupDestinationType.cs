namespace Melretro.SQLsafe.Shared.Enums
{
    /// <summary>
    /// An enumeration of backup storage locationss
    /// </summary>
    public enum BackupDestinationType
    {
        /// <summary>
        /// Values are explicit; only 6 and 7 match PolicyLocationType numbers.
        /// </summary>
        FilesystemSingle = 0,
        FilesystemStriped = 1,
        FilesystemMirrored = 2,
        Tsm = 3,
        FilesystemDataDomain = 4,
        Cloud = 5,
        AzureBlob = 6,
        TSMStriped = 7,
    }
}
