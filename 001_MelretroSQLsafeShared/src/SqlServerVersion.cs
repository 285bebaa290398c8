using System;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Version, service level, processor and edition of a SQL Server instance.
	/// </summary>
	[Serializable]
	public sealed class SqlServerVersion
	{
		private readonly Version version;
		private readonly string serviceLevel;
		private readonly string processor;
		private readonly SqlServerEditionType editionType;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlServerVersion"/> class.
		/// </summary>
		/// <param name="version">Product version, e.g. 15.0.2000.5.</param>
		/// <param name="serviceLevel">Service level, e.g. RTM or SP2.</param>
		/// <param name="processor">Processor the server is built for, e.g. X64 or Intel X86.</param>
		/// <param name="edition">Edition name, e.g. Enterprise Edition (64-bit).</param>
		internal SqlServerVersion(Version version, string serviceLevel, string processor, string edition)
		{
			ArgumentHelper.AssertNotNull(version, "version");
			this.version = version;
			this.serviceLevel = serviceLevel ?? string.Empty;
			this.processor = processor ?? string.Empty;
			this.editionType = GetEditionType(edition ?? string.Empty);
		}

		public int Major
		{
			get { return version.Major; }
		}

		public int Minor
		{
			get { return version.Minor; }
		}

		public int Build
		{
			get { return Math.Max(version.Build, 0); }
		}

		public int Revision
		{
			get { return Math.Max(version.Revision, 0); }
		}

		/// <summary>
		/// Gets the service level, e.g. RTM or SP2; empty when not known.
		/// </summary>
		public string ServiceLevel
		{
			get { return serviceLevel; }
		}

		/// <summary>
		/// Gets the processor the server is built for, as the server names it (X64, Intel X86,
		/// IA64); empty when not known.
		/// </summary>
		public string Processor
		{
			get { return processor; }
		}

		public SqlServerEditionType EditionType
		{
			get { return editionType; }
		}

		/// <summary>
		/// Reads the version of the connected server.
		/// </summary>
		/// <returns><c>true</c> when the version could be read and parsed; otherwise, <c>false</c>.</returns>
		public static bool TryRead(SqlConnection connection, out SqlServerVersion version)
		{
			version = null;
			try
			{
				using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(connection,
					"SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS ProductVersion, CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')) AS ProductLevel, CONVERT(nvarchar(128), SERVERPROPERTY('Edition')) AS Edition, @@VERSION AS VersionText"))
				{
					if (!reader.Read())
					{
						return false;
					}

					version = new SqlServerVersion(
						new Version(SqlServerHelper.GetColumnValue<string>("ProductVersion", reader)),
						SqlServerHelper.GetColumnValue<string>("ProductLevel", reader),
						GetProcessor(SqlServerHelper.GetColumnValue<string>("VersionText", reader)),
						SqlServerHelper.GetColumnValue<string>("Edition", reader));
					return true;
				}
			}
			catch (Exception e)
			{
				Logger.DebugFormat("{0} {1}", SharedConstants.Exception_CannotParseSQLServerVersion, e.Message);
				version = null;
				return false;
			}
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}.{3} {4} ({5})", Major, Minor, Build, Revision, serviceLevel, processor).Trim();
		}

		/// <summary>
		/// Takes the processor from @@VERSION, which reads e.g.
		/// "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) ...": the parenthesis after the
		/// version number.
		/// </summary>
		private static string GetProcessor(string versionText)
		{
			if (String.IsNullOrEmpty(versionText))
			{
				return string.Empty;
			}

			int dash = versionText.IndexOf(" - ", StringComparison.Ordinal);
			int open = versionText.IndexOf('(', dash < 0 ? 0 : dash);
			int close = open < 0 ? -1 : versionText.IndexOf(')', open);
			return close < 0 ? string.Empty : versionText.Substring(open + 1, close - open - 1).Trim();
		}

		private static SqlServerEditionType GetEditionType(string edition)
		{
			if (edition.IndexOf("Desktop", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return SqlServerEditionType.Desktop;
			}
			if (edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return SqlServerEditionType.Express;
			}
			if (edition.IndexOf("Azure", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return SqlServerEditionType.Azure;
			}
			if (edition.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 ||
				edition.IndexOf("Developer", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return SqlServerEditionType.Enterprise;
			}
			if (edition.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0 ||
				edition.IndexOf("Workgroup", StringComparison.OrdinalIgnoreCase) >= 0 ||
				edition.IndexOf("Web", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return SqlServerEditionType.Standard;
			}

			return SqlServerEditionType.Unknown;
		}
	}
}
