namespace Melretro.SQLsafe.Shared.Service.Backup
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// Sent to the agent from the console to report the current visible databases on the instance.
	/// </summary>
	[Serializable]
	public sealed class InstanceDatabaseListStatus : OperationStatus, ISerializable, ITemporalStatus
	{
		/// <summary>
		/// The fields serialized from this status.
		/// </summary>
		private const string FLD_SERVERNAME = "\x01", FLD_INSTANCEDATABASELISTS = "\x02", FLD_UTC_OFFSET = "utcOffset";

		/// <summary>
		/// Gets or sets the server name.
		/// </summary>
		/// <value>The server name.</value>
		public string ServerName
		{
			get => serverName;
			set => serverName = value;
		}

		/// <summary>
		/// The time span between UTC time and the server clock time at the console.
		/// </summary>
		public TimeSpan? UtcOffset
		{
			get => utcOffset;
			set => utcOffset = value;
		}

		/// <summary>
		/// Gets the list of instance database sets categorized by archived and non-archived databases.
		/// </summary>
		public Dictionary<string, List<string>> InstanceDatabaseLists => instanceDatabaseLists;

		/// <summary>
		/// Gets a value indicating whether this <see cref="InstanceDatabaseListStatus"/> is expired.
		/// </summary>
		/// <value><c>true</c> if expired; otherwise, <c>false</c>.</value>
		public override bool Expired => DateTime.UtcNow - createdDateTime > ShelfLife;

		/// <summary>
		/// The lifetime in minutes of the instance database list
		/// </summary>
		public static readonly TimeSpan ShelfLife = TimeSpan.FromMinutes(5);

		private string serverName;

		/// <summary>
		/// Marked optional so data written without a UTC offset still deserializes; the field then
		/// stays null.
		/// </summary>
		[OptionalField]
		private TimeSpan? utcOffset;

		private readonly Dictionary<string, List<string>> instanceDatabaseLists;

		/// <summary>
		/// Initializes a new instance of the <see cref="InstanceDatabaseListStatus"/> class.
		/// </summary>
		/// <param name="serverName">Name of the instance.</param>
		/// <param name="utcOffset">The utc offset.</param>
		/// <exception cref="ArgumentException">If serverName is a null or empty string.</exception>
		public InstanceDatabaseListStatus(string serverName, TimeSpan utcOffset)
		{
			ArgumentHelper.AssertNotNullOrEmpty(serverName, "serverName");
			this.serverName = serverName.ToUpper();
			this.utcOffset = utcOffset;
			// Keys compare ignoring case under the current culture, so two keys that differ only
			// in case share one entry.
			instanceDatabaseLists = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Reads entries by key and ignores any key it does not know. A field absent from the data
		/// keeps its default: a null server name, a null offset and the empty dictionary created
		/// first.
		/// </summary>
		private InstanceDatabaseListStatus(SerializationInfo info, StreamingContext context)
		{
			instanceDatabaseLists = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
			var enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
				switch (enumerator.Name)
				{
					case FLD_SERVERNAME:
						serverName = enumerator.Value as string ?? string.Empty;
						break;
					case FLD_INSTANCEDATABASELISTS:
						// A value that is not the expected dictionary type is replaced by a new
						// empty dictionary rather than failing.
						instanceDatabaseLists = enumerator.Value as Dictionary<string, List<string>> ?? new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
						break;
					case FLD_UTC_OFFSET:
						utcOffset = (enumerator.Value as TimeSpan?) ?? default(TimeSpan?);
						break;
				}
		}

		/// <summary>
		/// These keys are what the deserialization constructor matches on, so renaming a constant
		/// stops previously written data from being read back.
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(FLD_SERVERNAME, serverName);
			info.AddValue(FLD_INSTANCEDATABASELISTS, instanceDatabaseLists);
			info.AddValue(FLD_UTC_OFFSET, utcOffset);
		}

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return string.Format("Status [Type=InstanceDatabaseList, ServerName={0}, UtcOffset={1}]", ServerName, UtcOffset);
		}
	}
}
