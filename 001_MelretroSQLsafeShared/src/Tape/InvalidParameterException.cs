using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Tape
{
    /// <summary>
    /// Raised when a tape stream is asked for an operation with an argument it does not support.
    /// </summary>
    [Serializable]
    public sealed class InvalidParameterException : ProviderException
    {
        public InvalidParameterException() { }
        public InvalidParameterException(string message) : base(message) { }
        public InvalidParameterException(string message, Exception innerException) : base(message, innerException) { }

        private InvalidParameterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
