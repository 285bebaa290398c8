/*
 * Models the restore window opened by one full backup: the full plus the differential and log
 * backups that build on it, with the dates and LSNs they span. The constructor gathers those sets
 * from a VirtualDatabase and widens the end date and end LSN as it goes. The query methods then
 * test whether a time or LSN can be chosen as a restore target, snap a requested time to a usable
 * one, and check whether the chain a backup needs is complete. A range built with a null full or
 * database stays empty and has no full backup to measure against.
 */
using System;

namespace Core.BackupInfo
{
    public class FullBackupRange
    {
        private readonly BackupFileSet _full;
        private readonly BackupFileSetCollection _backupSets = new BackupFileSetCollection();
        private DateTime _beginDate = DateTime.MinValue;
        private DateTime _endDate = DateTime.MinValue;
        /// <summary>
        /// Latest finish time among included log backups; it stays DateTime.MinValue when none were
        /// included, so IsWithinLog then returns false.
        /// </summary>
        private DateTime _maxLogDate = DateTime.MinValue;
        private SqlLSN _beginLSN = SqlLSN.Null;
        private SqlLSN _endLSN = SqlLSN.Null;

        private FullBackupRange()
        {
        }

        public FullBackupRange(BackupFileSet full, VirtualDatabase vdb)
        {
            if (null == full || null == vdb)
            {
                return;
            }
            _full = full;
            _beginDate = full.StartDate;
            _endDate = full.FinishDate;
            _beginLSN = full.FirstLSN;
            _endLSN = full.LastLSN;

            _backupSets.Add(full);

            if (null == vdb.FileSets)
            {
                return;
            }

            foreach (BackupFileSet set in vdb.FileSets)
            {
                if (BackupType.Full != set.BackupType)
                {
                    // A non-full set joins when it is a differential based on this full's
                    // checkpoint or a log that IsOverlappingLog accepts. IsOverlappingLog reads
                    // _endLSN, which this loop raises, so the order of vdb.FileSets matters. With
                    // _endLSN at 100, a log ending at 200 that is included first lets a
                    // later-starting log with first LSN 200 pass the FirstLSN test, which that log
                    // would fail if tested first.
                    if (full.CheckPointLSN == set.DifferentialBaseLSN || IsOverlappingLog(set))
                    {
                        _backupSets.Add(set);
                        if (BackupType.Log == set.BackupType && _maxLogDate < set.FinishDate)
                        {
                            _maxLogDate = set.FinishDate;
                        }
                        if (_endDate < set.FinishDate)
                        {
                            _endDate = set.FinishDate;
                        }
                        if (_endLSN < set.LastLSN)
                        {
                            _endLSN = set.LastLSN;
                        }
                    }
                }
            }
            // Sorted by start date after gathering; GetClosestSelectable walks this order and
            // returns the earliest qualifying set.
            _backupSets.SortByStartDate();
        }

        /// <summary>
        /// Accepts a log backup that finishes no earlier than the full starts, and that either
        /// starts no later than the full finishes or, starting after it, passes one of the two LSN
        /// tests below.
        /// </summary>
        private bool IsOverlappingLog(BackupFileSet fileSet)
        {
            if (null == _full || null == fileSet)
            {
                return false;
            }
            if (BackupType.Log != fileSet.BackupType)
            {
                return false;
            }
            if (fileSet.FinishDate < _full.StartDate)
            {
                return false;
            }
            if (fileSet.StartDate > _full.FinishDate)
            {
                if (_full.CheckPointLSN > fileSet.DifferentialBaseLSN)
                {
                    return true;
                }
                // Compares with the range's current end LSN, so a log continuing from the end of
                // the chain gathered so far qualifies.
                if (fileSet.FirstLSN <= _endLSN)
                {
                    return true;
                }

                return false;
            }
            return true;
        }

        #region public members

        public BackupFileSetCollection BackupSets
        {
            get { return _backupSets; }
        }

        public DateTime BeginDate
        {
            get { return _beginDate; }
        }

        public DateTime EndDate
        {
            get { return _endDate; }
        }

        public SqlLSN BeginLSN
        {
            get { return _beginLSN; }
        }

        public SqlLSN EndLSN
        {
            get { return _endLSN; }
        }

        #endregion public members

        #region public methods

