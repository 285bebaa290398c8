namespace Melretro.SQLsafe.Shared.Service.Defrag
{
	#region Using Directives

	using System;
	using System.Data;
	using System.Data.SqlClient;

	#endregion

	/// <summary>
	/// Reads databases, tables, indexes and partitions from a server into the Dx model, reusing
	/// existing model objects when name and ID match. Create picks the query form from the server
	/// version.
	/// </summary>
	public abstract class DxServerObjectReader
	{
		#region Private Classes

		private class Sql2000ObjectReader : DxServerObjectReader
		{
			#region Constructor
			public Sql2000ObjectReader(SqlConnection connection, string instanceName)
				: base(connection, instanceName)
			{
			}
			#endregion

			public override void ReadTables(DxDatabase database)
			{
				try
				{
					AssertOpenConnection();

					DxTableCollection oldTables = database.Tables;
					DxTableCollection tables = new DxTableCollection(database);
					int tableID = -1;
					int indexID = -1;
					DxIndexCollection indexes = null;
					DxPartitionCollection partitions = null;

					// store the new indexes and partitions until we are done
					// adding; once all rows are read they are used to assign
					// all of the children to their respective parents because
					// it can't be done at this time
					DxIndexCollection updateIndexes = null;
					System.Collections.Generic.Dictionary<DxTable, DxIndexCollection> updateAllIndexes = new System.Collections.Generic.Dictionary<DxTable, DxIndexCollection>();
					DxPartitionCollection updatePartitions = null;
					System.Collections.Generic.Dictionary<DxIndex, DxPartitionCollection> updateAllPartitions = new System.Collections.Generic.Dictionary<DxIndex, DxPartitionCollection>();

					// Uses the older sysobjects, sysindexes and sysusers catalog. For the
					// clustered index (indid 1), the used pages minus data pages minus a matching
					// named nonclustered entry count as the index size. The type is 1 for
					// clustered and 2 otherwise, and statistics and hypothetical indexes are left
					// out.
					const string SQL = @"
SELECT 
	su.name as [Schema], 
	tbl.name as [Table], 
	tbl.id as [object_id], 
	i.name AS [Name], 
	CAST(i.indid AS int) AS [ID], 
	CAST(CASE i.indid WHEN 1 THEN 1 ELSE 2 END AS TINYINT) AS [Type], 
	CASE WHEN (i.indid = 1) 
		THEN (i.used - i.dpages - ISNULL((SELECT SUM(j.used) FROM dbo.sysindexes AS j WHERE (j.indid > 1) 
		AND (j.indid < 255) AND (j.id = i.id) AND (j.name = i.name)), 0))
		ELSE i.used END AS [CountPages]
FROM dbo.sysobjects AS tbl 
	JOIN dbo.sysusers su on tbl.uid=su.uid 
	INNER JOIN dbo.sysindexes as i ON (
		i.indid > 0 and i.indid < 255 
		and 1 != INDEXPROPERTY(i.id,i.name,N'IsStatistics') 
		and 1 != INDEXPROPERTY(i.id,i.name,N'IsHypothetical')
	) 
	AND (i.id=tbl.id) 
WHERE tbl.type='U' 
ORDER BY [Schema] ASC, [Table] ASC, [Name] ASC
";
					using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(connection, commandTimeout, SqlServerHelper.PrependUse(database.Name, SQL)))
					{
						while (reader.Read())
						{
							string schema_name = reader.GetString(0);
							string table_name = reader.GetString(1);
							int table_id = reader.GetInt32(2);
							string index_name = reader.GetString(3);
							int index_id = reader.GetInt32(4);
							IndexType index_type = (IndexType)reader.GetByte(5);
							// Column 6 is the page count here, not a partition number; this
							// catalog has no partitions, so each index gets the single partition
							// 1.
							int partition = reader.GetInt32(6);

							// Rows are ordered by schema, table and index name, so a table's rows
							// arrive together. A change of table ID starts a new table, and the
							// index ID is reset so the first index of that table is always treated
							// as new.
							if (tableID != table_id)
							{
								// create the new table for these indexes
								DxTable table = new DxTable(database, table_id, table_name, schema_name);

								// try to find an existing table with this name and ID
								DxTable oldTable;
								// Reusing the existing table object keeps references held
								// elsewhere valid across refreshes.
								if (!oldTables.TryGetValue(table.Name, table_id, out oldTable))
								{
									oldTable = table;
								}

								// add it to the current model
								tables.Add(oldTable);

								// ensure we have a collection for this table
								if (!updateAllIndexes.TryGetValue(oldTable, out updateIndexes))
								{
									updateAllIndexes.Add(oldTable, updateIndexes = new DxIndexCollection(oldTable));
								}

								// switch parent indexes
								indexes = oldTable.Indexes;

								// remember the ID
								tableID = table_id;
								indexID = -1;
							}

							// if new index
							if (indexID != index_id)
							{
								// create the new index
								DxIndex index;

								// find the existing index in the current table
								if (!indexes.TryGetValue(index_name, index_id, out index))
								{
									index = new DxIndex(indexes.Table, index_id, index_name, index_type);
								}

								// add it to the current table
								updateIndexes.Add(index);

								if (!updateAllPartitions.TryGetValue(index, out updatePartitions))
								{
									updateAllPartitions.Add(index, updatePartitions = new DxPartitionCollection(index));
								}

								// switch parent partitions
								partitions = index.Partitions;

								// remember the ID
								indexID = index_id;
							}

							// find the partition for the current index
							DxPartition indexPartition;
							if (!partitions.TryGetValue("1", 1, out indexPartition))
							{
								indexPartition = new DxPartition(partitions.Index, 1);
							}

							// add it to the current index
							updatePartitions.Add(indexPartition);
							indexPartition.Pages = partition;
						}
					}


					// go update all of the partitions
					foreach (DxPartitionCollection partitionListx in updateAllPartitions.Values)
					{

						partitionListx.UpdateParent();
					}


					// go through and update all of the indexes
					foreach (DxIndexCollection indexListx in updateAllIndexes.Values)
					{
						indexListx.UpdateParent();
					}

					// make sure all of the indexes get the right parents
					tables.UpdateParent();
				}
				catch (Exception x)
				{
					if (errorHandler != null)
					{
						errorHandler(database, x);
						// if we have an event handler let them handle the errors
					}
					else
					{
						// pass along the exception since we don't know what to do
						throw;
					}
				}
			}
		}
		private class Sql2005ObjectReader : DxServerObjectReader
		{
			#region Constructor
			public Sql2005ObjectReader(SqlConnection connection, string instanceName)
				: base(connection, instanceName)
			{
			}
			#endregion

			public override void ReadTables(DxDatabase database)
			{
				try
				{
					AssertOpenConnection();

					DxTableCollection oldTables = database.Tables;
					DxTableCollection tables = new DxTableCollection(database);
					int tableID = -1;
					int indexID = -1;
					DxIndexCollection indexes = null;
					DxPartitionCollection partitions = null;

					// store the new indexes and partitions until we are done
					// adding; once all rows are read they are used to assign
					// all of the children to their respective parents because
					// it can't be done at this time
					DxIndexCollection updateIndexes = null;
					System.Collections.Generic.Dictionary<DxTable, DxIndexCollection> updateAllIndexes = new System.Collections.Generic.Dictionary<DxTable, DxIndexCollection>();
					DxPartitionCollection updatePartitions = null;
					System.Collections.Generic.Dictionary<DxIndex, DxPartitionCollection> updateAllPartitions = new System.Collections.Generic.Dictionary<DxIndex, DxPartitionCollection>();

					// Uses the catalog views. One row is returned per partition with in-row data
					// pages (allocation type 1). Disabled and hypothetical indexes are left out,
					// and the heap is excluded by index_id > 0. Types below 5 keep clustered,
					// nonclustered, XML and spatial.
					const string SQL = @"
SELECT 
	[schema_name]=SCHEMA_NAME(tbl.schema_id), 
	[table_name]=tbl.name,
	[table_id]=tbl.object_id, 
	[index_name]=i.name, 
	[index_id]=CAST(i.index_id AS int), 
	[index_type]=i.type,
	[partition]=p.partition_number,
	[pages]=a.used_pages
FROM sys.tables AS tbl 
INNER JOIN sys.indexes AS i ON (i.index_id > 0 and i.is_hypothetical = 0 and i.is_disabled = 0) AND (i.object_id=tbl.object_id) 
INNER JOIN sys.partitions AS p ON p.object_id = i.object_id AND p.index_id = i.index_id
INNER JOIN sys.allocation_units AS a ON a.container_id = p.partition_id AND a.type = 1
WHERE (i.type < 5)
ORDER BY [schema_name] ASC, [table_name] ASC, [index_name] ASC
";
					using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(connection, commandTimeout, SqlServerHelper.PrependUse(database.Name, SQL)))
					{
						while (reader.Read())
						{
							string schema_name = reader.GetString(0);
							string table_name = reader.GetString(1);
							int table_id = reader.GetInt32(2);
							string index_name = reader.GetString(3);
							int index_id = reader.GetInt32(4);
							IndexType index_type = (IndexType)reader.GetByte(5);
							int partition = reader.GetInt32(6);
							// used_pages is bigint, so it is read as a 64-bit value.
							long pages = reader.GetInt64(7);

							if (tableID != table_id)
							{
								// create the new table for these indexes
								DxTable table = new DxTable(database, table_id, table_name, schema_name);

								// try to find an existing table with this name and ID
								DxTable oldTable;
								if (!oldTables.TryGetValue(table.Name, table_id, out oldTable))
								{
									oldTable = table;
								}

								// add it to the current model
								tables.Add(oldTable);

								// ensure we have a collection for this table
								if (!updateAllIndexes.TryGetValue(oldTable, out updateIndexes))
								{
									updateIndexes = new DxIndexCollection(oldTable);
									updateAllIndexes.Add(oldTable, updateIndexes);
								}

								// switch parent indexes
								indexes = oldTable.Indexes;

								// remember the ID
								tableID = table_id;
								indexID = -1;
							}

							// if new index
							if (indexID != index_id)
							{
								// create the new index
								DxIndex index;

								// find the existing index in the current table
								if (!indexes.TryGetValue(index_name, index_id, out index))
								{
									index = new DxIndex(indexes.Table, index_id, index_name, index_type);
								}

								// add it to the current table
								updateIndexes.Add(index);

								if (!updateAllPartitions.TryGetValue(index, out updatePartitions))
								{
									updatePartitions = new DxPartitionCollection(index);
									updateAllPartitions.Add(index, updatePartitions);
								}

								// switch parent partitions
								partitions = index.Partitions;

								// remember the ID
								indexID = index_id;
							}

							// find the partition for the current index
							DxPartition indexPartition;
							if (!partitions.TryGetValue(partition.ToString(), partition, out indexPartition))
							{
								indexPartition = new DxPartition(partitions.Index, partition);
							}

							// add it to the current index
							try
							{
								updatePartitions.Add(indexPartition);
							}
							catch (ArgumentException)
							{}

							indexPartition.Pages = pages;
						}
					}

					// go update all of the partitions
					foreach (DxPartitionCollection partitionList in updateAllPartitions.Values)
					{
						partitionList.UpdateParent();
					}

					// go through and update all of the indexes
					foreach (DxIndexCollection indexList in updateAllIndexes.Values)
					{
						indexList.UpdateParent();
					}

					// make sure all of the indexes get the right parents
					tables.UpdateParent();
				}
				catch (Exception x)
				{
					if (errorHandler != null)
					{
						errorHandler(database, x);
						// if we have an event handler let them handle the errors
					}
					else
					{
						// pass along the exception since we don't know what to do
						throw;
					}
				}
			}
		}
		#endregion

		#region Variables

		protected readonly SqlConnection connection;
		protected readonly string instanceName;
		protected int commandTimeout;
		protected DxExceptionEvent errorHandler;

		#endregion

		#region Factory Methods

		/// <summary>
		/// Major version below 9 selects the older catalog reader; 9 and later use the catalog
		/// views. ServerVersion needs an open connection.
		/// </summary>
		public static DxServerObjectReader Create(SqlConnection connection, string instanceName)
		{
			ArgumentHelper.AssertNotNull(connection, "connection");

			Version serverVersion = new Version(connection.ServerVersion);
			if (serverVersion.Major < 9)
			{
				return new Sql2000ObjectReader(connection, instanceName);
			}
			else
			{
				return new Sql2005ObjectReader(connection, instanceName);
			}
		}

		#endregion

		#region Constructors

		protected DxServerObjectReader(SqlConnection connection, string instanceName)
		{
			ArgumentHelper.AssertNotNull(connection, "connection");

			this.connection = connection;
			this.commandTimeout = SqlServerHelper.DefaultCommandTimout;

			// Opens the connection if it is closed, because the instance name may need to be read
			// from the server.
			AssertOpenConnection();

			// store the name of the SQL Server so we can inject it
			// into function calls
			if (instanceName != null)
			{
				this.instanceName = instanceName;
			}
			else
			{
				this.instanceName = SqlServerHelper.GetSqlServerName(connection);
			}
		}

		#endregion

		#region Properties

		public string InstanceName
		{
			get { return instanceName; }
		}

		public int CommandTimeout
		{
			get
			{
				return commandTimeout;
			}
			set
			{
				commandTimeout = value;
			}
		}

		public SqlConnection Connection
		{
			get
			{
				return connection;
			}
		}

		public DxExceptionEvent ErrorHandler
		{
			get
			{
				return errorHandler;
			}
			set
			{
				errorHandler = value;
			}
		}

		#endregion

		#region Methods

		public abstract void ReadTables(DxDatabase database);

		public DxInstance CreateInstance(bool loadDatabases)
		{
			AssertOpenConnection();

			SqlServerVersion serverVersion;
			if (SqlServerVersion.TryRead(connection, out serverVersion))
			{
				bool isCaseSensitive = SqlServerHelper.IsSqlServerCaseSensitive(connection);
				DxInstance instance = new DxInstance(instanceName, serverVersion, isCaseSensitive);

				if (loadDatabases)
				{
					ReadDatabases(instance);
				}

				return instance;
			}

			return null;
		}

		public void ReadDatabases(DxInstance instance)
		{
			ArgumentHelper.AssertNotNull<DxInstance>(instance, "instance");
			// A model built from another server can't be refreshed through this connection. Names
			// are compared ignoring case.
			if (!instanceName.Equals(instance.Name, StringComparison.CurrentCultureIgnoreCase))
			{
				throw new InvalidOperationException("Instance does not match underlying connection.");
			}

			AssertOpenConnection();

			DxDatabaseCollection updated = new DxDatabaseCollection(instance);
			DxDatabaseCollection old = instance.Databases;
			// Lists databases the login can access. Databases with status bit 1024 set and tempdb
			// are skipped, and rows are sorted by name.
			const string SQL = "SELECT db.dbid, db.name, db.cmptlevel FROM [master].[dbo].[sysdatabases] db WITH (NOLOCK) WHERE has_dbaccess(db.name) = 1 AND (db.status & 1024) = 0 AND db.name != 'tempdb' ORDER BY db.name";
			using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(connection, commandTimeout, SQL))
			{
				while (reader.Read())
				{
					short db_id = reader.GetInt16(0);
					string db_name = reader.GetString(1);
					byte db_cmptlevel = reader.GetByte(2);

					DxDatabase database;
					// An existing database is kept and only its compatibility level is updated, so
					// its table model is refreshed in place.
					if (!old.TryGetValue(db_name, db_id, out database))
					{
						database = new DxDatabase(instance, db_id, db_name, db_cmptlevel);
					}
					else
					{
						database.CompatibilityLevel = db_cmptlevel;
					}

					updated.Add(database);
				}
			}

			// update database
			instance.Databases = updated;

			// update children!
			foreach (DxDatabase database in updated)
			{
				ReadTables(database);
			}

			// update instance
			updated.UpdateParent();
		}

		public void AssertOpenConnection()
		{
			// Only a Closed state triggers Open. A Broken or Connecting connection is left as it
			// is.
			if (connection.State == ConnectionState.Closed)
			{
				connection.Open();
			}
		}
		#endregion
	}
}
