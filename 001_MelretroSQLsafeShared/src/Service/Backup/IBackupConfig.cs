namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    ///     Provides the json config data needed to launch a backup operation
    /// </summary>
    public interface IBackupConfig
    {
        /// <summary>
        ///     Defines the compression level
        /// </summary>
        CompressionLevel CompressionLevel { get; set; }

        /// <summary>
        ///     Defines the encryption type
        /// </summary>
        EncryptionType EncryptionType { get; set; }

        /// <summary>
        ///     Defines the key type
        /// </summary>
        EncryptionOptionType EncryptionOptionType { get; set; }

        /// <summary>
        ///     Defines the key name
        /// </summary>
        string EncryptionOptionName { get; set; }

        /// <summary>
        ///     Defines the number of virtual devices
        /// </summary>
        int NumberOfVirtualDevices { get; set; }
    }
}
