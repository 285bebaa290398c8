namespace Melretro.SQLsafe.Shared
{
	using System;
	using Service.Backup;

	/// <summary>
	/// Defines a connection (both instance and authentication) for a specific SQL Server.
	/// </summary>
	[Serializable]
	public sealed class SqlServerConnectionToken : IEquatable<SqlServerConnectionToken>
	{
		#region Fields

		/// <summary>
		/// Both fields are non-null after construction and never change, so the combined hash code
		/// stays stable.
		/// </summary>
		readonly SqlServerDatabaseToken database;
		readonly SqlServerAuthToken auth;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Creates a new connection token with the specified database and authentication tokens.
		/// </summary>
		/// <param name="database">The database.</param>
		/// <param name="auth">The authentication.</param>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="database" /> or <paramref name="auth"/> is null.</exception>
		public SqlServerConnectionToken(SqlServerDatabaseToken database, SqlServerAuthToken auth)
		{
			ArgumentHelper.AssertNotNull(database, "database");
			ArgumentHelper.AssertNotNull(auth, "auth");

			this.database = database;
			this.auth = auth;
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Helper to return the default connection filter which is contains the default database and authentication tokens
		/// </summary>
		/// <value>The default filter.</value>
		public static readonly SqlServerConnectionToken Default = new SqlServerConnectionToken(SqlServerDatabaseToken.Default
																							 ,SqlServerAuthToken.DefaultIntegrated);

		/// <summary>
		/// Gets the database token.
		/// </summary>
		public SqlServerDatabaseToken DatabaseToken
		{
			get { return this.database; }
		}

		/// <summary>
		/// Gets the authentication token.
		/// </summary>
		public SqlServerAuthToken AuthToken
		{
			get { return this.auth; }
		}

		/// <summary>
		/// Gets the name of the server where the database exists.
		/// </summary>
		/// <value>The name of the host.</value>
		public string Hostname
		{
			// Resolved on every read rather than cached. The result follows the current network
			// name resolution for the instance.
			get { return SqlServerHelper.GetHostName(SqlServerHelper.ResolveNetworkName(this.database.InstanceName)); }
		}

		/// <summary>
		/// Gets a value indicating if the database name is case sensitive.
		/// </summary>
		public bool IsCaseSensitive
		{
			// The flag passes through from the database token and has no effect on this token's
			// own equality.
			get { return database.IsCaseSensitive; }
		}

		/// <summary>
		/// Gets the name of the SQL Server instance where the database exists.
		/// </summary>
		public string InstanceName
		{
			get { return this.database.InstanceName; }
		}

		/// <summary>
		/// Gets the name of the database.
		/// </summary>
		public string DatabaseName
		{
			get { return this.database.DatabaseName; }
		}

		/// <summary>
		/// Gets the username.
		/// </summary>
		/// <value>The username.</value>
		public string Username
		{
			get { return this.auth.Username; }
		}

		/// <summary>
		/// Gets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password
		{
			get { return this.auth.Password; }
		}

		/// <summary>
		/// Gets the security model.
		/// </summary>
		/// <value>The security model.</value>
		public SecurityModel SecurityModel
		{
			get { return this.auth.SecurityModel; }
		}

		#endregion Properties

		#region Method Overrides

		/// <summary>
		/// Implicitely converts the <paramref name="token"/> into a connection info.
		/// </summary>
		/// <param name="token">The token.</param>
		/// <returns>A <see cref="SqlServerConnectionInfo"/> from the properties in the <paramref name="token"/>.</returns>
		public static implicit operator SqlServerConnectionInfo(SqlServerConnectionToken token)
		{
			// Builds a new mutable info, so later changes to it do not affect this token. A null
			// token throws NullReferenceException here. Pool size, timeout and application name
			// come from the current static defaults.
			return new SqlServerConnectionInfo(token.database, token.auth);
		}

		/// <summary>
		/// See <see cref="M:System.Object.Equals(System.Object)"/>.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			SqlServerConnectionToken other = obj as SqlServerConnectionToken;
			if (other == null)
			{
				return false;
			}

			// Delegates to the typed overload so both overloads give the same result.
			return Equals(other);
		}

		/// <summary>
		/// See <see cref="M:System.Object.GetHashCode"/>.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Combines the component hash codes. This is consistent with Equals because each
			// component's equality is decided by its own hash code.
			return this.database.GetHashCode() ^ this.auth.GetHashCode();
		}

		/// <summary>
		/// See <see cref="M:System.Object.ToString"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			// The password is left out of this text.
			return String.Format("SqlServerConnectionToken [Username: {0}, InstanceName: {1}, DatabaseName: {2}]", this.auth.Username, this.database.InstanceName, this.database.DatabaseName);
		}

		#endregion Method Overrides

		/// <summary>
		/// Determines whether the specified <see cref="SqlServerConnectionToken"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The object to compare to this instance</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="SqlServerConnectionToken"/> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(SqlServerConnectionToken other)
		{
			if (other == null)
			{
				return false;
			}

			// Compares component-wise, so the username case-folding and the database case rules of
			// the component tokens apply here too.
			return this.database.Equals(other.database) && this.auth.Equals(other.auth);
		}
	}
}
