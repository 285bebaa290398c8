namespace Melretro.SQLsafe.Shared.Service
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.Serialization;
	using System.Threading;
	using Backup;
	using Bamboo.Prevalence;
	using Bamboo.Prevalence.Attributes;
	using Bamboo.Prevalence.Configuration;
	using Bamboo.Prevalence.Implementation;
	using Bamboo.Prevalence.Util;

	/// <summary>
	/// Enumerates operation status updates.
	/// </summary>
	public static class StatusManager
	{
		/// <summary>
		/// Sets a predicate to filter statuses from the status queue.
		/// </summary>
		[NonSerialized]
		public static readonly Predicate<OperationStatus> NoTemporalStatusFilterPredicate = NoTemporalStatusFilter;

		/// <summary>
		/// The length of time to wait for the consumer lock.
		/// </summary>
		public const int ConsumerLockWaitTime = 5;

		/// <summary>
		/// Represents the number of statuses allowed to enter the queue without being subject to
		/// any stress filtering.
		/// </summary>
		public const int LargeQueueSize = 10000;

		/// <summary>
		/// Indicates whther the status manager has been initialized.
		/// </summary>
		private static volatile bool initialized;

		/// <summary>
		/// The prevalent queue of statuses for reporting progress during an operation.
		/// </summary>
		private static StatusQueue queue;

		/// <summary>
		/// The engine that handles nsynchronized access to the queue.
		/// </summary>
		private static PrevalenceEngine prevalenceEngine;

		/// <summary>
		/// Takes a snapshot of the prevalent status queue at some time interval.
		/// </summary>
		private static SnapshotTaker snapshotTaker;

		/// <summary>
		/// Lock object for synchronizing thread access to status queue.
		/// </summary>
		private static readonly object queueLock = new object();

		/// <summary>
		/// Lock object for the consumer thread, sleeps and wakes when status added to queue
		/// </summary>
		public static readonly object ConsumerLock = new object();

		/// <summary>
		/// Volatile variable to control maximum queue capcity. Set to 0 for unlimited queue size.
		/// </summary>
		public static volatile int MaxQueueSize;

		/// <summary>
		/// Sets the predicate that indicates whether an operation status should be enqueued.
		/// </summary>
		/// <value>The status filter.</value>
		public static volatile Predicate<OperationStatus> StatusFilter;

		/// <summary>
		/// Sets a custom message to be thrown when <see cref="RepositoryNotAvailableException"/> is thrown
		/// due to a full queue.
		/// </summary>
		public static string FullQueueMessage;

		/// <summary>
		/// Initializes the specified <see cref="StatusManager"/>.
		/// </summary>
		/// <param name="config">The <see cref="ServiceConfig"/> with settings required by the <see cref="StatusManager"/>.</param>
		/// <param name="durable">If set to <c>true</c>, the status queue must be durable.</param>
		public static void Initialize(ServiceConfig config, bool durable)
		{
			// Without durability the queue lives only in memory and nothing is snapshotted.
			// Initialize must run before any other member, since they all use the queue.
			if (!durable)
			{
				queue = new StatusQueue();
				prevalenceEngine = null;
				snapshotTaker = null;
			}
			else
				InitializePrevalentStatusQueue(config, out queue, out prevalenceEngine, out snapshotTaker);
		}

		private static void InitializePrevalentStatusQueue(ServiceConfig serviceConfig,
			out StatusQueue statusQueue, out PrevalenceEngine prevalenceEngine, out SnapshotTaker snapshotTaker)
		{
			ArgumentHelper.AssertNotNull(serviceConfig, "serviceConfig");
			var dir = serviceConfig.StatusCacheDir;
			prevalenceEngine = null;

			// This is a global setting of the library, so it is set before the engine is created.
			PrevalenceSettings.FlushAfterCommand = serviceConfig.PrevalenceFlushAfterCommand;

			// At most two attempts are made. A failed attempt deletes the whole cache directory,
			// discarding any persisted statuses, and then tries once more on an empty directory.
			for (int retry = 0; retry < 2; retry++)
			{
				try
				{
					Logger.Debug("Initializing status queue.  This might take a few moments.");
					prevalenceEngine = PrevalenceActivator.CreateTransparentEngine(typeof(StatusQueue), dir);
					prevalenceEngine.Failure += prevalenceEngine_Failure;
					Logger.Debug("Status queue initialization complete.");
				}
				catch (Exception e)
				{
					Logger.Debug(string.Format(@"Could not initialize status queue because of: {0}; deleting status cache directory {1} and trying again",
						e.Message, dir), e);
					Directory.Delete(dir, true);
					continue;
				}

				break;
			}

			// After two failures, or when the restored system is not a StatusQueue, statuses are
			// kept only in memory and no snapshots are taken.
			if (null != prevalenceEngine)
			{
				statusQueue = prevalenceEngine.PrevalentSystem as StatusQueue;
				if (null == statusQueue)
				{
					Logger.Debug("A persisted StatusQueue could not be initialized.  A non-persisted StatusQueue will be used.");
					prevalenceEngine = null;
					statusQueue = new StatusQueue();
				}
			}
			else
			{
				Logger.Debug("A persisted StatusQueue could not be initialized.  A non-persisted StatusQueue will be used.");
				statusQueue = new StatusQueue();
			}

			// Clears the queue's own temporal filter. Only on an empty queue, it also runs one
			// enqueue and dequeue, so statuses that already exist are not touched.
			statusQueue.TestEnqueueDequeue();

			if (null != prevalenceEngine)
			{
				// Create a CleanUpAllFilesPolicy agent to periodically remove old log entries in
				// the shared cache directory.
				snapshotTaker = new SnapshotTaker(prevalenceEngine, TimeSpan.FromMinutes(15), CleanUpAllFilesPolicy.Default);

				// Immediately take a snapshot and clean-up old files.
				prevalenceEngine.TakeSnapshot();
				CleanUpAllFilesPolicy.Default.Cleanup(prevalenceEngine);
			}
			else
				snapshotTaker = null;
		}

		/// <summary>
		/// Enqueues the status update so that a callback supplied by the client can be called.
		/// </summary>
		/// <param name="status">The status to associate with the update.</param>
		/// <remarks>The status will only be enqueued if it passes the static
		/// <see cref="StatusFilter"/> predicate.</remarks>
#pragma warning disable 612,618
		public static void EnqueueStatus(OperationStatus status)
		{
			ArgumentHelper.AssertNotNull(status, "status");

			lock (queueLock)
			{
				// Capacity is checked before filtering, so a full queue rejects even statuses the
				// filters would drop. Full means more than MaxQueueSize items: with a maximum of
				// 10, the queue takes up to 11 before throwing. IsQueueFull re-enters queueLock,
				// which Monitor allows for the thread that already holds it.
				if (IsQueueFull())
					throw new RepositoryNotAvailableException(FullQueueMessage ?? "Cannot accept any more statuses at this time.");

				if (StatusFilter != null)
				{
					if (StatusFilter(status) && StressFilter(status))
						queue.Enqueue(status);
				}
				else if (StressFilter(status))
					queue.Enqueue(status);
				else
					return;

				// Pulses only when this status made an empty queue non-empty, so the consumer must
				// keep draining without further pulses while items remain. ConsumerLock is taken
				// while queueLock is held; code that needs both must take them in that order.
				if (queue.Count() == 1)
				{
					lock (ConsumerLock)
					{
						Monitor.Pulse(ConsumerLock);
					}
				}
			}
		}
#pragma warning restore 612,618

		/// <summary>
		/// Enqueues the status updates so that a callback supplied by the client can be called.
		/// </summary>
		/// <param name="statuses">The status to associate with the updates.</param>
		/// <remarks>The status will only be enqueued if it passes the static
		/// <see cref="StatusFilter"/> predicate.</remarks>
#pragma warning disable 612,618
		public static void EnqueueStatus(IList<OperationStatus> statuses)
		{
			ArgumentHelper.AssertNotNull(statuses, "statuses");

			lock (queueLock)
			{
				// Capacity is checked once for the whole batch, so a batch can push the queue past
				// MaxQueueSize by its full length.
				if (IsQueueFull())
					throw new RepositoryNotAvailableException(FullQueueMessage ?? "Cannot accept any more statuses at this time.");

				foreach (var status in statuses)
				{
					if (StatusFilter != null)
					{
						if (StatusFilter(status) && StressFilter(status))
							queue.Enqueue(status);
					}
					else if (StressFilter(status))
						queue.Enqueue(status);
				}
				// Pulses only when the queue holds exactly as many items as were passed in, as
				// when an empty queue accepted the whole batch.
				if (queue.Count() == statuses.Count)
				{
					lock (ConsumerLock)
					{
						Monitor.Pulse(ConsumerLock);
					}
				}
			}
		}
#pragma warning restore 612,618

		/// <summary>
		/// Dequeues the next status.
		/// </summary>
		/// <returns>An <see cref="OperationStatus"/> that was on the queue previously.</returns>
#pragma warning disable 612,618
		public static OperationStatus DequeueStatus()
#pragma warning restore 612,618
		{
			bool lockAcquired = false;
#pragma warning disable 612,618
			OperationStatus status;
#pragma warning restore 612,618
			try
			{
				// Entering with the ref flag lets the finally block release the lock only if it
				// was actually taken.
				Monitor.Enter(queueLock, ref lockAcquired);
				// An empty queue throws SQLsafeException, so callers must check Count or
				// QueueEmpty first, or use Peek(out int), which returns null instead.
				if (queue.Count() == 0)
					throw new SQLsafeException("Queue is empty; cannot dequeue!");
				status = queue.Dequeue();
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
			return status;
		}

		/// <summary>
		/// Dequeues the status batch.
		/// </summary>
#pragma warning disable 612,618
		public static List<OperationStatus> DequeueStatusBatch()
#pragma warning restore 612,618
		{
			bool lockAcquired = false;
#pragma warning disable 612,618
			List<OperationStatus> status;
#pragma warning restore 612,618
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);

				if (queue.Count() == 0)
					throw new SQLsafeException("Queue is empty; cannot dequeue!");

				// Returns between 1 and 100 statuses in queue order.
				status = queue.DequeueBatch();
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
			return status;
		}

		/// <summary>
		/// Gets next status without removing it from the queue.
		/// </summary>
		/// <returns>An <see cref="OperationStatus"/> that is on the queue.</returns>
#pragma warning disable 612,618
		public static OperationStatus Peek()
#pragma warning restore 612,618
		{
			bool lockAcquired = false;
#pragma warning disable 612,618
			OperationStatus status;
#pragma warning restore 612,618
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);
				if (queue.Count() == 0)
					throw new SQLsafeException("Queue is empty; cannot peek!");
				status = queue.Peek();
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
			return status;
		}

		/// <summary>
		/// Gets next status without removing it from the queue and count of statuses in the queue
		/// for agent side theraputic cleanup of a status overload.
		/// </summary>
		/// <param name="count">Queue count.</param>
		/// <returns>Next <see cref="OperationStatus"/> in the queue.</returns>
