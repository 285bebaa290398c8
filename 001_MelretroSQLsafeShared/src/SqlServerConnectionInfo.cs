namespace Melretro.SQLsafe.Shared
{
	using System;
	using Service.Backup;

	/// <summary>
	/// SqlServerConnectionInfo
	/// </summary>
	[Serializable]
	public sealed class SqlServerConnectionInfo
	{
		#region Fields

		/// <summary>
		/// Process-wide defaults. Constructors copy the name and timeout, so later changes to these
		/// only affect objects created afterwards.
		/// </summary>
		private static string defaultApplicationName = "SQLsafe";
		private static int defaultConnectionTimeout = 15;
		private static int defaultMaxPoolSize = 100;
		private string applicationName;
		private string instanceName;
		private string databaseName;
		private string sqlUsername;
		private string sqlPassword;
		private SecurityModel securityModel;
		private int connectionTimeout;
		private bool pooled;
		private int maxPoolSize;
		/// <summary>
		/// No constructor sets this field, so it starts as false.
		/// </summary>
		private bool disableNetworkResolution;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Creates a new connection information object using a specified database token.
		/// </summary>
		/// <param name="database">The database token.</param>
		public SqlServerConnectionInfo(SqlServerDatabaseToken database)
		{
			// Starts with integrated security, empty credentials, no pooling and the current
			// static defaults.
			ArgumentHelper.AssertNotNull(database, "database");

			this.applicationName = SqlServerConnectionInfo.DefaultApplicationName;
			this.instanceName = database.InstanceName;
			this.databaseName = database.DatabaseName;

			this.sqlUsername = String.Empty;
			this.sqlPassword = String.Empty;

			this.securityModel = SecurityModel.Integrated;

			this.connectionTimeout = SqlServerConnectionInfo.DefaultConnectionTimeout;

			this.pooled = false;
			this.maxPoolSize = SqlServerConnectionInfo.DefaultMaxPoolSize;
		}

		/// <summary>
		/// Creates a new connection information object using a specified database token and authentication token.
		/// </summary>
		/// <param name="database">The database token.</param>
		/// <param name="auth">The authentication token.</param>
		public SqlServerConnectionInfo(SqlServerDatabaseToken database, SqlServerAuthToken auth)
			: this(database)
		{
			// Runs after this(database), so the token's credentials and security model replace the
			// integrated defaults set there.
			ArgumentHelper.AssertNotNull(auth, "auth");

			this.sqlUsername = auth.Username;
			this.sqlPassword = auth.Password;

			this.securityModel = auth.SecurityModel;
		}

		/// <summary>
		/// Creates a new connection information object using a specified instance name and authentication token.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="auth">The authentication token.</param>
		public SqlServerConnectionInfo(string instanceName, SqlServerAuthToken auth)
			: this(new SqlServerDatabaseToken(instanceName), auth)
		{
		}

		/// <summary>
		/// Creates a new connection information object with a SecurityModel of <see cref="SecurityModel.Integrated"/>.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="databaseName">Name of the database.</param>
		public SqlServerConnectionInfo(string instanceName, string databaseName)
			: this(instanceName, databaseName, SecurityModel.Integrated, String.Empty, String.Empty)
		{

		}

		/// <summary>
		/// Creates a new connection information object with a SecurityModel of <see cref="SecurityModel.User"/>.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="databaseName">Name of the database.</param>
		public SqlServerConnectionInfo(string instanceName, string databaseName, string sqlUsername, string sqlPassword)
			: this(instanceName, databaseName, SecurityModel.User, sqlUsername, sqlPassword)
		{

		}

		/// <summary>
		/// Creates a new connection information object with the specified security model and user name and password.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="databaseName">Name of the database.</param>
		/// <param name="securityModel">SecurityModel object</param>
		/// <param name="sqlUsername">Login username for SQL Server</param>
		/// <param name="sqlPassword">Login password for SQL Server</param>
		public SqlServerConnectionInfo(string instanceName, string databaseName, SecurityModel securityModel, string sqlUsername, string sqlPassword)
		{
			// Only null is rejected here. Empty instance or database names are accepted and make
			// IsValid false.
			Shared.ArgumentHelper.AssertNotNull(instanceName, "instanceName");
			Shared.ArgumentHelper.AssertNotNull(databaseName, "databaseName");
			// A null username or password is accepted and stored as an empty string.
			Shared.ArgumentHelper.AssertNotNull(sqlUsername == null ? "" : sqlUsername, "sqlUsername");
			Shared.ArgumentHelper.AssertNotNull(sqlPassword == null ? "" : sqlPassword, "sqlPassword");

			// These defaults mirror the database-token constructor. Keep the two in step.
			this.applicationName = SqlServerConnectionInfo.DefaultApplicationName;
			this.instanceName = instanceName;
			this.databaseName = databaseName;
			this.securityModel = securityModel;
			this.sqlUsername = sqlUsername == null ? "" : sqlUsername;
			this.sqlPassword = sqlPassword == null ? "" : sqlPassword;

			this.connectionTimeout = SqlServerConnectionInfo.DefaultConnectionTimeout;

			this.pooled = false;
			this.maxPoolSize = SqlServerConnectionInfo.DefaultMaxPoolSize;
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Gets or sets the default name of the SQLsafe component using this object (which can be retrieved at
		/// the database level using the GetAppConnectionCount() method).
		/// </summary>
		/// <value>The name of the application.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>
		/// <exception cref="ArgumentException">Thrown when <paramref name="value" /> is an empty string.</exception>
		public static string DefaultApplicationName
		{
			get { return defaultApplicationName; }
			set
			{
				// Empty is rejected as well as null.
				Shared.ArgumentHelper.AssertNotNullOrEmpty(value, "DefaultApplicationName");

				defaultApplicationName = value;
			}
		}

		/// <summary>
		/// Gets or sets the default connection timeout.
		/// </summary>
		/// <value>The default connection timeout.</value>
		/// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="value" /> is less than 1.</exception>
		public static int DefaultConnectionTimeout
		{
			get { return defaultConnectionTimeout; }
			set
			{
				// The timeout is in seconds and has a minimum of 1.
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("DefaultConnectionTimeout must be at least 1.");
				}

				defaultConnectionTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets the default max size of the pool.
		/// </summary>
		/// <value>The default max size of the pool.</value>
		/// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="value" /> is less than 0.</exception>
		public static int DefaultMaxPoolSize
		{
			get { return defaultMaxPoolSize; }
			set
			{
				// Zero is allowed. MaxPoolSize then reads back 0 for any instance whose stored
				// value is 0 or less.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("DefaultMaxPoolSize must be at least 0.");
				}

				defaultMaxPoolSize = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the SQLsafe component using this object (which can be retrieved at
		/// the database level using the GetAppConnectionCount() method).
		/// </summary>
		/// <value>The name of the app.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>
		/// <exception cref="ArgumentException">Thrown when <paramref name="value" /> is an empty string.</exception>
		public string ApplicationName
		{
			get { return this.applicationName; }
			set
			{
				Shared.ArgumentHelper.AssertNotNullOrEmpty(value, "ApplicationName");

				this.applicationName = value;
			}
		}

		/// <summary>
		/// Gets or sets the login username for SQL Server.
		/// </summary>
		/// <value>The SQL username.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>
		public string SqlUsername
		{
			get { return this.sqlUsername; }
			set
			{
				Shared.ArgumentHelper.AssertNotNull(value, "SqlUsername");

				this.sqlUsername = value;
			}
		}

		/// <summary>
		/// Gets or sets the login password for SQL Server.
		/// </summary>
		/// <value>The SQL password.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>
		public string SqlPassword
		{
			get { return this.sqlPassword; }
			set
			{
				Shared.ArgumentHelper.AssertNotNull(value, "SqlPassword");

				this.sqlPassword = value;
			}
		}

		/// <summary>
		/// Gets or sets the SecurityModel object.
		/// </summary>
		/// <value>The security model.</value>
		public SecurityModel SecurityModel
		{
			get { return this.securityModel; }
			set { this.securityModel = value; }
		}

		/// <summary>
		/// Gets or sets the name of the SQL Server instance.
		/// </summary>
		/// <value>The name of the instance.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>
		public string InstanceName
		{
			get { return this.instanceName; }
			set
			{
				Shared.ArgumentHelper.AssertNotNull(value, "InstanceName");

				this.instanceName = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the Database to retrieve.
		/// </summary>
		/// <value>The name of the database.</value>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="value" /> is null.</exception>

		public string DatabaseName
		{
			get { return this.databaseName; }
			set
			{
				Shared.ArgumentHelper.AssertNotNull(value, "DatabaseName");

				this.databaseName = value;
			}
		}

		/// <summary>
		/// Gets or sets the SQL Connection Timeout value in seconds.
		/// </summary>
		/// <value>The connection timeout.</value>
		/// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="value" /> is less than 1.</exception>
		public int ConnectionTimeout
		{
			get { return this.connectionTimeout; }
			set
			{
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("ConnectionTimeout must be at least 1.");
				}

				this.connectionTimeout = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="SqlServerConnectionInfo"/> is pooled.
		/// </summary>
		public bool Pooled
		{
			get { return this.pooled; }
			set { this.pooled = value; }
		}

		/// <summary>
		/// Gets or sets the maximum size of the pool.
		/// </summary>
		/// <value>The max size of the pool.</value>
		public int MaxPoolSize
		{
			// A stored value of 0 or less is replaced by the default at read time. Later changes
			// to DefaultMaxPoolSize therefore show through, e.g. stored 0 with default 100 reads
			// 100.
			get { return this.maxPoolSize <= 0 ? SqlServerConnectionInfo.DefaultMaxPoolSize : this.maxPoolSize; }
			// Negative input stores the default in force now, e.g. -5 with default 100 stores 100.
			// Zero is stored as 0 and later reads back as whatever the default is then.
			set { this.maxPoolSize = value > -1 ? value : SqlServerConnectionInfo.DefaultMaxPoolSize; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="SqlServerConnectionInfo"/> is disabled network resolution.
		/// </summary>
		/// <value>
		///   <c>true</c> if disabled network resolution; otherwise, <c>false</c>.
		/// </value>
		public bool DisableNetworkResolution
		{
			get { return this.disableNetworkResolution; }
			set { this.disableNetworkResolution = value; }
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="SqlServerConnectionInfo" /> is valid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (String.IsNullOrEmpty(this.instanceName))
				{
					return false;
				}

				if (String.IsNullOrEmpty(this.databaseName))
				{
					return false;
				}

				// Credentials are checked only for the User model. Both must be non-empty, so a
				// connection built from SqlServerAuthToken.DefaultUser, whose password is empty,
				// is not valid.
				if (this.securityModel == SecurityModel.User)
				{
					if (String.IsNullOrEmpty(this.sqlUsername) || String.IsNullOrEmpty(this.sqlPassword))
					{
						return false;
					}
				}

				return true;
			}
		}

		#endregion Properties

		#region Methods

		/// <summary>
		/// Gets a new authentication token using the current <see cref="SqlUsername"/>, <see cref="SqlPassword"/> and <see cref="SecurityModel"/>.
		/// </summary>
		/// <returns></returns>
		public SqlServerAuthToken GetAuthToken()
		{
			return new SqlServerAuthToken(this.sqlUsername, this.sqlPassword, this.securityModel);
		}

		/// <summary>
		/// Applies the authentication token to the current <see cref="SqlUsername"/>, <see cref="SqlPassword"/> and <see cref="SecurityModel"/>.
		/// </summary>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="auth" /> is null.</exception>
		public void ApplyAuthToken(SqlServerAuthToken auth)
		{
			Shared.ArgumentHelper.AssertNotNull(auth, "auth");

			// Copies credentials and security model only. Instance, database, timeout and pool
			// settings stay as they are.
			this.sqlUsername = auth.Username;
			this.sqlPassword = auth.Password;

			this.securityModel = auth.SecurityModel;
		}

		/// <summary>
		/// Gets a new database token using the current <see cref="InstanceName"/> and <see cref="DatabaseName"/>.
		/// </summary>
		/// <returns></returns>
		public SqlServerDatabaseToken GetDatabaseToken()
		{
			// Returns null instead of throwing. An info built from an instance-only token, such as
			// SqlServerDatabaseToken.Default, has an empty database name and gets null here.
			if (String.IsNullOrEmpty(this.instanceName) || String.IsNullOrEmpty(this.databaseName))
			{
				return null;
			}

			// The returned token is always case sensitive, because this class does not keep the
			// case flag.
			return new SqlServerDatabaseToken(this.instanceName, this.databaseName);
		}

		/// <summary>
		/// Applies the database token to the current <see cref="InstanceName"/> and <see cref="DatabaseName"/>.
		/// </summary>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="database" /> is null.</exception>
		public void ApplyDatabaseToken(SqlServerDatabaseToken database)
		{
			Shared.ArgumentHelper.AssertNotNull(database, "database");

			// The token's IsCaseSensitive value is dropped. Converting back with GetDatabaseToken
			// yields a case-sensitive token.
			this.instanceName = database.InstanceName;
			this.databaseName = database.DatabaseName;
		}

		#endregion Methods
	}
}
