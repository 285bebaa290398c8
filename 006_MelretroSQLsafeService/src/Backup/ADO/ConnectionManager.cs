using System;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Backup.ADO
{
	/// <summary>
	/// SqlConnection manager class.  This class will open and manage connections used by the backup service.
	/// </summary>
	internal static class ConnectionManager
	{
		internal static SqlConnection OpenDBConnection(string completeServerInstanceName)
		{
			return ConnectionManager.OpenDBConnection(completeServerInstanceName, SecurityModel.Integrated, null, null);
		}

		/// <summary>
		/// Without a database name the connection opens in the login's default database.
		/// </summary>
		internal static SqlConnection OpenDBConnection(string completeServerInstanceName, SecurityModel securityModel, string sqlUsername, string sqlPassword)
		{
			return ConnectionManager.OpenDBConnection(completeServerInstanceName, securityModel, sqlUsername, sqlPassword, null);
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it; on failure nothing is
        /// left open, because the partial connection is closed and disposed before the exception is
        /// rethrown.
        /// </summary>
        internal static SqlConnection OpenDBConnection(string completeServerInstanceName, SecurityModel securityModel, string sqlUsername, string sqlPassword, string databaseName)
        {
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(ConnectionManager.BuildConnectionString(completeServerInstanceName, securityModel, sqlUsername, sqlPassword, databaseName));
                conn.Open();
                return conn;
            }
            catch
            {
                // if there's a problem opening the connection, close it if it's open
                if (conn != null)
                {
                    // Close and Dispose run before the rethrow, so a failed Open leaves no
                    // connection behind.
                    conn.Close();
                    conn.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Builds a string used to connect to a Database Server.
        /// </summary>
        /// <param name="completeServerInstanceName">Server instance name for connection.</param>
        /// <param name="securityModel">Type of security to use for connection.</param>
        /// <param name="sqlUsername">SQL username to use for connection.</param>
        /// <param name="sqlPassword">SQL password to use for connection.</param>
        /// <returns>A connection string.</returns>
        private static string BuildConnectionString(string completeServerInstanceName, SecurityModel securityModel, string sqlUsername, string sqlPassword, string databaseName)
        {
            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder();
            stringBuilder.ApplicationName = "SQLsafe Backup Service";
            stringBuilder.DataSource = completeServerInstanceName;
            // The connect timeout reuses the command timeout value, so changing that constant also
            // changes how long opening a connection may wait.
            stringBuilder.ConnectTimeout = SqlServerHelper.DefaultCommandTimout;
            if (securityModel == SecurityModel.Integrated)
            {
                stringBuilder.IntegratedSecurity = true;
            }
            else
            {
                stringBuilder.IntegratedSecurity = false;
                // The user name and password are used only when the model is not Windows; with
                // Windows security they are ignored.
                stringBuilder.UserID = sqlUsername;
                stringBuilder.Password = sqlPassword;
            }
            // Pooling is off, so every open creates a new physical connection and closing it
            // really ends the session.
            stringBuilder.Pooling = false;
            stringBuilder.PacketSize = 1024;
            // InitialCatalog is set only when a name is given; a null name keeps the server
            // default database.
            if (databaseName != null)
            {
                stringBuilder.InitialCatalog = databaseName;
            }

            return stringBuilder.ToString();
        }
    }
}