#pragma warning disable 612,618
		public static OperationStatus Peek(out int count)
#pragma warning restore 612,618
		{
			bool lockAcquired = false;
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);
				
				// Unlike Peek(), an empty queue gives null and a count of zero instead of
				// throwing.
				if (queue.Count() == 0)
				{
					count = 0;
					return null;
				}

				count = queue.Count();
				return queue.Peek();
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
		}

		/// <summary>
		/// Counts the number of completion statuses remaining in the queue.
		/// </summary>
		/// <returns>The number of completion statuses in the queue.</returns>
		public static int Count()
		{
			bool lockAcquired = false;
			int count;
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);
				count = queue.Count();
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
			return count;
		}

		/// <summary>
		/// Indicates if the status queue is empty.
		/// </summary>
		/// <returns><c>True</c> if the completion status queue is empty.</returns>
		public static bool QueueEmpty()
		{
			bool lockAcquired = false;
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);
				if (queue.Count() == 0)
					return true;
				return false;
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
		}

		/// <summary>Indicates whether the status would be rejected by the status filters.</summary>
		/// <param name="status">The status to check.</param>
		/// <returns><c>true</c> if the status would not be enqueued; otherwise, <c>false</c>.</returns>
#pragma warning disable 612,618
		public static bool IsStatusDiscardable(OperationStatus status)
