using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The directory for a backup archive does not exist and cannot be created.
    /// </summary>
    [Serializable]
    public class InvalidBackupArchiveDirectoryException : SQLsafeException
    {
        public InvalidBackupArchiveDirectoryException(string message)
            : base(message)
        {
        }

        protected InvalidBackupArchiveDirectoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
