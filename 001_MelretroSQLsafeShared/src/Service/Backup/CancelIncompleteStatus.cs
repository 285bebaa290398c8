namespace Melretro.SQLsafe.Shared.Service.Backup
{
	using System;

	/// <summary>
	/// Status to request the agent clean up incomplete instance operations
	/// </summary>
	[Serializable]
	public sealed class CancelIncompleteStatus : OperationStatus
	{
		private string serverName;
		private string message;

		/// <summary>
		/// Initializes a new instance of the CancelIncompleteStatus class.
		/// </summary>
		/// <param name="serverName">The name of the server the task completed on.</param>
		/// <param name="message">The texual output from the task.</param>
		/// <exception cref="ArgumentException"><paramref name="serverName">serverName</paramref> must be a non-null, non-empty string.</exception>
		public CancelIncompleteStatus(string serverName, string message)
		{
			// Both arguments must be non-empty here, though the setters below accept any value,
			// including null.
			ArgumentHelper.AssertNotNullOrEmpty(serverName, "serverName");
			ArgumentHelper.AssertNotNullOrEmpty(message, "message");

			// Only the constructor upper-cases the name; a value assigned through ServerName is
			// stored exactly as given.
			this.serverName = serverName.ToUpper();
			this.message = message;
		}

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
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message
		{
			// A null assigned through the setter reads back as an empty string; ToString uses the
			// raw field instead.
			get => message ?? string.Empty;
			set => message = value;
		}

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return string.Format("Status [Type=CancelIncomplete, Server={0}, Message={1}]",
				serverName, message);
		}
	}
}
