/*
 * Holds, in read-only fields, a database id with the status of its last backup operation, the
 * times of its last success and last failure, and a UTC offset; the type is marked serializable.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class DatabaseBackupInfo2
    {
        public readonly int DatabaseId;
        public readonly Melretro.SQLsafe.Shared.Service.Backup.OperationStatusCode LastStatus;
        public readonly DateTime LastSuccess;
        public readonly DateTime LastFailure;
        public readonly int UtcOffset;

        /// <summary>
        /// The constructor is private, so other types cannot call it; it copies each argument into
        /// its matching field.
        /// </summary>
        private DatabaseBackupInfo2(int databaseId,
                            Melretro.SQLsafe.Shared.Service.Backup.OperationStatusCode lastStatus,
                            DateTime lastSuccess,
                            DateTime lastFailure,
                            int utcOffset)
            {
                DatabaseId = databaseId;
                LastStatus = lastStatus;
                LastSuccess = lastSuccess;
                LastFailure = lastFailure;
                UtcOffset = utcOffset;
            }

    }
}
