namespace Melretro.SQLsafe.Shared
{
	using System;
	using Service.Backup;

	/// <summary>
	/// Defines a set of credentials for a specific SQL Server.
	/// </summary>
	[Serializable]
	public sealed class SqlServerAuthToken : IEquatable<SqlServerAuthToken>
	{
		#region Fields

		readonly string username;
		readonly string password;
		readonly SecurityModel securityModel;
		/// <summary>
		/// Marked optional and recomputed in OnDeserializedMethod, so streams without this field
		/// still load with a correct hash code.
		/// </summary>
		[System.Runtime.Serialization.OptionalField]
		int hashcode;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Creates a new authentication tokens with the specified username, password and security model.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <param name="securityModel">The security model.</param>
		/// <exception cref="ArgumentNullException">Thrown when <paramref name="username" /> or <paramref name="password"/> is null.</exception>
		public SqlServerAuthToken(string username, string password, SecurityModel securityModel)
		{
			ArgumentHelper.AssertNotNull(username, "username");
			ArgumentHelper.AssertNotNull(password, "password");

			this.username = username;
			this.password = password;
			this.securityModel = securityModel;

			// The hash code is computed once here. This stays valid only because every field it
			// reads is readonly.
			GenerateHashcode();
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Gets the username.
		/// </summary>
		/// <value>The username.</value>
		public string Username { get { return username; } }

		/// <summary>
		/// Gets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password { get { return password; } }

		/// <summary>
		/// Gets the security model.
		/// </summary>
		/// <value>The security model.</value>
		public SecurityModel SecurityModel { get { return securityModel; } }

		#endregion Properties

		#region Methods

		/// <summary>
		/// See <see cref="M:System.Object.ToString"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			// Only a hash of the password is written, so the password text never appears in this
			// output.
			return String.Format("SqlServerAuthToken [SecurityModel={0}, Username={1}, Password Hashcode={2:x8}]", securityModel, username, password != null ? password.GetHashCode() : 0);
		}

		/// <summary>
		/// See <see cref="M:System.Object.Equals(System.Object)"/>.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (!(obj is SqlServerAuthToken))
			{
				return false;
			}

			// Equality compares the cached hash codes and then the credentials themselves, using the
			// case rules and exclusions of GenerateHashcode to decide what counts as equal.
			return this.Equals((SqlServerAuthToken)obj);
		}

		/// <summary>
		/// See <see cref="M:System.Object.GetHashCode"/>.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			return this.hashcode;
		}

		/// <summary>
		/// Recomputes after deserialization so the hash code always matches the restored fields,
		/// whether or not the stream carried it.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
		{
			this.GenerateHashcode();
		}

		/// <summary>
		/// Determines whether the specified <see cref="SqlServerAuthToken"/> is equal to this instance.
		/// </summary>
		/// <param name="other">The other.</param>
		/// <returns></returns>
		public bool Equals(SqlServerAuthToken other)
		{
			if (other == null)
			{
				return false;
			}

			return this.hashcode.Equals(other.hashcode)
				&& String.Equals(this.NormalizedUsername(), other.NormalizedUsername(), StringComparison.Ordinal)
				&& String.Equals(this.NormalizedPassword(), other.NormalizedPassword(), StringComparison.Ordinal);
		}

		string NormalizedUsername()
		{
			return this.username != null ? this.username.ToLower() : String.Empty;
		}

		string NormalizedPassword()
		{
			return this.password != null ? this.password : String.Empty;
		}

		void GenerateHashcode()
		{
			// The username is lowered with the current culture and the password is used as is. The
			// security model is not hashed, so tokens that differ only in security model compare
			// equal.
			this.hashcode = Shared.ArgumentHelper.GetHashCode(NormalizedUsername(), NormalizedPassword());
		}

		#endregion Methods

		#region Operators

		/// <summary>
		/// The default integrated Windows authentication token. This token has an empty username and empty password with an integrated (Windows) security model.
		/// </summary>
		public static SqlServerAuthToken DefaultIntegrated = new SqlServerAuthToken(String.Empty, String.Empty, SecurityModel.Integrated);

		/// <summary>
		/// The default SQL Server user authentication token. This token has a username of "sa" and an empty password with a user security model.
		/// </summary>
		public static SqlServerAuthToken DefaultUser = new SqlServerAuthToken("sa", String.Empty, SecurityModel.User);

		#endregion Operators
	}
}
