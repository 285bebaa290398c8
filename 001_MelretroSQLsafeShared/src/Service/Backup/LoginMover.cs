using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Creates the logins saved with a backup set on the server a database is restored to, and
    /// quotes names for RESTORE statements.
    /// </summary>
    public static class LoginMover
    {
        /// <summary>
        /// Writes a value as a T-SQL Unicode string literal: N'value', with single quotes doubled.
        /// </summary>
        public static string CreateSafeString(string value)
        {
            return "N'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Creates each saved login that the target server does not have yet, keeping its SID (so
        /// the restored database's users map to it) and password hash, and adds it to its saved
        /// server roles. A Windows login of the source computer (SOURCEHOST\name) is created for
        /// the target computer (TARGETHOST\name). Logins that already exist are left as they are.
        /// </summary>
        /// <param name="connection">Connection to the target server.</param>
        /// <param name="logins">Logins saved with the backup set.</param>
        /// <param name="sourceVersion">Version of the server the backup was taken on.</param>
        /// <param name="targetVersion">Version of the server restored to.</param>
        /// <param name="sourceHost">Computer the backup was taken on.</param>
        /// <param name="targetHost">Computer restored to.</param>
        public static void RestoreLogins(SqlConnection connection, List<LoginInfo> logins, SqlServerVersionMajor sourceVersion,
            SqlServerVersionMajor targetVersion, string sourceHost, string targetHost)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNull(logins, "logins");

            Logger.DebugFormat("Restoring {0} logins from {1} ({2}) to {3} ({4}).", logins.Count, sourceHost, sourceVersion, targetHost, targetVersion);

            foreach (LoginInfo login in logins)
            {
                string name = login.Name;
                bool isWindowsLogin = name.IndexOf('\\') >= 0;
                if (isWindowsLogin && !String.IsNullOrEmpty(sourceHost) && !String.IsNullOrEmpty(targetHost) &&
                    name.StartsWith(sourceHost + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    name = targetHost + name.Substring(sourceHost.Length);
                }

                SqlParameter loginName = SqlServerHelper.NewParameter("@loginame", SqlDbType.NVarChar, 128, name);
                if (SqlServerHelper.ExecuteScalar<int>(connection, "SELECT COUNT(*) FROM master.dbo.syslogins WHERE name = @loginame", loginName) > 0)
                {
                    Logger.DebugFormat("Login {0} already exists.", name);
                    continue;
                }

                if (isWindowsLogin)
                {
                    using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, "master.dbo.sp_grantlogin",
                        SqlServerHelper.NewParameter("@loginame", SqlDbType.NVarChar, 128, name)))
                    {
                    }
                }
                else
                {
                    using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, "master.dbo.sp_addlogin",
                        SqlServerHelper.NewParameter("@loginame", SqlDbType.NVarChar, 128, name),
                        SqlServerHelper.NewParameter("@passwd", SqlDbType.VarBinary, 256, login.Hash),
                        SqlServerHelper.NewParameter("@deflanguage", SqlDbType.NVarChar, 128, String.IsNullOrEmpty(login.Language) ? null : login.Language),
                        SqlServerHelper.NewParameter("@sid", SqlDbType.VarBinary, 85, login.Sid),
                        SqlServerHelper.NewParameter("@encryptopt", SqlDbType.VarChar, 20, "skip_encryption")))
                    {
                    }
                }

                foreach (string role in (login.roleString ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, "master.dbo.sp_addsrvrolemember",
                        SqlServerHelper.NewParameter("@loginame", SqlDbType.NVarChar, 128, name),
                        SqlServerHelper.NewParameter("@rolename", SqlDbType.NVarChar, 128, role.Trim())))
                    {
                    }
                }

                Logger.DebugFormat("Login {0} created.", name);
            }
        }
    }
}
