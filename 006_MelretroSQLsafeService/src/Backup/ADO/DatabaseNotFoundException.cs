using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Service.Backup.ADO
{
    /// <summary>
    /// Thrown when a database does not exist on an instance, or the user has no permission on it.
    /// </summary>
    [Serializable]
    public class DatabaseNotFoundException : Exception
    {
        /// <summary>
        /// Initializes a new <see cref="DatabaseNotFoundException"/> instance.
        /// </summary>
        /// <param name="instanceName">The SQL Server instance.</param>
        /// <param name="databaseName">The database that was not found.</param>
        public DatabaseNotFoundException(string instanceName, string databaseName)
            : base(string.Format("Database {0} was not found on {1}, or permission on it was not granted.", databaseName, instanceName))
        {
        }

        /// <summary>
        /// Initializes a new <see cref="DatabaseNotFoundException"/> instance.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The streaming context.</param>
        protected DatabaseNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