#pragma warning restore 612,618
		{
			// The filters and queue count are read outside the lock, so the answer can change by
			// the time the status is enqueued.
			if (StatusFilter != null)
			{
				return !StatusFilter(status) || !StressFilter(status);
			}
			return !StressFilter(status);
		}

		/// <summary>
		/// Serializes the queue to the disk.
		/// </summary>
		public static void Shutdown()
		{
			// Periodic snapshots are stopped before the final compact and snapshot.
			if(snapshotTaker != null)
				snapshotTaker.Dispose(); // Abort thread.
			if(prevalenceEngine != null)
				Compact();
		}

		/// <summary>
		/// Serializes the queue to the disk.
		/// </summary>
		public static void Compact()
		{
			lock (queueLock)
			{
				// Drops every ITemporalStatus from the queue, so the snapshot after it holds only
				// the remaining statuses.
				queue.Compact();

				// if using persisted queue
				if (null != prevalenceEngine)
				{
					Logger.Debug("Creating snapshot of uncommited status.");

					prevalenceEngine.TakeSnapshot();
					
					// purge old snapshots and logs
					CleanUpAllFilesPolicy.Default.Cleanup(prevalenceEngine);

					Logger.Debug("Finished creating snapshot of uncommited status.");
				}
			}
		}

		/// <summary>
		/// Indicates whether the configured maximum capacity for the queue has been reached.
		/// </summary>
		/// <returns>True if the queue's set maximum size has been reached.</returns>
		public static bool IsQueueFull()
		{
			bool lockAcquired = false;
			bool retVal;
			try
			{
				Monitor.Enter(queueLock, ref lockAcquired);
				retVal = (MaxQueueSize > 0 && queue.Count() > MaxQueueSize);
			}
			finally
			{
				if (lockAcquired)
					Monitor.Exit(queueLock);
			}
			return retVal;
		}

		private static bool StressFilter(OperationStatus status)
		{
			// Up to 10000 items everything passes; above that only temporal statuses are refused.
			// At 10001 items an InstanceDatabaseListStatus is dropped, while other statuses still
			// go in.
			return (queue.Count() <= LargeQueueSize || NoTemporalStatusFilter(status));
		}

		private static bool NoTemporalStatusFilter(OperationStatus status)
		{
			return !(status is ITemporalStatus);
		}

		private static void prevalenceEngine_Failure(object sender, PrevalenceFailureEventArgs e)
		{
			Logger.DebugFormat(300.ToString() +
				@" An error was encountered while persisting the status queue.  Persistance will be disabled until the next snapshot is attempted.  The error encountered was: {0}",
				e.Exception.Message);
		}
	}

	/// <summary>
	/// A queue of pending completion statuses for the clients to check back in on
	/// asynchronous operations.
	/// </summary>
	/// <remarks>
	/// This class is intended for internal use of <see cref="StatusManager">the status manager</see>
	/// only.
	/// </remarks>
	[Serializable]
	internal sealed class StatusQueue : MarshalByRefObject
	{
		/// <summary>
		/// The class is serializable so that a snapshot can store this queue.
		/// </summary>
		private Queue<OperationStatus> statusQueue;

		/// <summary>
		/// Sets a predicate to filter statuses from the status queue.
		/// </summary>
		[NonSerialized, OptionalField]
		Predicate<OperationStatus> StatusFilterInitial;

		/// <summary>
		/// Initializes a new instance of the StatusQueue class.
		/// </summary>
		public StatusQueue()
		{
			statusQueue = new Queue<OperationStatus>();
			// The filter field is not serialized, so a queue restored from a snapshot starts with
			// a null filter and accepts every status.
			StatusFilterInitial = StatusManager.NoTemporalStatusFilterPredicate;
		}
		
		/// <summary>
		/// Enqueues the specified operation status.
		/// </summary>
		/// <remarks>
		/// Use this method rather than directing accessing this queue to ensure it is persisted.
		/// </remarks>
		/// <param name="status">Status to enqueue.</param>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.Enqueue instead.")]
		public void Enqueue(OperationStatus status)
		{
			// When the filter is set, temporal statuses are dropped here on top of StatusManager's
			// own filters.
			if (StatusFilterInitial != null)
			{
				if (StatusFilterInitial(status))
					statusQueue.Enqueue(status);
			}
			else
				statusQueue.Enqueue(status);
		}

		/// <summary>
		/// Enqueues the specified operation statuses.
		/// </summary>
		/// <remarks>
		/// Use this method rather than directing accessing this queue to ensure it is persisted.
		/// </remarks>
		/// <param name="statuses">Statuses to enqueue.</param>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.Enqueue instead.")]
		public void Enqueue(IList<OperationStatus> statuses)
		{
			if (StatusFilterInitial != null)
			{
				foreach (var status in statuses)
				{
					if (StatusFilterInitial(status))
						statusQueue.Enqueue(status);
				}
			}
			else
			{
				foreach (var status in statuses)
				{
					statusQueue.Enqueue(status);
				}
			}
		}

		/// <summary>
		/// Removes and returns the next operation status stored in this status queue.
		/// </summary>
		/// <returns>The next operation status on the queue.</returns>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.Dequeue instead.")]
		public OperationStatus Dequeue()
		{
			return statusQueue.Dequeue();
		}

		/// <summary>
		/// Removes and returns a list of next operation statuses stored in this status queue.
		/// </summary>
		/// <returns>The next set of operation statuses on the queue.</returns>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager.DequeueBatch instead.")]
		public List<OperationStatus> DequeueBatch()
		{
			// The do-while takes one status before testing the count, so an empty queue throws
			// from Queue.Dequeue; StatusManager checks for that first. For example, 250 queued
			// statuses come out as batches of 100, 100 and 50.
			List<OperationStatus> statuses = new List<OperationStatus>();

			// grab 100 statuses at a time to push to repository
			do
			{
				// Get next status from queue
#pragma warning disable 612,618
				OperationStatus status = statusQueue.Dequeue();
#pragma warning restore 612,618

				// add to list
				statuses.Add(status);
			} while (statusQueue.Count != 0 && statuses.Count != 100);

			// resize list
			statuses.TrimExcess();

			return statuses;
		}

		/// <summary>
		/// Gets next operation status stored in this status queue without removing it from the queue.
		/// </summary>
		/// <remarks>Marked as pass through in the unlikely event that the agent is processing a status change at the time it is requested.</remarks>
		/// <returns>The next operation status on the queue.</returns>
		[PassThroughAttribute]
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
		public OperationStatus Peek()
		{
			// Queue.Peek throws InvalidOperationException on an empty queue.
			return statusQueue.Peek();
		}

		/// <summary>
		/// Returns the count of statuses stored by the queue.
		/// </summary>
		/// <returns>Count of statuses stored by the queue.</returns>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
		[PassThroughAttribute]
		public int Count()
		{
			return statusQueue.Count;
		}

		/// <summary>
		/// Removes completed statuses from the queue
		/// </summary>
		[Obsolete("This method is no longer usable by external callers.  Use StatusManager instead.")]
		[PassThroughAttribute]
		public void Compact()
		{
			// Rebuilding into a new queue keeps the remaining statuses in their original order.
			var temp = new Queue<OperationStatus>();
			foreach (var item in statusQueue)
			{
				if (StatusManager.NoTemporalStatusFilterPredicate(item))
					temp.Enqueue(item);
			}
			statusQueue = temp;
		}

		/// <summary>
		/// Invokes enqueue, count, peek, and dequeue of status queue as a test to see if queue is persisted.
		/// </summary>
		public void TestEnqueueDequeue()
		{
			// The filter stays cleared after initialization, so this queue accepts every status
			// that StatusManager passes it.
			StatusFilterInitial = null;
			// Runs only on an empty queue, so a restored backlog keeps its order.
			if (statusQueue.Count == 0)
			{
				statusQueue.Enqueue(new StartOperationStatus());
				statusQueue.Dequeue();
			}
		}
	}
}
