/*
 * Records, for one database, the time of its last successful and last failed full, differential
 * and log backup, along with the matching restore times and file names. The two lookup methods
 * pick one of these times by BackupType and throw for any other type. GetNonLocalTimeString shifts
 * a time by the stored UtcOffset in hours and labels the result with the offset.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class DatabaseBackupInfo
    {
        private int databaseId;
        private DateTime lastFullBackup;
        private string lastFullBackupFilename;
        private DateTime lastDiffBackup;
        private DateTime lastLogBackup;
        private string lastLogBackupFilename;
        private DateTime lastFullFailure;
        private DateTime lastDiffFailure;
        private DateTime lastLogFailure;
        private int utcOffset;
        private DateTime lastLogRestore;
        private DateTime lastLogRestoreOperation;
        private string lastLogRestoreFilename;
        private DateTime lastRestoreFailure;

        public int DatabaseId
        {
            get { return databaseId; }
            set { databaseId = value; }
        }

        public DateTime LastFullBackup
        {
            get { return lastFullBackup; }
            set { lastFullBackup = value; }
        }

        public string LastFullBackupFilename
        {
            get { return lastFullBackupFilename; }
            // Null is stored as an empty string, so this getter and the other file-name getters
            // never return null.
            set { lastFullBackupFilename = (value == null) ? "" : value; }
        }

        public DateTime LastDiffBackup
        {
            get { return lastDiffBackup; }
            set { lastDiffBackup = value; }
        }
        
        public DateTime LastLogBackup
        {
            get { return lastLogBackup; }
            set { lastLogBackup = value; }
        }

        public string LastLogBackupFilename
        {
            get { return lastLogBackupFilename; }
            set { lastLogBackupFilename = (value == null) ? "" : value; }
        }

        public DateTime LastFullFailure
        {
            get { return lastFullFailure; }
            set { lastFullFailure = value; }
        }

        public DateTime LastDiffFailure
        {
            get { return lastDiffFailure; }
            set { lastDiffFailure = value; }
        }

        public DateTime LastLogFailure
        {
            get { return lastLogFailure; }
            set { lastLogFailure = value; }
        }

        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        public DateTime LastLogRestore
        {
            get { return lastLogRestore; }
            set { lastLogRestore = value; }
        }

        public DateTime LastLogRestoreOperation
        {
            get { return lastLogRestoreOperation; }
            set { lastLogRestoreOperation = value; }
        }

        public string LastLogRestoreFilename
        {
            get { return lastLogRestoreFilename; }
            set { lastLogRestoreFilename = (value == null) ? "" : value; }
        }

        public DateTime LastRestoreFailure
        {
            get { return lastRestoreFailure; }
            set { lastRestoreFailure = value; }
        }

        /// <summary>
        /// Only Full, Differential and Log are mapped; any other BackupType value throws
        /// InvalidOperationException.
        /// </summary>
        public DateTime GetFailedBackupTime(BackupType backupType)
        {
            switch (backupType)
            {
                case BackupType.Full:
                    return LastFullFailure;
                case BackupType.Differential:
                    return LastDiffFailure;
                case BackupType.Log:
                    return LastLogFailure;
                default:
                    throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
            }
        }

        public DateTime GetSuccessBackupTime(BackupType backupType)
        {
            switch (backupType)
            {
                case BackupType.Full:
                    return LastFullBackup;
                case BackupType.Differential:
                    return LastDiffBackup;
                case BackupType.Log:
                    return LastLogBackup;
                default:
                    throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
            }
        }

        /// <summary>
        /// Adds utcOffset hours to the given time and appends a GMT label built from the same
        /// offset.
        /// </summary>
        public string GetNonLocalTimeString(DateTime time)
        {
            // The three-section format writes positive offsets as "GMT+n" and negative ones as
            // "GMT-n" using the absolute value, and writes zero as "GMT". Example: 10:00 with an
            // offset of -5 becomes 05:00 followed by "(GMT-5)".
            return string.Format("{0} ({1:'GMT+'0;'GMT-'0;GMT})", time.AddHours(utcOffset), utcOffset);
        }
    }
}
