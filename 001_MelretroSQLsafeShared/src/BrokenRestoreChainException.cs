using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Represents an exception that is thrown when a series of transaction logs can no longer be restored in the
    /// event log backup chain is attempted to be restored again without a full or differential backup.
    /// </summary>
    [Serializable]
    public class BrokenRestoreChainException : Exception
    {
        /// <summary>
        /// Initializes a new <see cref="BrokenRestoreChainException"/> instance.
        /// </summary>
        public BrokenRestoreChainException()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="BrokenRestoreChainException"/> instance.
        /// </summary>
        /// <param name="message">The error message.</param>
        public BrokenRestoreChainException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="BrokenRestoreChainException"/> instance.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected BrokenRestoreChainException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
