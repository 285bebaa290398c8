namespace Melretro.SQLsafe.Shared
{
	public interface ILsnInfo
	{
		/// <summary>
		/// Implementations expose backup LSN data; decimal holds the full LSN without loss.
		/// </summary>
		System.DateTime Timestamp { get; }
		string FileName { get; }
		Service.Backup.BackupType BackupType { get; } //the backup type is maintained in the LSN information
		decimal FirstLsn { get; }
		decimal LastLsn { get; }
		decimal CheckpointLsn { get; }
		decimal DatabaseBackupLsn { get; }
    }
}
