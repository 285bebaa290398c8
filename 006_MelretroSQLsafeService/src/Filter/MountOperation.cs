/*
 * Creates a virtual database and keeps it online. StartMount or StartMountSafe validates the
 * request, builds a MountOperation and calls CreateMount. CreateMount asks InitializeXBlade to
 * wrap the backup media through XBMountInfo, which yields RESTORE commands. It runs those commands
 * in single-user mode, marks the operation Processing, saves it and starts XBladeWorker on a
 * foreground thread. The worker calls XBWrapper.OnlineProcessing, remounts on failure with retry
 * waits growing up to five minutes, and reports start and end status. Status changes share
 * operationConfig.StatusCode under syncRoot, and three events (started, stopped, wrap-mount)
 * coordinate the caller, the worker, Cancel and Shutdown.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data.SqlClient;
using System.Security.Principal;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared.Service;
using System.IO;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;

#endregion

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Implements IRestartableOperation so OperationManager can register, save and unregister the
    /// mount. Dispose aborts the worker thread and removes the XBWrapper entry named by xbKeyName.
    /// </summary>
    public class MountOperation : IRestartableOperation, IDisposable
    {
		/// <summary>
		/// Holds all state that survives a restart. Save serializes only this object and Load only
		/// restores it, so any field kept on the class itself is lost when the operation is
		/// rehydrated.
		/// </summary>
		protected MountOperationConfig operationConfig;

		/// <summary>
		/// Set only by the protected constructor; GetCookie builds a fresh cookie from the current
		/// config rather than returning this field.
		/// </summary>
		protected DatabaseCookie cookie;

		/// <summary>
		/// The RESTORE command currently executing. While the status is still None, Cancel calls
		/// Cancel on it to abort a long restore.
		/// </summary>
		private SqlCommand activeRestoreCommand = null;
		
		/// <summary>
		/// Key that WrapMount returns for the mount entry, passed to every XBWrapper call. When it
		/// is null or empty, InitializeXBlade builds a new mount; otherwise it returns no commands.
		/// </summary>
		protected string xbKeyName = null;
		/// <summary>
		/// Foreground thread running XBladeWorker; KillXBladeThread aborts it when Cancel times out
		/// or on Dispose.
		/// </summary>
		protected Thread XBladeThread = null;

		/// <summary>
		/// These flags are volatile because the worker polls them while other threads (Shutdown,
		/// SendProgressStatus, Dispose) write them.
		/// </summary>
		protected volatile bool disposed = false;
		protected volatile Exception error = null;
		/// <summary>
		/// True for an instance built by the parameterless constructor: the worker must remount and
		/// cycle the database before online processing.
		/// </summary>
		protected volatile bool coldStart = false;
		/// <summary>
		/// Puts the worker's remount loop into wait-then-retry mode. SendProgressStatus clears it
		/// once progress is reported.
		/// </summary>
		protected volatile bool onLifeSupport = false;
		/// <summary>
		/// Set by Shutdown; the worker leaves its loops and records Halted instead of retrying.
		/// </summary>
		protected volatile bool shutdown = false;

		/// <summary>
		/// Running total of backup sizes over the media sets restored so far, updated with
		/// Interlocked.Add.
		/// </summary>
		protected long restoredSizeKB = 0;

		/// <summary>
		/// Result text for the virtual database output window, written at the end of every
		/// SendEndStatus call.
		/// </summary>
		protected string output = null;

		protected IStatusReceiver statusReceiver = null;

		/// <summary>
		/// Set by the worker as its first action; Start waits up to 30 seconds for it.
		/// </summary>
		protected ManualResetEventSlim startedEvent = new ManualResetEventSlim();

		/// <summary>
		/// Cancel and Shutdown wait on this event. It is set when the worker ends, when CreateMount
		/// finishes or fails, and when the thread cannot be spawned.
		/// </summary>
		protected ManualResetEventSlim stoppedEvent = new ManualResetEventSlim();

		/// <summary>
		/// Set by InitializeXBlade just before WrapMount runs, so a fastReturn caller of StartMount
		/// can stop waiting once mounting is under way.
		/// </summary>
		protected ManualResetEventSlim wrapMountEvent = new ManualResetEventSlim();

		/// <summary>
		/// Seeded with the validation warnings produced by StartMount and StartMountSafe.
		/// </summary>
		protected readonly List<string> warningMessages = new List<string>();

		protected readonly List<string> infoMessages = new List<string>();

		/// <summary>
		/// Serializes status transitions between CreateMount, Shutdown, Cancel, the worker's result
		/// handling and SetDescription.
		/// </summary>
		protected object syncRoot = new object();

		/// <summary>
		/// Cancel takes this with TryEnter, so a second concurrent Cancel returns at once instead
		/// of queuing.
		/// </summary>
		protected object syncRootCancel = new object();

		/// <summary>
		/// DateTime.MinValue means the operation has not ended. MarkOperationEnd sets it only once,
		/// and the result text picks its wording by whether it is set.
		/// </summary>
		protected DateTime endTime = DateTime.MinValue;

		/// <summary>
		/// Cap on the worker's retry wait. The wait starts at 10 s and grows by 10 s after each
		/// wait: 10, 20, …, 290, 300 s. At 300 s the check "less than" fails, so the wait stays at
		/// exactly five minutes.
		/// </summary>
		protected static readonly TimeSpan MAX_AUTORECOVER_INTERVAL = TimeSpan.FromMinutes(5);

		private const string SHUT_DOWN_FILTER_SERVICE_ON_MACHINE_MESSAGE =
			"Operation has been halted because the SQLsafe Filter Service is shutting down.  Operation will resume when the service starts again.";

		/// <summary>
		/// Both {0} placeholders receive the local machine name in ShutDownFilterServiceMessage.
		/// </summary>
		private const string SHUT_DOWN_FILTER_SERVICE_ON_CLUSTER_NODE_MESSAGE =
			"Operation has been halted because the SQLsafe Filter Service is shutting down on the '{0}' cluster node.  Operation will resume when active node is '{0}' and the service starts again.";

		/// <summary>
		/// Used for rehydration: operationConfig stays null until Load fills it, and coldStart
		/// makes the worker remount before online processing.
		/// </summary>
		public MountOperation()
		{
			// Used by re-hydration
			this.coldStart = true;
		}

		/// <summary>
		/// Builds the config through the overridable CreateMountConfig, then derives the cookie
		/// from the canonical instance name, the database name and case sensitivity.
		/// </summary>
		protected MountOperation(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig)
		{
			ArgumentHelper.AssertNotNull(config, "config");
			ArgumentHelper.AssertNotNull(engineConfig, "engineConfig");

			this.operationConfig = CreateMountConfig(config, engineConfig);

			this.cookie = new DatabaseCookie(this.operationConfig.InstanceNameCanonical, this.operationConfig.DatabaseName, this.operationConfig.IsInstanceCaseSensitive);
			
			this.coldStart = false;
		}

		/// <summary>
		/// Override point for subclasses that need a derived MountOperationConfig.
		/// </summary>
		protected virtual MountOperationConfig CreateMountConfig(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig)
		{
			return new MountOperationConfig(config, engineConfig);
		}

		/// <summary>
		/// Label used only in log and error messages.
		/// </summary>
		protected string XBladeOperation()
		{
			return "Virtual Database";
		}

		#region Public Methods

		/// <summary>
		/// Null on an instance built by the parameterless constructor until Load runs.
		/// </summary>
		public MountOperationConfig OperationConfig
		{
			get { return this.operationConfig; }
		}
		
		/// <summary>
		/// Validation, including the license check, runs before the operation is constructed, so an
		/// invalid request throws before anything is registered. With fastReturn false, CreateMount
		/// runs on the caller's thread and its outputs are returned directly. With fastReturn true,
		/// CreateMount runs on a foreground thread, and output and statusCode hold whatever state
		/// had been reached when the wait ended.
		/// </summary>
		public static void StartMount(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode)
		{
			#region Validate the inputs

			ArgumentHelper.AssertNotNull(config, "config");
			ArgumentHelper.AssertNotNull(engineConfig, "engineConfig");

			#endregion

			Logger.DebugFormat("CLI script for operation: {0}", config.GetScript());

			List<string> warningMessages = new List<string>();

			ValidateOperation(engineConfig, config, warningMessages, false);

			MountOperation operation = new MountOperation(config, engineConfig);
			operation.warningMessages.AddRange(warningMessages);

			if (fastReturn)
			{
				Exception threadException = null;

				// The thread's own out values are discarded; the caller reads output and
				// StatusCode from the operation instead. An exception is captured here and
				// rethrown on the caller's thread only if it was captured before the wait ended.
				Thread mountThread = ThreadSpawner.StartForeground("@StartMount", delegate()
				{
					try
					{
						string threadOutput;
						OperationStatusCode threadStatusCode;

						operation.CreateMount(config, engineConfig, out threadOutput, out threadStatusCode);
					}
					catch (Exception e)
					{
						threadException = e;
					}
				});

				// Wait until we are registered
				while (!operation.wrapMountEvent.WaitOne(1000))
				{
					// Join(0) detects a thread that ended without ever setting wrapMountEvent, for
					// example when it failed before WrapMount. Without this check the loop would
					// poll forever.
					if (mountThread.Join(0)) { break; }
				}

				if (threadException != null) { throw threadException; }

				output = operation.output;
				statusCode = operation.StatusCode;
			}
			else
			{
				operation.CreateMount(config, engineConfig, out output, out statusCode);
			}
		}

		/// <summary>
		/// Same flow as StartMount, except that ValidateOperation is called with omitLicense true,
		/// so an expired license does not block the mount.
		/// </summary>
		public static void StartMountSafe(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig, bool fastReturn, out string output, out OperationStatusCode statusCode)
		{
			#region Validate the inputs

			ArgumentHelper.AssertNotNull(config, "config");
			ArgumentHelper.AssertNotNull(engineConfig, "engineConfig");

			#endregion

			Logger.DebugFormat("CLI script for operation: {0}", config.GetScript());

			List<string> warningMessages = new List<string>();

			ValidateOperation(engineConfig, config, warningMessages, true);

			MountOperation operation = new MountOperation(config, engineConfig);
			operation.warningMessages.AddRange(warningMessages);

			if (fastReturn)
			{
				Exception threadException = null;

				Thread mountThread = ThreadSpawner.StartForeground("@StartMount", delegate()
				{
					try
					{
						string threadOutput;
						OperationStatusCode threadStatusCode;

						operation.CreateMount(config, engineConfig, out threadOutput, out threadStatusCode);
					}
					catch (Exception e)
					{
						threadException = e;
					}
				});

				// Wait until we are registered
				while (!operation.wrapMountEvent.WaitOne(1000))
				{
					if (mountThread.Join(0)) { break; }
				}

				if (threadException != null) { throw threadException; }

				output = operation.output;
				statusCode = operation.StatusCode;
			}
			else
			{
				operation.CreateMount(config, engineConfig, out output, out statusCode);
			}
		}

		/// <summary>
		/// Registers the operation, mounts and restores the database, then hands off to the worker.
		/// If anything fails before the worker starts, HandleXBladeStartException removes the mount
		/// with full cleanup and unregisters the operation. It rethrows unless the operation was
		/// cancelled, so the early return only runs after a cancel.
		/// </summary>
		public virtual void CreateMount(InstantRestoreOperationConfig config, EngineOperationConfig engineConfig, out string output, out OperationStatusCode statusCode)
		{
			// Ties the engine config to this operation's guid before mounting starts.
			engineConfig.RestoreGuid = OperationGuid;

			OperationManager.RegisterOperation(this);

			// Stays true until the operation has been saved. Any failure up to that point cleans
			// the driver and repository and unregisters the operation; after it, a failure leaves
			// them in place.
			bool cleanDriverAndRepository = true;
			SqlServerConnectionInfo conn;

			try
			{
				// This call will block until the database is mounted
				string[] restoreCommands = this.InitializeXBlade(false);

                // InitializeXBlade returns an empty array when xbKeyName is already set; the
                // restore loop below then runs zero times.
                this.operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Creating;

				conn = operationConfig.GetConnectionInfo();

				// The delegate runs the restores and the login restore on a connection that
				// ExecuteAsSingleUser sets up. DisconnectBeforeRestore is passed through from the
				// restore config.
				SqlServerHelper.ExecuteAsSingleUser(conn, operationConfig.DatabaseName, config.DisconnectBeforeRestore, delegate(SqlConnection connection)
				{
					#region Restore the database

					try
					{
						// Routes server info messages raised during RESTORE to the debug log; the
						// finally block unsubscribes so the handler does not outlive the restore.
						connection.InfoMessage += OperationOutput;

						// Command i is paired with MediaSets[i], so the media set list must have
						// at least as many entries as there are commands.
						for (int i = 0; i < restoreCommands.Length; i++)
						{
							// Example: media sets of 1000 KB and 500 KB report 1000 KB before the
							// first RESTORE and 1500 KB before the second.
							Interlocked.Add(ref this.restoredSizeKB, operationConfig.MediaSets[i].BackupSizeKB);

							#region Send first status (size metrics)

							ProgressOperationStatus status = new ProgressOperationStatus(engineConfig.ServiceConfig.ProgressStatusInterval);
							status.StatusCode = OperationStatusCode.Processing;
							status.OperationGuid = operationConfig.RestoreOperationGuid;
							// The same running total is reported as both compressed and
							// uncompressed size.
							status.UncompressedKB = status.CompressedKB = restoredSizeKB;
							ReceiveStatus(status, true);

							#endregion

							using (activeRestoreCommand = new SqlCommand(restoreCommands[i], connection))
							{
								Logger.DebugFormat("Executing RESTORE command: {0}", restoreCommands[i]);

								// A CommandTimeout of zero means no client-side timeout; a long
								// RESTORE ends only on completion, failure or
								// activeRestoreCommand.Cancel from Cancel.
								activeRestoreCommand.CommandTimeout = 0;
								activeRestoreCommand.ExecuteNonQuery();
							}
						}
					}
					finally
					{
						connection.InfoMessage -= OperationOutput;
					}

					#endregion

					// Stored so KickDatabase can later log when the database id on the server no
					// longer matches.
					operationConfig.SqlServerDatabaseId = this.GetDatabaseId(connection);

					#region Restore the logins, if applicable

					try
					{
						// A login failure is downgraded to a warning in RestoreWarningMessages; it
						// shows up in the result text and does not fail the mount.
						if (config.IncludeLogins && config.Logins.Count > 0)
						{
							LoginMover.RestoreLogins(connection, config.Logins, 
								engineConfig.SourceSqlServerVersionMajor,
								engineConfig.SqlServerVersionMajor,
								config.HostName, 
								System.Windows.Forms.SystemInformation.ComputerName);
						}
					}
					catch (Exception e)
					{
						operationConfig.RestoreWarningMessages.Add(string.Format("Error creating logins: {0}", e.Message));
					}

					#endregion
				});

				// Paired with RestoreOperationStartTime to compute the recovery seconds shown in
				// the result text.
				operationConfig.RestoreOperationEndTime = DateTime.Now;
			}
			catch (Exception e)
			{
				operationConfig.RestoreOperationEndTime = DateTime.Now;

				// With cleanup true, this removes the driver entry and repository and unregisters
				// the operation. It throws unless Cancel already marked the status Cancelled.
				HandleXBladeStartException(this, e, cleanDriverAndRepository);

				output = this.output;
				statusCode = this.StatusCode;

				return;
			}

			try
			{
				lock (this.syncRoot)
				{
					// Still None means no Cancel happened during the restore, since Cancel moves
					// the status to Cancelled. Otherwise only the final status is sent and
					// stoppedEvent is released.
					if (operationConfig.StatusCode.Value == OperationStatusCode.None)
					{
						// Sets status Processing. coldStart is false here, so the worker starts
						// with mounted true and goes straight to OnlineProcessing.
						this.MarkOperationStart();

						// This will tell the core product (most importantly) how we're doing, which is currently "InProgress"
						this.SendStartStatus(engineConfig);

						// Persisted before the cleanup flag is cleared, so a restart can rehydrate
						// the mount from the saved config.
						OperationManager.SaveOperation(this);

						cleanDriverAndRepository = false;

						// Blocks up to 30 seconds for the worker to signal startedEvent and throws
						// on timeout; the catch below then handles it without cleanup.
						Start();
					}
					else
					{
						this.SendEndStatus();
                        Logger.Debug(DebugFlag.ServiceLevel2, "SET stoppedEvent");
						this.stoppedEvent.Set(); // So that Cancel() won't choke on a timeout
					}
				}
                Logger.Debug(DebugFlag.ServiceLevel2, "WAITONE stoppedEvent");
			}
			catch (Exception e)
			{
				Logger.DebugFormat("Exception caught persisiting or starting background thread for {0}.  {1}", operationConfig.InstanceName, e.Message);

				HandleXBladeStartException(this, e, cleanDriverAndRepository);
			}
			finally
			{
				// The outputs come from fields that SendEndStatus and MarkOperationStart have
				// already updated.
				output = this.output;
				statusCode = this.StatusCode;
                Logger.Debug(DebugFlag.ServiceLevel2, "SET stoppedEvent");
				this.stoppedEvent.Set();
			}
		}

		/// <summary>
		/// Built from the current config on each call, so it reflects a config replaced by Load.
		/// </summary>
		public DatabaseCookie GetCookie()
		{
			return new DatabaseCookie(operationConfig.InstanceNameCanonical, 
				operationConfig.DatabaseName, operationConfig.IsInstanceCaseSensitive);
		}

		/// <summary>
		/// Launches XBladeWorker and waits for it to signal. If spawning throws, stoppedEvent is
		/// set, but the wait below still runs and throws after 30 seconds because no worker ever
		/// sets startedEvent.
		/// </summary>
		public void Start()
		{
			try
			{
				this.XBladeThread = ThreadSpawner.StartForeground(string.Format("Post-DB online processing on ({0})", operationConfig.DatabaseName), this.XBladeWorker);
			}
			catch (Exception)
			{
                Logger.Debug(DebugFlag.ServiceLevel2, "SET stoppedEvent");
				this.stoppedEvent.Set();
			}
            Logger.Debug(DebugFlag.ServiceLevel2, "WAITONE(30) startedEvent");
			if (!this.startedEvent.WaitOne(30000)) throw new SQLsafeException("A timeout occured while waiting for background thread to begin.");
		}

		/// <summary>
		/// Under syncRoot, so the status cannot change mid-decision. With status None, the restore
		/// is still running and is cancelled, then awaited. With status Processing, the shutdown
		/// flag makes the worker record Halted, and the XBWrapper entry is removed without cleaning
		/// driver or repository. On failover the mount key names are cleared first. Any other
		/// status is left untouched.
		/// </summary>
		public void Shutdown(bool bFailOver)
		{
			lock (this.syncRoot)
			{
				if (operationConfig.StatusCode.Value == OperationStatusCode.None)
				{
					// Cancel re-enters syncRoot on the same thread, which Monitor allows.
					Cancel();
                    Logger.Debug(DebugFlag.ServiceLevel2, "WAITONE(30) stoppedEvent");
					if (!this.stoppedEvent.WaitOne(30000)) throw new SQLsafeException("A timeout occured while waiting for hydration to stop.");
				}
				else if (operationConfig.StatusCode.Value == OperationStatusCode.Processing)
				{
					this.shutdown = true;

					if (!string.IsNullOrEmpty(this.xbKeyName))
					{
						if (bFailOver)
						{
							IOOperationsWrapper.ClearMountKeyNames(xbKeyName);
						}

						XBWrapper.Remove(this.xbKeyName, false);
					}
				}
			}
		}

		/// <summary>
		/// Marks the operation Cancelled, then undoes it by the prior state. A running restore has
		/// its command cancelled; a Processing mount has its database dropped under single-user
		/// mode. It then waits for stoppedEvent. If the wait times out while the mount was
		/// Processing, the worker thread is aborted before the timeout exception is thrown.
		/// </summary>
		public void Cancel()
		{
			// use a non-blocking call to re-enter this method
			if (!Monitor.TryEnter(syncRootCancel))
			{
				Logger.DebugFormat("This InstantRestore operation is already being cancelled.");
				return;
			}

			try
			{
				Logger.DebugFormat("Cancelling InstantRestore operation for database \"{0}\" on {1}.", operationConfig.DatabaseName, operationConfig.InstanceName);

				// try to get a lock without hanging indefinitely
				if (!Monitor.TryEnter(this.syncRoot, 30000))
				{
					Logger.DebugFormat("A timeout occurred while attempting to cancel InstantRestore operation for database \"{0}\" on {1}.", operationConfig.DatabaseName, operationConfig.InstanceName);
					return;
				}

				// Captured before MarkOperationEnd so the branches below act on the state the
				// operation was in when Cancel began.
				OperationStatusCode currentStatus = operationConfig.StatusCode.Value;

				try
				{
					// An already-cancelled operation skips all actions but still waits on
					// stoppedEvent below.
					if (currentStatus != OperationStatusCode.Cancelled)
					{
						this.MarkOperationEnd(OperationStatusCode.Cancelled);

						if (currentStatus == OperationStatusCode.None && activeRestoreCommand != null)
						{
							// The RESTORE then throws inside CreateMount.
							// HandleXBladeStartException sees Cancelled, so it sends the end
							// status without rethrowing.
							activeRestoreCommand.Cancel();
						}
						else if (currentStatus == OperationStatusCode.Processing)
						{
							SqlServerConnectionInfo conn = operationConfig.GetConnectionInfo();

							Logger.DebugFormat("Boot users from {0} on {1}", operationConfig.DatabaseName, operationConfig.InstanceName);

							// After the drop, the worker sees Cancelled under syncRoot and ends
							// with status CancelledOrDbWasDeleted.
							SqlServerHelper.ExecuteAsSingleUser(conn, operationConfig.DatabaseName, false, 0, delegate(System.Data.SqlClient.SqlConnection c)
							{
								Logger.DebugFormat("Drop database {0} on {1}", operationConfig.DatabaseName, operationConfig.InstanceName);

								SqlServerHelper.DropDatabase(c, operationConfig.DatabaseName);

								Logger.DebugFormat("Database {0} on {1} has been dropped", operationConfig.DatabaseName, operationConfig.InstanceName);
							});
						}
					}
				}
				finally
				{
					Monitor.Exit(this.syncRoot);
				}

                Logger.Debug(DebugFlag.ServiceLevel2, "WAITONE(30) stoppedEvent");
				if (!this.stoppedEvent.WaitOne(30000)) 
				{
					if (currentStatus == OperationStatusCode.Processing)
					{
						KillXBladeThread();
					}

					throw new SQLsafeException("A timeout occured while waiting for xblade to stop.");
				}

				Logger.DebugFormat("InstantRestore operation for database \"{0}\" on {1} was successfully cancelled.", operationConfig.DatabaseName, operationConfig.InstanceName);
			}
			finally
			{
				Monitor.Exit(syncRootCancel);
			}
		}
		
		/// <summary>
		/// BinaryFormatter-serializes operationConfig, then passes the bytes to
		/// EncryptionHelper.Crypt with the executable's file name and true. Load makes the same
		/// call with false to reverse it.
		/// </summary>
		public byte[] Save()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				
				binFormatter.Serialize(ms, this.operationConfig);

				return EncryptionHelper.Crypt(ms.ToArray(), Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), true);
			}
		}

		/// <summary>
		/// Replaces operationConfig only; cookie and xbKeyName are untouched, so the worker builds
		/// a new mount on its first pass.
		/// </summary>
		public virtual void Load(string FullName)
		{
			byte[] ba = File.ReadAllBytes(FullName);

			using (MemoryStream ms = new MemoryStream(EncryptionHelper.Crypt(ba, Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), false)))
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

				this.operationConfig = (MountOperationConfig)binFormatter.Deserialize(ms);
			}
		}

		/// <summary>
		/// Throws unless the config allows replacing an existing database of the same name.
		/// </summary>
		public virtual void AssertPreemption()
		{
			if (!this.operationConfig.RestoreReplace)
			{
				throw new SQLsafeException(
					string.Format(
					"Database \"{0}\" already exists.  To overwrite the database, the replace option must be specified."
                    , this.operationConfig.DatabaseName));
			}
		}
               
        #endregion

		#region Properties

        /// <summary>
        /// returns the operation type 
        /// </summary>
		public virtual RestartableOperationType RestartableOperationType
		{
            get{return RestartableOperationType.VirtualDatabase;}
		}

        /// <summary>
        /// returns the operation guid for the Filter operation
        /// </summary>
		public Guid OperationGuid
        {
            get { return operationConfig.OperationGuid; }
        }

        /// <summary>
        /// returns the operation status
        /// </summary>
		public OperationStatusCode StatusCode
		{
			// Goes through SyncValue, the accessor that MarkOperationStart and SendEndStatus also
			// use for status.
			get { return operationConfig.StatusCode.SyncValue; }
			set { operationConfig.StatusCode.SyncValue = value; }
		}

        /// <summary>
        /// verify that the passed in guid matches the filter operation
        /// or the restore operation of the filter operation
        /// </summary>
        /// <param name="guid">guid operation</param>
        /// <returns>true if guid matches this operation</returns>
		public bool IsMatch(Guid guid)
		{
			// If we're asking about the OperationGuid, 
			//   return true
			if (OperationGuid.Equals(guid))
				return true;

			// if we're asking about the RestoreOperationGuid
			//   return true
			if (operationConfig.RestoreOperationGuid.Equals(guid))
				return true;

			return false;
		}

        /// <summary>
        /// Returns the output information
        /// </summary>
		public string OutputText
		{
			get { return this.output; }
		}

        /// <summary>
        /// get the completion cookie for the operation
        /// </summary>
        /// <returns>completion cookie</returns>
		public CompletionCookie GetCompletionCookie()
		{
			// Snapshots the current status and output text at the moment of the call.
			return new CompletionCookie(
				DateTime.UtcNow,
				GetCookie(),
				this.operationConfig.RestoreOperationGuid,
				StatusCode,
				OutputText,
				this.operationConfig);
		}

		#endregion

		#region Background Thread

		/// <summary>
		/// Runs on the thread launched by Start. The loop first remounts if needed, cycles the
		/// database on a cold start, then runs OnlineProcessing and reacts to its result. It leaves
		/// the loop only by break: on success, cancel, deleted database or halt. A failed
		/// OnlineProcessing instead remounts and tries again.
		/// </summary>
		private void XBladeWorker()
		{
			Logger.DebugFormat("Started {0} thread for database \"{1}\" on {2}.", 
				XBladeOperation(), operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);

            Logger.Debug(DebugFlag.ServiceLevel2, "SET startedEvent");
			// Signalled before any slow work, so Start returns promptly.
			this.startedEvent.Set();

			// Becomes true only when an exception escapes the loop; the operation is then left
			// registered instead of unregistered.
			bool saveBak = false;

			try
			{
				Exception e = null;

				// A fresh mount from CreateMount is already mounted; a rehydrated instance must
				// mount again first.
				bool mounted = !this.coldStart;
				bool noDB = false;

				// Shared by both retry waits and never reset in this worker run, so repeated
				// failures wait 10 s, 20 s, … up to 300 s.
				TimeSpan restartInterval = TimeSpan.FromSeconds(10.0);

				#region Main server loop

				while (true)
				{
					#region First time through processing

					if (!mounted)
					{
						// Retries until the mount succeeds, the database is found missing, or the
						// service or the operation is stopping.
						while (!mounted && !noDB && !FilterServer.Instance.Stopping && !this.shutdown)
						{
                            // The first pass of a cold start skips this wait unless an earlier
                            // failure has already set onLifeSupport.
                            if (this.onLifeSupport)
                            {
                                DateTime retryTime = DateTime.Now.Add(restartInterval);
                                StringBuilder sb = new StringBuilder();

                                sb.AppendFormat("{0} of database {1} on {2} could not start because XBlade was unable to initialize.  SQLsafe will try to initialize XBlade again in {3} seconds.",
                                        XBladeOperation(), operationConfig.DatabaseName, operationConfig.InstanceNameCanonical, restartInterval.TotalSeconds);

                                if (e != null)
                                {
                                    sb.AppendFormat("  Diagnostic information follows:\n{0}", e);
                                }

                                Logger.Error(sb.ToString());

								// This check ensures the Failover thread doesn't stall
								// or hang on waiting for the thread sleep timeout to complete
								while (DateTime.Now < retryTime && !FilterServer.Instance.Stopping && !this.shutdown)
								{
									// Sleeping in half-second steps means a stop or shutdown is
									// noticed within about 500 ms rather than after the full
									// interval.
									Thread.Sleep(500);
								}

                                if (restartInterval < MAX_AUTORECOVER_INTERVAL)
                                {
                                    restartInterval = restartInterval.Add(TimeSpan.FromSeconds(10.0));
                                }
                            }
							
							// Skip create DB and XBlade Init when service is simply stopping
							// or when the operation is singled for shutdown
							if (FilterServer.Instance.Stopping || this.shutdown)
							{
								break;
							}

                            try
                            {
                                // A connection failure sets onLifeSupport and retries, so the next
                                // pass waits before trying again.
                                noDB = !SqlServerHelper.DatabaseExists(operationConfig.GetConnectionInfo(), operationConfig.DatabaseName);
                            }
                            catch(Exception ex)
                            {
                                Logger.DebugFormat("SQLsafe could not connect to the SQL Server {0} while preparing for XBlade initialization.  {1}  This message is for informational purposes only.  No further user action is required.", operationConfig.InstanceNameCanonical, ex.Message);
                                onLifeSupport = true;
                                continue;
                            }

							if (!noDB)
							{
								try
								{
									Logger.DebugFormat("Initializing XBlade.");
									e = null;

									// An empty key makes InitializeXBlade build a new mount
									// instead of returning early; coldStart is passed through as
									// the restart flag.
									xbKeyName = string.Empty;

									this.InitializeXBlade(this.coldStart);

									mounted = true;

									e = null;

									Logger.DebugFormat("set db read write {0}", operationConfig.DatabaseName);

									// Switches the database to READ_WRITE once the mount succeeds.
									this.SetDatabaseReadOnly(false);
									break;
								}
								catch (Exception ex2)
								{
									Logger.DebugFormat("Exception caught during xblade init or taking db out of read only for {0}", operationConfig.DatabaseName);
									e = ex2;
									// Removes the entry but keeps driver and repository. With
									// mounted false and onLifeSupport set, the next pass waits,
									// then logs e and retries.
									XBWrapper.Remove(xbKeyName, false);
									mounted = false;
                                    
                                    this.onLifeSupport = true;
								}
							}
						} // End while(!mounted)

						// The XBResult is set to success so the result text uses the shutdown
						// message rather than a failure reason.
						if (FilterServer.Instance.Stopping || this.shutdown)
						{
							Logger.InfoFormat("Hydration of database {0} on {1} has stopped for {2} shutdown."
								, operationConfig.DatabaseName, operationConfig.InstanceNameCanonical, this.shutdown ? "operation" : "service");

							lock (this.operationConfig.StatusCode.SyncRoot)
							{
								operationConfig.StatusCode.Value = OperationStatusCode.Halted;
								operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Interrupted;
								operationConfig.XBResult.Value = XBResults.XBLADE_SUCCESSFUL;
							}

							this.SendEndStatus();
							break;
						}

						Logger.DebugFormat("XBlade initialization complete.");

						if(noDB)
						{
							#region Handle no DB

							Logger.InfoFormat("{0} of database {1} on {2} has been cancelled because the database was deleted.",
								XBladeOperation(), operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);

							// A deleted database ends the operation as Cancelled, with the mount
							// status marking the database as deleted.
							this.MarkOperationEnd(OperationStatusCode.Cancelled);

							operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.CancelledOrDbWasDeleted;

						    this.SendEndStatus();
							break;

							#endregion
						}
						else
						{
							#region DB exists

							// Reached after a runtime remount: the failure branch had set Halted,
							// and this call returns the status to Processing while keeping the
							// original StartTime.
							if (!this.coldStart)
							{
								this.MarkOperationStart();

								this.SendEndStatus();
							}

							Logger.DebugFormat("XBlade entry for database {0} on {1} has been re-initialized", operationConfig.DatabaseName, operationConfig.InstanceName);

							#endregion
						}
					}

					#endregion

					if (this.coldStart)
					{
						// Kick the database out to other server sessions if we're entering the ColdStart
						// code path, because the database will be online to perform the rehydration but
						// we want recovery to occur with no other connections
						try
						{
						    this.SendEndStatus();

                            // True means all data files are open or the database was cycled; false
                            // means the database could not be brought online again, and the retry
                            // below runs.
                            if (this.KickDatabase())
							{
								// All's well that ends well, and we can proceed with the XBlade's OnlineProcessing
								this.coldStart = false;
							}
						}
						catch (Exception e2)
						{
							Logger.DebugFormat("SQLsafe could not connect to the SQL Server {0} during restart.  {1}  This message is for informational purposes only.  No further user action is required."
								, operationConfig.InstanceNameCanonical, Logger.IsEnabled(DebugFlag.ServiceLevel2) ? e2.ToString() : e2.Message);

							// We're in the coldStart loop, but encountered an exception which may be because a transient
							// error relating to the SQL Server restart, so exit this loop for reasons other than coldstart
							this.coldStart = false;
						}

						// The wait uses the same growing interval. Because mounted stays true,
						// continue returns straight to this cold-start block.
						if (this.coldStart) // abnormal exit from KickDatabase()
						{
							// Wait for the retry interval, growing it by 10 seconds on each iteration up to 5 minutes
							DateTime retryTime = DateTime.Now.Add(restartInterval);

							// This check ensures the Failover thread doesn't stall
							// or hang on waiting for the thread sleep timeout to complete
							while (DateTime.Now < retryTime && !FilterServer.Instance.Stopping && !this.shutdown)
							{
								Thread.Sleep(500);
							}

							if (restartInterval < MAX_AUTORECOVER_INTERVAL)
							{
								restartInterval = restartInterval.Add(TimeSpan.FromSeconds(10.0));
							}
							
							continue;
						}
					}

					Logger.DebugFormat("Starting {0}.", XBladeOperation());

					// Marked online before OnlineProcessing; the key, metadata file name and start
					// time are copied to locals first.
					operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Online;

					string _XbKeyName = this.xbKeyName;
					string _OperationMetadataFilename = OperationManager.GetMetadataFilename(this);
					long _StartTimeBinary = this.operationConfig.StartTime.ToBinary();

					XBWrapper.OnlineProcessing(_XbKeyName, _OperationMetadataFilename, _StartTimeBinary);

					// The result is examined under syncRoot, so a concurrent Cancel's status
					// change is seen consistently.
					lock (this.syncRoot)
					{
						// Being cancelled would be StatusCode.Cancelled, which would end 
						//   the loop
						if (operationConfig.StatusCode.Value == OperationStatusCode.Processing)
						{
							XBResults xbcRes = XBResults.XBLADE_SUCCESSFUL;

							// The task may complete OK or in Error
							if (XBWrapper.OnlineProcessingDone(xbKeyName, out xbcRes))
							{
								#region Successful completion

								Logger.DebugFormat("{0} completed successfully.", XBladeOperation());

								// A DATABASE_WAS_DELETED result ends the operation as Cancelled
								// rather than Success.
								operationConfig.DatabaseWasDeleted = (xbcRes == XBResults.DATABASE_WAS_DELETED);

								operationConfig.MountStatusCode.Value = operationConfig.DatabaseWasDeleted ?
									MountedDatabaseStatusCode.CancelledOrDbWasDeleted : MountedDatabaseStatusCode.Online;

								this.MarkOperationEnd(operationConfig.DatabaseWasDeleted ?
									OperationStatusCode.Cancelled : OperationStatusCode.Success);

								this.SendEndStatus();

								#endregion

								break;
							}
							else
							{
								#region Emergency response

								// A serviceHalted result counts as a shutdown, just like a
								// stopping service or a Shutdown call.
								if (FilterServer.Instance.Stopping || xbcRes == XBResults.serviceHalted || this.shutdown)
								{
									Logger.DebugFormat("{0} of database {1} on {2} has stopped for service shutdown.",
										XBladeOperation(), operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);

									lock (this.operationConfig.StatusCode.SyncRoot)
									{
										operationConfig.StatusCode.Value = OperationStatusCode.Halted;
										operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Interrupted;
										operationConfig.XBResult.Value = XBResults.XBLADE_SUCCESSFUL;
									}

									this.SendEndStatus();
									break;
								}
								else
								{
									#region Construct error

									// No break here: with mounted false and onLifeSupport true,
									// the next iteration waits, remounts and runs OnlineProcessing
									// again.
									e = new SQLsafeException(string.Format("{0} failure. ({1})", XBladeOperation(), xbcRes));

									Logger.Debug(e.Message);

									#endregion

									mounted = false;

									onLifeSupport = true;
									
									XBWrapper.Remove(xbKeyName, false);
									
									lock (this.operationConfig.StatusCode.SyncRoot)
									{
										operationConfig.StatusCode.Value = OperationStatusCode.Halted;

										// Keep track of the latest InstantRestore state for visibility in the Virtual Databases grid
										operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Unknown;
										operationConfig.XBResult.Value = xbcRes;
									}

									this.SendEndStatus();
								}

								#endregion
							}
						}
						else if (operationConfig.StatusCode.Value == OperationStatusCode.Cancelled)
						{
							#region User initiated cancellation

							operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.CancelledOrDbWasDeleted;

							this.SendEndStatus();

							break;

							#endregion
						}
					} // End lock syncRoot
				} // End worker while(true)

				#endregion
			}
			catch (Exception e)
			{
				// Marks the operation to stay registered. HandleXBladeRuntimeException ignores the
				// ThreadAbortException raised by KillXBladeThread.
				saveBak = true;
				Logger.DebugFormat("Exception caught in XBladeWorker for {0}.  {1}", operationConfig.InstanceNameCanonical, e.Message);
				HandleXBladeRuntimeException(e);
			}
			finally
			{
                Logger.Debug(DebugFlag.ServiceLevel2, "SET stoppedEvent");
				this.stoppedEvent.Set();

				// Every normal exit from the loop unregisters the operation; an escaped exception
				// leaves it registered.
				if (!saveBak)
				{
					OperationManager.UnregisterOperation(this);
				}
			}
		}

        /// <summary>
        /// This is where the mounting is put in motion.
        /// 
        /// </summary>
        /// <param name="restart"></param>
        /// <returns></returns>
		private string[] InitializeXBlade(bool restart)
		{
			// Builds the mount only when no key exists. Impersonation is used when a Windows
			// password is configured; otherwise the using block holds null.
			if (string.IsNullOrEmpty(this.xbKeyName))
			{
				string databaseDrive = XBHelper.GetFirstDatabaseDrive(operationConfig);

				using (WindowsImpersonationContext impersonationContext = !string.IsNullOrEmpty(operationConfig.WindowsPassword)
					? AuthenticationHelper.ImpersonateRemoteUser(operationConfig.WindowsUsername, operationConfig.WindowsPassword)
					: null)
				{
					// Begin the process of making the database available to XBlade
					using (XBMountInfo xbMountInfo = new XBMountInfo(operationConfig, databaseDrive))
					{
						// Status moves to CreatingContentMap while the mount is being built.
						operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.CreatingContentMap;

						if (restart)
						{
							xbMountInfo.SetRestart();
						}

						try
						{
							// Set before WrapMount rather than after, so a fastReturn caller can
							// return while WrapMount is still running.
							this.wrapMountEvent.Set();

							// Create the "mount repo" for use with the database driver
							this.xbKeyName = xbMountInfo.WrapMount(OperationManager.GetMetadataFilename(this));
						}
						catch (Exception)
						{
							// A failed WrapMount still records the partial key, so the later
							// XBWrapper.Remove targets that entry.
							this.xbKeyName = xbMountInfo.xbMountKeyStr;
							throw;
						}

						// The restore commands are read before xbMountInfo is disposed at the end
						// of the using block.
						return xbMountInfo.RestoreCommands;
					}
				}
			}

			// The empty array means CreateMount issues no RESTORE commands.
			return new string[] { };
		}
	
		/// <summary>
		/// Never aborts the current thread, which excludes a call made from the worker itself. Any
		/// exception from the abort is swallowed.
		/// </summary>
		private void KillXBladeThread()
		{
			try
			{
				if (this.XBladeThread != null && this.XBladeThread.IsAlive && this.XBladeThread != Thread.CurrentThread)
				{
					this.XBladeThread.Abort();
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Acts only when not all data files are open or the database is not online; otherwise it
		/// returns true and does nothing. It takes the database offline, then brings it online,
		/// with a second try for online. It returns false only when both online attempts fail. A
		/// missing database sets DatabaseWasDeleted and returns true.
		/// </summary>
		protected bool KickDatabase()
		{
			// Close all sessions so the recovery phase runs alone
			bool success = true;

			using (SqlConnection conn = SqlServerHelper.OpenConnection(operationConfig.GetConnectionInfo()))
			{
				if (!XBWrapper.AllDataFilesOpened(xbKeyName) || !SqlServerHelper.IsDatabaseOnline(conn, operationConfig.DatabaseName))
				{
					Logger.DebugFormat("SQLsafe has determined that database \"{0}\" on {1} needs to be taken offline and back online again to resume XBlade driver capture of SQL Server file opens (FileObjects).",
						operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);

					// Check for the database to actually exist - if it does not then we
					// need to stop otherwise we'll be stuck in a loop forever!
					if (SqlServerHelper.DatabaseExists(conn, operationConfig.DatabaseName))
					{
						int databaseId = GetDatabaseId(conn);
						// A mismatch with the id saved after the restore is only logged; the cycle
						// continues.
						if (databaseId != operationConfig.SqlServerDatabaseId)
							Logger.DebugFormat(
								"[!] The database id for {0} does not match the id stored for this operation (stored={1}, current={2}).  Continuing to bring database online."
								, operationConfig.DatabaseName, operationConfig.SqlServerDatabaseId, databaseId);

						// At this point, the database exists, and we can take it OFFLINE and back ONLINE again

						try
						{
							// Make sure the connection is open.
							if (conn.State != System.Data.ConnectionState.Open) conn.Open();
							// A failure to go offline is logged, and the online attempt still
							// follows.
							SetDatabaseOnline(conn, false);
							Logger.DebugFormat("Database \"{0}\" on {1} has been successfully taken OFFLINE.",
								operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);
						}
						catch (Exception e)
						{
							Logger.DebugFormat("Database \"{0}\" on {1} could not be taken OFFLINE.  {2}",
								operationConfig.DatabaseName, operationConfig.InstanceNameCanonical, e.Message);
						}
					}
					else
					{
						Logger.Debug("Database no longer exists.  It must have been deleted.");

						operationConfig.DatabaseWasDeleted = true;

						return true;
					}

					// As long as we reach here, we'll always try to bring the database online
					try
					{
						// Make sure the connection is open.
						if (conn.State != System.Data.ConnectionState.Open) conn.Open();
						SetDatabaseOnline(conn, true);
						Logger.InfoFormat("Database \"{0}\" on {1} has been successfully brought ONLINE.",
							operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);
					}
					catch (Exception e)
					{
						try
						{
							Logger.DebugFormat("First attempt to bring database \"{0}\" on {1} failed, trying again.  {2}",
								operationConfig.DatabaseName, operationConfig.InstanceNameCanonical, e.Message);

							// Make sure the connection is open.
							if (conn.State != System.Data.ConnectionState.Open) conn.Open();

							SetDatabaseOnline(conn, true);
							Logger.InfoFormat("Database \"{0}\" on {1} has been successfully brought ONLINE.",
								operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);
						}
						catch (Exception ex)
						{
							Logger.ErrorFormat("Final attempt to bring database \"{0}\" on {1} failed.  {2}",
								operationConfig.DatabaseName, operationConfig.InstanceNameCanonical, ex.Message);

							success = false;
						}
					}
				}
			}

			return success;
		}

		#endregion

		#region Exception Handling

		/// <summary>
		/// Runs in a fixed order: remove the entry, mark Error with CreateFailed unless already
		/// Cancelled, send end status, release stoppedEvent, and unregister when cleanup is
		/// requested. For a non-cancelled operation it then logs the error, with the SQL error code
		/// for a SqlException, and throws a new MountException, so callers past this point only
		/// continue after a cancel.
		/// </summary>
		private static void HandleXBladeStartException(MountOperation operation, Exception e, bool bCleanDriverAndRepository)
		{
			XBWrapper.Remove(operation.xbKeyName, bCleanDriverAndRepository);

			if (operation.StatusCode != OperationStatusCode.Cancelled)
			{
				operation.error = e;
				operation.operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.CreateFailed;
				operation.MarkOperationEnd(OperationStatusCode.Error);
			}

			operation.SendEndStatus();

            Logger.Debug(DebugFlag.ServiceLevel2, "SET stoppedEvent");
			operation.stoppedEvent.Set();

			if (bCleanDriverAndRepository)
			{
				OperationManager.UnregisterOperation(operation);
			}

			if (operation.StatusCode != OperationStatusCode.Cancelled)
			{
                string exceptionLog = Logger.IsEnabled(DebugFlag.ServiceLevel2) ? e.ToString() : e.Message;

                Logger.ErrorFormat("An error occured while creating Virtual Database {0}{2}.  {1}",
					operation.operationConfig.DatabaseName,
                    exceptionLog,
					e is SqlException ? string.Format(" (SQL ERROR {0})", ((SqlException)e).ErrorCode) : "");

				operation.operationConfig.MountException = new SQLsafeException(
					string.Format("An error was encountered while creating Virtual Database '{0}'.\n{1}",
					operation.operationConfig.DatabaseName, e.Message));

				throw operation.operationConfig.MountException;
			}
		}

		/// <summary>
		/// A ThreadAbortException from KillXBladeThread is not recorded, so an aborted worker does
		/// not overwrite the status with Error.
		/// </summary>
		private void HandleXBladeRuntimeException(Exception e)
		{
			if (!(e is ThreadAbortException))
			{
				this.error = e;
				operationConfig.MountStatusCode.Value = MountedDatabaseStatusCode.Unknown;
				MarkOperationEnd(OperationStatusCode.Error);

				this.SendEndStatus();

				Logger.ErrorFormat("SQLsafe could not complete {0} for database \"{1}.\"  {2}",
					XBladeOperation(), operationConfig.DatabaseName, e.Message);
			}
		}

		#endregion

		#region Database Manipulation
		
		private int GetDatabaseId(SqlConnection connection)
		{
			// Returns the id of the database name passed as an nvarchar(250) parameter to DB_ID.
			return SqlServerHelper.ExecuteScalar<int>(connection, "SELECT DB_ID(@database)", SqlServerHelper.NewParameter("@database", System.Data.SqlDbType.NVarChar, 250, operationConfig.DatabaseName));
		}

		internal bool SetDatabaseOnline(SqlConnection connection, bool online)
		{
			// Closing brackets are doubled to keep the name inside the bracket-quoted identifier:
			// "a]b" becomes [a]]b]. WITH NO_WAIT makes the ALTER fail instead of waiting for other
			// sessions.
			SqlServerHelper.ExecuteNonQuery(connection,
				string.Format("ALTER DATABASE [{0}] SET {1} WITH NO_WAIT", operationConfig.DatabaseName.Replace("]", "]]"), online ? "ONLINE" : "OFFLINE"));

			return true;
		}

		private bool SetDatabaseReadOnly(bool isreadonly)
		{
			using (SqlConnection conn = SqlServerHelper.OpenConnection(
				operationConfig.GetConnectionInfo()))
			{
				// Up to five attempts, 100 ms apart; a success returns at once.
				for (int i = 0; i < 5; i++)
				{
					try
					{
						SqlServerHelper.ExecuteNonQuery(conn, string.Format("ALTER DATABASE [{0}] SET {1}"
							, operationConfig.DatabaseName.Replace("]", "]]")
							, isreadonly ? "READ_ONLY" : "READ_WRITE"));

						return true;
					}
					catch (Exception)
					{
						Thread.Sleep(100);
					}
				}
			}

			return true;
		}
		
		internal void SetDescription(string description)
		{
			// The description changes under syncRoot and is persisted in the same lock, so the
			// saved config matches.
			lock (this.syncRoot)
			{
				this.operationConfig.Description = description;

				OperationManager.SaveOperation(this);
			}
		}

		/// <summary>
		/// Reads every matching session id from master.dbo.syslockinfo first, closing the reader,
		/// then issues one KILL per id on the same connection. A null database name is sent as
		/// DBNull.
		/// </summary>
		internal static void DisconnectUsersFromDatabase(SqlConnection dbConn, string databaseName)
		{
			#region Build a list of spids to kill

			List<int> spids = new List<int>();

			using (SqlCommand cmd = dbConn.CreateCommand())
			{
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText =
					"SELECT DISTINCT req_spid FROM master.dbo.syslockinfo WITH (NOLOCK) WHERE rsc_type = 2 AND rsc_dbid = db_id(@database) AND req_spid > 50";
				cmd.Parameters.AddWithValue("@database", (object)databaseName ?? DBNull.Value);
				cmd.CommandTimeout = FilterServer.Instance.ServiceConfig.SqlQueryTimeout;

				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read()) spids.Add(reader.GetInt32(0));
				}
			}

			#endregion

			#region Kill each spid connected to the specified database

			foreach (int spid in spids)
			{
				using (SqlCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.CommandText = string.Format("KILL {0}", spid);
					cmd.CommandTimeout = FilterServer.Instance.ServiceConfig.SqlQueryTimeout;
					cmd.ExecuteNonQuery();
				}
			}

			#endregion
		}
		#endregion

		#region Status Reporting

		/// <summary>
		/// Reports progress only after the start status was sent and while Processing; each report
		/// also clears onLifeSupport, so the next remount starts without a wait.
		/// </summary>
		public virtual void SendProgressStatus(int progressInterval)
		{
			lock (this.operationConfig.StatusCode.SyncRoot)
			{
				if (operationConfig.SentStartStatus)
				{
					if (operationConfig.StatusCode.Value == OperationStatusCode.Processing)
					{
						Guid operationGuid = OperationGuid;

						// We're good!
						this.onLifeSupport = false;

						ProgressOperationStatus status = new ProgressOperationStatus(progressInterval);

						status.StatusCode = OperationStatusCode.Processing;
						status.OperationGuid = operationGuid;
						ReceiveStatus(status, true);
					}
				}
			}
		}

		public virtual string ShutDownFilterServiceMessage
		{
			get
			{
				// On a cluster, the message names the current node as the one where the service
				// must start again.
				if (Helpers.ClusterHelper.IsCluster(Environment.MachineName))
				{
					return string.Format(SHUT_DOWN_FILTER_SERVICE_ON_CLUSTER_NODE_MESSAGE, Environment.MachineName);
				}

				return SHUT_DOWN_FILTER_SERVICE_ON_MACHINE_MESSAGE;
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Attached only while RESTORE commands run in CreateMount.
		/// </summary>
		private void OperationOutput(object sender, SqlInfoMessageEventArgs e)
		{
			Logger.Debug(e.Message);
		}

		#endregion

		#region Dispose code

		/// <summary>
		/// Public implementation of Dispose pattern callable by consumers.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected implementation of Dispose pattern.
		/// </summary>
		/// <param name="disposing"></param>
		private void Dispose(bool disposing)
		{
			// The disposed flag is set first, so a second Dispose does nothing; exceptions during
			// teardown are swallowed.
			if (!this.disposed)
			{
				this.disposed = true;

				try
				{
					if (disposing)
					{
						KillXBladeThread();

						// Only clean the driver and repository when the operation has an
						//   error status (FAILED or CANCELLED).
						if (this.xbKeyName != null)
						{
							// Driver and repository are cleaned only when the status is Error or
							// Cancelled.
							XBWrapper.Remove(this.xbKeyName, StatusCode == OperationStatusCode.Error || StatusCode == OperationStatusCode.Cancelled);
						}
					}
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Throws an exception if the this object has been disposed
		/// </summary>
		private void AssertNotDisposed()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
		}

		#endregion

		#region Status reporting

		/// <summary>
		/// Keeps the first StartTime across remounts and always sets Processing.
		/// </summary>
		protected void MarkOperationStart()
		{
			lock (operationConfig.StatusCode.SyncRoot)
			{
				if (operationConfig.StartTime == DateTime.MinValue)
				{
					operationConfig.StartTime = DateTime.Now;
				}

				operationConfig.StatusCode.SyncValue = OperationStatusCode.Processing;
			}
		}

		/// <summary>
		/// The first call wins. Example: once the worker has marked Success, a later
		/// MarkOperationEnd(Cancelled) from Cancel leaves the status at Success.
		/// </summary>
		protected void MarkOperationEnd(OperationStatusCode statusCode)
		{
			lock (operationConfig.StatusCode.SyncRoot)
			{
				if (endTime == DateTime.MinValue)
				{
					endTime = DateTime.Now;

					operationConfig.StatusCode.Value = statusCode;
				}
			}
		}

		/// <summary>
		/// Only when SendStatus is set: sends one start record, remembers whether it was delivered,
		/// then calls SendEndStatus, which while Processing emits only the restore record.
		/// Exceptions are logged and not rethrown.
		/// </summary>
		protected void SendStartStatus(EngineOperationConfig engineConfig)
		{
			try
			{
				if (engineConfig.OperationConfig.SendStatus)
				{
					List<OperationStatus> allstatus = new List<OperationStatus>(1);

					StartOperationStatus status = (StartOperationStatus)OperationStatusFactory.Create(OperationStatusType.Start, engineConfig);
					status.OperationGuid = OperationGuid;
					status.OperationType = operationConfig.GetOperationType();
					status.StartTime = operationConfig.StartTime.ToUniversalTime();

					allstatus.Add(status);

					operationConfig.SentStartStatus = ReceiveStatus(allstatus, true);

					if (!operationConfig.SentStartStatus)
					{
						Logger.DebugFormat("ReceiveStatus failed to send Start status.");
					}

					SendEndStatus();
				}
			}
			catch (Exception e)
			{
				Logger.DebugFormat("[!] Could not send Start status. {0}", e.Message);
			}
		}

		/// <summary>
		/// Builds one EndOperationStatus and reports it twice. The mount record goes out only after
		/// the start status was sent and once the status is no longer Processing. The object is
		/// then rewritten as the restore record under RestoreOperationGuid, with Processing
		/// reported as Success. A Cancelled restore record is sent even if no start status went
		/// out. The result text becomes output.
		/// </summary>
		protected virtual void SendEndStatus()
		{
			EndOperationStatus endStatus = new EndOperationStatus();

			endStatus.BackupType = BackupType.Full;
			endStatus.DatabaseName = operationConfig.DatabaseName;
			endStatus.InstanceName = operationConfig.InstanceNameCanonical;
			endStatus.PolicyGuid = operationConfig.PolicyGuid;
			endStatus.ServerName = SqlServerHelper.GetHostName(operationConfig.InstanceNameCanonical);
			endStatus.StatusCode = operationConfig.StatusCode.SyncValue;
			endStatus.UtcOffset = TimeHelper.GetUtcOffsetHours();

			string vdbStatusText;

			switch (endStatus.StatusCode)
			{
				case OperationStatusCode.Processing:
					vdbStatusText = "RUNNING";
					break;
				case OperationStatusCode.Success:
				case OperationStatusCode.SuccessWithWarning:
					vdbStatusText = "SUCCEEDED";
					break;
				case OperationStatusCode.Error:
					vdbStatusText = "FAILED";
					break;
				case OperationStatusCode.Cancelled:
					vdbStatusText = "CANCELLED";
					break;
				case OperationStatusCode.Halted:
					vdbStatusText = "HALTED";
					break;
				default:
					vdbStatusText = endStatus.StatusCode.ToString();
					break;
			}

			Logger.DebugFormat("Mount {0} for database \"{1}\" on {2}.", vdbStatusText, operationConfig.DatabaseName, operationConfig.InstanceNameCanonical);

			// The end status of the mount is only reported once the Start message 
			//   was sent and the operation is no longer running.
			if (operationConfig.SentStartStatus && endStatus.StatusCode != OperationStatusCode.Processing)
			{
				endStatus.OperationGuid = operationConfig.OperationGuid;
				endStatus.OperationType = OperationType.InstantRestore;
				// Uses the recorded end time when the operation has ended, otherwise the current
				// time.
				endStatus.EndTime = endTime > DateTime.MinValue ? endTime.ToUniversalTime() : DateTime.UtcNow;

				switch (endStatus.StatusCode)
				{
					case OperationStatusCode.Error:
						endStatus.ResultText = "An error occured mounting the DB";
						break;
					case OperationStatusCode.Cancelled:
						endStatus.ResultText = "mount of the database was canceled";
						break;
				}

				this.ReceiveStatus(endStatus, operationConfig.SentStartStatus);
			}

			endStatus.MailTo.AddRange(operationConfig.MailTo);

			// Time to send the restore stats as well
			endStatus.OperationGuid = operationConfig.RestoreOperationGuid;
			endStatus.OperationType = OperationType.Restore;
			endStatus.EndTime = operationConfig.RestoreOperationEndTime.ToUniversalTime();

            endStatus.ResultText = GetVirtualDatabaseMountResultText();

			if (endStatus.StatusCode == OperationStatusCode.Processing)
			{
				endStatus.StatusCode = OperationStatusCode.Success;
			}

            // Restore status updates have to be overridden by the cancel message
			this.ReceiveStatus(endStatus, operationConfig.SentStartStatus || endStatus.StatusCode == OperationStatusCode.Cancelled);
			
			// This is for virtual database output window
			this.output = endStatus.ResultText;
		}

        /// <summary>
        /// For Processing or Success, the recovery time is RestoreOperationEndTime minus
        /// RestoreOperationStartTime, floored at 0.001 s; equal times print "0.001". The INSTANT
        /// RESTORE line is added only once endTime is set, then info and warning messages follow.
        /// Any status outside the listed cases, such as None, throws InvalidOperationException.
        /// </summary>
        protected virtual string GetVirtualDatabaseMountResultText()
        {
			string resultText;

			using (StringWriter sw = new StringWriter())
			{
                switch (operationConfig.StatusCode.Value)
                {
				    case OperationStatusCode.Processing:
				    case OperationStatusCode.Success:
				    case OperationStatusCode.SuccessWithWarning:
                    { // Block declaration to eliminate a compiler warning

                        if (endTime > DateTime.MinValue)
                        {
                            double recoverySec =
                                Math.Max((operationConfig.RestoreOperationEndTime.ToUniversalTime() -
                                          operationConfig.RestoreOperationStartTime.ToUniversalTime()).TotalSeconds, 0.001);
                            sw.WriteLine("Recovery completed for database '{0}' in {1:0.000} seconds.",
                                         operationConfig.DatabaseName, recoverySec);
                            sw.WriteLine("INSTANT RESTORE successfully processed in {0:0.000} seconds.", recoverySec);
                        }
                        else
                        {
                            sw.WriteLine(
                                "Recovery completed for database '{0}' in {1:0.000} seconds.  Database is ONLINE and ready for use.",
                                operationConfig.DatabaseName,
                                Math.Max((operationConfig.RestoreOperationEndTime.ToUniversalTime() -
                                          operationConfig.RestoreOperationStartTime.ToUniversalTime()).TotalSeconds, 0.001));
                        }

                        if (operationConfig.RestoreInfoMessages.Count > 0)
                        {
                            sw.WriteLine();

                            foreach (string message in operationConfig.RestoreInfoMessages)
                            {
                                sw.WriteLine(message);
                            }
                        }

                        if (operationConfig.RestoreWarningMessages.Count > 0)
                        {
                            sw.WriteLine();

                            foreach (string warning in operationConfig.RestoreWarningMessages)
                            {
                                sw.WriteLine("Warning: {0}", warning);
                            }
                        }

                        break;
                    }
				    case OperationStatusCode.Error:
					    sw.WriteLine("An error was encountered while performing InstantRestore of database '{0}'.", operationConfig.DatabaseName);

					    if (this.error != null)
					    {
						    sw.WriteLine();
						    sw.WriteLine(this.error.Message);
					    }
					    
					    break;
				    case OperationStatusCode.Cancelled:

					    if(operationConfig.DatabaseWasDeleted)
						    sw.WriteLine("Operation has been cancelled because the database was deleted.");
					    else
						    sw.WriteLine("Operation cancelled by user.");
                        break;
				    case OperationStatusCode.Halted:

					    // A halt caused by stopping or shutdown shows the shutdown message; any
					    // other halt shows the text for the stored XBResult.
					    if(FilterServer.Instance.Stopping || this.shutdown)
						    sw.WriteLine(this.ShutDownFilterServiceMessage);
					    else
						    sw.WriteLine("Operation has been halted because {0}.  Please check your Windows Application Event log for more information.", XBWrapper.GetXBladeResultText(operationConfig.XBResult.Value));
						break;

				    default:
					    throw new InvalidOperationException(string.Format("BUG: Result text is not available for {0} status.", operationConfig.StatusCode.Value));
                }
                
                resultText = sw.ToString();
			}

			return resultText;
        }

		protected bool ReceiveStatus(OperationStatus status, bool tryToConnect)
		{
			return true;
		}

        protected bool ReceiveStatus(IList<OperationStatus> status, bool tryToConnect)
		{
            return true;
		}

		#endregion Status reporting

		/// <summary>
		/// Checks the license unless omitLicense is set, validates the config, and collects
		/// instance and database warnings into messages. It then opens the backup archives,
		/// impersonating when a Windows user name is given, and validates again. An empty
		/// OperationGuid is replaced with a new one.
		/// </summary>
		private static void ValidateOperation(EngineOperationConfig engineConfig, InstantRestoreOperationConfig restoreConfig, IList<string> messages, bool omitLicense)
		{
            // License checks
            if (!omitLicense && Melretro.SQLSafe.Licensing.LicenseInfo.IsExpired)
                throw new Exception("The product license has expired. No new virtual databases can be created!");

			// Wrap the essentials of restoreConfig and engineConfig to save 
			SQLsafeOperationFascade opFascade = new SQLsafeOperationFascade(engineConfig);

			// Validate the databaseName and instanceName and more
			Service.Backup.Operations.OperationHelper.ValidateInstantRestoreOperationConfig(opFascade, engineConfig, restoreConfig);

			Service.Backup.ADO.InstanceDatabaseValidation.Validate(engineConfig, restoreConfig, messages);

			WindowsImpersonationContext ntidentity = null;

			try
			{
				if (!string.IsNullOrEmpty(restoreConfig.WindowsUsername))
				{
					ntidentity = AuthenticationHelper.ImpersonateRemoteUser(restoreConfig.WindowsUsername, restoreConfig.WindowsPassword);
				}

				opFascade.BackupArchives = Service.Backup.File.BackupArchiveFile.OpenBackupArchivesForInstantRestore(opFascade);
			}
			finally
			{
				AuthenticationHelper.UndoImpersonation(ref ntidentity);
			}

			// Re-validate because inputs may have changed after BackupFile access
			Service.Backup.Operations.OperationHelper.ValidateInstantRestoreOperationConfig(opFascade, engineConfig, restoreConfig);

			Guid operationGuid = engineConfig.OperationGuid;
			if (operationGuid.Equals(Guid.Empty))
			{
				engineConfig.OperationGuid = Guid.NewGuid();
			}
		}

		#region SQLsafe Operation Fascade

		/// <summary>
		/// Adapts the engine config and opened archives to IOperation for the validation helpers.
		/// Members the validation does not need throw NotSupportedException or return fixed values.
		/// </summary>
		private sealed class SQLsafeOperationFascade : Service.Backup.Operations.IOperation
		{
			private readonly EngineOperationConfig engineConfig;

			private Service.Backup.File.BackupArchiveFile[] backupArchives;

			private int writeBlockSize;

			public SQLsafeOperationFascade(EngineOperationConfig engineConfig)
			{
				this.engineConfig = engineConfig;
			}

			int Service.Backup.Operations.IOperation.BackupCacheSize
			{
				get { throw new NotSupportedException(); }
			}

			int Service.Backup.Operations.IOperation.BackupSetProcessorArchitecture
			{
				// Takes the architecture from the first archive that has a backup set header, or
				// -1 when no archive has one or none are open.
				get
				{
					if (backupArchives != null)
					{
						foreach (Service.Backup.File.BackupArchiveFile backupArchive in backupArchives)
						{
							if (backupArchive.BackupSetHeader != null)
							{
								return backupArchive.BackupSetHeader.ProcessorArchitecture;
							}
						}
					}

					return -1;
				}
			}
			
			int Service.Backup.Operations.IOperation.WriteBlockSize
			{
				get { return writeBlockSize; }
				set { writeBlockSize = value; }
			}
			
			public Service.Backup.File.BackupArchiveFile[] BackupArchives
			{
				get { return backupArchives; }
				set { backupArchives = value; }
			}
			
			EngineOperationConfig Service.Backup.Operations.IOperation.Config
			{
				get { return engineConfig; }
			}
			
			bool Service.Backup.Operations.IOperation.EngineError
			{
				get { return false; }
			}

			void Service.Backup.Operations.IOperation.AddToTransferKBCounters(int compressed, int uncompressed)
			{
				throw new NotSupportedException();
			}

			bool Service.Backup.Operations.IOperation.IsFilenameFlagSet(string flag)
			{
				return false;
			}

			bool Service.Backup.Operations.IOperation.IsEngineStopped(int engine)
			{
				throw new NotSupportedException();
			}

			Exception Service.Backup.Operations.IOperation.GetEngineException(int engine)
			{
				return null;
			}
		}
		#endregion
	}
}
