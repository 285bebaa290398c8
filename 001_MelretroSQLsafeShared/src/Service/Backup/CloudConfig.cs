/*
 * Describes an AWS bucket target (bucket, keys, region endpoint, storage class) and converts it to
 * and from a '|'-separated string in which both keys are encrypted. The part size is stored in
 * megabytes and read in bytes through PartSize. The part size and the download folder start from
 * RegistrySettings when an instance is created. FileSize and the written size field are fixed at
 * 1000000 whatever is supplied.
 */
using Melretro.SQLsafe.Shared.Encryption;
using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public class CloudConfig
    {
        public const int FileMinimumSize = 6;
        public const int FileMaximumSize = 500;
        private const char _delim = '|';

        /// <summary>
        /// string is MB partsizeText
        /// PartSize is bytes partSizeText *1024 *1024
        /// </summary>
        private int _partSize = RegistrySettings.AWSPartsize;        
        private string _defaultLocation = RegistrySettings.AWSDownloadLocation;        

        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string RegionEndpointName { get; set; }
        public string Directory { get; set; }
        public bool IsDownloadEnabled { get; set; }

        /// <summary>
        /// part size in bytes
        /// </summary>
        public int PartSize
        {
            get
            {
                // For example, 8 MB reads as 8388608 bytes. Values of 2048 and above overflow int.
                return _partSize * 1024 * 1024;
            }
            set
            {
                // The value is stored without converting from bytes, so assigning 8 here reads
                // back as 8388608 from PartSize and as 8 from PartSizeText.
                _partSize = value;
            }
        }
        /// <summary>
        /// part size in megabytes
        /// </summary>
        public int PartSizeText
        {
            get
            {
                return _partSize;
            }
            set
            {
                _partSize = value;
            }
        }

        public string DownloadLocation
        {
            get
            {
                return _defaultLocation;

            }
            set
            {
                _defaultLocation = value;

            }
        }

        private int _fileSize;
        public int FileSize
        {
            get { return _fileSize; }
            set
            {
                // The assigned value is ignored: FileSize reads 0 until it is first assigned and
                // 1000000 after that.
                _fileSize = 1000000;//MaxupolodSize
            }
        }
        private string _storageClass;
        public string StorageClass
        {
            get { return _storageClass; }
            set
            {
                _storageClass = value;
            }
        }

        public string SecretKey { get; set; }

        public bool IsValidated { get; set; }

        public int RetryInterval { get; set; }

        public int TotalRetry { get; set; }

        public CloudConfig() { }

        public CloudConfig(string bucketName, string accessKey, string secretKey,
                           string regionEndpointName, int fileSize, string storageClass, string subfolder = null)
        {
            BucketName = bucketName;
            AccessKey = accessKey;
            SecretKey = secretKey;
            RegionEndpointName = regionEndpointName;
            // The result is the same whatever is assigned, because the setter always stores
            // 1000000.
            FileSize = 1000000; //MaxupolodSize;
            Directory = subfolder;
            // The fileSize argument goes into PartSize and is therefore kept as megabytes; it
            // never reaches FileSize.
            PartSize = fileSize;
            StorageClass = storageClass;
        }

        public override string ToString()
        {
            // The fields are bucket, encrypted access key, encrypted secret key, region, the fixed
            // 1000000 and storage class. Directory, part size and download settings are not
            // written.
            return string.Join(_delim.ToString(), BucketName, EncryptionHelper.QuickEncrypt(AccessKey),
                               EncryptionHelper.QuickEncrypt(SecretKey), RegionEndpointName, 1000000, StorageClass);
        }

        public static CloudConfig CreateFromString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                // Empty or null input gives an empty config rather than an error.
                return new CloudConfig();
            }

            string[] values = input.Split(_delim);
            // Six or more fields are read as the form with a storage class in the sixth field; any
            // fields after that are ignored. values[4] must still parse as an int, or Int32.Parse
            // throws FormatException, even though FileSize discards the parsed value.
            if (values.Length > 5)
            {
                return new CloudConfig
                {
                    BucketName = values[0],
                    AccessKey = EncryptionHelper.QuickDecrypt(values[1]),
                    SecretKey = EncryptionHelper.QuickDecrypt(values[2]),
                    RegionEndpointName = values[3],
                    FileSize = Int32.Parse(values[4]),
                    StorageClass = Convert.ToString(values[5])
                };
            }
            // Exactly five fields is the form without a storage class; fewer than five throws.
            if (values.Length != 5)
            {
                throw new ArgumentOutOfRangeException();
            }

            return new CloudConfig
            {
                BucketName = values[0],
                AccessKey = EncryptionHelper.QuickDecrypt(values[1]),
                SecretKey = EncryptionHelper.QuickDecrypt(values[2]),
                RegionEndpointName = values[3],
                FileSize = Int32.Parse(values[4])
            };
        }
    }
}
