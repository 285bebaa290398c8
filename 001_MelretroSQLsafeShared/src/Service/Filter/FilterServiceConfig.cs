using System;
using System.IO;

namespace Melretro.SQLsafe.Shared.Service.Filter
{
	/// <summary>
	/// Configuration settings for the Filter Service. The defaults are the values
	/// <see cref="RegistrySettings.FilterService"/> leaves out of the registry.
	/// </summary>
	[Serializable]
	public sealed class FilterServiceConfig
	{
		private readonly Guid guid;
		private bool sendStatus;
		private int progressStatusInterval;
		private string managementServer;
		private int sqlQueryTimeout;
		private int maxActiveHydrations;
		private int numAsyncDriverThreads;
		private int decompressedCacheSize;
		private int activeIOTrackedByDriver;
		private int numLiveIOThreads;
		private int nonSparseLogFile;
		private int xBladeTraceMode;
		private bool driverTraceEnabled;

		/// <summary>
		/// Constructs a configuration initialized to the default settings.
		/// </summary>
		public FilterServiceConfig()
		{
			// Each configuration gets its own ID, so a change of configuration can be logged.
			guid = Guid.NewGuid();
			sendStatus = SharedConstants.SendStatusInitial;
			progressStatusInterval = 5;
			managementServer = @"localhost";
			sqlQueryTimeout = 120;
			maxActiveHydrations = 1000;
			numAsyncDriverThreads = 1;
			decompressedCacheSize = 12;
			activeIOTrackedByDriver = 20;
			numLiveIOThreads = 0;
			nonSparseLogFile = 0;
			xBladeTraceMode = 0;
			driverTraceEnabled = false;
		}

		#region Properties

		public Guid Guid
		{
			get { return guid; }
		}

		/// <summary>
		/// Gets or sets whether operation status is sent (the registry's NoStatus setting turns it off).
		/// </summary>
		public bool SendStatus
		{
			get { return sendStatus; }
			set { sendStatus = value; }
		}

		/// <summary>
		/// Gets whether status is relayed to the Management Service: only when status is sent.
		/// </summary>
		public bool ReceiveStatusThroughManagementService
		{
			get { return sendStatus; }
		}

		/// <summary>
		/// Gets or sets the progress status update interval, in seconds.
		/// </summary>
		public int ProgressStatusInterval
		{
			get { return progressStatusInterval; }
			set { progressStatusInterval = value; }
		}

		public string ManagementServer
		{
			get { return managementServer; }
			set { managementServer = value; }
		}

		/// <summary>
		/// Gets or sets the SQL Server query timeout, in seconds.
		/// </summary>
		public int SqlQueryTimeout
		{
			get { return sqlQueryTimeout; }
			set { sqlQueryTimeout = value; }
		}

		public int MaxActiveHydrations
		{
			get { return maxActiveHydrations; }
			set { maxActiveHydrations = value; }
		}

		public int NumAsyncDriverThreads
		{
			get { return numAsyncDriverThreads; }
			set { numAsyncDriverThreads = value; }
		}

		/// <summary>
		/// Gets or sets the size of XBlade's decompressed (instant restore) pool.
		/// </summary>
		public int DecompressedCacheSize
		{
			get { return decompressedCacheSize; }
			set { decompressedCacheSize = value; }
		}

		public int ActiveIOTrackedByDriver
		{
			get { return activeIOTrackedByDriver; }
			set { activeIOTrackedByDriver = value; }
		}

		/// <summary>
		/// Gets or sets the number of live IO threads; 0 leaves the choice to XBlade.
		/// </summary>
		public int NumLiveIOThreads
		{
			get { return numLiveIOThreads; }
			set { numLiveIOThreads = value; }
		}

		/// <summary>
		/// Gets or sets whether log files are created non-sparse (1) or sparse (0).
		/// </summary>
		public int NonSparseLogFile
		{
			get { return nonSparseLogFile; }
			set { nonSparseLogFile = value; }
		}

		/// <summary>
		/// Gets or sets XBlade's service trace mode, 0 (off) to 3.
		/// </summary>
		public int XBladeTraceMode
		{
			get { return xBladeTraceMode; }
			set { xBladeTraceMode = value; }
		}

		public bool DriverTraceEnabled
		{
			get { return driverTraceEnabled; }
			set { driverTraceEnabled = value; }
		}

		#endregion

