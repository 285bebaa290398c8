/*
 * An exception for a failed create operation, derived from ApplicationException with the usual
 * four constructors. The protected one rebuilds an instance during deserialization, which goes
 * with the Serializable attribute.
 */
namespace Core.Exceptions
{
    using System;

    [Serializable]
    public class CreateFailedException : ApplicationException
    {
        public CreateFailedException()
        {
        }
        public CreateFailedException(string message) : base(message)
        {
        }
        protected CreateFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
        public CreateFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
