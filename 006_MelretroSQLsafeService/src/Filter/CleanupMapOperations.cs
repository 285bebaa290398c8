using System;
using System.IO;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Restartable operation that deletes a leftover metadata file.
    /// </summary>
    public class CleanupCMapOperation : IRestartableOperation, IDisposable
    {
        /// <summary>
        /// Set only by Load. Start does nothing useful before that.
        /// </summary>
        protected string FullName;

        public CleanupCMapOperation()
        {
        }

        #region IRestartableOperation Members

        public Shared.Service.Backup.DatabaseCookie GetCookie()
        {
            return null;
        }

        /// <summary>
        /// Delete failures are only logged at debug level, and Start never throws.
        /// </summary>
        public void Start()
        {
            try
            {
                if (File.Exists(FullName))
                {
                    File.Delete(FullName);
                    Logger.DebugFormat("Deleted metadata file \"{0}\".", FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.DebugFormat(DebugFlag.xdbdetails, "Error occurred while deleting metadata file \"{0}\".  {1}", FullName, ex.Message);
            }
        }

        public void Shutdown(bool bFailOver)
        {
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// The saved state is always a one-byte array. The path is restored through Load instead.
        /// </summary>
        public byte[] Save()
        {
            return new byte[1];
        }

        public virtual void Load(string fileName)
        {
            FullName = fileName;
        }

        public virtual RestartableOperationType RestartableOperationType
        {
            get { return RestartableOperationType.xcm; }
        }

        /// <summary>
        /// Always the empty GUID, and IsMatch always returns false, so a lookup by operation GUID
        /// never selects this operation.
        /// </summary>
        public Guid OperationGuid
        {
            get { return new Guid(); }
        }

        public OperationStatusCode StatusCode
        {
            get { return OperationStatusCode.Queued; }
            set { }
        }

        public bool IsMatch(Guid guid)
        {
            return false;
        }

        public string OutputText
        {
            get
            {
                return "";
            }
        }

        public void AssertPreemption()
        {
        }

        public CompletionCookie GetCompletionCookie()
        {
            // The completion cookie carries a null database cookie and the empty GUID, with status
            // NotStarted.
            return new CompletionCookie(DateTime.UtcNow, GetCookie(), new Guid(), OperationStatusCode.Queued, null, null);
        }

        public virtual void SendProgressStatus(int progressInterval)
        {
        }

        public void UpdateStatus()
        {
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

    /// <summary>
    /// Cleanup operation of the xdm restartable type.
    /// </summary>
    public class CleanupEMapOperation : CleanupCMapOperation
    {
        /// <summary>
        /// Only the restartable type differs. Loading and deleting behave as in the base class.
        /// </summary>
        public override RestartableOperationType RestartableOperationType
        {
            get { return RestartableOperationType.xdm; }
        }
    }

    /// <summary>
    /// Cleanup operation of the xbm restartable type.
    /// </summary>
    public class CleanupBMapOperation : CleanupCMapOperation
    {
        /// <summary>
        /// Only the restartable type differs from the base class.
        /// </summary>
        public override RestartableOperationType RestartableOperationType
        {
            get { return RestartableOperationType.xbm; }
        }
    }
}
