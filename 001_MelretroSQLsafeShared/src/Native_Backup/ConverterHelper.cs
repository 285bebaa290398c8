/*
 * Extension methods that map the product's BackupType to SMO's backup and restore action types
 * through two fixed dictionaries. Full and Differential both map to the Database action, Log maps
 * to Log and File maps to Files.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public static class ConverterHelper
    {
        private static readonly Dictionary<BackupType, BackupActionType> SafeToSmoActionTypeMap = new Dictionary<BackupType, BackupActionType>
            {
                {BackupType.Differential, BackupActionType.Database},
                {BackupType.Full, BackupActionType.Database},
                {BackupType.Log, BackupActionType.Log},
                {BackupType.File, BackupActionType.Files}
            };

        private static readonly Dictionary<BackupType, RestoreActionType> SafeToSmoRestoreActionTypeMap = new Dictionary<BackupType, RestoreActionType>
            {
                {BackupType.Differential, RestoreActionType.Database},
                {BackupType.Full, RestoreActionType.Database},
                {BackupType.Log, RestoreActionType.Log},
                {BackupType.File, RestoreActionType.Files}
            };

        public static BackupActionType ToSmoActionType(this BackupType type)
        {
            // A BackupType missing from the map throws KeyNotFoundException.
            return SafeToSmoActionTypeMap[type];
        }

        public static RestoreActionType ToSmoRestoreActionType(this BackupType type)
        {
            // Uses the same keys as the backup map, so the same four types are supported.
            return SafeToSmoRestoreActionTypeMap[type];
        }
    }
}
