using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Connection, execution and catalog helpers for SQL Server, on System.Data.SqlClient. Values
	/// go to the server as parameters; only object names that T-SQL cannot take as parameters
	/// (USE, ALTER DATABASE, DROP DATABASE) are quoted with <see cref="Bracket"/>.
	/// </summary>
	public static class SqlServerHelper
	{
		#region Fields

		/// <summary>
		/// Registry key of the installed SQL Server instances.
		/// </summary>
		private const string K_SqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server";

		/// <summary>
		/// Class id of the SQL Server virtual device interface (VDI) COM server.
		/// </summary>
		private const string K_SqlVdiServer = @"CLSID\{40700425-0080-11d2-851f-00c04fc21759}\InprocServer32";

		/// <summary>
		/// Name SQL Server gives its default instance.
		/// </summary>
		private const string DefaultInstanceName = "MSSQLSERVER";

		private static int defaultCommandTimeout = 120;

		#endregion Fields

		#region Properties

		/// <summary>
		/// Gets or sets the command timeout, in seconds, used by the helpers that take none; the
		/// filter service sets it from its SqlQueryTimeout setting.
		/// </summary>
		public static int DefaultCommandTimout
		{
			get { return defaultCommandTimeout; }
			set { defaultCommandTimeout = value; }
		}

		/// <summary>
		/// Gets the folder SQL safe is installed in: the registry's install path, or else the folder
		/// above the one this assembly runs from (the install folder holds bin\).
		/// </summary>
		public static string SqlSafeInstallPath
		{
			get
			{
				string installPath = RegistrySettings.InstallPath;
				if (!String.IsNullOrEmpty(installPath))
				{
					return installPath;
				}

				string binPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				return Path.GetDirectoryName(binPath) ?? binPath;
			}
		}

		#endregion Properties

		#region Connections

		/// <summary>
		/// Builds the connection string for the given connection information. An empty database
		/// name leaves the login's default database.
		/// </summary>
		public static string BuildConnectionString(SqlServerConnectionInfo info)
		{
			ArgumentHelper.AssertNotNull(info, "info");

			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = info.InstanceName;
			if (!String.IsNullOrEmpty(info.DatabaseName))
			{
				builder.InitialCatalog = info.DatabaseName;
			}
			builder.ApplicationName = info.ApplicationName;
			builder.ConnectTimeout = info.ConnectionTimeout;
			builder.IntegratedSecurity = info.SecurityModel == SecurityModel.Integrated;
			if (!builder.IntegratedSecurity)
			{
				builder.UserID = info.SqlUsername;
				builder.Password = info.SqlPassword;
			}
			builder.Pooling = info.Pooled;
			if (info.Pooled && info.MaxPoolSize > 0)
			{
				builder.MaxPoolSize = info.MaxPoolSize;
			}

			return builder.ToString();
		}

		/// <summary>
		/// Opens a connection with the given connection information. The caller disposes it.
		/// </summary>
		public static SqlConnection OpenConnection(SqlServerConnectionInfo info)
		{
			SqlConnection connection = new SqlConnection(BuildConnectionString(info));
			try
			{
				connection.Open();
				return connection;
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		#endregion Connections

		#region Execution

		/// <summary>
		/// Creates a parameter of the given type.
		/// </summary>
		public static SqlParameter NewParameter(string name, SqlDbType type, object value)
		{
			SqlParameter parameter = new SqlParameter(name, type);
			parameter.Value = value ?? DBNull.Value;
			return parameter;
		}

		/// <summary>
		/// Creates a parameter of the given type and size (-1 for MAX).
		/// </summary>
		public static SqlParameter NewParameter(string name, SqlDbType type, int size, object value)
		{
			SqlParameter parameter = NewParameter(name, type, value);
			parameter.Size = size;
			return parameter;
		}

		/// <summary>
		/// Runs a query and returns the first column of its first row; null when it returns no row.
		/// </summary>
		public static object ExecuteScalar(SqlConnection connection, string sql, params SqlParameter[] parameters)
		{
			using (SqlCommand command = NewCommand(connection, null, DefaultCommandTimout, CommandType.Text, sql, parameters))
			{
				return command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Runs a query and returns the first column of its first row; default(T) when it returns
		/// no row or NULL.
		/// </summary>
		public static T ExecuteScalar<T>(SqlConnection connection, string sql, params SqlParameter[] parameters)
		{
			object value = ExecuteScalar(connection, sql, parameters);
			if (value == null || value is DBNull)
			{
				return default(T);
			}

			return value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T));
		}

		/// <summary>
		/// Runs a statement on the given connection.
		/// </summary>
		public static int ExecuteNonQuery(SqlConnection connection, string sql, params SqlParameter[] parameters)
		{
			using (SqlCommand command = NewCommand(connection, null, DefaultCommandTimout, CommandType.Text, sql, parameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Runs a statement on a new connection made with the given connection information.
		/// </summary>
		public static int ExecuteNonQuery(SqlServerConnectionInfo info, string sql, params SqlParameter[] parameters)
		{
			using (SqlConnection connection = OpenConnection(info))
			{
				return ExecuteNonQuery(connection, sql, parameters);
			}
		}

		/// <summary>
		/// Runs a query and returns its reader. The caller disposes the reader.
		/// </summary>
		public static SqlDataReader ExecuteQueryR(SqlConnection connection, string sql, params SqlParameter[] parameters)
		{
			return ExecuteQueryR(connection, DefaultCommandTimout, sql, parameters);
		}

		/// <summary>
		/// Runs a query with the given timeout, in seconds, and returns its reader. The caller
		/// disposes the reader.
		/// </summary>
		public static SqlDataReader ExecuteQueryR(SqlConnection connection, int commandTimeout, string sql, params SqlParameter[] parameters)
		{
			return NewCommand(connection, null, commandTimeout, CommandType.Text, sql, parameters).ExecuteReader();
		}

		/// <summary>
		/// Runs a stored procedure and returns its first result set as a table.
		/// </summary>
		public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, string procedure, params SqlParameter[] parameters)
		{
			return ExecuteStoredProcedureQuery(connection, null, procedure, parameters);
		}

		/// <summary>
		/// Runs a stored procedure within a transaction and returns its first result set as a table.
		/// </summary>
		public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, SqlTransaction transaction, string procedure, params SqlParameter[] parameters)
		{
			using (SqlDataReader reader = ExecuteStoredProcedureQueryR(connection, transaction, procedure, parameters))
			{
				DataTable table = new DataTable(procedure);
				table.Load(reader);
				return table;
			}
		}

		/// <summary>
		/// Runs a stored procedure within a transaction and returns its reader. The caller disposes
		/// the reader.
		/// </summary>
		public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, SqlTransaction transaction, string procedure, params SqlParameter[] parameters)
		{
			return NewCommand(connection, transaction, DefaultCommandTimout, CommandType.StoredProcedure, procedure, parameters).ExecuteReader();
		}

		/// <summary>
		/// Runs a stored procedure within a transaction, with the given timeout in seconds.
		/// </summary>
		public static int ExecuteNonQueryStoredProc(SqlConnection connection, SqlTransaction transaction, int commandTimeout, string procedure, params SqlParameter[] parameters)
		{
			using (SqlCommand command = NewCommand(connection, transaction, commandTimeout, CommandType.StoredProcedure, procedure, parameters))
			{
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Reads a column of the current row; default(T) for NULL.
		/// </summary>
		public static T GetColumnValue<T>(string columnName, IDataRecord record)
		{
			object value = record[columnName];
			if (value == null || value is DBNull)
			{
				return default(T);
			}

			return (T)value;
		}

		private static SqlCommand NewCommand(SqlConnection connection, SqlTransaction transaction, int commandTimeout, CommandType commandType, string commandText, SqlParameter[] parameters)
		{
			ArgumentHelper.AssertNotNull(connection, "connection");

			SqlCommand command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandTimeout = commandTimeout;
			command.CommandType = commandType;
			command.CommandText = commandText;
			if (parameters != null)
			{
				command.Parameters.AddRange(parameters);
			}

			return command;
		}

		#endregion Execution

		#region Databases

		/// <summary>
		/// Determines whether the database exists on the connected server.
		/// </summary>
		public static bool DatabaseExists(SqlConnection connection, string databaseName)
		{
			object id = ExecuteScalar(connection, "SELECT DB_ID(@database)", DatabaseParameter(databaseName));
			return id != null && !(id is DBNull);
		}

		/// <summary>
		/// Determines whether the database exists on the server of the given connection information.
		/// </summary>
		public static bool DatabaseExists(SqlServerConnectionInfo info, string databaseName)
		{
			using (SqlConnection connection = OpenConnection(info))
			{
				return DatabaseExists(connection, databaseName);
			}
		}

		/// <summary>
		/// Determines whether the database is online.
		/// </summary>
		public static bool IsDatabaseOnline(SqlConnection connection, string databaseName)
		{
			string status = ExecuteScalar<string>(connection, "SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(@database, 'Status'))", DatabaseParameter(databaseName));
			return String.Equals(status, "ONLINE", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Determines whether the connected login can use the database.
		/// </summary>
		public static bool IsDatabaseAccessible(SqlConnection connection, string databaseName)
		{
			return ExecuteScalar<int>(connection, "SELECT HAS_DBACCESS(@database)", DatabaseParameter(databaseName)) == 1;
		}

		/// <summary>
		/// Determines whether the login of the given connection information can use the database.
		/// </summary>
		public static bool IsDatabaseAccessible(SqlServerConnectionInfo info, string databaseName)
		{
			using (SqlConnection connection = OpenConnection(info))
			{
				return IsDatabaseAccessible(connection, databaseName);
			}
		}

		/// <summary>
		/// Determines whether the database uses the simple recovery model.
		/// </summary>
		public static bool IsDatabaseInSimpleRecoveryMode(SqlConnection connection, string databaseName)
		{
			string recovery = ExecuteScalar<string>(connection, "SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(@database, 'Recovery'))", DatabaseParameter(databaseName));
			return String.Equals(recovery, "SIMPLE", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Determines whether this server is the preferred backup replica of the database. A server
		/// without availability groups always is.
		/// </summary>
		public static bool IsPreferredReplica(SqlConnection connection, string databaseName)
		{
			if (ExecuteScalar<int>(connection, "SELECT CONVERT(int, SERVERPROPERTY('IsHadrEnabled'))") != 1)
			{
				return true;
			}

			return ExecuteScalar<int>(connection, "SELECT sys.fn_hadr_backup_is_preferred_replica(@database)", DatabaseParameter(databaseName)) == 1;
		}

		/// <summary>
		/// Drops the database.
		/// </summary>
		public static void DropDatabase(SqlConnection connection, string databaseName)
		{
			ExecuteNonQuery(connection, "DROP DATABASE " + Bracket(databaseName));
		}

		/// <summary>
		/// Runs an action on a connection to master while the database is in single-user mode,
		/// with the default command timeout.
		/// </summary>
		public static void ExecuteAsSingleUser(SqlServerConnectionInfo info, string databaseName, bool disconnectUsers, Action<SqlConnection> action)
		{
			ExecuteAsSingleUser(info, databaseName, disconnectUsers, DefaultCommandTimout, action);
		}

		/// <summary>
		/// Runs an action on a connection to master while the database is in single-user mode. When
		/// <paramref name="disconnectUsers"/> is set, other users' transactions are rolled back at
		/// once; otherwise the switch waits for them to leave, up to <paramref name="commandTimeout"/>
		/// seconds (0 waits without limit). A database that does not exist yet is left alone, and
		/// one that still exists afterwards is returned to multi-user mode.
		/// </summary>
		public static void ExecuteAsSingleUser(SqlServerConnectionInfo info, string databaseName, bool disconnectUsers, int commandTimeout, Action<SqlConnection> action)
		{
			ArgumentHelper.AssertNotNull(action, "action");

			using (SqlConnection connection = OpenConnection(info))
			{
				bool singleUser = false;
				if (DatabaseExists(connection, databaseName))
				{
					using (SqlCommand command = NewCommand(connection, null, commandTimeout, CommandType.Text,
						"ALTER DATABASE " + Bracket(databaseName) + " SET SINGLE_USER" + (disconnectUsers ? " WITH ROLLBACK IMMEDIATE" : string.Empty), null))
					{
						command.ExecuteNonQuery();
					}
					singleUser = true;
				}

				try
				{
					action(connection);
				}
				finally
				{
					if (singleUser && DatabaseExists(connection, databaseName))
					{
						try
						{
							ExecuteNonQuery(connection, "ALTER DATABASE " + Bracket(databaseName) + " SET MULTI_USER");
						}
						catch (SqlException e)
						{
							Logger.DebugFormat("Database {0} could not be returned to multi-user mode: {1}", databaseName, e.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lists the databases of the server; when <paramref name="distributionDatabases"/> is given,
		/// it receives each name with whether it is a replication distribution database.
		/// </summary>
		public static List<string> EnumerateDatabases(SqlServerConnectionInfo info, Dictionary<string, bool> distributionDatabases)
		{
			List<string> databases = new List<string>();
			using (SqlConnection connection = OpenConnection(info))
			using (SqlDataReader reader = ExecuteQueryR(connection, "SELECT name, is_distributor FROM sys.databases ORDER BY name"))
			{
				while (reader.Read())
				{
					string name = GetColumnValue<string>("name", reader);
					databases.Add(name);
					if (distributionDatabases != null)
					{
						distributionDatabases[name] = GetColumnValue<bool>("is_distributor", reader);
					}
				}
			}

			return databases;
		}

		/// <summary>
		/// Reads the state of each mounted database of one server into its config: the database
		/// state (online, restoring, offline ...), <see cref="MountedDatabaseStatusCode.Unmounted"/>
		/// for a database the server no longer has, or <see cref="MountedDatabaseStatusCode.ServerOffline"/>
		/// when the server cannot be reached.
		/// </summary>
		public static void UpdateMountedDatabaseStatus(SqlServerConnectionInfo info, List<MountOperationConfig> configs)
		{
			ArgumentHelper.AssertNotNull(configs, "configs");

			SqlConnection connection;
			try
			{
				connection = OpenConnection(info);
			}
			catch (SqlException e)
			{
				Logger.DebugFormat("Could not connect to {0} to read mounted database status: {1}", info.InstanceName, e.Message);
				foreach (MountOperationConfig config in configs)
				{
					config.MountStatusCode.Value = MountedDatabaseStatusCode.ServerOffline;
				}
				return;
			}

			using (connection)
			{
				foreach (MountOperationConfig config in configs)
				{
					object state = ExecuteScalar(connection, "SELECT state FROM sys.databases WHERE name = @database", DatabaseParameter(config.DatabaseName));
					config.MountStatusCode.Value = (state == null || state is DBNull)
						? MountedDatabaseStatusCode.Unmounted
						: (MountedDatabaseStatusCode)Convert.ToInt32(state);
				}
			}
		}

		#endregion Databases

		#region Database files

		/// <summary>
		/// Lists the files of a database from master's catalog, so that it works for a database
		/// that cannot be opened (restoring, offline). Master's catalog does not name filegroups,
		/// so <see cref="DatabaseFile.LogicalFilegroup"/> is null.
		/// </summary>
		public static List<DatabaseFile> GetDatabaseFiles(SqlConnection connection, string databaseName)
		{
			List<DatabaseFile> files = new List<DatabaseFile>();
			using (SqlDataReader reader = ExecuteQueryR(connection,
				"SELECT name, physical_name, type FROM sys.master_files WHERE database_id = DB_ID(@database) ORDER BY file_id",
				DatabaseParameter(databaseName)))
			{
				while (reader.Read())
				{
					files.Add(new DatabaseFile(null, GetColumnValue<string>("name", reader), GetColumnValue<string>("physical_name", reader),
						GetDatabaseFileType(GetColumnValue<byte>("type", reader))));
				}
			}

			return files;
		}

		/// <summary>
		/// Lists the files of a database on the server of the given connection information.
		/// </summary>
		public static List<DatabaseFile> GetDatabaseFiles(SqlServerConnectionInfo info, string databaseName)
		{
			using (SqlConnection connection = OpenConnection(info))
			{
				return GetDatabaseFiles(connection, databaseName);
			}
		}

		/// <summary>
		/// Lists the files of one filegroup of a database; empty when there is no such filegroup.
		/// </summary>
		public static List<DatabaseFile> GetDatabaseFilesFromFileGroup(SqlServerConnectionInfo info, string databaseName, string fileGroupName)
		{
			return GetFilesWithFilegroups(info, databaseName).FindAll(delegate(DatabaseFile file)
			{
				return String.Equals(file.LogicalFilegroup, fileGroupName, StringComparison.CurrentCultureIgnoreCase);
			});
		}

		/// <summary>
		/// Finds the database file with the given logical name; null when there is none.
		/// </summary>
		public static DatabaseFile GetDatabaseFileFromLogicalFilename(SqlServerConnectionInfo info, string databaseName, string logicalFilename)
		{
			return GetFilesWithFilegroups(info, databaseName).Find(delegate(DatabaseFile file)
			{
				return String.Equals(file.LogicalFilename, logicalFilename, StringComparison.CurrentCultureIgnoreCase);
			});
		}

		/// <summary>
		/// Lists the files of a database with their filegroups, from the database's own catalog.
		/// </summary>
		private static List<DatabaseFile> GetFilesWithFilegroups(SqlServerConnectionInfo info, string databaseName)
		{
			List<DatabaseFile> files = new List<DatabaseFile>();
			using (SqlConnection connection = OpenConnection(info))
			using (SqlDataReader reader = ExecuteQueryR(connection, PrependUse(databaseName,
				"SELECT f.name, f.physical_name, f.type, g.name AS filegroup FROM sys.database_files AS f LEFT JOIN sys.filegroups AS g ON g.data_space_id = f.data_space_id ORDER BY f.file_id")))
			{
				while (reader.Read())
				{
					files.Add(new DatabaseFile(GetColumnValue<string>("filegroup", reader), GetColumnValue<string>("name", reader),
						GetColumnValue<string>("physical_name", reader), GetDatabaseFileType(GetColumnValue<byte>("type", reader))));
				}
			}

			return files;
		}

		/// <summary>
		/// Maps the catalog's file type (0 rows, 1 log, 4 full-text) to <see cref="DatabaseFileType"/>.
		/// </summary>
		private static DatabaseFileType GetDatabaseFileType(byte catalogType)
		{
			switch (catalogType)
			{
				case 0:
					return DatabaseFileType.Data;
				case 1:
					return DatabaseFileType.Log;
				case 4:
					return DatabaseFileType.FullTextCatalog;
				default:
					return DatabaseFileType.Unknown;
			}
		}

		#endregion Database files

		#region Server

		/// <summary>
		/// Gets the server's own name for itself (HOST or HOST\INSTANCE).
		/// </summary>
		public static string GetSqlServerName(SqlConnection connection)
		{
			return ExecuteScalar<string>(connection, "SELECT CONVERT(nvarchar(256), SERVERPROPERTY('ServerName'))");
		}

		/// <summary>
		/// Determines whether the server compares names case-sensitively (a case-sensitive or binary
		/// server collation).
		/// </summary>
		public static bool IsSqlServerCaseSensitive(SqlConnection connection)
		{
			string collation = ExecuteScalar<string>(connection, "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('Collation'))") ?? string.Empty;
			collation = collation.ToUpperInvariant();
			return collation.Contains("_CS") || collation.Contains("_BIN");
		}

		/// <summary>
		/// Determines whether SQL safe supports the connected server's version.
		/// </summary>
		public static bool IsSqlServerSupported(SqlConnection connection, out string message)
		{
			SqlServerVersion version;
			if (!SqlServerVersion.TryRead(connection, out version))
			{
				message = SharedConstants.Exception_InvalidSqlServerVersion;
				return false;
			}

			return IsSqlServerSupported(version, out message);
		}

		/// <summary>
		/// Determines whether SQL safe supports the given SQL Server version: 7 and above.
		/// </summary>
		public static bool IsSqlServerSupported(SqlServerVersion version, out string message)
		{
			ArgumentHelper.AssertNotNull(version, "version");

			if (version.Major < 7)
			{
				message = String.Format(SharedConstants.Exception_InvalidSqlServerVersionWithVersion, version);
				return false;
			}

			message = string.Empty;
			return true;
		}

		/// <summary>
		/// Lists the SQL Server instances installed on this computer, as the registry records them.
		/// </summary>
		public static SqlServerInstanceInfo[] GetLocalServerInstances()
		{
			List<SqlServerInstanceInfo> instances = new List<SqlServerInstanceInfo>();
			using (RegistryKey root = Registry.LocalMachine.OpenSubKey(K_SqlServer, false))
			{
				string[] installed = root == null ? null : root.GetValue("InstalledInstances") as string[];
				if (installed == null)
				{
					return instances.ToArray();
				}

				foreach (string instance in installed)
				{
					// SQL Server 2005 and later keep each instance under its own id, e.g. MSSQL15.SQL1.
					string instanceId = instance;
					using (RegistryKey names = root.OpenSubKey(@"Instance Names\SQL", false))
					{
						if (names != null)
						{
							instanceId = names.GetValue(instance, instance) as string;
						}
					}

					string versionText = null;
					string edition = null;
					string clusterName = null;
					using (RegistryKey key = root.OpenSubKey(instanceId + @"\MSSQLServer\CurrentVersion", false))
					{
						if (key != null)
						{
							versionText = key.GetValue("CurrentVersion") as string;
						}
					}
					using (RegistryKey key = root.OpenSubKey(instanceId + @"\Setup", false))
					{
						if (key != null)
						{
							edition = key.GetValue("Edition") as string;
						}
					}
					using (RegistryKey key = root.OpenSubKey(instanceId + @"\Cluster", false))
					{
						if (key != null)
						{
							clusterName = key.GetValue("ClusterName") as string;
						}
					}

					Version version;
					try
					{
						version = new Version(versionText);
					}
					catch (Exception)
					{
						Logger.DebugFormat("SQL Server instance {0} has no readable version in the registry; skipped.", instance);
						continue;
					}

					string instanceName = String.Equals(instance, DefaultInstanceName, StringComparison.OrdinalIgnoreCase) ? string.Empty : instance;
					instances.Add(new SqlServerInstanceInfo(Environment.MachineName, instanceName, clusterName, clusterName != null,
						new SqlServerVersion(version, string.Empty, string.Empty, edition)));
				}
			}

			return instances.ToArray();
		}

		/// <summary>
		/// Gets the file version of the SQL Server virtual device interface (sqlvdi.dll) registered
		/// on this computer; 0.0.0.0 when none is registered.
		/// </summary>
		public static Version GetSqlVDIVersion()
		{
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(K_SqlVdiServer, false))
			{
				string path = key == null ? null : key.GetValue(null) as string;
				if (!String.IsNullOrEmpty(path) && File.Exists(path))
				{
					FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
					return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
				}
			}

			return new Version(0, 0, 0, 0);
		}

		#endregion Server

		#region Names

		/// <summary>
		/// Gets the host part of a SQL Server name (HOST of HOST\INSTANCE or HOST,PORT).
		/// </summary>
		public static string GetHostName(string sqlServerName)
		{
			return new SqlServerName(sqlServerName).HostName;
		}

		/// <summary>
		/// Gets the instance part of a SQL Server name; empty for a default instance.
		/// </summary>
		public static string GetInstanceName(string sqlServerName)
		{
			return new SqlServerName(sqlServerName).InstanceName;
		}

		/// <summary>
		/// Replaces the local-host notations (".", "(local)", "localhost") of a SQL Server name with
		/// this computer's name.
		/// </summary>
		public static string ResolveNetworkName(string sqlServerName)
		{
			if (String.IsNullOrEmpty(sqlServerName))
			{
				return sqlServerName;
			}

			return new SqlServerName(sqlServerName).GetCanonicalName(Environment.MachineName);
		}

		/// <summary>
		/// Quotes an object name: [name], with ] doubled.
		/// </summary>
		public static string Bracket(string name)
		{
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Doubles the single quotes of a value written into a string literal.
		/// </summary>
		public static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Prefixes a batch with a USE of the given database.
		/// </summary>
		public static string PrependUse(string databaseName, string sql)
		{
			return "USE " + Bracket(databaseName) + ";" + Environment.NewLine + sql;
		}

		private static SqlParameter DatabaseParameter(string databaseName)
		{
			return NewParameter("@database", SqlDbType.NVarChar, 128, databaseName);
		}

		#endregion Names
	}
}
