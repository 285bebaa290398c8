/*
 * Builds one FullBackupRange per full backup in a VirtualDatabase and keeps them sorted by begin
 * date. It also tracks the earliest begin and latest end across them, with DateTime.MinValue
 * meaning not yet set.
 */
using System;
using System.Collections.Generic;

namespace Core.BackupInfo
{
	public class FullBackupRangeCollection : List<FullBackupRange>
	{
		private DateTime _beginDate = DateTime.MinValue;
		private DateTime _endDate = DateTime.MinValue;

		private FullBackupRangeCollection()
		{
		}

		public FullBackupRangeCollection(VirtualDatabase vdb)
		{
			FullBackupRange range;
			foreach (BackupFileSet set in vdb.FileSets)
			{
				if (BackupType.Full == set.BackupType)
				{
					range = new FullBackupRange(set, vdb);
					if (DateTime.MinValue == _beginDate || range.BeginDate < _beginDate)
					{
						_beginDate = range.BeginDate;
					}
					if (DateTime.MinValue == _endDate || range.EndDate > _endDate)
					{
						_endDate = range.EndDate;
					}
					Add(range);
				}
			}
			SortByBeginDate();
		}

		public DateTime BeginDate
		{
			get { return _beginDate; }
		}

		public DateTime EndDate
		{
			get { return _endDate; }
		}
		#region private methods

		private void SortByBeginDate()
		{
			Sort(delegate(FullBackupRange range1, FullBackupRange range2) { return range1.BeginDate.CompareTo(range2.BeginDate); });
		}

		#endregion private methods
		/// <summary>
		/// Returns false if at least one range containing the backup reports its dependencies
		/// complete; a backup that no range contains counts as missing.
		/// </summary>
		public bool NeededBackupsMissing(BackupFileSet info)
		{
			bool rval = true;
			foreach (FullBackupRange range in this)
			{
				if (range.IsWithinRange(info))
				{
					if (!(range.NeededBackupsMissing(info)))
					{
						rval = false;
					}
				}
			}
			return rval;
		}
	}

}
