/*
 * Runs native SQL Server backups to an Azure blob container instead of a local file, using the
 * file-system creator's converter pipeline with one converter swapped out. CreateBackup first
 * stores credentials for the target server from the Azure settings, then runs the inherited
 * backup. Dispose clears those credentials when they were created, before the base disconnects.
 * The overridden single-file converter builds a URL backup device from the container address and
 * the backup file name.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using SQLSafeCloud.Cloud;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.WindowsAzure.Storage.Blob;


namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public class AzureBackupCreator : FileSystemNativeBackupCreator
    {
        public AzureBackupCreator(BackupOperationConfig config) : base(config)
        {
        }

        public override void Dispose()
        {
            if (Creds != null)
            {
                ClearCredentials();
            }

            base.Dispose();
        }

        public override void CreateBackup()
        {
            // Credentials must exist on the server before the backup runs, so they are created
            // before the base call.
            Creds = CreateCredentials(TargetServer, Config.AzureConfig);            
            base.CreateBackup();
        }

        protected override BackupConverter<BackupOperationConfig, Backup> SingleFileLocation
        {
            get
            {
                return CreateConverter(cf => cf.BackupDestinationType == Enums.BackupDestinationType.AzureBlob,
                                       (cf, bk) =>
                                           {
                                               CloudBlobContainer blobRef =
                                                   AzureHelper.GetBlobContainer(cf.AzureConfig, null);

                                               BackupDeviceItem item = new BackupDeviceItem(
                                                   string.Format("{0}/{1}", blobRef.Uri.AbsoluteUri, cf.BackupFilename),
                                                   DeviceType.Url, cf.AzureConfig.StorageAccount);
                                               // Only servers with a major version below 13 also
                                               // get the storage account set as the backup's
                                               // credential name.
                                               if (TargetServer.VersionMajor < 13)
                                               {
                                                   bk.CredentialName = cf.AzureConfig.StorageAccount;
                                               }
                                               
                                               bk.Devices.Add(item);
                                           });
            }
        }        
    }
}
