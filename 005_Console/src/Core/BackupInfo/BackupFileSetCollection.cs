/*
 * A list of backup file sets with the rules for restoring from them. It picks the full,
 * differential and log backups needed to reach a given LSN or point in time, checks that a
 * full/diff/log chain has no gaps or mismatched bases, and tests whether two collections hold
 * matching sets. Several methods sort the list in place by start date first, so calling them
 * reorders the collection. The comparers at the end define both sort orders.
 */
namespace Core.BackupInfo
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    [Serializable()]
    public class BackupFileSetCollection : List<BackupFileSet>, ICloneable
    {
        #region Public Properties -------------------------------------------
        /// <summary>
        /// Returns the server name of the first file set
        /// </summary>
        public string Server
        {
            get
            {
                if (this.Count > 0)
                    return this[0].Server;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the database name of the first file set
        /// </summary>
        public string Database
        {
            get
            {
                if (this.Count > 0)
                    return this[0].Database;
                return string.Empty;
            }
        }
        #endregion

        #region Public Methods ----------------------------------------------
        /// <summary>
        /// Sorts this list in place, earliest start first, with ties broken as
        /// BackupFileSetStartDateComparer defines.
        /// </summary>
        public void SortByStartDate()
        {
            BackupFileSetStartDateComparer c = new BackupFileSetStartDateComparer();

            this.Sort(c);
        }

        /// <summary>
        /// Deep copy: each file set is cloned, so changes to the copy do not reach the original's
        /// sets.
        /// </summary>
        public object Clone()
        {
            BackupFileSetCollection clone = new BackupFileSetCollection();

            clone.Capacity = Count;

            foreach (BackupFileSet fileSet in this)
                clone.Add((BackupFileSet)fileSet.Clone());

            return clone;
        }

        /// <summary>
        /// Walks the sets in start-date order, keeping a base full, an optional diff and the logs
        /// after them, and returns them in that order. Example: full ending at 100, log at 150,
        /// diff at 200, log at 260, target 240. The full becomes the base, the first log is queued,
        /// the diff is kept and clears that log, and the last log is queued and ends the walk,
        /// giving full, diff, last log.
        /// </summary>
        public BackupFileSetCollection GetNeededFileSetsForLSN(Core.BackupInfo.SqlLSN lsn)
        {
            BackupFileSetCollection neededFileSets = new BackupFileSetCollection();
            BackupFileSet fullNeeded = null;
            BackupFileSet diffNeeded = null;
            List<BackupFileSet> neededLogBackups = new List<BackupFileSet>();

            SortByStartDate();

            foreach (BackupFileSet fileSet in this)
            {
                switch (fileSet.BackupType)
                {
                    case Core.BackupInfo.BackupType.Full:
                        // A full ending exactly at the target is enough on its own, so only that
                        // full is returned.
                        if (fileSet.LastLSN == lsn)
                        {
                            neededFileSets.Add(fileSet);
                            return neededFileSets;
                        }
                        else if (fileSet.LastLSN < lsn || fullNeeded == null)
                        {
                            // This is now the full we need to return
                            fullNeeded = fileSet;

                            // A newer base full makes any diff or logs gathered earlier useless,
                            // so they are dropped. The first full is taken even when it ends after
                            // the target.
                            if (diffNeeded != null)
                                diffNeeded = null;

                            if (neededLogBackups.Count > 0)
                                neededLogBackups.Clear();
                        }
                        break;

                    case Core.BackupInfo.BackupType.Diff:
                        // A diff ending exactly at the target needs only the base full in front of
                        // it.
                        if (fileSet.LastLSN == lsn)
                        {
                            if (fullNeeded != null)
                                neededFileSets.Add(fullNeeded);

                            neededFileSets.Add(fileSet);

                            return neededFileSets;
                        }
                        else if (fileSet.LastLSN < lsn)
                        {
                            // A diff ending before the target replaces any earlier one and drops
                            // the logs before it, since the logs after it are enough.
                            diffNeeded = fileSet;

                            if (neededLogBackups.Count > 0)
                                neededLogBackups.Clear();
                        }
                        break;

                    case Core.BackupInfo.BackupType.Log:
                        neededLogBackups.Add(fileSet);
                        break;
                }

                // The first log that reaches the target has already been queued above, and it ends
                // the walk.
                if ((Core.BackupInfo.BackupType.Log == fileSet.BackupType) &&
                    (fileSet.LastLSN >= lsn))
                {
                    break;
                }
            }

            // The result is ordered full, then diff, then logs, which is the order they are
            // applied.
            if (fullNeeded != null)
                neededFileSets.Add(fullNeeded);

            if (diffNeeded != null)
                neededFileSets.Add(diffNeeded);

            neededFileSets.AddRange(neededLogBackups);

            return neededFileSets;
        }

        /// <summary>
        /// Works like GetNeededFileSetsForLSN but on FinishDate, and it stops at the first log that
        /// starts or finishes at or after dateTime. Logs are not dropped during the walk. Instead,
        /// after the walk, logs that lack a LastLSN or end at or before the chosen base's LastLSN
        /// are removed. Example: base full ending at 100 with logs ending at 90 and 150 leaves only
        /// the 150 log.
        /// </summary>
        public BackupFileSetCollection GetNeededFileSetsForDate(System.DateTime dateTime)
        {
            BackupFileSetCollection neededFileSets = new BackupFileSetCollection();
            BackupFileSet fullNeeded = null;
            BackupFileSet diffNeeded = null;
            List<BackupFileSet> neededLogBackups = new List<BackupFileSet>();

            // Stays Null when no full or diff was chosen, in which case no log is filtered out.
            SqlLSN lastLSN = SqlLSN.Null;

            SortByStartDate();

            foreach (BackupFileSet fileSet in this)
            {
                switch (fileSet.BackupType)
                {
                    case BackupType.Full:
                        if (fileSet.FinishDate == dateTime)
                        {
                            neededFileSets.Add(fileSet);
                            return neededFileSets;
                        }
                        else if (fileSet.FinishDate < dateTime || fullNeeded == null)
                        {
                            // This is now the full we need to return
                            fullNeeded = fileSet;

                            if (diffNeeded != null)
                                diffNeeded = null;
                        }
                        break;

                    case Core.BackupInfo.BackupType.Diff:
                        if (fileSet.FinishDate == dateTime)
                        {
                            if (fullNeeded != null)
                                neededFileSets.Add(fullNeeded);

                            neededFileSets.Add(fileSet);
                            return neededFileSets;
                        }
                        else if (fileSet.FinishDate < dateTime)
                        {
                            diffNeeded =  fileSet;
                        }
                        break;

                    case Core.BackupInfo.BackupType.Log:
                        neededLogBackups.Add(fileSet);
                        break;
                }

                if ((Core.BackupInfo.BackupType.Log == fileSet.BackupType) && 
                    (fileSet.StartDate >= dateTime || fileSet.FinishDate >= dateTime))
                {
                    break;
                }
            }

            if (fullNeeded != null)
            {
                neededFileSets.Add(fullNeeded);
                lastLSN = fullNeeded.LastLSN;
            }

            if (diffNeeded != null)
            {
                neededFileSets.Add(diffNeeded);
                // A chosen diff replaces the full's LastLSN as the point the logs must follow.
                lastLSN = diffNeeded.LastLSN;
            }

            if (!SqlLSN.IsNullOrEmpty(lastLSN))
            {
                neededLogBackups.RemoveAll
                (
                    delegate(BackupFileSet bfs)
                    {
                        return SqlLSN.IsNullOrEmpty(bfs.LastLSN) || 
                               bfs.LastLSN <= lastLSN;
                    }
                );
            }

            neededFileSets.AddRange(neededLogBackups);

            return neededFileSets;
        }
        #endregion

        #region Internal Methods -----------------------------------------------
        /// <summary>
        /// Returns true when the counts differ or when a set in this list has no IsMatch partner in
        /// fileSets. Each partner is used once, so duplicates must pair one to one.
        /// </summary>
        internal bool ChangeRequiresCreate(BackupFileSetCollection fileSets)
        {
            if (this.Count != fileSets.Count)
                return true;

            List<BackupFileSet> col1 = new List<BackupFileSet>(this);
            List<BackupFileSet> col2 = new List<BackupFileSet>(fileSets);

            foreach (BackupFileSet fileSet in col1)
            {
                bool match = false;

                foreach (BackupFileSet matchFileSet in col2)
                {
                    if (fileSet.IsMatch(matchFileSet))
                    {
                        // We found a match so move onto the next one
                        col2.Remove(matchFileSet);
                        match = true;

                        // Leaving the inner loop right after the removal keeps the enumerator of
                        // col2 from throwing on the next step.
                        break;
                    }
                }

                if (!match)
                    return true;
            }

            // With equal counts and every set matched, nothing should be left over; any remainder
            // means a change.
            return (col2.Count > 0);
        }

        /// <summary>
        /// Sorts by start date and checks the chain in order, returning true or throwing
        /// ApplicationException; it never returns false. It allows at most one full and one diff,
        /// rejects a diff after a log, requires the full's CheckPointLSN and each diff's
        /// DifferentialBaseLSN to equal the first base LSN recorded, and throws on any diff or log
        /// whose FirstLSN is beyond the previous LastLSN. Example: full ending at 100 followed by a
        /// log starting at 120 reports a missing range from 100 to 120.
        /// </summary>
        internal bool VerifyBackupSet()
        {
            BackupFileSet fullBackup = null;
            BackupFileSet diffBackup = null;
            BackupFileSet logBackup = null;
            BackupFileSet lastBackupUsed = null;

            SqlLSN checkPointLSN = null;
            SqlLSN lastLSN = null;

            SortByStartDate();

            foreach (BackupFileSet fileSet in this)
            {
                if (Core.BackupInfo.BackupType.Full == fileSet.BackupType)
                {
                    if (null != fullBackup)
                        throw new ApplicationException("Multiple full backups are not allowed!");
                    else
                        fullBackup = fileSet;

                    // The first set seen fixes the reference base LSN; when that first set is a
                    // log, its DifferentialBaseLSN becomes the reference.
                    if (null == checkPointLSN)
                        checkPointLSN = fileSet.CheckPointLSN;
                    else if (checkPointLSN != fileSet.CheckPointLSN)
                        throw new ApplicationException("The checkpoint LSN for the full does not match the other backup files!  Verify that the correct full, diff, and log backups are being used.");

                    lastLSN = fileSet.LastLSN;
                    lastBackupUsed = fileSet;
                }
                else
                {
                    if (Core.BackupInfo.BackupType.Diff == fileSet.BackupType)
                    {
                        if (null != diffBackup)
                            throw new ApplicationException("Multiple differential backups are not allowed!");

                        if (null != logBackup)
                            throw new ApplicationException("Out of sequence log and differential backup.  Verify that the correct full, diff, and log backups are specified.");

                        diffBackup = fileSet;

                        lastLSN = fileSet.LastLSN;
                    }
                    else
                    {
                        // A log may follow another log; only diffs are refused once a log has
                        // appeared.
                        logBackup = fileSet;
                    }

                    if (null == checkPointLSN)
                        checkPointLSN = fileSet.DifferentialBaseLSN;
                    else if (checkPointLSN != fileSet.DifferentialBaseLSN
                        && (Core.BackupInfo.BackupType.Diff == fileSet.BackupType))
                        throw new ApplicationException("The differential base does not match the full backup checkpoint LSN.  Verify that the correct full, diff, and log backups are being used.");

                    // The gap check applies only to diffs and logs; a full simply starts the chain
                    // at its LastLSN.
                    if ((null != lastLSN) &&
                        (lastLSN < fileSet.FirstLSN))
                    {
                        throw new ApplicationException(string.Format(
                            "Missing backup between LSN {0} and {1} Date {2} and {3}.  Please add the needed backups to cover the missing LSN range.",
                            lastLSN.ToString(), fileSet.FirstLSN.ToString(),
                            lastBackupUsed.FinishDate.ToString(), fileSet.StartDate.ToString()));
                    }

                    lastBackupUsed = fileSet;

                    lastLSN = fileSet.LastLSN;
                }
            }

            return true;
        }

        /// <summary>
        /// True when a log covers lsn at both ends inclusive, or when a full or diff ends exactly
        /// at lsn. This neither sorts the list nor checks the chain.
        /// </summary>
        public bool IsValidRestorePoint(SqlLSN lsn)
        {
            foreach (BackupFileSet fileSet in this)
            {
                switch (fileSet.BackupType)
                {
                    case BackupType.Log:
                        if (fileSet.FirstLSN <= lsn && fileSet.LastLSN >= lsn)
                            return true;
                        break;

                    case BackupType.Full:
                    case BackupType.Diff:
                        if (fileSet.LastLSN == lsn)
                            return true;
                        break;
                }
            }

            return false;
        }

        internal bool HasLogBackup()
        {
            foreach (BackupFileSet fileSet in this)
            {
                if (BackupType.Log == fileSet.BackupType)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts first, then removes every set finishing at or after date and returns how many were
        /// removed, so only sets finished before date remain.
        /// </summary>
        public int Remove(DateTime date)
        {
            this.SortByStartDate();

            return this.RemoveAll(delegate(BackupFileSet fileSet) { return fileSet.FinishDate >= date; });
        }

        /// <summary>
        /// Returns the last set in the current order (the latest-starting one after a start-date
        /// sort), or null when the list is empty.
        /// </summary>
        public BackupFileSet GetLastBackup()
        {
            if (Count > 0)
                return this[Count - 1];
            return null;
        }

        internal void SortByFirstLSN()
        {
            BackupFileSetFirstLSNComparer c = new BackupFileSetFirstLSNComparer();

            this.Sort(c);
        }
        #endregion
    }

    #region BackupFileSetFirstLSNComparer
    /// <summary>
    /// Nulls sort first. Sets are ordered by FirstLSN when both have one. When the LSNs are equal
    /// or either is empty and the types differ, the log sorts ahead of the other type.
    /// </summary>
    public class BackupFileSetFirstLSNComparer : IComparer<BackupFileSet>
    {
        #region IComparer<BackupFileSet> Members

        public int Compare(BackupFileSet x, BackupFileSet y)
        {
            if ((null == x) && (null == y))
                return 0;

            if ((null == x) || (null == y))
                return (null != x) ? 1 : -1;

            if (null != x && y != null)
            {
                BackupFileSet xFileSet = (BackupFileSet)x;
                BackupFileSet yFileSet = (BackupFileSet)y;

                int result = 0;

                if (!SqlLSN.IsNullOrEmpty(xFileSet.FirstLSN) && !SqlLSN.IsNullOrEmpty(yFileSet.FirstLSN))
                    result = xFileSet.FirstLSN.Compare(yFileSet.FirstLSN);

                if (0 == result && xFileSet.BackupType != yFileSet.BackupType)
                    result = (Core.BackupInfo.BackupType.Log == xFileSet.BackupType) ? -1 : 1;

                return result;
            }

            if (null == x)
                return -1;

            return 1;
        }

        #endregion
    }
    #endregion

    #region BackupFileSetStartDateComparer
    /// <summary>
    /// Orders by StartDate, then by LastLSN when both are present, and then puts a log ahead of a
    /// full or diff. Example: a log and a full with the same start and LastLSN sort log first.
    /// </summary>
    public class BackupFileSetStartDateComparer : IComparer<BackupFileSet>
    {
        #region IComparer<BackupFileSet> Members

        public int Compare(BackupFileSet x, BackupFileSet y)
        {
            if ((null == x) && (null == y))
                return 0;

            if ((null == x) || (null == y))
                return (null != x) ? 1 : -1;

            if (null != x && y != null)
            {
                BackupFileSet xFileSet = (BackupFileSet)x;
                BackupFileSet yFileSet = (BackupFileSet)y;
                
                int result = xFileSet.StartDate.CompareTo(yFileSet.StartDate);

                if (0 == result)
                {
                    if (!SqlLSN.IsNullOrEmpty(xFileSet.LastLSN) && !SqlLSN.IsNullOrEmpty(yFileSet.LastLSN))
                        result = xFileSet.LastLSN.Compare(yFileSet.LastLSN);

                    if (0 == result && xFileSet.BackupType != yFileSet.BackupType)
                        result = (Core.BackupInfo.BackupType.Log == xFileSet.BackupType) ? -1 : 1;
                }

                return result;
            }

            if (null == x)
                return -1;

            return 1;
        }

        #endregion
    }
    #endregion
}
