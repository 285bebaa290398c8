using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;

using Melretro.SQLsafe.Shared;

namespace Core.SQL
{
    /// <summary>
    /// The console's own SQL Server calls: the permission and name checks before a virtual
    /// database is created, the database list of an instance, and the connections and batches of
    /// the query tool. Connections are opened by the shared SqlServerHelper.
    /// </summary>
    public static class SQLHelper
    {
        private const string DefaultInstanceSuffix = @"\MSSQLSERVER";

        /// <summary>
        /// An open connection to the database on the instance.
        /// </summary>
        public static SqlConnection GetConnection(string instance, string database)
        {
            return SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(instance, database));
        }

        /// <summary>
        /// The instance name as the console keeps it: trimmed, and without the name of the default
        /// instance, so "HOST\MSSQLSERVER" and "HOST" are the same instance.
        /// </summary>
        public static string AdjustInstanceName(string instance)
        {
            if (instance == null)
                return string.Empty;

            instance = instance.Trim();
            if (instance.EndsWith(DefaultInstanceSuffix, StringComparison.OrdinalIgnoreCase))
                instance = instance.Substring(0, instance.Length - DefaultInstanceSuffix.Length);
            return instance;
        }

        /// <summary>
        /// Whether the login may create databases on the instance.
        /// </summary>
        public static bool AllowDatabaseCreation(string instance)
        {
            using (SqlConnection connection = GetConnection(instance, "master"))
            using (SqlCommand command = new SqlCommand("SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE')", connection))
            {
                object result = command.ExecuteScalar();
                return (result != null && result != DBNull.Value && Convert.ToInt32(result) == 1);
            }
        }

        /// <summary>
        /// Whether a database of that name exists on the instance.
        /// </summary>
        public static bool DatabaseExists(string instance, string database)
        {
            return SqlServerHelper.DatabaseExists(new SqlServerConnectionInfo(instance, "master"), database);
        }

        /// <summary>
        /// The names of the instance's databases, sorted.
        /// </summary>
        public static List<string> GetDatabases(string instance)
        {
            List<string> databases = new List<string>();
            using (SqlConnection connection = GetConnection(instance, "master"))
            using (SqlCommand command = new SqlCommand("SELECT name FROM sys.databases ORDER BY name", connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    databases.Add(reader.GetString(0));
                }
            }
            return databases;
        }

        /// <summary>
        /// Splits a script into its batches at the lines that hold only the batch separator (for
        /// example GO), in any case. Batches of blank lines only are dropped.
        /// </summary>
        public static List<StringBuilder> SqlParser(string script, string separator)
        {
            List<StringBuilder> batches = new List<StringBuilder>();
            StringBuilder batch = new StringBuilder();
            using (StringReader reader = new StringReader(script ?? string.Empty))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.Equals(line.Trim(), separator, StringComparison.OrdinalIgnoreCase))
                    {
                        AddBatch(batches, batch);
                        batch = new StringBuilder();
                    }
                    else
                    {
                        batch.AppendLine(line);
                    }
                }
            }
            AddBatch(batches, batch);
            return batches;
        }

        private static void AddBatch(List<StringBuilder> batches, StringBuilder batch)
        {
            if (batch.ToString().Trim().Length > 0)
                batches.Add(batch);
        }
    }
}
