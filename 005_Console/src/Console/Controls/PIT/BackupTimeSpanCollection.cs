/*
 * Builds one BackupTimeSpan per FullBackupRange found for a VirtualDatabase, sorts them by begin
 * date and tracks the earliest begin and latest end across all of them. Lookups by LSN or by date
 * go to the first span that accepts the value. A map from hour to backup type is built lazily from
 * the sets of every span the first time it is requested, and it is never rebuilt after that.
 */
using System;
using System.Collections.Generic;
using Core.BackupInfo;

namespace Console.Controls.PIT
{
    internal class BackupTimeSpanCollection: List<BackupTimeSpan>
    {
        /// <summary>
        /// Keys are set start times truncated to the hour; the map is null until
        /// GetBackupTypeForHour first needs it.
        /// </summary>
        private Dictionary<DateTime, BackupType> _mapBackupTypeToHour;
        private DateTime _endDate = DateTime.MinValue;
        private DateTime _beginDate = DateTime.MinValue;

        private BackupTimeSpanCollection(){ }
        internal BackupTimeSpanCollection(VirtualDatabase vdb)
        {
            FullBackupRangeCollection rangeSets = new FullBackupRangeCollection(vdb);
            foreach (FullBackupRange range in rangeSets)
            {
                Add(new BackupTimeSpan(range));
                if (range.EndDate > _endDate)
                {
                    _endDate = range.EndDate;
                }
                // MinValue means no begin date has been set yet, so the first range always seeds
                // it.
                if (_beginDate == DateTime.MinValue || range.BeginDate < _beginDate)
                {
                    _beginDate = range.BeginDate;
                }
            }
            // After sorting, the first-match searches below return the earliest qualifying span.
            SortByDate();
        }

        internal DateTime EndDate
        {
            get { return _endDate; }
        }
        internal DateTime BeginDate
        {
            get { return _beginDate; }
        }
        private void SortByDate()
        {
            Sort(delegate(BackupTimeSpan span1, BackupTimeSpan span2)
            {
                return span1.BeginDate.CompareTo(span2.BeginDate);
            });
        }

        /// <summary>
        /// Lazily yields the sets of every span in sorted order and skips spans whose set list is
        /// null.
        /// </summary>
        internal IEnumerable<BackupFileSet> GetBackupSets()
        {
            foreach (BackupTimeSpan span in this)
            {
                IEnumerable<BackupFileSet> sets = span.GetBackupSets();
                if (sets != null)
                {
                    foreach (BackupFileSet set in sets)
                    {
                        yield return set;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first span that accepts the LSN as a restore point is asked; an empty
        /// collection comes back if none accepts it.
        /// </summary>
        internal BackupFileSetCollection GetBackupSets(SqlLSN lsn)
        {
            foreach (BackupTimeSpan span in this)
            {
                if (span.IsValidRestorePoint(lsn))
                {
                    return span.GetBackupSets(lsn);
                }
            }
            return new BackupFileSetCollection();
        }

        internal BackupFileSetCollection GetBackupSets(DateTime date)
        {
            foreach (BackupTimeSpan span in this)
            {
                if (span.IsSelectableTime(date))
                {
                    return span.GetBackupSets(date);
                }
            }
            return new BackupFileSetCollection();
        }

        /// <summary>
        /// The hour is added to midnight of date's day, so hour 25 rolls into the next day. When no
        /// entry exists, TryGetValue overwrites actualType with the enum's default value.
        /// </summary>
        internal BackupType GetBackupTypeForHour(DateTime date, int hour)
        {

            DateTime mapDate = new DateTime(date.Year, date.Month, date.Day,0,0,0).AddHours(hour);
            BackupType actualType = BackupType.Unknown;

            if (_mapBackupTypeToHour == null)
            {
                CreateBackupTypeMap();
            }

            _mapBackupTypeToHour.TryGetValue(mapDate, out actualType);

            return actualType;
        }

        /// <summary>
        /// Precedence within one hour: a full backup always replaces the entry; any other non-log
        /// type replaces an entry that is not Full; a log only fills an empty hour. Example: a log
        /// at 09:10, a diff at 09:40 and a full at 09:50 leave 09:00 as Full, while a diff followed
        /// by a log leaves Diff.
        /// </summary>
        private void CreateBackupTypeMap()
        {
            IEnumerable<BackupFileSet> sets = GetBackupSets();
            _mapBackupTypeToHour = new Dictionary<DateTime, BackupType>();

            if (sets != null)
            {
                DateTime mapDate = DateTime.MinValue; 
                BackupType current;

                foreach (BackupFileSet set in sets)
                {
                    // Truncate to the hour so the key matches the one built in
                    // GetBackupTypeForHour.
                    mapDate = new DateTime(set.StartDate.Year, set.StartDate.Month, set.StartDate.Day, set.StartDate.TimeOfDay.Hours, 0,0);
                    if (set.BackupType == BackupType.Full)
                    {
                        _mapBackupTypeToHour[mapDate] = set.BackupType;
                    }
                    else
                    {
                        if (_mapBackupTypeToHour.TryGetValue(mapDate, out current))
                        {
                            if (BackupType.Full != current
                                && BackupType.Log != set.BackupType)
                            {
                                _mapBackupTypeToHour[mapDate] = set.BackupType;
                            }
                        }
                        else
                            _mapBackupTypeToHour[mapDate] = set.BackupType;
                    }
                }
            }
        }

        /// <summary>
        /// Check the overall bounds first so out-of-range times return without visiting the spans.
        /// </summary>
        internal bool IsSelectableTime(DateTime dateTime)
        {
            if (dateTime < _beginDate || dateTime > _endDate)
            {
                return false;
            }

            foreach (BackupTimeSpan span in this)
            {
                if (span.IsSelectableTime(dateTime))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
