/*
 * Exception type for an LSN that cannot be found, carrying the standard message, inner exception
 * and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Core.Exceptions
{
    [Serializable]
    public class LsnNotFoundException : System.ApplicationException
    {
        #region public methods
 
        public LsnNotFoundException()

        {
        }

        public LsnNotFoundException(string message)
            : base(message)
        {
        }
 
        #endregion public methods
	
        #region protected methods

        /// <summary>
        /// Lets the exception be rebuilt from serialized data, which the Serializable attribute
        /// alone does not provide.
        /// </summary>
        protected LsnNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion protected methods

        #region private methods

        #endregion private methods

        #region constructors

        public LsnNotFoundException(string message, Exception innerException)
			: base( message, innerException )
		{
		}

		#endregion constructors
	}
}
