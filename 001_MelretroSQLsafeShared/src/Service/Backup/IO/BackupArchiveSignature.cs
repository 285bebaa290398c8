namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// An enumeration that is the represntation of “64-bit signature” of the archive file.
    /// </summary>
    public enum BackupArchiveSignature : uint
    {
        //
        // Summary:
        //     0x00000100
        SQLsafe1 = 0x00000100,
        //
        // Summary:
        //     0x45464153 -> 'SAFE'
        SQLsafe5 = 0x45464153,
        //
        // Summary:
        //     0x45504154 -> 'TAPE'
        MssqlTape = 0x45504154,
        //
        // Summary:
        //     0x5153534D -> 'MSSQ'
        MssqlCompressed = 0x5153534D

    }
}