		/// <summary>
		/// Checks all settings for valid values, substituting the default for any that is invalid.
		/// </summary>
		internal void CheckAndCorrect()
		{
			// The defaults are those of a new configuration.
			var defaults = new FilterServiceConfig();

			if (progressStatusInterval < 1)
			{
				Logger.DebugFormat("Progress status interval must be at least {0} second; using default value {1}.", 1, defaults.progressStatusInterval);
				progressStatusInterval = defaults.progressStatusInterval;
			}

			if (sqlQueryTimeout < 0)
			{
				Logger.DebugFormat("SQL Server query timeout must not be negative; using default value {0}.", defaults.sqlQueryTimeout);
				sqlQueryTimeout = defaults.sqlQueryTimeout;
			}

			if (String.IsNullOrEmpty(managementServer))
			{
				Logger.DebugFormat("Management server must not be empty; using default value {0}.", defaults.managementServer);
				managementServer = defaults.managementServer;
			}

			if (maxActiveHydrations < 1)
			{
				Logger.DebugFormat("Maximum active hydrations must be at least {0}; using default value {1}.", 1, defaults.maxActiveHydrations);
				maxActiveHydrations = defaults.maxActiveHydrations;
			}

			if (numAsyncDriverThreads < 1)
			{
				Logger.DebugFormat("Number of asynchronous driver threads must be at least {0}; using default value {1}.", 1, defaults.numAsyncDriverThreads);
				numAsyncDriverThreads = defaults.numAsyncDriverThreads;
			}

			if (decompressedCacheSize < 1)
			{
				Logger.DebugFormat("Decompressed cache size must be at least {0}; using default value {1}.", 1, defaults.decompressedCacheSize);
				decompressedCacheSize = defaults.decompressedCacheSize;
			}

			if (activeIOTrackedByDriver < 1)
			{
				Logger.DebugFormat("Active IO tracked by driver must be at least {0}; using default value {1}.", 1, defaults.activeIOTrackedByDriver);
				activeIOTrackedByDriver = defaults.activeIOTrackedByDriver;
			}

			if (numLiveIOThreads < 0)
			{
				Logger.DebugFormat("Number of live IO threads must not be negative; using default value {0}.", defaults.numLiveIOThreads);
				numLiveIOThreads = defaults.numLiveIOThreads;
			}

			if (nonSparseLogFile != 0 && nonSparseLogFile != 1)
			{
				Logger.DebugFormat("Non-sparse log file must be 0 or 1; using default value {0}.", defaults.nonSparseLogFile);
				nonSparseLogFile = defaults.nonSparseLogFile;
			}

			if (xBladeTraceMode < 0 || xBladeTraceMode > 3)
			{
				Logger.DebugFormat("XBlade trace mode must be between {0} and {1}; using default value {2}.", 0, 3, defaults.xBladeTraceMode);
				xBladeTraceMode = defaults.xBladeTraceMode;
			}
		}

		/// <summary>
		/// Outputs a string representation of the configuration.
		/// </summary>
		/// <returns>String representation of the configuration.</returns>
		public override string ToString()
		{
			using (var writer = new StringWriter())
			{
				var separatorMajor = new string('*', 80);
				var separatorMinor = new string('-', 80);

				writer.WriteLine(separatorMajor);
				writer.WriteLine("\tFilter Service Configuration Summary");
				writer.WriteLine(separatorMinor);

				writer.WriteLine("\tManagement Server Computer .......... {0}", managementServer);
				writer.WriteLine("\tSend Status to Management Service ... {0}", sendStatus ? "Yes" : "No");
				writer.WriteLine("\tProgress Status Update Interval ..... {0} seconds", progressStatusInterval);
				writer.WriteLine("\tSQL Server Query Timeout ............ {0} seconds", sqlQueryTimeout);

				writer.WriteLine(separatorMinor);

				writer.WriteLine("\tMaximum Active Hydrations ........... {0}", maxActiveHydrations);
				writer.WriteLine("\tAsynchronous Driver Threads ......... {0}", numAsyncDriverThreads);
				writer.WriteLine("\tDecompressed Cache Size ............. {0}", decompressedCacheSize);
				writer.WriteLine("\tActive IO Tracked by Driver ......... {0}", activeIOTrackedByDriver);
				writer.WriteLine("\tLive IO Threads ..................... {0}", numLiveIOThreads > 0 ? numLiveIOThreads.ToString() : "Default");
				writer.WriteLine("\tNon-sparse Log File ................. {0}", nonSparseLogFile != 0 ? "Yes" : "No");
				writer.WriteLine("\tXBlade Trace Mode ................... {0}", xBladeTraceMode);
				writer.WriteLine("\tDriver Trace ........................ {0}", driverTraceEnabled ? "Enabled" : "Disabled");

				writer.WriteLine(separatorMajor);

				return writer.ToString();
			}
		}
	}
}
