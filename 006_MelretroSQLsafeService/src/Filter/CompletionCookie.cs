using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// CompletionCookie contains and encapsulates the information about operation that has been completed
    /// </summary>
    public sealed class CompletionCookie
    {
        #region Class data

        /// <summary>
        /// These fields are set only in the constructor and no member writes them afterwards, so an
        /// instance keeps the values it was created with.
        /// </summary>
        private DateTime timestamp;
        private DatabaseCookie databaseCookie;
        private Guid guid;
        private OperationStatusCode statusCode;
        private string outputText;
        private object tag;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public CompletionCookie(
            DateTime timestamp, DatabaseCookie cookie, Guid guid, OperationStatusCode statusCode, string output, object tag)
        {
            // Every argument is stored as given with no null check, so Cookie, Output and Tag may
            // be null and readers of this object must allow for that.
            this.timestamp = timestamp;
            this.databaseCookie = cookie;
            this.guid = guid;
            this.statusCode = statusCode;
            this.outputText = output;
            this.tag = tag;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the timestamp
        /// </summary>
        public DateTime Timestamp
        {
            get { return timestamp; }
        }

        /// <summary>
        /// Gets the cookie
        /// </summary>
        public DatabaseCookie Cookie
        {
            get { return databaseCookie; }
        }

        /// <summary>
        /// Gets the guid uniquely identifying operation
        /// </summary>
        public Guid OperationGuid
        {
            get { return guid; }
        }

        /// <summary>
        /// Gets the status of completion
        /// </summary>
        public OperationStatusCode StatusCode
        {
            get { return statusCode; }
        }
        /// <summary>
        /// Gets the output message text
        /// </summary>
        public string Output
        {
            get { return outputText; }
        }

        /// <summary>
        /// Gets the object's tag property
        /// </summary>
        public object Tag
        {
            // Tag is an opaque caller value; this class never reads or compares it.
            get { return tag; }
        }

        #endregion
    }
}
