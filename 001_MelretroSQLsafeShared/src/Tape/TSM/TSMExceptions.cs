/*
 * Defines twelve sealed exception types derived from ProviderException, each named for a TSM
 * operation, that differ only in their type. Each offers the three customary constructors, which
 * pass the message and any inner exception straight to the base, plus a private constructor that
 * rebuilds the exception from serialized data. Because they carry no extra fields, a catch clause
 * can tell them apart only by type, and the shared base lets one clause catch them all.
 */
using System;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// [Serializable] is not inherited from the base class, so every type here needs its own
    /// attribute to be serialized.
    /// </summary>
    [Serializable]
    public sealed class TsmEndSendObjectException : ProviderException
    {
        public TsmEndSendObjectException() { }
        public TsmEndSendObjectException(string message) : base(message) { }
        /// <summary>
        /// Keeps the original exception as InnerException, so the first cause stays reachable from
        /// the caught exception.
        /// </summary>
        public TsmEndSendObjectException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Private is enough because the class is sealed; the serialization runtime finds this
        /// signature by reflection when deserializing, so removing it makes deserialization fail.
        /// </summary>
        private TsmEndSendObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Differs from its siblings only in type; adding fields would also require overriding
    /// GetObjectData to keep them through serialization.
    /// </summary>
    [Serializable]
    public sealed class TsmDeleteObjectException : ProviderException
    {
        public TsmDeleteObjectException() { }
        public TsmDeleteObjectException(string message) : base(message) { }
        public TsmDeleteObjectException(string message, Exception innerException) : base(message, innerException) { }

        private TsmDeleteObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Needs its own [Serializable] and private serialization constructor like the others, or
    /// deserializing it fails.
    /// </summary>
    [Serializable]
    public sealed class TsmSendDataException : ProviderException
    {
        public TsmSendDataException() { }
        public TsmSendDataException(string message) : base(message) { }
        public TsmSendDataException(string message, Exception innerException) : base(message, innerException) { }

        private TsmSendDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// A catch for this type must come before any ProviderException clause in the same try, or the
    /// compiler rejects it as unreachable.
    /// </summary>
    [Serializable]
    public sealed class TsmBeginQueryException : ProviderException
    {
        public TsmBeginQueryException() { }
        public TsmBeginQueryException(string message) : base(message) { }
        public TsmBeginQueryException(string message, Exception innerException) : base(message, innerException) { }

        private TsmBeginQueryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Sealed, so no further subtype can be caught as it; a new failure case needs a new sibling
    /// type.
    /// </summary>
    [Serializable]
    public sealed class TsmEndQueryException : ProviderException
    {
        public TsmEndQueryException() { }
        public TsmEndQueryException(string message) : base(message) { }
        public TsmEndQueryException(string message, Exception innerException) : base(message, innerException) { }

        private TsmEndQueryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Like its siblings, it passes message and inner exception unchanged to ProviderException and
    /// adds no state.
    /// </summary>
    [Serializable]
    public sealed class TsmGetNextQueryObjectException : ProviderException
    {
        public TsmGetNextQueryObjectException() { }
        public TsmGetNextQueryObjectException(string message) : base(message) { }
        public TsmGetNextQueryObjectException(string message, Exception innerException) : base(message, innerException) { }

        private TsmGetNextQueryObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// A catch that matches only this type leaves the sibling exceptions to propagate.
    /// </summary>
    [Serializable]
    public sealed class TsmBeginGetDataException : ProviderException
    {
        public TsmBeginGetDataException() { }
        public TsmBeginGetDataException(string message) : base(message) { }
        public TsmBeginGetDataException(string message, Exception innerException) : base(message, innerException) { }

        private TsmBeginGetDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class TsmEndGetDataException : ProviderException
    {
        public TsmEndGetDataException() { }
        public TsmEndGetDataException(string message) : base(message) { }
        public TsmEndGetDataException(string message, Exception innerException) : base(message, innerException) { }

        private TsmEndGetDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class TsmGetObjectException : ProviderException
    {
        public TsmGetObjectException() { }
        public TsmGetObjectException(string message) : base(message) { }
        public TsmGetObjectException(string message, Exception innerException) : base(message, innerException) { }

        private TsmGetObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Built with the same constructors as the rest; nothing here records which object was missing
    /// beyond the message text.
    /// </summary>
    [Serializable]
    public sealed class TsmObjectNotFoundException : ProviderException
    {
        public TsmObjectNotFoundException() { }
        public TsmObjectNotFoundException(string message) : base(message) { }
        public TsmObjectNotFoundException(string message, Exception innerException) : base(message, innerException) { }

        private TsmObjectNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class TsmEndGetObjectException : ProviderException
    {
        public TsmEndGetObjectException() { }
        public TsmEndGetObjectException(string message) : base(message) { }
        public TsmEndGetObjectException(string message, Exception innerException) : base(message, innerException) { }

        private TsmEndGetObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// The last of the twelve types; a new one added here should copy this whole pattern, attribute
    /// and four constructors included.
    /// </summary>
    [Serializable]
    public sealed class TsmGetDataException : ProviderException
    {
        public TsmGetDataException() { }
        public TsmGetDataException(string message) : base(message) { }
        public TsmGetDataException(string message, Exception innerException) : base(message, innerException) { }

        private TsmGetDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
