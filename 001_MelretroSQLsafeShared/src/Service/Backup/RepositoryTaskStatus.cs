namespace Melretro.SQLsafe.Shared.Service.Backup
{
	using System;
	using System.Data.SqlClient;

	/// <summary>
	/// Status for representing repository tasks that need to run a certain interval.
	/// </summary>
	[Serializable]
	public sealed class RepositoryTaskStatus :
		OperationStatus, IEquatable<RepositoryTaskStatus>
	{
		/// <summary>
		/// The signature for the actual repository task called by the repository task status.
		/// </summary>
		public delegate void Task(RepositoryTaskStatus status, SqlConnection connection,
			SqlTransaction transaction, int queryTimeout);

		private readonly RepositoryTaskStatus.Task task;
		/// <summary>
		/// An interval of 0 means the status never expires. Otherwise it expires after twice the
		/// interval in seconds: an interval of 30 expires 60 seconds after creation.
		/// </summary>
		private readonly int taskInterval;

		/// <summary>
		/// Gets a value indicating whether this <see cref="RepositoryTaskStatus" /> is expired.
		/// </summary>
		/// <value><c>true</c> if expired; otherwise, <c>false</c>.</value>
		public override bool Expired => taskInterval == 0 ? false : DateTime.UtcNow - createdDateTime >
				TimeSpan.FromSeconds(taskInterval * 2);

		/// <summary>
		/// Initializes a new instance of the <see cref="RepositoryTaskStatus" /> class.
		/// </summary>
		/// <param name="task">The task method to call to perform the task.</param>
		/// <param name="taskInterval">The interval for the task.</param>
		public RepositoryTaskStatus(RepositoryTaskStatus.Task task, int taskInterval)
		{
			// The task must be non-null, since PerformTask, ToString, GetHashCode and Equals all
			// dereference it.
			this.task = task;
			this.taskInterval = taskInterval;
		}

		/// <summary>
		/// Calls the task associated with this status.
		/// </summary>
		/// <param name="connection">The connection to the repository database.</param>
		/// <param name="transaction">The transaction to execute the task in.</param>
		/// <param name="queryTimeout">The query timeout.</param>
		public void PerformTask(SqlConnection connection, SqlTransaction transaction, int queryTimeout)
		{
			// The status passes itself to the task. The connection and transaction belong to the
			// caller and are not opened, committed or closed here.
			task(this, connection, transaction, queryTimeout);
		}

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return string.Format("Status [Type=RepositoryTask, TaskInterval={0}, Task={1}]", taskInterval, task.Method.Name);
		}

		/// <summary>
		/// Determines whether the specified <see cref="object" /> is equal to this instance.
		/// </summary>
		/// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
		/// <returns><c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as RepositoryTaskStatus);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
		public override int GetHashCode()
		{
			// Hash and equality depend only on the delegate. Two statuses wrapping the same method
			// on the same target are equal even when their intervals differ.
			return task.GetHashCode();
		}

		/// <summary>
		/// Indicates whether the current object is equal to another object of the same type.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns><c>true</c> if the current object is equal to the <paramref name="other">other</paramref> parameter; otherwise, <c>false</c>.</returns>
		public bool Equals(RepositoryTaskStatus other)
		{
			// Delegate equality compares target and method; a null or non-RepositoryTaskStatus
			// argument gives false.
			return other != null && other.task.Equals(task);
		}
	}
}
