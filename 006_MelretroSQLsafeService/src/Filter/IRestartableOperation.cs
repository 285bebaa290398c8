using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Interface for an operation that can be restarted.
    /// </summary>
    public interface IRestartableOperation : IDisposable
    {
        /// <summary>
        /// Get the GUID associated with the operation.
        /// </summary>
        Guid OperationGuid { get; }

        /// <summary>
        /// This method Starts the operation.
        /// </summary>
        void Start();

        /// <summary>
        /// Shutdown the operation.
        /// </summary>
        /// <param name="bFailover">Flag to indicate if this is from CM failover</param>
        void Shutdown(bool bFailover);

        /// <summary>
        /// This method cancels the operation.
        /// </summary>
        void Cancel();

        /// <summary>
        /// This method creates a cookie object that represents all the necessary info to
        /// restart the operation on a different server.
        /// </summary>
        /// <returns>Cookie object as a byte array.</returns>
        byte[] Save();

        /// <summary>
        /// This method creates an operation object from the cookie specified.
        /// </summary>
        /// <param name="FileName">Name of the cookie file.</param>
        void Load(String FileName);

        /// <summary>
        /// This method checks to make sure that the machine did not preempt the current license
        /// and if it did it raises an exception.
        /// </summary>
        void AssertPreemption();

        /// <summary>
        /// The status code of the operation.
        /// </summary>
        OperationStatusCode StatusCode { get; set; }

        /// <summary>
        /// The type of restartable operation.
        /// </summary>
        RestartableOperationType RestartableOperationType { get; }

        /// <summary>
        /// Returns the cookie that describes the database for this operation.
        /// </summary>
        DatabaseCookie GetCookie();

        /// <summary>
        /// Sends a progress report; the argument gives the interval between reports.
        /// </summary>
        void SendProgressStatus(Int32 progressInterval);
	
        /// <summary>
        /// True when the given GUID identifies this operation, so callers can find it in a list of
        /// running operations.
        /// </summary>
        bool IsMatch(Guid operationGuid);

        /// <summary>
        /// Text output gathered by the operation, for reporting to the caller.
        /// </summary>
        string OutputText { get; }

	/// <summary>
	/// Returns the cookie that describes how the operation completed.
	/// </summary>
	CompletionCookie GetCompletionCookie();
    }
}
