using System;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace SQLSafeCloud.Cloud
{
    /// <summary>
    /// Access to backup archives kept as blobs in Azure storage. An archive may be uploaded in
    /// parts; part 1 keeps the archive's own name, and every later part (and, in the older naming,
    /// part 1 too) carries its number after the name.
    /// </summary>
    public static class AzureHelper
    {
        /// <summary>
        /// Gets the container named by the configuration (its first path segment), with the
        /// configured account key or SAS token.
        /// </summary>
        /// <param name="config">The Azure settings.</param>
        /// <param name="containerName">A container to use instead of the configured one.</param>
        public static CloudBlobContainer GetBlobContainer(AzureConfig config, string containerName = null)
        {
            var endpointSuffix = string.Equals("government", config.SectorType, StringComparison.OrdinalIgnoreCase)
                                     ? "core.usgovcloudapi.net"
                                     : "core.windows.net";
            var credentials = string.Equals("SAS", config.AuthType, StringComparison.OrdinalIgnoreCase)
                                  ? new StorageCredentials(config.SasToken)
                                  : new StorageCredentials(config.StorageAccount, config.AccessKey);
            var account = new CloudStorageAccount(credentials, config.StorageAccount, endpointSuffix, true);
            return account.CreateCloudBlobClient().GetContainerReference((containerName ?? config.ContainerName).Split('/')[0].ToLower());
        }

        /// <summary>
        /// Checks whether a blob exists in the container.
        /// </summary>
        /// <param name="fileName">The blob name.</param>
        /// <param name="container">The container.</param>
        /// <param name="throwIfMissing"><c>true</c> to raise <see cref="FileNotFoundException"/> for a missing blob.</param>
        public static bool CheckFileExist(string fileName, CloudBlobContainer container, bool throwIfMissing)
        {
            var exists = container.GetBlockBlobReference(fileName).Exists();
            if (!exists && throwIfMissing)
            {
                throw new FileNotFoundException(string.Format("The blob {0} does not exist in container {1}.", fileName, container.Name), fileName);
            }
            return exists;
        }

        /// <summary>
        /// Gets the blob name of one part of an archive.
        /// </summary>
        /// <param name="partNumber">The 1-based part number.</param>
        /// <param name="fileName">The archive name.</param>
        /// <param name="isOldFileName"><c>true</c> for the older naming, where part 1 is numbered too.</param>
        public static string GetFileName(int partNumber, string fileName, bool isOldFileName)
        {
            return (partNumber == 1 && !isOldFileName) ? fileName : string.Format("{0}_{1}", fileName, partNumber);
        }

        /// <summary>
        /// Downloads a byte range of a blob. The returned stream's positions are the blob's own
        /// offsets (the bytes before <paramref name="offset"/> are zero), and it is left at the end of
        /// the downloaded bytes; nothing is downloaded for an offset past the end of the blob.
        /// </summary>
        public static Stream GetPartialStream(string fileName, AzureConfig config, long offset, int length)
        {
            var blob = GetBlobContainer(config).GetBlockBlobReference(fileName);
            blob.FetchAttributes();
            var stream = new MemoryStream();
            stream.SetLength(offset);
            stream.Seek(offset, SeekOrigin.Begin);
            var available = Math.Min(length, blob.Properties.Length - offset);
            if (available > 0)
            {
                blob.DownloadRangeToStream(stream, offset, available);
            }
            return stream;
        }

        /// <summary>
        /// Reads the cloud part record that the upload keeps in the archive header's reserved bytes:
        /// the archive's length before upload, the size of each part and the bytes in the last part.
        /// </summary>
        /// <param name="stream">The start of part 1.</param>
        /// <param name="fileSizeBeforeUpload">The archive's length.</param>
        /// <param name="partSize">The size of each part in bytes.</param>
        /// <param name="lastPartBytes">The bytes in the last part.</param>
        /// <param name="offset">Where the record starts (BackupArchiveScribe.ARCHIVE_CONST.RESERVED_BYTES).</param>
        public static void ReadFileCountAndSize(Stream stream, ref long fileSizeBeforeUpload, ref int partSize, ref ulong lastPartBytes, int offset)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            var reader = new BinaryReader(stream);
            fileSizeBeforeUpload = reader.ReadInt64();
            partSize = reader.ReadInt32();
            lastPartBytes = reader.ReadUInt64();
        }
    }
}
