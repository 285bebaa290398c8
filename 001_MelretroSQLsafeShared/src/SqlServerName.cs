using System;
using System.Data.SqlClient;
using System.Data.Sql;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Allows to operate on SQL Server instance names.
	/// </summary>
	[Serializable]
	public sealed class SqlServerName
	{
		private readonly string networkAddress;
		private readonly int port;
		private readonly string instanceName;

		private readonly int hashCode;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlServerName"/> class.
		/// </summary>
		/// <param name="sqlServerName">Name of the SQL server. Bad values raise an <see cref="ArgumentException"/>.</param>
		public SqlServerName( string sqlServerName )
		{
			ArgumentHelper.AssertNotNullOrEmpty( sqlServerName, "sqlServerName" );

			Parse( sqlServerName, out networkAddress, out instanceName, out port );
			// The hash is taken from the lower-cased canonical name, and Equals compares that
			// name. So "HOST\A" equals "host\a", and "host,1433" equals "host , 1433",
			// since both become "host, 1433".
			hashCode = this.GetCanonicalName().ToLower().GetHashCode();
		}

		/// <summary>
		/// Gets the name of the host.
		/// </summary>
		/// <value>Hostname part of the name.</value>
		public string HostName
		{
			get
			{
				string[] x = networkAddress.Split( '.' );
				int dummy;

				if ( x.Length == 4 )
				{
					foreach ( string y in x )
					{
						if ( !Int32.TryParse( y, out dummy ) )
						{
							return x[ 0 ];
						}
					}
					return networkAddress;
				}
				else
				{
					return networkAddress.Split('.')[0];
				}
			}
		}

		/// <summary>
		/// Gets the network address of the SQL Server host.
		/// </summary>
		/// <value>Network address.</value>
		public string NetworkAddress
		{
			get
			{
				return networkAddress;
			}
		}

		/// <summary>
		/// Gets the port number.
		/// <c>0</c> is reported if port number was not specified.
		/// </summary>
		/// <value>Port number.</value>
		public int Port
		{
			get
			{
				return port;
			}
		}

		/// <summary>
		/// Gets the name of the instance.
		/// Empty string indicates default instance.
		/// </summary>
		/// <value>Instance name.</value>
		public string InstanceName
		{
			get
			{
				return instanceName;
			}
		}

		public override string ToString()
		{
			return string.Format( "[SqlServerName] NetworkAddress=\"{0}\", Port={1}, HostName=\"{2}\", InstanceName=\"{3}\"",
				NetworkAddress, port, HostName, instanceName );
		}

		public SqlConnection OpenConnection( SqlServerAuthToken auth )
		{
			// Connects by the canonical name, so the port wins over any instance name.
			return SqlServerHelper.OpenConnection( new SqlServerConnectionInfo( GetCanonicalName(), auth ) );
		}

		/// <summary>
		/// Extracts the components of the SQL Server name.
		/// </summary>
		/// <param name="sqlServerName">Name to parse.</param>
		/// <param name="hostName">Host name is returned here.</param>
		/// <param name="instanceName">Instance name is returned here.
		/// Empty string is used to identify default server instances.</param>
		/// <param name="port">Port number is returned here.
		/// The value of <c>0</c> means unspecified port.</param>
		private void Parse( string sqlServerName, out string hostName, out string instanceName, out int port )
		{
			// A comma takes precedence over a backslash. "host\inst,1433" parses to host "host",
			// port 1433, and the instance is dropped. More than one comma is rejected.
			string[] hosts = SplitByChar( sqlServerName, ',' );
			if ( hosts.Length > 2 )
				HandleBadName( sqlServerName );

			if ( hosts.Length > 1 )
			{
				// host,port syntax
				instanceName = string.Empty;
				hostName = hosts[ 0 ].Trim();

				// Anything after a backslash in the port part is ignored, so "host,1433\inst" also
				// gives port 1433. A non-numeric port throws.
				hosts[ 1 ] = SplitByChar( hosts[ 1 ], '\\' )[ 0 ].Trim();
				if ( !Int32.TryParse( hosts[ 1 ], out port ) )
					HandleBadName( sqlServerName );

				// discard all the rest
				hostName = hostName.Split( '\\' )[ 0 ].Trim();
				return;
			}

			// Without a comma, at most one backslash is allowed. "a\b\c" throws.
			hosts = SplitByChar( sqlServerName, '\\' );
			if ( hosts.Length > 2 )
				HandleBadName( sqlServerName );

			hostName = hosts[ 0 ].Trim();
			instanceName = hosts.Length > 1 ? hosts[ 1 ].Trim() : string.Empty;

			// Zero marks an unspecified port. The canonical forms only use a port greater than
			// zero.
			port = 0;
		}
		/// <summary>
		/// Always throws, so parsing stops at the first invalid part.
		/// </summary>
		private void HandleBadName( string name )
		{
			throw new ArgumentException( string.Format( "Invalid SQL Server name, \"{0}\"", name ) );
		}
		private string[] SplitByChar( string s, char delimiter )
		{
			return s.Split( delimiter );
		}

		/// <summary>
		/// Gets the standard notation for the server,
		/// <c>[networkaddress[, port] | networkaddress[\instance]]</c>.
		/// </summary>
		/// <returns>
		/// Standard notation for the server name.
		/// </returns>
		public string GetCanonicalName()
		{
			if ( port > 0 )
			{
				// The separator is ", " with a space. The hash and equality depend on this exact
				// form.
				return string.Format( "{0}, {1}", networkAddress, port );
			}
			else if ( !string.IsNullOrEmpty( instanceName ) )
			{
				return string.Format( "{0}\\{1}", networkAddress, instanceName );
			}
			else
			{
				return networkAddress;
			}
		}

		/// <summary>
		/// Gets the standard notation for the server,
		/// <c>[networkaddress[, port] | networkaddress[\instance]]</c>.
		/// </summary>
		/// <param name="machineName">Name of the machine hosting SQL Server.
		/// This name will substitute the notations for localhost.</param>
		/// <returns>
		/// Standard notation for the server name.
		/// </returns>
		public string GetCanonicalName( string machineName )
		{
			string net = networkAddress;

			// Only ".", "(local)" and "localhost" are replaced, after trimming. The last two are
			// matched case-insensitively. Other addresses are kept untrimmed.
			if ( net.Trim().Equals( "." ) )
			{
				net = machineName;
			}
			if ( net.Trim().ToLower().Equals( "(local)" ) )
			{
				net = machineName;
			}
			if ( net.Trim().ToLower().Equals( "localhost" ) )
			{
				net = machineName;
			}

			if ( port > 0 )
			{
				return string.Format( "{0}, {1}", net, port );
			}
			else if ( !string.IsNullOrEmpty( instanceName ) )
			{
				return string.Format( "{0}\\{1}", net, instanceName );
			}
			else
			{
				return net;
			}
		}

		public override bool Equals( object obj )
		{
			SqlServerName san = obj as SqlServerName;
			if ( san != null )
				return san.hashCode.Equals( this.hashCode ) && string.Equals( san.GetCanonicalName().ToLower(), this.GetCanonicalName().ToLower() );

			return false;
		}

		public override int GetHashCode()
		{
			return hashCode;
		}

		/// <summary>
		/// True for host,port syntax or any dotted address, such as a fully qualified name or an IP
		/// address. Null or empty input throws.
		/// </summary>
		public static bool IsAdvancedName( string name )
		{
			ArgumentHelper.AssertNotNullOrEmpty( name, "name" );

			return name.IndexOfAny( new char[] { ',', '.' } ) > -1;
		}
	}
}
