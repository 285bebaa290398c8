namespace Melretro.SQLsafe.Shared {
	/// <summary>
	/// Not a flags enum; members number from zero by position, so Any is the default and inserting
	/// renumbers later members.
	/// </summary>
	public enum ProductFeature {

		/// <summary>
		/// The license has no restrictions. You can use all SQLsafe features.
		/// </summary>
		Any,

		/// <summary>
		/// Object Recovery functionality is unlocked.
		/// </summary>
		ObjectRecovery,

		/// <summary>
		/// Wildcard Database functionality is unlocked.
		/// </summary>
		WildcardDatabase,

		/// <summary>
		/// Log Shipping is unlocked.
		/// </summary>
		LogShipping,

		/// <summary>
		/// Mirroring and AlwaysOn are unlocked.
		/// </summary>
		Mirroring,

		/// <summary>
		/// Sending email notifications is unlocked.
		/// </summary>
		Notifications,

		UnlockEnterpriseTrial,
		ServiceSystemMetrics,
		OperationSkipping,
		BackupServiceUpdatesDatabaseList,
		FIPSCompliantEncryption,
		PreLedaCompressionEncryption,
		AutomaticCompressionThreadSetting,
		CrossBlade,
		BackupNetworkRetry,
		FqdnCompatibility,
		NonTrustedCommunication,
		AncillaryFileGrooming,
		KeepReplicationSettings,
		BackupLogWithStandyOrNoRecovery,
		RestoreNetworkRetry,
		RestoreLast,
		EncryptedTSMPassword,
		TSMServerAddressAndPort,
		VdiFilterBackupEngine,
		InstantRestore,
		RepositoryDatabase,
		AdvancedDebugging,
		ClusteredFilterService,
		VirtualDatabase,
		ManagementServiceLicensing,
		BackupFileType,
		DownloadFileFromCloud,
		TemporaryDownloadLocation,
		PartSize,
		/// <summary>
		/// ObjectLevelRecovery and VirtualDatabase_ are members separate from ObjectRecovery and
		/// VirtualDatabase, each with its own value.
		/// </summary>
		ObjectLevelRecovery,
		VirtualDatabase_
	}
}
