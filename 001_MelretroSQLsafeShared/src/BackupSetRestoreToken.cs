/*
 * Holds an immutable description of one backup set within a backup file: its index, timestamp,
 * backup type, encryption settings and four LSN values. Both constructors lead into the
 * decimal-LSN one, which checks the filename and computes the hash once from every field. Nothing
 * changes after construction, so that cached hash stays valid, and UpdateEncryptionPassword builds
 * a new token rather than altering this one. Equality covers every field, password included, so
 * two tokens for the same backup set differ if their passwords differ.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
	[Serializable]
	public sealed class BackupSetRestoreToken : ILsnInfo, IEquatable<BackupSetRestoreToken>
	{
		private readonly string filename;
		private readonly BackupType backupType;
		private readonly decimal firstLsn;
		private readonly decimal lastLsn;
		private readonly decimal checkpointLsn;
		private readonly decimal databaseBackupLsn;
		private readonly int hashcode;
		
		public readonly int BackupSetIndex;
		public readonly EncryptionType EncryptionType;
		public readonly DateTime timestamp;
		public readonly string EncryptionPassword;

		/// <summary>
		/// Unpacks the four LSN values from lsnInfo and delegates, so both constructors share the
		/// same filename check and hashing.
		/// </summary>
		public BackupSetRestoreToken(string filename, int backupSetIndex, DateTime timestamp, BackupType backupType, EncryptionType encryptionType, string encryptionPassword, LsnInfo lsnInfo) : this(filename, backupSetIndex, timestamp, backupType, encryptionType, encryptionPassword, lsnInfo.FirstLsn, lsnInfo.LastLsn, lsnInfo.CheckpointLsn, lsnInfo.DatabaseBackupLsn) { }

		public BackupSetRestoreToken(string filename, int backupSetIndex, DateTime timestamp, BackupType backupType, EncryptionType encryptionType, string encryptionPassword, decimal firstLsn, decimal lastLsn, decimal checkpointLsn, decimal databaseBackupLsn)
		{
			ArgumentHelper.AssertNotNullOrEmpty(filename, "filename");
			this.filename = filename;
			BackupSetIndex = backupSetIndex;
			this.timestamp = timestamp;
			this.backupType = backupType;
			EncryptionType = encryptionType;
			EncryptionPassword = encryptionPassword;
			this.firstLsn = firstLsn;
			this.lastLsn = lastLsn;
			this.checkpointLsn = checkpointLsn;
			this.databaseBackupLsn = databaseBackupLsn;		
			
			// The hash is computed once over every field that Equals compares, so equal tokens
			// always get equal hashes; this holds only because all those fields are readonly.
			hashcode = ArgumentHelper.GetHashCode(BackupSetIndex, this.filename, this.backupType, EncryptionType, this.timestamp, EncryptionPassword, this.firstLsn, this.lastLsn, this.checkpointLsn, this.databaseBackupLsn);
		}
		

		public DateTime Timestamp {
			get { return timestamp; }
		}

		public BackupType BackupType {
			get { return backupType; }
		}

		public string FileName {
			get { return filename; }
		}

		public decimal FirstLsn {
			get { return firstLsn; }
		}

		public decimal LastLsn {
			get { return lastLsn; }
		}

		public decimal CheckpointLsn {
			get { return checkpointLsn; }
		}

		public decimal DatabaseBackupLsn {
			get { return databaseBackupLsn; }
		}
		
		/// <summary>
		/// Returns a new token that differs only in its password, with its hash recomputed, so the
		/// result equals this token only if the password is unchanged.
		/// </summary>
		public BackupSetRestoreToken UpdateEncryptionPassword(string newPassword)
		{
			return new BackupSetRestoreToken(filename, BackupSetIndex, timestamp, backupType, EncryptionType, newPassword, firstLsn, lastLsn, checkpointLsn, databaseBackupLsn);
		}

		public override bool Equals(Object obj)
		{
			// A null obj fails the is test, so null yields false here.
			if (!(obj is BackupSetRestoreToken))
			{
				return false;
			}
			// Equality compares the precomputed hashes first, then the fields themselves.
			return Equals((BackupSetRestoreToken)obj);
		}

		public override int GetHashCode()
		{
			return hashcode;
		}

		public bool Equals(BackupSetRestoreToken other)
		{
			if (other == null)
			{
				return false;
			}

			// Matching hashes alone do not prove equality, since distinct tokens can collide, so
			// every field is still compared afterwards.
			return hashcode.Equals(other.hashcode)
				&& BackupSetIndex == other.BackupSetIndex
				&& string.Equals(filename, other.filename)
				&& object.Equals(backupType, other.backupType)
				&& object.Equals(EncryptionType, other.EncryptionType)
				&& timestamp == other.timestamp
				&& string.Equals(EncryptionPassword, other.EncryptionPassword)
				&& firstLsn == other.firstLsn
				&& lastLsn == other.lastLsn
				&& checkpointLsn == other.checkpointLsn
				&& databaseBackupLsn == other.databaseBackupLsn;
		}
	}
}
