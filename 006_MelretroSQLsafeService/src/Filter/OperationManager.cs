using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;

using Melretro.SQLsafe.Service.Filter.Helpers;
using Melretro.SQLsafe.Service.Filter.Jobs;
using Melretro.SQLsafe.Service.Filter.XBlade;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Main.Enums;
using MObj = Melretro.SQLsafe.Shared.MarshalObjects;
using ManualResetEventSlim = Melretro.SQLsafe.Shared.ManualResetEventSlim;
using Melretro.SQLsafe.Shared.Agent;

using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Bind.SASControlUtility;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Service.Filter;


#pragma warning disable 1591    // Field could not be documented

namespace Melretro.SQLsafe.Service.Filter
  {
  /// <summary>
  /// Provides an mechanism for registering and unregistering operations, in addition
  /// to providing access to the master list of operations.  The <b>OperationManager</b>
  /// class also handles loading and unloading of operation metadata.
  /// </summary>
  /// <remarks>
  /// The <b>OperationManager</b> is a static class.
  /// </remarks>
  static internal class OperationManager
    {
    /// <summary>
    /// Initializes the OperationManager (run once during startup)
    /// </summary>
    /// <param name="metadataBaseLocation">Path to the metadata file location</param>
    /// <remarks>
    /// This function is called from FilterServer.ServiceStart()
    /// </remarks>
    static internal void Initialize(string metadataBaseLocation)
      {
      OperationManager.metadataBaseLocation = metadataBaseLocation;

      // If the specified path doesn't exist, create it
      if (!Directory.Exists(metadataBaseLocation))
        Directory.CreateDirectory(metadataBaseLocation);

      // A second Initialize signals and joins the previous worker before resetting the event;
      // resetting first would leave the old thread running forever.
      if (progressStatusThread != null)
        {
        updateStatusWorkerEvent.Set();
        progressStatusThread.Join();
        }

      // halted is not cleared here, so after HaltOperations a restarted worker exits on its first
      // loop check.
      updateStatusWorkerEvent.Reset();

      progressStatusThread = ThreadSpawner.StartBackground("StatusSender", UpdateStatusWorker);
      }

    /// <summary>
    /// Registers the specified operation with the OperationManager.
    /// </summary>
    /// <param name="operation">An operation.</param>
    static internal void RegisterOperation(IRestartableOperation operation)
      {
      IRestartableOperation existingOperation;
      DatabaseCookie cookie;

      // Must lock access to multiple objects in this order, else deadlock is possible:
      //
      //    syncRoot
      //       theOperation.SyncRoot

      lock (syncRoot)
        {
        // Checked under syncRoot, the same lock HaltOperations takes to set halted, so no
        // registration can slip in after the operation list is snapshotted for shutdown.
        if (halted)
          throw new InvalidOperationException("Service is shutting down and cannot accept new operations at this time.");

        cookie = operation.GetCookie();

        // Determine the specified SQL Server instance requires case-sensitivity
        lock (serverCaseSensitivity.SyncRoot)
          {
          // First registration for an instance wins; a later operation reporting a different case
          // sensitivity for the same instance does not overwrite it. Keys compare
          // case-insensitively.
          if (!serverCaseSensitivity.Value.ContainsKey(cookie.InstanceName))
            serverCaseSensitivity.Value[cookie.InstanceName] = cookie.CaseSensitive;
          }

        if (operations.TryGetValue(cookie, out existingOperation))
          {
          // Preempt other operation

          operation.AssertPreemption();

          Logger.InfoFormat("{0} operation for database \"{1}\" on {2} is already under way.  That operation will now be cancelled.", existingOperation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);

          // CancelOperation re-enters syncRoot (already held here, monitors are reentrant) and its
          // UnregisterOperation removes the old entry, so the Add below cannot throw for a
          // duplicate key.
          CancelOperation(existingOperation);
          }

        Logger.DebugFormat("{0} operation for database \"{1}\" on {2} has been registered.", operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);

        operations.Add(cookie, operation);
        }
      }


    static internal bool HasOperation(DatabaseCookie cookie)
      {
      bool bHasOperation;

      lock (syncRoot)
        bHasOperation = operations.ContainsKey(cookie);

      return bHasOperation;
      }


    static internal IRestartableOperation GetOperation(Guid operationGuid)
    {
      IRestartableOperation result;
      lock (syncRoot)
      {
          result =
              ListHelper.Find(operations.Values, (IRestartableOperation operation) => operation.IsMatch(operationGuid));
      }

        return result;
    }


    static internal IRestartableOperation GetOperation(string sqlServerName, string databaseName)
    {
        IRestartableOperation result;

        lock (syncRoot)
        {
            result = ListHelper.Find(operations.Values, 
                    (IRestartableOperation operation) => {
                        var cookie = operation.GetCookie();

                        return
                            String.Compare(cookie.InstanceName, sqlServerName, (!cookie.CaseSensitive))
                            == 0
                            &&
                            String.Compare(cookie.DatabaseName, databaseName, (!cookie.CaseSensitive))
                            == 0;
                    });
        }

        return result;
    }


    static internal void GetOperationStatus(Guid operationGuid, out string output, out OperationStatusCode statusCode)
    {
      bool bHasOperation;

      output = string.Empty;
      statusCode = OperationStatusCode.None;

      // First, check in-progress operations
      bHasOperation = false;

      lock (syncRoot)
      {
          // Searches in-progress operations under syncRoot first; completed operations are checked
          // under a separate lock, so an operation unregistered between the two checks is still
          // found among the cached completions.
          IRestartableOperation operation = ListHelper.Find(operations.Values, (IRestartableOperation op) => {
              return op.IsMatch(operationGuid);
          });

          bHasOperation = operation != null;

          if (bHasOperation)
          {
              output = operation.OutputText;
              statusCode = operation.StatusCode;
          }
      }

      // Otherwise, check completed operations
      if (!bHasOperation)
          lock (completedOperationStatusLock)
          {
              var cookie = ListHelper.Find<CompletionCookie>(completedOperationStatus.Values, 
                        cs => cs.OperationGuid.Equals(operationGuid));

              bHasOperation = cookie != null;
              if (bHasOperation)
              {
                  output = cookie.Output;
                  statusCode = cookie.StatusCode;
              }
          }

      // Finally, scream! Operation does not exist.
      if (!bHasOperation)
        Logger.DebugFormat("Failed to get operation status for the operation {0}", operationGuid.ToString());
      }


      /// <summary>
      /// Provides easy access to a copy of the list of operations.
      /// </summary>
      /// <returns>A copy of the list of operations.</returns>
    static internal List<IRestartableOperation> GetOperations()
      {
      List<IRestartableOperation> list;

      lock (syncRoot)
        list = new List<IRestartableOperation>(operations.Values);

      return list;
      }


    static internal List<CompletionCookie> GetCompletionCookies()
      {
      List<CompletionCookie> cookies;

      lock (completedOperationStatusLock)
        cookies = new List<CompletionCookie>(completedOperationStatus.Values);

      return cookies;
      }

    static internal void RemoveCompletionCookie(DatabaseCookie cookie)
      {
      lock (completedOperationStatusLock)
        completedOperationStatus.Remove(cookie);
      }


    static internal bool IsServerCaseSensitive(string sqlServerName)
      {
      bool serverIsCaseSensitive;

      lock (serverCaseSensitivity.SyncRoot)
        {
        if (serverCaseSensitivity.Value.TryGetValue(sqlServerName, out serverIsCaseSensitive))
          return serverIsCaseSensitive;
        }

      return false;
      }


    static internal void SaveOperation(IRestartableOperation operation)
      {
      string filename, directory, buffer;
      byte[] data;
      FileStream fs;
      DatabaseCookie cookie;


      lock (syncRoot)
        {
        // The metadata path depends on alternateMetadataBaseLocation, which is otherwise only read
        // under syncRoot, so the path is computed inside the lock.
        filename = GetMetadataFilename(operation);

        directory = Path.GetDirectoryName(filename);

        // As of v6.4.0, the underyling metadata location is per SQL
        // Instance. Create the directory if it doesn't exist already.
        if (!Directory.Exists(directory))
          Directory.CreateDirectory(directory);

        fs = File.OpenWrite(filename);

        try
          {
          data = operation.Save();
          fs.Write(data, 0, data.Length);
          // File.OpenWrite does not truncate; SetLength trims leftover bytes when the new payload
          // is shorter than the previous file, e.g. 300 bytes written over a 500-byte file would
          // otherwise leave 200 stale bytes.
          fs.SetLength(data.Length);

          cookie = operation.GetCookie();
          Logger.DebugFormat("Successfully saved metadata file for database \"{0}\" on {1} to \"{2}.\"",
              cookie.DatabaseName, cookie.InstanceName, filename);
          }
        finally
          {
          fs.Close();
          }
        }
      }


    static internal void LoadOperations<T>() where T : IRestartableOperation, new()
      {
      lock (syncRoot)
        {
        // Load from the filter service's, default metadata base location

        LoadOperations<T>(metadataBaseLocation);

        // Load from each intance that registered an alternative location

        foreach (var regEntry in RegistrySettings.FilterService.EnumMetadataLocations())
          {
          if (String.IsNullOrEmpty(regEntry.Key))
            continue;

          // An instance whose alternate location cannot be created is skipped entirely, so its
          // metadata is not loaded from anywhere this pass.
          if (!SetMetadataBaseLocation(regEntry.Key, regEntry.Value))
            continue;

          LoadOperations<T>(regEntry.Value);
          }
        }
      }

    static internal void LoadOperations<T>(string metadataBaseLocation) where T : IRestartableOperation, new()
      {
      string operationTypeName;
      T op;
      DatabaseCookie cookie;

      lock (syncRoot)
        {
        // Null means the service default; the parameter shadows the static field, hence the
        // qualified name.
        if (metadataBaseLocation == null)
          metadataBaseLocation = OperationManager.metadataBaseLocation;

        operationTypeName = new T().RestartableOperationType.ToString();

        Logger.DebugFormat("Loading {0} operation metadata for restart from \"{1}\".",
            operationTypeName, metadataBaseLocation);

        if (!Directory.Exists(metadataBaseLocation))
          {
          Logger.DebugFormat("Could not locate the metadata file location, \"{0}\".", metadataBaseLocation);
          return;
          }

        // GetFiles recurses into subdirectories, which is required because the default layout
        // appends a per-instance folder beneath the base path.
        foreach (FileSystemEnumerator.FileSystemItem item in GetFiles(metadataBaseLocation, string.Concat("*.", operationTypeName)))
          {
          op = new T();
          try
            {
            op.Load(item.FullName);

            cookie = op.GetCookie();
            // An operation whose cookie is already registered is skipped, so loading the same
            // location twice (default plus an alternate) does not start it twice. A null cookie is
            // started but never added to operations.
            if (cookie != null && operations.ContainsKey(cookie))
              {
              Logger.InfoFormat("{0} operation already loaded from metadata file {1}.", operationTypeName, item.FullName);
              continue;
              }

            try
              {
              // Start runs before Add; if Start throws, the operation is logged and not
              // registered, and its metadata file is left in place.
              op.Start();

              Logger.InfoFormat("Restarted {0} operation from metadata file {1}.", operationTypeName, item.FullName);

              if (cookie != null)
                operations.Add(cookie, op);
              }
            catch (Exception x)
              {
              Logger.ErrorFormat("Error restarting operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}",
                  item.FullName, x.Message);
              }

            }
          catch (Exception x)
            {
            Logger.ErrorFormat("Error loading operation from metadata file \"{0}\".  Diagnostic information follows:\n{1}",
                item.FullName, x.Message);
            }

          }
          // END: foreach filename in Directory.GetFiles(metadataBaseLocation, "*." + RestartableOperationType)

        Logger.DebugFormat("Load of {0} operation metadata complete.", operationTypeName);
        
        }
      }


    /// <summary>
    /// Unloads all operations associated with the given SQL Server instance name
    /// </summary>
    /// <param name="instanceName">The SQL Server instance name for which to unload operations.</param>
    /// <remarks>
    /// This function is called from FilterServer.ExistingInstance_StopMonitoring
    /// </remarks>
    static internal void UnloadOperations(string instanceName)
      {
      List<DatabaseCookie> cookies;
      IRestartableOperation op;
      bool abort;

      lock (syncRoot)
        {
        // The keys are copied to a list first; Shutdown may call back into this class, and
        // enumerating operations.Keys directly would fail if the dictionary changed.
        cookies = new List<DatabaseCookie>(ListHelper.Filter2(operations.Keys, (DatabaseCookie c) => c.InstanceName.Equals(instanceName, StringComparison.CurrentCultureIgnoreCase)));

        Logger.InfoFormat("Shutting down {0} operations for SQL Server {1}.", cookies.Count, instanceName);

        foreach (DatabaseCookie cookie in cookies)
          {
          op = operations[cookie];

          try
            {
            // Instance unload always aborts, unlike HaltOperations, which aborts only on a cluster
            // node.
            abort = true;

            op.Shutdown(abort);

            }
          catch (Exception x)
            {
            Logger.ErrorFormat("Error shutting down operation for database \"{0}\".  Diagnostic information follows:\n{1}",
                cookie.DatabaseName, x.Message);
            }
          }

        Logger.DebugFormat("Shutdown of operations for {0} complete.", instanceName);
        }
      }


    // This internal iterator enumerates files anywhere under basePath matching the given searchPattern.
    static private IEnumerable<FileSystemEnumerator.FileSystemItem> GetFiles(string basePath, string searchPattern)
      {
      // Subdirectories are yielded before files of the current directory, so deeper metadata is
      // loaded first.
      foreach (string subdir in FileSystemEnumerator.GetDirectoryNames(Path.Combine(basePath, "*")))
        foreach (var item in GetFiles(Path.Combine(basePath, subdir), searchPattern))
          {
          yield return item;
          }

      foreach (var item in FileSystemEnumerator.GetFiles(Path.Combine(basePath, searchPattern)))
        {
        yield return item;
        }
      }


    internal static string GetMetadataBaseLocation(string instanceName)
    {
      // Order of preference: the instance's registered path, then the default; the trailing ??
      // also covers a null stored for an instance.
      return ((instanceName != null && alternateMetadataBaseLocation.ContainsKey(instanceName)) ?
                alternateMetadataBaseLocation[instanceName] :   // SQL Instance Specific Path
                metadataBaseLocation)                           // Filter Service Default Path
                ?? metadataBaseLocation;                        // Filter Service path - as a last resort
    }


    internal static bool SetMetadataBaseLocation(string instanceName, string path)
      {
      ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");

      if (String.IsNullOrEmpty(path))
        {
        alternateMetadataBaseLocation.Remove(instanceName);

        Logger.InfoFormat(
              "Unregistered metadata file location for SQL Server {0}.  Metadata will be stored in \"{1}\".",
              instanceName, metadataBaseLocation);


        return true;
        }

      try
        {
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);

        alternateMetadataBaseLocation[instanceName] = path;

        Logger.InfoFormat(
              "Registered metadata file location for SQL Server {0}.  Metadata will be stored in \"{1}\".",
              instanceName, path);


        return true;
        }
      catch (Exception x)
        {
        Logger.DebugFormat("Could not register metadata file location \"{1}\" for SQL Server {0}.  {2}",
              instanceName, path, x.Message);

        return false;
        }

      }


    static internal void CancelOperation(IRestartableOperation operation)
      {
      DatabaseCookie cookie;

      lock (syncRoot)
        {
        try
          {
          cookie = operation.GetCookie();
          Logger.DebugFormat("Attempting to cancel operation for database \"{0}\" on {1}.", cookie.DatabaseName, cookie.InstanceName);

          operation.Cancel();
          }
        finally
          {
          UnregisterOperation(operation);
          }
        }

      }

    static internal void UnregisterOperation(IRestartableOperation operation)
      {
      IRestartableOperation existingOperation = null;

      DatabaseCookie cookie = operation.GetCookie();

      // Queries may be holding onto a double reference to the object if they
      // locked the object first, and then locked the syncRoot.  We need to
      // unlock that object, so we put our request for a lock
      // on syncRoot into a loop that exits if we fail to get the lock,
      // but the object does not exist.

      while (!Monitor.TryEnter(syncRoot, 5000))
        if (!operations.TryGetValue(cookie, out existingOperation))
          return;

      // Removal happens before the completion cookie is cached, so a status query taken under
      // syncRoot sees the operation in exactly one place, never both.
      operations.Remove(cookie);

      // Cache the final status of this operation
      lock (completedOperationStatusLock)
          completedOperationStatus[cookie] = operation.GetCompletionCookie();


      string md = GetMetadataFilename(operation);

      try
        {

        // Only delete the metadata file if the backup job succeeded
        if (operation.StatusCode != OperationStatusCode.Error)
          {
          // Falls back to the ".completed" name when the plain metadata file is gone; only one of
          // the two is deleted per call.
          if (!File.Exists(md))
            md = md + ".completed";

          if (File.Exists(md))
            {
              File.Delete(md);
              
              Logger.DebugFormat("Deleted metadata file \"{0}\".", md);
            }
          }

        Logger.DebugFormat("Successfully unregistered {0} operation for database \"{1}\" on {2}.",
            operation.RestartableOperationType, cookie.DatabaseName, cookie.InstanceName);
        }
      catch (Exception x)
        {
        Logger.ErrorFormat("An error occurred while attempting to delete the metadata file \"{0}\".  {1}",
            md, x.Message);
        }
      finally
        {
        operation.Dispose();

        // Must pair with the successful Monitor.TryEnter above; the early return in the wait loop
        // never reaches this block, so no unmatched Exit occurs on that path.
        Monitor.Exit(syncRoot);

        // Runs after syncRoot is released so that finalizers run by the forced collection cannot
        // contend for syncRoot while it is held.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        }

      }


    static internal void HaltOperations()
      {
      List<IRestartableOperation> ops=new List<IRestartableOperation>();

      // halt signals us to stop monitoring lastUpdate
      lock (syncRoot)
      {
          // Setting halted and the event under syncRoot makes the status worker leave its wait at
          // once and stops RegisterOperation from accepting work.
          halted = true;
          updateStatusWorkerEvent.Set();

          // Get the list of active backups
          ops.AddRange(operations.Values);
      }

      // Abort all active backups
      foreach (IRestartableOperation op in ops)
        {
        try
          {
          // On a cluster node operations are aborted so another node can take over; otherwise they
          // are shut down without abort.
          bool abort = ClusterHelper.IsCluster(Environment.MachineName);

          op.Shutdown(abort);
          }
        catch (Exception x)
          {
          DatabaseCookie cookie = op.GetCookie();
          Logger.ErrorFormat("An error occurred while shutting down the operation for database \"{0}\" on {1}.  {2}",
                cookie.DatabaseName, cookie.InstanceName, x.Message);
          }
        }

      XBHelper.Shutdown();

      // Waits at most 4 x 5 seconds for callers counted by BeginQuery/EndQuery, then proceeds even
      // if some are still active.
      for (int waitCount = 4; watcherCount > 0 && waitCount > 0; waitCount--)
          {
          Logger.DebugFormat("OperationManager: Waiting for {0} callers to complete...", watcherCount);
          Thread.Sleep(TimeSpan.FromSeconds(5));
          }
      }

    /// <summary>
    /// Get the name of the metadata file for the given restartable operation.
    /// </summary>
    /// <param name="operation"></param>
    /// <returns></returns>
    static internal string GetMetadataFilename(IRestartableOperation operation)
      {
      DatabaseCookie cookie = operation.GetCookie();

      // Do not allow invalid xBlade characters in the instance name
      // (e.g., WON(aBlade) -> WON(BlADE) ).
      string instanceName = FilenameMacro.ReplaceInvalidCharacters(cookie.InstanceName);
      string databaseName = FilenameMacro.ReplaceInvalidCharacters(cookie.GetUniqueName());

      // Determine the Metadata basepath for a given instance
      string OpMetadataBaseLocation = GetMetadataBaseLocation(cookie.InstanceName);

      // If we're not using an alternate metadata location, then append the instance name to the metadata path
      if (!alternateMetadataBaseLocation.ContainsKey(cookie.InstanceName))
        OpMetadataBaseLocation = Path.Combine(OpMetadataBaseLocation, instanceName);

      string metadata_file = string.Format("{0}_{1}.{2}",
                   Path.Combine(OpMetadataBaseLocation, databaseName),
                   operation.OperationGuid,
                   operation.RestartableOperationType.ToString());

      // Per PBS-3483, ensure metadata file names don't exceed Windows limits of 260 chars
      if (metadata_file.Length >= 260)
        {
        int over = metadata_file.Length - 260 + 1;
        databaseName = (over < databaseName.Length) ?
            databaseName.Substring(0, databaseName.Length - over) :
            databaseName.Substring(0, 0);
        metadata_file = string.Format("{0}_{1}.{2}",
                     Path.Combine(OpMetadataBaseLocation, databaseName),
                     operation.OperationGuid,
                     operation.RestartableOperationType.ToString());
        }

      return metadata_file;
      }

    #region xBlade Data Query Helpers

    static internal void BeginQuery()
      {
      // The lock is used together with Interlocked; HaltOperations reads the count without a lock,
      // so it is only a best-effort wait.
      lock (watcherCount.SyncRoot)
        Interlocked.Increment(ref watcherCount.Value);
      }

    static internal void EndQuery()
      {
      lock (watcherCount.SyncRoot)
        Interlocked.Decrement(ref watcherCount.Value);
      }

    #endregion

    #region Progress Status Code

    private static void UpdateStatusWorker()
      {
      Logger.DebugFormat("Started status update worker thread.");

      while (!halted)
        {
        // The interval is read each pass, so a configuration change takes effect on the next
        // cycle; a zero or negative value makes the wait return immediately or throw.
        int intervalSec = FilterServer.Instance.ServiceConfig.ProgressStatusInterval;

        try
          {
          List<IRestartableOperation> ops = GetOperations();
          foreach (IRestartableOperation opt in ops)
            opt.SendProgressStatus(intervalSec);
          }
        catch (Exception)
          {
          // Do not let exceptions stop the worker thread!
          }

        // Expire old completion cookies
        lock (completedOperationStatusLock)
          {
          int cookieCount = completedOperationStatus.Count;
          if (cookieCount > 0)
            {
            // Completion cookies live about 120 seconds plus up to one interval, long enough for
            // GetOperationStatus to answer after the operation is unregistered.
            DateTime expire = DateTime.UtcNow.AddSeconds(-120);      // Expire after 2 minutes
            var expiredCookies = new List<DatabaseCookie>();

            foreach (var cookie in completedOperationStatus.Values)
              if (cookie.Timestamp < expire)
                expiredCookies.Add(cookie.Cookie);

            foreach (var cookie in expiredCookies)
              completedOperationStatus.Remove(cookie);
            }
          }

        // This thread will halt between actions by waiting on a notification event.

        if (updateStatusWorkerEvent.WaitOne(intervalSec * 1000))
          break;
        }

      Logger.DebugFormat("Ended status update worker thread.");
      }


    private static string metadataBaseLocation;
    private static volatile bool halted;

    private static readonly object syncRoot = new object();
    private static readonly Dictionary<DatabaseCookie, IRestartableOperation> operations = new Dictionary<DatabaseCookie, IRestartableOperation>();

    private static readonly Dictionary<DatabaseCookie, CompletionCookie> completedOperationStatus = new Dictionary<DatabaseCookie, CompletionCookie>();
    private static readonly object completedOperationStatusLock = new object();

    private static Dictionary<string, string> alternateMetadataBaseLocation =
                    new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

    private static Thread progressStatusThread = null;
    private static ManualResetEventSlim updateStatusWorkerEvent = new ManualResetEventSlim();

    private static Sync<int> watcherCount = new Sync<int>();
    private static Sync<Dictionary<string, bool>> serverCaseSensitivity =
          new Sync<Dictionary<string, bool>>(new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase));
    #endregion

    #region Status Code

    static private Sync<IStatusReceiver> statusReceiver = new Sync<IStatusReceiver>();

    static internal bool ReceiveStatus(OperationStatus status, bool tryToConnect)
      {
      bool tryRemotelyFirst = false;

      lock (statusReceiver.SyncRoot)
        {
        // tryRemotelyFirst allows exactly one retry: after the first exception the cached receiver
        // is dropped and a fresh connection is attempted, while a second exception gives up.
        tryRemotelyFirst = false;

        while (true)
          {
          try
            {
            if (statusReceiver.Value == null)
              {
              // PBS-4045 If the filter service status receiver is configured not to relay status through the Management Service
              // we should not try and connect directly to it at all.
              if (FilterServer.Instance.ServiceConfig.ReceiveStatusThroughManagementService == false)
                  return false;

              if (tryToConnect)
                  statusReceiver.Value = BackupServiceHelper.GetBackupRemotableObject(".");
              }

            if (statusReceiver.Value == null)
              {
              if (tryToConnect)
                {
                Logger.DebugFormat("SQLsafe Backup Service could not be contacted for status forwarding.  Management Service will be contacted directly.");

                statusReceiver.Value = ManagementServiceHelper.GetStatusReceiverObject(FilterServer.Instance.ServiceConfig.ManagementServer);
                }
              }

            if (statusReceiver.Value != null)
              {
              statusReceiver.Value.ReceiveStatus(status);
              return true;
              }

            break;
            }
          catch (Exception)
            {
            // Clearing the cached receiver forces a reconnect on retry and on later calls, instead
            // of reusing a broken remoting proxy.
            statusReceiver.Value = null;
            if (!tryRemotelyFirst) { tryRemotelyFirst = true; continue; }
            break;
            }
          }
        }
      
      return false;
      }

    /// <summary>
    /// Same connection and single-retry rules as the single-status overload, but sends the whole
    /// list in one call.
    /// </summary>
    static internal bool ReceiveStatus(IList<OperationStatus> status, bool tryToConnect)
    {
        bool tryRemotelyFirst = false;
        lock (statusReceiver.SyncRoot)
        {
            tryRemotelyFirst = false;
            while (true)
            {
                try
                {
                    if (statusReceiver.Value == null)
                    {
                        // PBS-4045 If the filter service status receiver is configured not to relay status through the Management Service
                        // we should not try and connect directly to it at all.
                        if (FilterServer.Instance.ServiceConfig.ReceiveStatusThroughManagementService == false)
                            return false;

                        if (tryToConnect)
                            statusReceiver.Value = BackupServiceHelper.GetBackupRemotableObject(".");
                    }

                    if (statusReceiver.Value == null)
                    {
                        if (tryToConnect)
                        {
                            Logger.DebugFormat(
                                "SQLsafe Backup Service could not be contacted for status forwarding.  Management Service will be contacted directly.");

                            statusReceiver.Value = ManagementServiceHelper.GetStatusReceiverObject(FilterServer.Instance.ServiceConfig.ManagementServer);
                        }
                    }

                    if (statusReceiver.Value != null)
                    {
                        statusReceiver.Value.ReceiveStatus(status);
                        return true;
                    }
                    else
                    {
                        Logger.DebugFormat("ReceiveStatus failed to send status.");
                        break;
                    }
                }
                catch (Exception)
                {
                    statusReceiver.Value = null;
                    if (!tryRemotelyFirst)
                    {
                        Logger.DebugFormat("ReceiveStatus caught exception. Retry once.");
                        tryRemotelyFirst = true;
                        continue;
                    }
                    else
                    {
                        Logger.DebugFormat("ReceiveStatus caught exception and failed retry as well.");
                        break;
                    }
                }
            }
        }

        return false;
    }


    #endregion

    }
  }

#pragma warning restore 1591    // Restore warning
