namespace Melretro.SQLsafe.Shared.Service.Backup
{
	using System;

	/// <summary>
	/// Status for reporting on the progress of a long-running remote generic agent task.
	/// </summary>
	[Serializable]
	public sealed class SimpleProgressOperationStatus : OperationStatus
	{
		private readonly Guid operationGuid;
		private string databaseName;
		private int progress;
		private string resultText;
		private DateTime timeStamp;

		/// <summary>
		/// Initializes a new instance of the SimpleProgressOperationStatus class.
		/// </summary>
		/// <param name="operationGuid">The operation guid.</param>
		public SimpleProgressOperationStatus(Guid operationGuid)
		{
			this.operationGuid = operationGuid;
			// Every new status starts Queued with empty result text. The time stamp is taken once
			// here in UTC and does not move when progress changes later.
			statusCode = OperationStatusCode.Queued;
			resultText = string.Empty;
			timeStamp = DateTime.UtcNow;
		}

		/// <summary>
		/// Gets the guid associated with the task this status applies to.
		/// </summary>
		/// <value>The task guid.</value>
		public Guid OperationGuid => operationGuid;

		/// <summary>
		/// Gets or sets the name of the database being attached or detached.
		/// </summary>
		/// <value>The name of the database.</value>
		public string DatabaseName
		{
			// Null reads back as an empty string; ToString uses the raw field instead.
			get => databaseName ?? string.Empty;
			set => databaseName = value;
		}

		/// <summary>
		/// Gets or sets the progress on the associated task.
		/// </summary>
		/// <value>The progress.</value>
		public int Progress
		{
			get => progress;
			set
			{
				// Values outside the bounds 0 and 100 are rejected before the field changes, so a
				// failed set leaves the previous progress in place.
				ArgumentHelper.AssertNotOutOfRange(value, 0, 100, "Progress");
				progress = value;
			}
		}

		/// <summary>
		/// Gets or sets the result text for the operation.
		/// </summary>
		/// <value>The result text.</value>
		public string ResultText
		{
			get => resultText ?? string.Empty;
			set => resultText = value;
		}

		/// <summary>
		/// Gets the time the status was created.
		/// </summary>
		/// <value>The time stamp.</value>
		public DateTime TimeStamp => timeStamp;

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return string.Format("Status [Type=SimpleProgress, OperationGuid={0}, DatabaseName={1}, Progress={2}, Timestamp={3} UTC]",
				operationGuid, databaseName, progress, timeStamp);
		}
	}
}
