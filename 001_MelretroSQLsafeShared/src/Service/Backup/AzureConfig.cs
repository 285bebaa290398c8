/*
 * Describes an Azure blob storage target and converts it to and from a '|'-separated string.
 * ToString writes container, file name, account, encrypted access key, sector, auth type and
 * encrypted SAS token in that order, and CreateFromString reads the same seven fields back,
 * decrypting the two secrets. The part size is stored in megabytes and exposed in bytes through
 * PartSize. The part size and the download folder both start from RegistrySettings when an
 * instance is created.
 */
using System;
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public class AzureConfig
    {
        public const int FileMinimumSize = 3;
        public const int FileMaximumSize = 100;
        private const char _delim = '|';
        /// <summary>
        /// Stored in megabytes; PartSize converts to bytes and PartSizeText exposes the raw value.
        /// </summary>
        private int _partSize = RegistrySettings.AzurePartsize; //format: MB
        private string _defaultLocation = RegistrySettings.AzureDownloadLocation;


        public string FileName {get; set; }
        public string ContainerName { get; set; }
        public string Directory { get; set; }
        public string StorageAccount { get; set; }
        public string AccessKey { get; set; }
        public string SasToken { get; set; }
        public string AuthType { get; set; }
        public string SectorType { get; set; }
        public bool IsValidated { get; set; }
        public bool IsDownloadEnabled { get; set; }

        /// <summary>
        /// In string in UI it is in MB => partSizeText
        /// In code it is in bytes => PartSize。 PartSize = partSizeText * 1024 * 1024
        /// </summary>
        public int PartSize
        {
            // For example, 4 MB reads as 4 * 1024 * 1024 = 4194304 bytes, and writing 5000000
            // bytes truncates to 4 MB. Values of 2048 MB and above overflow int.
            get { return _partSize * 1024 * 1024; }
            // The setter takes bytes and stores whole megabytes.
            set { _partSize = value / (1024 * 1024); }
        }

        public string DownloadLocation
        {
            get { return _defaultLocation; }
            set { _defaultLocation = value; }
        }

        /// <summary>
        /// part size in megabytes
        /// </summary>
        public int PartSizeText
        {
            get { return _partSize; }
            set { _partSize = value; }
        }

        public int RetryInterval { get; set; }

        public int TotalRetry { get; set; }

        public AzureConfig()
        {
            // These are the same defaults the string form uses for blank fields, though that form
            // writes the auth type as "KEY" in upper case.
            SectorType = "Public";
            AuthType = "Key";
        }

        public AzureConfig(string containerUrl, string fileName, string storageAccountName, string accessKey, string sectorType, string subFolder = null, string authType = null, string sasToken = null)
        {
            ContainerName = containerUrl;
            FileName = fileName;
            StorageAccount = storageAccountName;
            AccessKey = accessKey;
            // Blank or whitespace values fall back to "Public" and "Key" in the same way as the
            // parameterless constructor.
            SectorType = string.IsNullOrWhiteSpace(sectorType) ? "Public" : sectorType;
            Directory = subFolder;
            AuthType = string.IsNullOrWhiteSpace(authType) ? "Key" : authType;
            SasToken = sasToken;
        }

        public override string ToString()
        {
            // A blank auth type is written as "KEY", which differs in case from the constructors'
            // "Key".
            var authType = string.IsNullOrWhiteSpace(AuthType) ? "KEY" : AuthType;
            string sectorType = string.IsNullOrWhiteSpace(SectorType) ? "Public" : SectorType;

            // Directory, the validation and download flags, the part size, the download folder and
            // the retry values are not written, so they are lost on a round trip.
            return string.Join(_delim.ToString(),
                               ContainerName, FileName, StorageAccount,
                               EncryptionHelper.QuickEncrypt(AccessKey), sectorType,
                               authType, EncryptionHelper.QuickEncrypt(SasToken)
                );
        }

        public static AzureConfig CreateFromString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Empty or null input gives a default config (Public, Key) rather than an error.
                return new AzureConfig();
            }

            string[] values = input.Split(_delim);
            if (values.Length < 2)
            {
                throw new ArgumentOutOfRangeException();
            }

            // The two secrets are decrypted back, and blank sector and auth fields get the same
            // defaults ToString uses.
            return new AzureConfig
                {
                    ContainerName = values[0],
                    FileName = values[1],
                    StorageAccount = values[2],
                    AccessKey = EncryptionHelper.QuickDecrypt(values[3]),
                    SectorType = string.IsNullOrWhiteSpace(values[4]) ? "Public" : values[4],
                    AuthType = string.IsNullOrWhiteSpace(values[5]) ? "KEY" : values[5],
                    SasToken = EncryptionHelper.QuickDecrypt(values[6])
                };
        }
    }
}
