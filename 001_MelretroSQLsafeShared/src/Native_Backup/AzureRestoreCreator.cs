/*
 * Restores a database from an Azure blob backup by adding credential handling to the file-system
 * restore path. RestoreDatabase creates credentials for the target server before handing off to
 * the base restore, and Dispose clears them only if they were set. The Source converter applies
 * only when the configured destination type is AzureBlob, and it points the restore at a URL
 * device built from the blob container's address and the backup file name.
 */
using System;
using System.Collections.Generic;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.WindowsAzure.Storage.Blob;

using Melretro.SQLsafe.Shared.Configuration;
using Melretro.SQLsafe.Shared.Cloud;
using Melretro.SQLsafe.Shared.Commands;
using Melretro.SQLsafe.Shared.Diagnostic;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Repository.SQLsafe;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Wmi;

using SQLSafeCloud = Melretro.SQLsafe.Shared.Cloud;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public class AzureRestoreCreator : FileSystemNativeRestoreCreator
    {
        public AzureRestoreCreator(RestoreOperationConfig config) : base(config) { }

        public override void Dispose()
        {
            if (Creds != null) { ClearCredentials(); }
            base.Dispose();
        }

        public override IList<string> RestoreDatabase()
        {
            // Credentials are created before the base restore runs, so they exist when the
            // converter builds the URL device.
            Creds = CreateCredentials(TargetServer, Config.AzureConfig);

            return base.RestoreDatabase();
        }

        protected override BackupConverter<RestoreOperationConfig, Restore> Source
        {
            get
            {
                return CreateConverter
                    (
                     cf => cf.BackupDestinationType == BackupDestinationType.AzureBlob,
                     (cf, bk) =>
                         {
						               var container = SQLSafeCloud.Cloud.AzureHelper.GetBlobContainer(cf.AzureConfig, null);

                           // The device name is the container's absolute URI, a slash, then the
                           // backup file name.
                           var device = new BackupDeviceItem
                            (
                             String.Format("{0}/{1}", container.Uri.AbsoluteUri, cf.BackupFilename),DeviceType.Url,cf.AzureConfig.StorageAccount
                            );

						               // For major versions 13 and above, no credential name is
						               // set on the restore here.
						               if(TargetServer.VersionMajor < 13)
							             bk.CredentialName = cf.AzureConfig.StorageAccount;

                           bk.Devices.Add(device);
                         }
                     );
            }
        }
    }
}
