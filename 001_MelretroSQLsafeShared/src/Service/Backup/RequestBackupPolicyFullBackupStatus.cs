namespace Melretro.SQLsafe.Shared.Service.Backup
{
	using System;

	/// <summary>
	/// An indication that a backup policy full backup should just be performed automatically.
	/// </summary>
	[Serializable]
	public sealed class RequestBackupPolicyFullBackupStatus : OperationStatus
	{
		private readonly BackupOperationConfig originalConfig;

		/// <summary>
		/// Initializes a new instance of the RequestBackupPolicyFullBackupStatus class.
		/// </summary>
		/// <param name="originalConfig">The original config.</param>
		public RequestBackupPolicyFullBackupStatus(BackupOperationConfig originalConfig)
		{
			// Null is rejected because ToString reads three members of the config.
			ArgumentHelper.AssertNotNull(originalConfig, "originalConfig");
			// The caller's config is kept by reference, so later changes to it show in
			// OriginalConfig and in ToString.
			this.originalConfig = originalConfig;
		}

		/// <summary>
		/// Gets the original config.
		/// </summary>
		/// <value>The original config.</value>
		public BackupOperationConfig OriginalConfig => originalConfig;

		/// <summary>
		/// Returns a <see cref="string" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="string" /> that represents this instance.</returns>
		public override string ToString()
		{
			return string.Format("Status [Type=RequestBackupPolicyFullBackupStatus, PolicyGuid={0}, Server={1}, Database={2}]",
				originalConfig.PolicyGuid, originalConfig.SqlServerName, originalConfig.DatabaseName);
		}
	}
}
