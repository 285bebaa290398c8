using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: Content of this file is duplicated in the SQLsafe native engine.
    //       Any changes to this file should be reflected in ESQLsafeBackupController.h

    /// <summary>
    /// An enumeration of the types of backups or restores SQLsafe can perform and track.
    /// </summary>
    [Serializable]
    public enum DatabaseStatisticType
    {
        /// <summary>
        /// Groups of 16: bases 0, 16, 32, 64 and 80 plus an offset of 0 Full, 1 Diff or 2 Log. For
        /// example, LogRestore = 16 + 2 = 18.
        /// </summary>
        FullBackup = 0,
        DiffBackup = 1,
        LogBackup = 2,
        FullRestore = 16,
        DiffRestore = 17,
        LogRestore = 18,
        FullVerify = 32,
        DiffVerify = 33,
        LogVerify = 34,
        FullInstantRestore = 64,
        DiffInstantRestore = 65,
        LogInstantRestore = 66,
        FullHydrate = 80,
        DiffHydrate = 81,
        LogHydrate = 82
    }
}
