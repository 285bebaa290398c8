namespace Melretro.SQLsafe.Shared.Service.Defrag
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;

	using Melretro.SQLsafe.Shared.Encryption;

	using Melretro.SQLsafe.Shared.Service.Backup;

	/// <summary>
	/// Implements <see cref="IOperationConfig"/> primarily for defragmenting
	/// indexes.
	/// </summary>
	/// <seealso cref="DefragOperationConfigControl"/>
	/// <seealso cref="IOperationConfig"/>
	[Serializable]
	public sealed class DefragOperationConfig : IOperationConfig
	{
		private string hostName;
		private System.Nullable<bool> sqlServerCaseSensitive;
		private string instanceName;
		private readonly OperationType operationType;
		private Guid operationConfigGuid;

		private bool internalFipsEncryptionRequired;
		
		/// <summary>
		/// Gets or sets the next configuration GUID to use after this one finishes.
		/// </summary>
		/// <remarks>
		/// This can be used to chain operations together.
		/// </remarks>
		/// <value>The next configuration GUID to use after this one finishes.</value>
		public Guid NextOperationConfigGuid
		{
			get
			{
				return nextOperationConfigGuid;
			}
			set
			{
				nextOperationConfigGuid = value;
			}
		}		
		private Guid nextOperationConfigGuid;				
				
		/// <summary>
		/// Gets or sets the databaseName.
		/// </summary>
		/// <value>The databaseName.</value>
		public string DatabaseName
		{
			get
			{
				return databaseName;
			}
			set
			{
				databaseName = value;
			}
		}
		private string databaseName;
		private bool sendStatus;

		/// <summary>
		/// Gets the name and port of the SQL Server instance we are trying
		/// to operate on.
		/// </summary>
		/// <value>Server name and port in the form of server\instance,port</value>
		public string SqlServerName
		{
			get
			{
				// Host name and instance are upper-cased here, so two configs that differ only in
				// case give the same server name. Throws if HostName is null.
				StringBuilder builder = new StringBuilder(this.hostName.ToUpper());

				if(null != this.instanceName)
				{
					// An instance value starting with a comma is a port only, so no backslash goes
					// in: host "DB1" with ",1433" gives "DB1,1433", while "sql" gives "DB1\SQL".
					if(!this.instanceName.StartsWith(","))
					{
						builder.Append(@"\");
					}

					builder.Append(this.instanceName.ToUpper());
				}

				return builder.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the host name for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The host name for this <see cref="DefragOperationConfig"/>.</value>
		public string HostName
		{
			get
			{
				return this.hostName;
			}
			set
			{
				this.hostName = value;
			}
		}

		/// <summary>
		/// Gets or sets the configured value of an operation for case-sensitive
		/// connections. If this value is not <see langword="null"/> then it is validated
		/// on the client before attempting any operation as a quick way to make the
		/// operation silently fail.
		/// </summary>
		/// <value>
		/// A value indicating whether the operation should only run on SQL Servers with a
		/// case-sensitive collation. If the value is <see langword="null"/> then this check
		/// does not need to be executed.
		/// </value>
		public System.Nullable<bool> SqlServerCaseSensitive
		{
			get
			{
				return sqlServerCaseSensitive;
			}
			set
			{
				sqlServerCaseSensitive = value;
			}
		}

		/// <summary>
		/// Gets or sets the instance name for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The instance name for this <see cref="DefragOperationConfig"/>.</value>
		public string InstanceName
		{
			get
			{
				return this.instanceName;
			}
			set
			{
				// Null and empty are both stored as null, so SqlServerName then returns the host
				// name alone.
				if(!string.IsNullOrEmpty(value))
				{
					this.instanceName = value.ToUpper();
				}
				else
				{
					this.instanceName = null;
				}
			}
		}
		
		/// <summary>
		/// Gets the operation type for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The operation type for this <see cref="DefragOperationConfig"/>.</value>
		public OperationType OperationType
		{
			get
			{
				return this.operationType;
			}
		}

		/// <summary>
		/// Gets or sets the security model for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The security model for this <see cref="DefragOperationConfig"/>.</value>
		public SecurityModel SecurityModel
		{
			get
			{
				return this.securityModel;
			}
			set
			{
				this.securityModel = value;
			}
		}		
		private SecurityModel securityModel;

		/// <summary>
		/// Gets or sets the SQL Server username for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The SQL Server username for this <see cref="DefragOperationConfig"/>.</value>
		public string SqlServerUsername
		{
			get
			{
				return this.sqlServerUsername;
			}
			set
			{
				this.sqlServerUsername = value;
			}
		}
		
		private string sqlServerUsername;

		/// <summary>
		/// Gets or sets the SQL Server password for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The SQL Server password for this <see cref="DefragOperationConfig"/>.</value>
		public string SqlServerPassword
		{
			get
			{
				// The field holds only the encrypted form; every read decrypts and every write
				// encrypts using the current FIPS setting.
				return EncryptionHelper.QuickDecrypt(this.sqlServerPassword);
			}
			set
			{
				// Encryption depends on InternalFipsEncryptionRequired at the moment of writing,
				// so that flag must be set before the password for the chosen mode to apply.
				this.sqlServerPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired);
			}
		}
		
		private string sqlServerPassword;

		/// <summary>
		/// Gets or sets the Windows username for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The Windows username for this <see cref="DefragOperationConfig"/>.</value>
		public string WindowsUsername
		{
			get
			{
				return this.windowsUsername;
			}
			set
			{
				this.windowsUsername = value;
			}
		}
		
		private string windowsUsername;

		/// <summary>
		/// Gets or sets the Windows password for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The Windows password for this <see cref="DefragOperationConfig"/>.</value>
		public string WindowsPassword
		{
			get
			{
				return EncryptionHelper.QuickDecrypt(this.windowsPassword);
			}
			set
			{
				this.windowsPassword = EncryptionHelper.QuickEncrypt(value, InternalFipsEncryptionRequired);
			}
		}
		
		private string windowsPassword;

		/// <summary>
		/// Gets the operation configuration GUID for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <value>The operation configuration GUID for this <see cref="DefragOperationConfig"/>.</value>
		public Guid OperationConfigGuid
		{
			get
			{
				return this.operationConfigGuid;
			}
		}		

		/// <summary>
		/// Gets or sets a value indicating whether [internal FIPS encryption required].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [internal FIPS encryption required]; otherwise, <c>false</c>.
		/// </value>
		public bool InternalFipsEncryptionRequired
		{
			get
			{
				return this.internalFipsEncryptionRequired;
			}
			set
			{
				// Changing the FIPS mode re-encrypts any stored passwords. The flag is assigned
				// first so that the setter below encrypts with the new mode.
				if(internalFipsEncryptionRequired != value)
				{
					internalFipsEncryptionRequired = value;

					if (!string.IsNullOrEmpty(sqlServerPassword))
					{
						// The value is decrypted before it is written back. Assigning it straight
						// to the field would keep the old encryption.
						string internalPassword = SqlServerPassword;
						SqlServerPassword = internalPassword;
					}

					if (!string.IsNullOrEmpty(windowsPassword))
					{
						string internalPassword = WindowsPassword;
						WindowsPassword = internalPassword;
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether [send status].
		/// </summary>
		/// <value><c>true</c> if [send status]; otherwise, <c>false</c>.</value>
		public bool SendStatus
		{
			get
			{
				return sendStatus;
			}
			set
			{
				sendStatus = value;
			}
		}

		/// <summary>
		/// Gets the list of email addresses to notify in the event of a failure.
		/// </summary>
		/// <value>The list of email addresses.</value>
		public List<string> MailTo
		{
			// The list is exposed directly, so callers change it in place; there is no setter.
			get
			{
				return mailTo;
			}			
		}
		
		private List<string> mailTo;

		/// <summary>
		/// Gets or sets the policy unique identifier applied to this <see cref="DefragOperationConfig"/>
		/// </summary>
		/// <value>
		/// The policy unique identifier applied to this <see cref="DefragOperationConfig"/>.
		/// The default value is <see cref="Guid.Empty"/>.
		/// </value>
		public Guid PolicyGuid
		{
			get
			{
				return policyGuid;
			}
			set
			{
				policyGuid = value;
			}
		}
		private Guid policyGuid;
				
		#region Defrag-specific configuration

		/// <summary>
		/// Gets or sets the type of the target.
		/// </summary>
		/// <value>The type of the target.</value>
		public DefragTargetType TargetType
		{
			get
			{
				return this.targetType;
			}
			set
			{
				this.targetType = value;
			}
		}
		
		private DefragTargetType targetType;

		/// <summary>
		/// Gets or sets the name of the schema to defragment.
		/// </summary>
		/// <value>Name of the schema.</value>		
		public string SchemaName
		{
			get
			{
				return this.schemaName;
			}
			set
			{
				this.schemaName = value;
			}
		}
		private string schemaName;

		/// <summary>
		/// Gets or sets the name of the table to defragment.
		/// </summary>
		/// <value>Name of the table.</value>
		public string TableName
		{
			get
			{
				return this.tableName;
			}
			set
			{
				this.tableName = value;
			}
		}
		private string tableName;

		/// <summary>
		/// Gets or sets the name of the index to defragment.
		/// </summary>
		/// <value>Name of the index.</value>
		public string IndexName
		{
			get
			{
				return this.indexName;
			}
			set
			{
				this.indexName = value;
			}
		}
		private string indexName;

		/// <summary>
		/// Gets or sets the partition number to defragment.
		/// </summary>
		/// <value>Partition number.</value>
		public int Partition
		{
			get
			{
				return this.partition;
			}
			set
			{
				this.partition = value;
			}
		}
		
		private int partition;

		/// <summary>
		/// Gets or sets the defragmentation method to perform.
		/// </summary>
		/// <value>The <see cref="DefragType"/> enumeration value.</value>
		public DefragType DefragType
		{
			get
			{
				return this.defragType;
			}
			set
			{
				this.defragType = value;
			}
		}
		private DefragType defragType;

		/// <summary>
		/// Gets or sets the type of analysis to perform.
		/// </summary>
		/// <value>The <see cref="AnalysisType"/> enumeration value.</value>		
		public AnalysisType AnalysisType
		{
			get
			{
				return this.analysisType;
			}
			set
			{
				this.analysisType = value;
			}
		}		
		private AnalysisType analysisType;

		/// <summary>
		/// Gets or sets the time period to check in order to see if analysis needs
		/// to be re-run before defragmenting this index.
		/// </summary>
		/// <value>The time period.</value>		
		public TimeSpan AnalysisTimePeriod
		{
			get
			{
				return this.analysisTimePeriod;
			}
			set
			{
				this.analysisTimePeriod = value;
			}
		}
		private TimeSpan analysisTimePeriod;
		
		/// <summary>
		/// Gets a list of conditions used to exclude this index from being selected.
		/// </summary>
		/// <value>A <see cref="CheckInfo"/> for each exclusion condition.</value>
		public List<CheckInfo> Checks
		{
			get
			{
				return this.checks;
			}
		}
		private List<CheckInfo> checks;
		
		/// <summary>
		/// Gets or sets the fragmentation threshold for this operation.
		/// </summary>
		/// <value>A number between 0 and 100.</value>
		/// <remarks>
		/// Zero percent (0%) means that the threshold is disabled and all
		/// indexes are considered. The maximum value of one-hundred percent
		/// (100%) selects indexes that are completely fragmented.
		/// </remarks>
		public int FragmentationThreshold
		{
			get
			{
				return fragmentationThreshold;
			}
			set
			{				
				fragmentationThreshold = value;
			}
		}
		private int fragmentationThreshold;
		
		/// <summary>
		/// Gets or sets the scan density threshold for this operation.
		/// </summary>
		/// <value>A number between 0 and 100.</value>
		/// <remarks>
		/// Zero percent (0%) means that the threshold is disabled and all indexes
		/// are considered. The maximum of one-hundred percent (100%) selects
		/// indexes that are completely fragmented.
		/// </remarks>
		public int ScandensityThreshold
		{
			get
			{				
				return scandensityThreshold;
			}
			set
			{				
				scandensityThreshold = value;
			}
		}
		private int scandensityThreshold;
		
		/// <summary>
		/// Gets or sets the response when dealing with online partition rebuilds.
		/// </summary>
		/// <value>A value from the <see cref="OnlinePartitionRebuildResponse"/> enumeration.</value>
		public OnlinePartitionRebuildResponse ResponseOnlinePartition
		{
			get
			{				
				return responseOnlinePartition;
			}
			set
			{				
				responseOnlinePartition = value;
			}
		}
		private OnlinePartitionRebuildResponse responseOnlinePartition;
		
		/// <summary>
		/// Gets or sets the response when attempting to rebuild an index that
		/// does not support online rebuild.
		/// </summary>
		/// <value>A value from the <see cref="UnsupportedOnlineRebuildResponse"/> enumeration.</value>
		public UnsupportedOnlineRebuildResponse ResponseUnsupportedOnlineRebuild
		{
			get
			{				
				return responseUnsupportedOnlineRebuild;
			}
			set
			{				
				responseUnsupportedOnlineRebuild = value;
			}
		}
		private UnsupportedOnlineRebuildResponse responseUnsupportedOnlineRebuild;

		/// <summary>
		/// Gets or sets the index type used when selecting which indexes to
		/// process.
		/// </summary>
		/// <value>A value from the <see cref="IndexType"/> enumeration.</value>
		public IndexType IndexType
		{
			get
			{				
				return indexType;
			}
			set
			{				
				indexType = value;
			}
		}
		private IndexType indexType;
		
		/// <summary>
		/// Gets or sets the specific number of index pages identifying indexes larger
		/// than a certain size.
		/// </summary>
		/// <value>An integer.</value>
		public int PageCountMinimum
		{
			get
			{				
				return pageCountMinimum;
			}
			set
			{				
				pageCountMinimum = value;
			}
		}
		private int pageCountMinimum;
		
		/// <summary>
		/// Gets or sets the specific number of index pages identifying indexes smaller than a
		/// certain size.
		/// </summary>
		/// <value>An integer.</value>
		public int PageCountMaximum
		{
			get
			{				
				return pageCountMaximum;
			}
			set
			{				
				pageCountMaximum = value;
			}
		}
		private int pageCountMaximum;
		
		/// <summary>
		/// Gets or sets the optimization priority applied to this operation.
		/// </summary>
		/// <value>An <see cref="OptimizationPriority"/> enumeration value.</value>
		public OptimizationPriority OptimizationPriority
		{
			get
			{				
				return optimizationPriority;
			}
			set
			{				
				optimizationPriority = value;
			}
		}
		private OptimizationPriority optimizationPriority;
		
		/// <summary>
		/// Gets or sets a value indicating whether to include the ONLINE keyword
		/// indicating an online index rebuild.
		/// </summary>
		/// <value>A boolean value indicating if online rebuild should be used.</value>
		public bool OnlineRebuild
		{
			get
			{				
				return onlineRebuild;
			}
			set
			{				
				onlineRebuild = value;
			}
		}
		private bool onlineRebuild;
		
		/// <summary>
		/// Gets or sets a value indicating the work limit if any.
		/// </summary>
		/// <value>
		/// A value between 0 (exclusive) and 1 (exclusive) indicating a percentage of
		/// indexes to process or a value of 1 or greater indicating the number of indexes
		/// to process after choosing the top priority indexes for processing as defined
		/// by the <c>SELECT TOP</c> clause.
		/// </value>
		// The default value is 0 meaning no limit.
		public decimal Top
		{
			get
			{				
				return top;
			}
			set
			{				
				top = value;
			}
		}
		private decimal top;
		
		/// <summary>
		/// Gets or sets the statistics update occurance after running an operation.
		/// </summary>
		/// <value>A value indicating which index has to update statistcis after index rebuild.</value>
		public StatisticsUpdateOccuranceType StatisticsUpdateOccurance
		{
			get
			{				
				return statisticsUpdateOccurance;
			}
			set
			{				
				statisticsUpdateOccurance = value;
			}
		}
		private StatisticsUpdateOccuranceType statisticsUpdateOccurance;
		
		/// <summary>
		/// Gets or sets the statistics update type value.
		/// </summary>
		/// <value>A value from the <see cref="StatisticsUpdateType"/> enumeration.</value>
		public StatisticsUpdateType StatisticsUpdateType
		{
			get
			{				
				return statisticsUpdateType;
			}
			set
			{				
				statisticsUpdateType = value;
			}
		}
		private StatisticsUpdateType statisticsUpdateType;

		/// <summary>
		/// Gets or sets a value indicating whether to use tempdb.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if tempdb should be used; otherwise, <c>false</c>.
		/// </value>
		public bool UseTempdb
		{
			get { return useTempdb; }
			set { useTempdb = value; }
		}
		private bool useTempdb;
		
		/// <summary>
		/// Gets or sets the fillfactor which will be used when index is rebuilt.
		/// </summary>
		/// <value>Fillfactor.</value>
		public int FillFactor
		{
			get
			{				
				return fillFactor;
			}
			set
			{				
				fillFactor = value;
			}
		}
		private int fillFactor;

		/// <summary>
		/// Gets or sets the value that indicates if Pad index is required.
		/// </summary>
		/// <value>The Pad index.</value>
		public bool PadIndex
		{
			get
			{				
				return padIndex;
			}
			set
			{				
				padIndex = value;
			}
		}
		private bool padIndex;
		
		/// <summary>
		/// Gets the target object name.
		/// </summary>
		/// <returns>The target object name.</returns>
		public string GetTargetObjectName()
		{
			StringBuilder builder = new StringBuilder();

			// Walks the target levels from Database up to the configured one and appends a part
			// for each. This relies on DefragTargetType values being consecutive and ordered
			// Database, Schema, Table, Index, Partition.
			for (DefragTargetType targetType = DefragTargetType.Database; targetType <= this.targetType; targetType = (DefragTargetType)(((int)targetType) + 1))
			{
				switch (targetType)
				{
					case DefragTargetType.Database:

						if (string.IsNullOrEmpty(databaseName))
						{
							throw new InvalidOperationException("Cannot get database object name because a database name has not been specified.");
						}
						
						builder.Append(SqlServerHelper.Bracket(this.databaseName));
						break;

					case DefragTargetType.Schema:

						// A null schema is bracketed as an empty name rather than rejected.
						builder.AppendFormat(".{0}", SqlServerHelper.Bracket(this.schemaName ?? string.Empty));
						break;

					case DefragTargetType.Table:

						if (string.IsNullOrEmpty(tableName))
						{
							throw new InvalidOperationException("Cannot get table object name because a table name has not been specified.");
						}
						
						builder.AppendFormat(".{0}", SqlServerHelper.Bracket(this.tableName));
						break;

					case DefragTargetType.Index:

						if (string.IsNullOrEmpty(indexName))
						{
							throw new InvalidOperationException("Cannot get index object name because an index name has not been specified.");
						}
						
						builder.AppendFormat(".{0}", SqlServerHelper.Bracket(this.indexName));
						break;

					case DefragTargetType.Partition:

						// Partition 0 is accepted and written as partition 1; only negative
						// numbers are rejected. Example: [db].[dbo].[t].[ix],1.
						if (this.partition < 0)
						{
							throw new InvalidOperationException("Cannot get partition object name because an invalid partition number was specified.");
						}

						builder.AppendFormat(",{0}", this.partition == 0 ? 1 : this.partition);
						break;
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Gets a human readable summary of the configured operation.
		/// </summary>
		/// <returns>A human readable summary of the operation.</returns>
		public string GetHumanReadableSummary()
		{
			// Writes enum values in upper case in the summary.
			Converter<object, string> toUpper = delegate(object o) { return o.ToString().ToUpper(); };

			using (StringWriter writer = new StringWriter())
			{
				#region First Line

				// GetTargetObjectName throws when no database name is set, so the summary throws
				// as well rather than reporting all databases.
				string objectName = GetTargetObjectName();
				if (string.IsNullOrEmpty(objectName))
					objectName = "all databases";
				else
					objectName = "database " + objectName;

				writer.Write("Perform ");
				if (this.onlineRebuild)
					writer.Write("ONLINE ");

				// Under the User security model this shows the SQL login. Otherwise it shows the
				// Windows account running this process, not WindowsUsername.
				writer.WriteLine("{0} of {1} indexes in {2} on {3} as {4}", toUpper(this.defragType), toUpper(this.indexType), objectName, this.SqlServerName, this.securityModel == SecurityModel.User ? this.sqlServerUsername : System.Environment.UserName);
				#endregion

				#region ONLINE

				if (this.onlineRebuild)
				{
					string resp = string.Empty;

					switch (this.responseOnlinePartition)
					{
						case OnlinePartitionRebuildResponse.Default:
							resp = "rebuild them offline instead";
							break;

						case OnlinePartitionRebuildResponse.OnlineRebuildIndex:
							resp = "online rebuild entire index instead";
							break;

						case OnlinePartitionRebuildResponse.Skip:
							resp = "skip it";
							break;
					}

					writer.WriteLine("  When partitioned indexes are encountered, {0}.", resp);

					resp = string.Empty;

					switch (this.responseUnsupportedOnlineRebuild)
					{
						case UnsupportedOnlineRebuildResponse.Default:
							resp = "fail the rebuild";
							break;

						case UnsupportedOnlineRebuildResponse.OfflineRebuild:
							resp = "rebuild the index offline instead";
							break;

						case UnsupportedOnlineRebuildResponse.Reorganize:
							resp = "reorganize the index instead";
							break;

						case UnsupportedOnlineRebuildResponse.Skip:
							resp = "skip it";
							break;
					}

					writer.WriteLine("  When an index does not support online rebuild, {0}.", resp);
				}
				#endregion

				writer.WriteLine("Process objects by order of {0}", toUpper(this.optimizationPriority));

				writer.WriteLine("{0} analysis of objects if information is older than {1} days {2} hours {3} minutes", toUpper(this.analysisType), this.analysisTimePeriod.Days, this.analysisTimePeriod.Hours, this.analysisTimePeriod.Minutes);
				writer.WriteLine("Limit optimization to:");

				#region TOP

				// Values between 0 and 1 are fractions shown as a percent: 0.25 becomes "TOP 25%".
				// Values of 1 or more are truncated to a count, so 10.7 becomes "TOP 10". Zero and
				// negative values print no line.
				if (this.top > 0 && this.top < 1)
				{
					writer.WriteLine("  TOP {0:##}%", this.top * 100);
				}
				else if (this.top >= 1)
				{
					writer.WriteLine("  TOP {0}", (int)this.top);
				}

				#endregion

				#region Page Count

				if (this.pageCountMinimum > 0)
					writer.WriteLine("  LARGER THAN {0} pages", this.pageCountMinimum);

				if (this.pageCountMaximum > 0)
					writer.WriteLine("  SMALLER THAN {0} pages", this.pageCountMaximum);

				#endregion

				#region Fragmentation Percent

				if (this.fragmentationThreshold > 0)
					writer.WriteLine("  FRAGMENTATION > {0}%", this.fragmentationThreshold);

				if (this.scandensityThreshold > 0)
					writer.WriteLine("  SCAN DENSITY < {0}%", this.scandensityThreshold);

				#endregion

				#region Additional Predicates

				// checks is null only if a deserialized object lacks it; the constructor always
				// creates a list.
				if (this.checks.Count > 0)
				{
					writer.WriteLine("When NOT:");

					foreach (CheckInfo check in this.checks)
					{
						writer.WriteLine("  {0}", check);
					}
				}

				#endregion

				if (this.useTempdb)
					writer.WriteLine("USE TEMPDB");

				return writer.ToString();
			}
		}		

		/// <summary>
		/// Gets the connection info for this <see cref="DefragOperationConfig"/>.
		/// </summary>
		/// <returns>The connection info for this <see cref="DefragOperationConfig"/>.</returns>
		public SqlServerConnectionInfo GetConnectionInfo()
		{
			// Any model other than Integrated falls through to SQL authentication with the stored
			// login and decrypted password.
			if (this.SecurityModel == SecurityModel.Integrated)
			{
				return new SqlServerConnectionInfo(this.SqlServerName, SqlServerAuthToken.DefaultIntegrated);
			}

			return new SqlServerConnectionInfo(
				this.SqlServerName,
				new SqlServerAuthToken(SqlServerUsername, SqlServerPassword, SecurityModel.User));
		}

		/// <summary>
		/// Initializes a new instance of the DefragOperationConfig class.
		/// </summary>
		public DefragOperationConfig() : this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the DefragOperationConfig class.
		/// </summary>
		/// <param name="config"></param>
		public DefragOperationConfig(IOperationConfig config)
		{
			this.operationType = OperationType.Defrag;

			if (config != null)
			{
				// Process base configuration
				this.operationConfigGuid = config.OperationConfigGuid;
				this.hostName = config.HostName;
				this.instanceName = config.InstanceName;
				this.sqlServerCaseSensitive = config.SqlServerCaseSensitive;
				this.databaseName = config.DatabaseName;
				// The FIPS flag is copied to the field before the passwords below go through their
				// setters, so they are encrypted in the source's mode.
				this.internalFipsEncryptionRequired = config.InternalFipsEncryptionRequired;
				this.securityModel = config.SecurityModel;
				this.sqlServerUsername = config.SqlServerUsername;
				SqlServerPassword = config.SqlServerPassword;
				this.windowsUsername = config.WindowsUsername;
				WindowsPassword = config.WindowsPassword;

				this.sendStatus = config.SendStatus;

				// Copies the recipient list so the two configs don't share one list instance.
				this.mailTo = new List<string>(config.MailTo);
				this.policyGuid = config.PolicyGuid;
			}
			else
			{
				this.operationConfigGuid = Guid.NewGuid();

				this.sendStatus = true;
				this.securityModel = SecurityModel.Integrated;
				this.hostName = Environment.MachineName.ToUpper();

				this.mailTo = new List<string>();
				this.policyGuid = Guid.Empty;
			}

			DefragOperationConfig idxConfig = config as DefragOperationConfig;
			if (null != idxConfig)
			{
				this.targetType = idxConfig.targetType;
				this.schemaName = idxConfig.schemaName;
				this.tableName = idxConfig.tableName;
				this.indexName = idxConfig.indexName;
				this.partition = idxConfig.partition;
				this.defragType = idxConfig.defragType;
				this.analysisType = idxConfig.analysisType;
				this.analysisTimePeriod = idxConfig.analysisTimePeriod;
				// Copies the list of checks; the CheckInfo items in it are shared.
				this.checks = new List<CheckInfo>(idxConfig.Checks);
				this.fragmentationThreshold = idxConfig.fragmentationThreshold;
				this.scandensityThreshold = idxConfig.scandensityThreshold;
				this.responseOnlinePartition = idxConfig.responseOnlinePartition;
				this.responseUnsupportedOnlineRebuild = idxConfig.responseUnsupportedOnlineRebuild;
				this.indexType = idxConfig.indexType;
				this.pageCountMinimum = idxConfig.pageCountMinimum;

				this.pageCountMaximum = idxConfig.pageCountMaximum;
				this.optimizationPriority = idxConfig.optimizationPriority;
				this.onlineRebuild = idxConfig.onlineRebuild;
				this.top = idxConfig.top;
				this.statisticsUpdateOccurance = idxConfig.statisticsUpdateOccurance;
				this.statisticsUpdateType = idxConfig.statisticsUpdateType;
				this.useTempdb = idxConfig.useTempdb;
				this.fillFactor = idxConfig.fillFactor;
				this.padIndex = idxConfig.padIndex;
			}
			else
			{
				// Defaults for a new or non-defrag source: 30% fragmentation threshold, at least
				// 25 pages, no page maximum, no TOP limit, and analysis reused for up to one day.
				this.targetType = DefragTargetType.Default;
				this.defragType = DefragType.Default;
				this.analysisType = AnalysisType.Default;
				this.analysisTimePeriod = TimeSpan.FromDays(1);
				this.checks = new List<CheckInfo>();
				this.fragmentationThreshold = 30;
				this.scandensityThreshold = 0;
				this.responseOnlinePartition = OnlinePartitionRebuildResponse.Default;
				this.responseUnsupportedOnlineRebuild = UnsupportedOnlineRebuildResponse.Default;
				this.indexType = IndexType.Default;
				this.pageCountMinimum = 25;
				this.pageCountMaximum = 0;
				this.optimizationPriority = OptimizationPriority.Default;
				this.onlineRebuild = false;
				this.top = (decimal)0;
				this.statisticsUpdateOccurance = StatisticsUpdateOccuranceType.Default;
				this.statisticsUpdateType = StatisticsUpdateType.Default;
				this.useTempdb = false;
			}
		}
		#endregion
	}
}
