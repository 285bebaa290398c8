namespace Melretro.SQLsafe.Shared
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Defines a database available on a specific SQL Server.
	/// </summary>
	[Serializable]
	public sealed class SqlServerDatabaseToken : IEquatable<SqlServerDatabaseToken>
	{
		#region Fields

		readonly string instanceName;
		readonly string databaseName;
		/// <summary>
		/// Optional and recomputed in OnDeserializedMethod, so older streams load with a hash code
		/// that matches the fields.
		/// </summary>
		[OptionalField]
		int hashcode;
		/// <summary>
		/// Serialization skips field initializers. A stream without this field therefore restores
		/// it as false, and the database name is then hashed case-insensitively.
		/// </summary>
		[OptionalField]
		readonly bool isCaseSensitive = true;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Creates a new database token with the specified instance name and database name set to empty string.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="instanceName" /> is null.</exception>
		/// <exception cref="ArgumentException">Thrown when <paramref name="instanceName" /> is empty.</exception>
		public SqlServerDatabaseToken(string instanceName)
		{
			// Unlike SqlServerConnectionInfo, an empty instance name is rejected here as well as
			// null.
			ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");

			this.instanceName = instanceName;
			// The database name is empty. SqlServerConnectionInfo.IsValid and GetDatabaseToken
			// treat such a value as missing.
			this.databaseName = String.Empty;
			this.isCaseSensitive = true;

			GenerateHashcode();
		}

		/// <summary>
		/// Creates a new database token with the specified instance name and database name.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="databaseName">Name of the database.</param>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="instanceName" /> or <paramref name="databaseName" /> is null.</exception>
		/// <exception cref="ArgumentException">Thrown when <paramref name="instanceName" /> is empty.</exception>
		public SqlServerDatabaseToken(string instanceName, string databaseName)
		{
			ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
			// The database name may be empty but not null.
			ArgumentHelper.AssertNotNull(databaseName, "databaseName");

			this.instanceName = instanceName;
			this.databaseName = databaseName;
			this.isCaseSensitive = true;

			GenerateHashcode();
		}

		/// <summary>
		/// Creates a new database token with the specified instance name database name.
		/// </summary>
		/// <param name="instanceName">Name of the instance.</param>
		/// <param name="databaseName">Name of the database.</param>
		/// <param name="caseSensitive">Whether the database is case sensitive.</param>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="instanceName" /> or <paramref name="databaseName" /> is null.</exception>
		/// <exception cref="ArgumentException">Thrown when <paramref name="instanceName" /> is empty.</exception>
		public SqlServerDatabaseToken(string instanceName, string databaseName, Boolean caseSensitive)
		{
			ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
			ArgumentHelper.AssertNotNull(databaseName, "databaseName");

			this.instanceName = instanceName;
			this.databaseName = databaseName;
			this.isCaseSensitive = caseSensitive;

			GenerateHashcode();
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// The default connection database token.
		/// The instance name is "(local)", the database name is empty, and isCaseSensitive is set to true.
		/// </summary>
		public static readonly SqlServerDatabaseToken Default = new SqlServerDatabaseToken("(local)");

		/// <summary>
		/// Gets the name of the SQL Server instance.
		/// </summary>
		/// <value>The name of the instance.</value>
		public string InstanceName { get { return this.instanceName; } }

		/// <summary>
		/// Gets the name of the Database to retrieve.
		/// </summary>
		/// <value>The name of the database.</value>
		public string DatabaseName { get { return this.databaseName; } }

		/// <summary>
		/// Gets if the Database name is case sensitive.
		/// </summary>
		/// <value><c>true</c> if the database name is case sensitive; otherwise, <c>false</c>.</value>
		public Boolean IsCaseSensitive { get { return this.isCaseSensitive; } }

		#endregion Properties

		#region Methods

		/// <summary>
		/// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public override bool Equals(object obj)
		{
			if (!(obj is SqlServerDatabaseToken))
			{
				return false;
			}

			// Equality compares the cached hash codes and the names they are computed from.
			return this.Equals((SqlServerDatabaseToken)obj);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>
		/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
		/// </returns>
		public override int GetHashCode()
		{
			return this.hashcode;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String" /> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return string.Format("SqlServerDatabaseToken [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]",
				this.instanceName, this.databaseName, this.isCaseSensitive, this.hashcode);
		}

		/// <summary>
		/// Recomputes after deserialization, using the restored isCaseSensitive value or false when
		/// the stream lacked it.
		/// </summary>
		[OnDeserialized]
		void OnDeserializedMethod(StreamingContext context)
		{
			this.GenerateHashcode();
		}

		/// <summary>
		/// Determines whether the specified <see cref="SqlServerDatabaseToken" /> is equal to this instance.
		/// </summary>
		/// <param name="other">The object to compare with this instance</param>
		/// <returns>
		///   <c>true</c> if the specified <see cref="SqlServerDatabaseToken" /> is equal to this instance; otherwise, <c>false</c>.
		/// </returns>
		public bool Equals(SqlServerDatabaseToken other)
		{
			if (other == null)
			{
				return false;
			}

			return this.hashcode.Equals(other.hashcode)
				&& string.Equals(this.NormalizedInstanceName(), other.NormalizedInstanceName())
				&& string.Equals(this.NormalizedDatabaseName(), other.NormalizedDatabaseName());
		}

		string NormalizedInstanceName()
		{
			return instanceName != null ? instanceName.ToLower() : string.Empty;
		}

		string NormalizedDatabaseName()
		{
			return databaseName != null ? (isCaseSensitive ? databaseName : databaseName.ToLower()) : string.Empty;
		}

		//***NOTE***That this generates a case insensitive hashcode if the isCasesensitive is set to false.
		void GenerateHashcode()
		{
			// The instance name is always lowered, with the current culture. The flag itself is
			// not hashed, so ("A", "sales", true) equals ("a", "Sales", false), while ("A",
			// "Sales", true) differs from both.
			this.hashcode = Shared.ArgumentHelper.GetHashCode(NormalizedInstanceName(), NormalizedDatabaseName());
		}

		#endregion Methods
	}
}
