using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The header of a backup archive is not in the expected format.
    /// </summary>
    [Serializable]
    public class SqlSafeHeaderFromatException : SQLsafeException
    {
        public SqlSafeHeaderFromatException(string message)
            : base(message)
        {
        }

        protected SqlSafeHeaderFromatException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
