using System;
using OLR = Melretro.SQLsafe.Shared.Service.Backup.OLR;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Contains information used by a verify operation. Information includes parameters to be passed
    /// to the operation, backup set details, logging details, and progress on the operation.
    /// </summary>
    [Serializable]
    public sealed class VerifyOperationConfig : RestoreOperationConfig
    {
        public VerifyOperationConfig()
            : base(OperationType.Verify, null, 1)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyOperationConfig"/> class using the settings from
        /// the <paramref name="operationConfig"/> parameter.
        /// </summary>
        /// <param name="operationConfig">The settings used to build the underlying config instance.</param>
        /// <param name="backupSetIndex">The index of the backup set to verify.</param>
        public VerifyOperationConfig(OperationConfig operationConfig, int backupSetIndex)
            : base(OperationType.Verify, operationConfig, backupSetIndex)
        {
        }
    }

    /// <summary>
    /// Contains information used by a OLR operation. Information includes parameters to be passed
    /// to the restore operation, backup set details, logging details, and progress on the operation.
    /// </summary>
    [Serializable]
    [Obsolete("This class is no longer supported.", false)]
    public sealed class ObjectRestoreOperationConfig : CommonRestoreOperationConfig
    {
        Melretro.SQLsafe.Shared.Service.Backup.OLR.TableMetadataLite tableMetadata;
        string targetTableName;
        string blobTempPath;

        private ObjectRestoreOperationConfig()
            : base(OperationType.ObjectLevelRecovery, null, 1)
        { }

        public override string GetScript()
        {
            throw new NotSupportedException();
        }
    }
}
