using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The backup archive was written by a version of the application that this one does not support.
    /// </summary>
    [Serializable]
    public class SQLsafeApplicationException : SQLsafeException
    {
        public SQLsafeApplicationException(string message)
            : base(message)
        {
        }

        protected SQLsafeApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
