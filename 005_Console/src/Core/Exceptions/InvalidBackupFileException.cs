/*
 * Exception type signalling an invalid backup file, with the standard message, inner exception and
 * serialization constructors of an ApplicationException.
 */
using System;
using System.Runtime.Serialization;

namespace Core.Exceptions
{
    [Serializable]
    public class InvalidBackupFileException : System.ApplicationException
    {
        #region public methods

        public InvalidBackupFileException()

        {
        }

        public InvalidBackupFileException(string message)
            : base(message)
        {
        }

        #endregion public methods

        #region protected methods

        protected InvalidBackupFileException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Keeps the underlying error available as InnerException.
        /// </summary>
        public InvalidBackupFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion protected methods

        #region private methods

        #endregion private methods

        #region constructors

        #endregion constructors
    }
}
