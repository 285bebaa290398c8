using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// An error raised by SQL Safe itself, with a message meant for the user.
    /// </summary>
    [Serializable]
    public class SQLsafeException : Exception
    {
        #region Constructors

        public SQLsafeException()
        {
        }

        public SQLsafeException(string message)
            : base(message)
        {
        }

        public SQLsafeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SQLsafeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Constructors

        #region Throw

        /// <summary>
        /// Throws a new <see cref="SQLsafeException"/> with the given message.
        /// </summary>
        public static void Throw(string message)
        {
            throw new SQLsafeException(message);
        }

        /// <summary>
        /// Throws a new <see cref="SQLsafeException"/> with the message formatted from the arguments.
        /// </summary>
        public static void Throw(string format, params object[] args)
        {
            throw new SQLsafeException(string.Format(format, args));
        }

        /// <summary>
        /// Throws a new <see cref="SQLsafeException"/> with the given message and inner exception.
        /// </summary>
        public static void Throw(string message, Exception innerException)
        {
            throw new SQLsafeException(message, innerException);
        }

        /// <summary>
        /// Throws a new <see cref="SQLsafeException"/> with the given message and inner exception.
        /// </summary>
        public static void Throw(Exception innerException, string message)
        {
            throw new SQLsafeException(message, innerException);
        }

        #endregion Throw
    }
}