        /// <summary>
        /// A time must lie within the range and not before the full backup's finish.
        /// </summary>
        public bool IsSelectableTime(DateTime dateTime)
        {
            if (dateTime < _beginDate || dateTime > _endDate)
            {
                return false;
            }

            if ((null != _full) && (dateTime < _full.FinishDate))
            {
                return false;
            }

            return true;
        }

        internal bool IsSelectableLSN(SqlLSN lsn)
        {
            if (lsn < _beginLSN || lsn > _endLSN)
            {
                return false;
            }

            return _backupSets.IsValidRestorePoint(lsn);
        }

        /// <summary>
        /// True only for times strictly after the full finished and no later than the last included
        /// log's finish.
        /// </summary>
        public bool IsWithinLog(DateTime dateTime)
        {
            if (null != _full && _full.FinishDate < dateTime && _maxLogDate >= dateTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a requested time to one the range can restore to, or to DateTime.MinValue when none
        /// is found.
        /// </summary>
        public DateTime GetClosestSelectable(DateTime dateTime, bool snap)
        {
            if (null != _full)
            {
                // In snap mode, a time past the 30-second window skips the log check below and
                // goes to the set scan. It therefore lands on a differential or log finish time,
                // or on DateTime.MinValue.
                if (snap)
                {
                    // in snap mode, snap to the full backup's finish time
                    // if the requested time is no more than 30s after it.
                    if ((_full.FinishDate + TimeSpan.FromSeconds(30)) >= dateTime)
                    {
                        return _full.FinishDate;
                    }
                }
                else if (_full.FinishDate >= dateTime)
                {
                    return _full.FinishDate;
                }
                else if (_maxLogDate >= dateTime)
                {
                    return dateTime;
                }
            }
            if (null != _backupSets)
            {
                // Returns the finish of the first differential or log, in start-date order, that
                // finishes no earlier than 30 seconds before the requested time; for example, a
                // request at 10:05:20 matches a log finishing at 10:05:00.
                foreach (BackupFileSet set in _backupSets)
                {
                    if (
                        (BackupType.Diff == set.BackupType)
                        ||
                        (BackupType.Log == set.BackupType)
                        )
                    {
                        if ((set.FinishDate + TimeSpan.FromSeconds(30)) >= dateTime)
                        {
                            return set.FinishDate;
                        }
                    }
                }
            }
            return DateTime.MinValue;
        }

        #endregion public methods

        #region private methods

        #endregion private methods
        /// <summary>
        /// The full itself, a differential based on its checkpoint, or an overlapping log count as
        /// part of this range; with no full, nothing does.
        /// </summary>
        internal bool IsWithinRange(BackupFileSet info)
        {
            if (info == _full)
            {
                return true;
            }
            if (null != _full)
            {
                if ((_full.CheckPointLSN == info.DifferentialBaseLSN) || IsOverlappingLog(info))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a backup of this range lacks a backup it depends on.
        /// </summary>
        internal bool NeededBackupsMissing(BackupFileSet info)
        {
            if (info == _full)
            {
                return false;
            }
            if (null == _full)
            {
                return true;
            }
            // A differential needs only this full, so it is missing a dependency exactly when its
            // base LSN differs from the full's checkpoint.
            if (BackupType.Diff == info.BackupType)
            {
                return _full.CheckPointLSN != info.DifferentialBaseLSN;
            }
            // For a log, fetches the sets needed to reach its finish time; a null or empty result
            // counts as missing.
            BackupFileSetCollection fileSets = _backupSets.GetNeededFileSetsForDate(info.FinishDate);
            SqlLSN prevSetLSN = _full.LastLSN;
            if (null == fileSets)
            {
                return true;
            }
            fileSets.SortByStartDate();
            if (1 > fileSets.Count)
            {
                return true;
            }
            // Walks the sets in start order, tracking the highest LSN reached; a log starting
            // beyond it marks a gap. For example, with the full ending at 100 and logs spanning
            // 100 to 150 and 160 to 200, the second log's 160 exceeds 150 and the result is true.
            foreach (BackupFileSet set in fileSets)
            {
                if ((BackupType.Log == set.BackupType) && (prevSetLSN < set.FirstLSN))
                {
                    return true;
                }
                if (set.LastLSN > prevSetLSN)
                {
                    prevSetLSN = set.LastLSN;
                }
            }
            return false;
        }
    }
}
