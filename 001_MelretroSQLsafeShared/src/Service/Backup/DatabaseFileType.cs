using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of database files we can backup or restore
    /// with SQLsafe.
    /// </summary>
    [Serializable]
    public enum DatabaseFileType : byte
    {
        //
        // Summary:
        //     Unknown file type.
        Unknown = 0,
        //
        // Summary:
        //     Database filegroup file type.
        Data = 68, // 'D'
        //
        // Summary:
        //     Database log file type.
        Log = 76, // 'L'
        //
        // Summary:
        //     Database fulltext file type.
        FullTextCatalog = 70, // 'F'
        Filestream = 83, // 'S'
    }
}
