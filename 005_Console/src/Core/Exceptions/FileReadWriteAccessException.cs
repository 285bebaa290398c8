/*
 * Exception type for failed file access checks; FileSystem throws it wrapping the underlying
 * error, and the protected constructor lets it be rebuilt during serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Core.Exceptions
{
    [Serializable]
    public class FileReadWriteAccessException : System.ApplicationException
    {
        #region public methods

        public FileReadWriteAccessException()

        {
        }

        public FileReadWriteAccessException(string message)
            : base(message)
        {
        }

        #endregion public methods

        #region protected methods

        /// <summary>
        /// Needed so this Serializable exception can be rebuilt when it is deserialized.
        /// </summary>
        protected FileReadWriteAccessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion protected methods

        #region private methods

        #endregion private methods

        #region constructors

        public FileReadWriteAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion constructors
    }
}
