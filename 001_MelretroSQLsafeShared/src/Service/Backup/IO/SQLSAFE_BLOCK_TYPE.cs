namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// ARCHIVE_HEADER has the same value as BackupArchiveSignature.SQLsafe5 (0x45464153); keep the
    /// two in step.
    /// </summary>
    public enum SQLSAFE_BLOCK_TYPE : uint {
        /// <summary>
        /// **V0_SIGNATURE_HACK**
        /// </summary>
        ARCHIVE_HEADER = 0x45464153,

        /// <summary>
        /// **V0_SIGNATURE_HACK**
        /// </summary>
        BACKUPSET_HEADER = 0x53424653,

        /// <summary>
        /// Required for backwards compability only
        /// </summary>
        WRITE_BLOCK_HEADER = 0x42574653,


        /// <summary>
        /// This is Required for backwards compability only
        /// </summary>
        METADATA_INFO = 0x494D4653,


        /// <summary>
        /// The internal values below must match the T-SQL header definitions.
        /// </summary>
        METADATA_HEADER = 0x444D4653,

        //Interal Use Only - must be square with T-SQL header definitions
        STRIPE_CHILD_INFO = 0x49435353,
        CRYPT_HACK_INFO = 0x48435353,
        ATTRIBUTE_INFO = 0x49415353,
        LOGIN_INFO = 0x494C5353
    }
}
