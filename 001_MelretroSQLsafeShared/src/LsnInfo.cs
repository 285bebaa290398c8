using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Summarizes the first, last, and checkpoint log sequence numbers in a backup.
    /// </summary>
    [Serializable]
    public struct LsnInfo
    {
        /// <summary>
        /// Extended-info entries with this type id are cast to SQL_CONFIG_INFO in
        /// FromBackupSetHeader.
        /// </summary>
        private const uint SqlConfigInfoType = 1313424211u;

        /// <summary>
        /// An empty instance that holds no LSN data.
        /// </summary>
        public static readonly LsnInfo Empty = new LsnInfo();

        /// <summary>
        /// LSN for the start of the transaction log.
        /// </summary>
        public readonly decimal FirstLsn;
        /// <summary>
        /// LSN for the end of the transaction log.
        /// </summary>
        public readonly decimal LastLsn;
        /// <summary>
        /// LSN for the checkpoint.
        /// </summary>
        public readonly decimal CheckpointLsn;
        /// <summary>
        /// LSN for the beginning of the database backup.
        /// </summary>
        public readonly decimal DatabaseBackupLsn;

        /// <summary>
        /// Initializes a new <see cref="LsnInfo"/> instance.
        /// </summary>
        /// <param name="firstLsn">LSN for the start of the transaction log.</param>
        /// <param name="lastLsn">LSN for the end of the transaction log.</param>
        /// <param name="checkpointLsn">LSN for the checkpoint.</param>
        /// <param name="databaseBackupLsn">LSN for the beginning of the database backup.</param>
        public LsnInfo(decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn)
        {
            FirstLsn = firstLsn;
            LastLsn = lastLsn;
            CheckpointLsn = checkpointLsn;
            DatabaseBackupLsn = databaseBackupLsn;
        }

        /// <summary>
        /// Attempts to convert a <see cref="BackupSetHeader" /> into an LsnInfo instance.
        /// </summary>
        /// <param name="header">The header to convert.</param>
        public static LsnInfo FromBackupSetHeader(BackupSetHeader header)
        {
            ArgumentHelper.AssertNotNull(header, "header");
            // The first matching entry wins. If none match, Empty is returned with all four LSNs
            // zero.
            foreach (ISQL_INFO info in header.ExtendedInfo)
            {
                if (info.Header.Type == SqlConfigInfoType)
                {
                    SQL_CONFIG_INFO cfg = (SQL_CONFIG_INFO)info;
                    return new LsnInfo(cfg.FirstLsn, cfg.LastLsn, cfg.CheckPointLsn, cfg.DatabaseBackupLsn);
                }
            }
            return Empty;
        }

        /// <summary>
        /// Formats an LSN string.  LSNs can be very long, so they're handled as strings
        /// and split into three colon-separated parts.
        /// </summary>
        /// <param name="lsn"></param>
        /// <returns></returns>
        public static string GetFormattedLsn(string lsn)
        {
            // The last 5 digits are the third part, the 10 before them the second, and the rest
            // the first. For example "25000000012300001" gives "25:123:1". Strings of 15 digits or
            // fewer are returned unchanged.
            if (lsn.Length > 15)
            {
                uint a = uint.Parse(lsn.Substring(0,lsn.Length - 15));
                uint b = uint.Parse(lsn.Substring(lsn.Length - 15, 10));
                ushort c = ushort.Parse(lsn.Substring(lsn.Length - 5, 5));
                return String.Format("{0}:{1}:{2}",new object[]{a,b,c});

            }
            return lsn;
        }
    }
}
