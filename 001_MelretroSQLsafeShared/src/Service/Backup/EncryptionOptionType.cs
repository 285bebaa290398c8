using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the types of encryption keys that can be used for encrypted backups.
    /// </summary>
    [Serializable]
    public enum EncryptionOptionType
    {
        /// <summary>
        /// None is 0, the default for an unset EncryptionOptionType field.
        /// </summary>
        None,
        ServerCertificate,
        ServerAsymmetricKey,
    }
}
