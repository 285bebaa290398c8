/*
 * Lazily produces the backups needed to restore to pointInTime from a list of ILsnInfo entries. It
 * returns the newest qualifying full backup, then an optional later differential, then the log
 * backups that continue the LSN chain from there. GetEnumerator is an iterator, so the scan, the
 * LSN checks and the optional File.Exists test run only as the caller advances. A
 * BrokenRestoreChainException can therefore surface after earlier items have already been
 * returned. The constructor flags only change how the log phase treats empty logs, overlapping
 * logs and missing log files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Enumerator for time-ordered backups.  Returns only those backups that are neccesary to restore a database to
    /// the given recovery point.
    /// </summary>
    /// <typeparam name="T">The type being enumerated.</typeparam>
    public sealed class RestoreChainEnumerator<T> : IEnumerable<T> where T : ILsnInfo
    {
        #region Fields

        private readonly IList<T> list;
        /// <summary>
        /// When true, each selected log must exist on disk; the full and differential files are not
        /// checked.
        /// </summary>
        private readonly bool checkFile;
        private readonly bool throwLogException;
        /// <summary>
        /// Null means restore to the latest point; otherwise the chosen full and differential must
        /// both be strictly earlier than this time.
        /// </summary>
        private readonly DateTime? pointInTime;
        private readonly bool skipEmptyLogs;

        #endregion Fields

        #region Methods

        public RestoreChainEnumerator(IList<T> list, bool checkFile, DateTime? pointInTime)
        {
            this.list = list;
            this.checkFile = checkFile;
            this.pointInTime = pointInTime;
            // Defaults: overlapping earlier logs are skipped without an error, and empty logs may
            // be skipped.
            this.throwLogException = false;
            this.skipEmptyLogs = true;
        }

        public RestoreChainEnumerator(IList<T> list, bool checkFile, DateTime? pointInTime, bool throwLogException, bool skipEmptyLogs)
            : this(list, checkFile, pointInTime)
        {
            this.throwLogException = throwLogException;
            this.skipEmptyLogs = skipEmptyLogs;
        }
        #endregion Methods

        #region IEnumerable<T> Members

        /// <summary>Returns an enumerator that iterates through the collection.</summary>
        /// <returns>A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // The list is expected oldest first. Scanning from the end finds the newest full
            // backup taken strictly before pointInTime, or the newest full when pointInTime is
            // null. It also finds the newest such differential later than that full. Logs are ignored
            // here.
            int fullIndex = -1;
            int differentialIndex = -1;
            for (int i = this.list.Count - 1; i >= 0; i--)
            {
                switch (this.list[i].BackupType)
                {
                case BackupType.Full:
                    // Only the first match from the end is kept; the break below then stops the
                    // scan.
                    if (fullIndex == -1)
                    {
                        // A full taken at or after pointInTime is passed over, and the scan goes
                        // on to older entries.
                        if (this.pointInTime.HasValue && !(this.list[i].Timestamp < this.pointInTime.Value))
                        {
                            break;
                        }
                        fullIndex = i;
                    }
                    break;

                // A differential only counts if the reverse scan meets it before the full, so it
                // always sits later in the list than the chosen full.
                case BackupType.Differential:
                    if (differentialIndex == -1 && (!this.pointInTime.HasValue || this.list[i].Timestamp < this.pointInTime.Value))
                    {
                        differentialIndex = i;
                    }
                    break;

                default:
                    // continue skips the fullIndex check, so a log never ends the scan.
                    continue;
                }
                if (fullIndex > -1)
                {
                    break;
                }
            }

            // Without a usable full nothing can be restored, and the sequence is empty.
            if (fullIndex <= -1)
            {
                yield break;
            }

            // The full is returned before the differential is validated, so a consumer may receive
            // the full and then the exception.
            yield return this.list[fullIndex];

            if (differentialIndex > -1)
            {
                // The differential must belong to this full: its DatabaseBackupLsn has to equal
                // the full's CheckpointLsn.
                if (this.list[differentialIndex].DatabaseBackupLsn != this.list[fullIndex].CheckpointLsn)
                {
                    throw new BrokenRestoreChainException(string.Format("This differential backup set in {2} belongs to a more recent full backup than the one selected.  The full backup that this differential corresponds to was created between {0:g} and {1:g}.", new object[] { this.list[fullIndex].CheckpointLsn, this.list[differentialIndex].DatabaseBackupLsn, Path.GetFileName(this.list[differentialIndex].FileName) }));
                }
                yield return this.list[differentialIndex];
            }

            // The log chain continues from whichever base comes later; lastLsn is the point the
            // next log must reach back to.
            int startIndex = Math.Max(fullIndex, differentialIndex);
            decimal lastLsn = this.list[startIndex].LastLsn;
            int currentLogIndex = -1;
            int previousLogIndex = -1;
            // Log scanning starts one entry before the base; raising 0 to 1 keeps that start index
            // at 0 instead of -1.
            if (startIndex == 0)
            {
                startIndex = 1;
            }

            for (int i = startIndex - 1; i < this.list.Count; i++)
            {
                T backup = this.list[i];
                if (backup.BackupType != BackupType.Log)
                {
                    continue;
                }
                previousLogIndex = currentLogIndex;
                currentLogIndex = i;
                // Gap check: with lastLsn 100, a log whose FirstLsn is 120 leaves LSNs 100 to 120
                // uncovered, and enumeration ends with an exception.
                if (backup.FirstLsn > lastLsn)
                {
                    throw new BrokenRestoreChainException(string.Format("The log backup set in {2} is too recent to apply to the database.  A one or more log backups that occured between {0:g} and {1:g} must be restored first.", this.list[Math.Max(previousLogIndex, startIndex)].Timestamp, backup.Timestamp, Path.GetFileName(backup.FileName)));
                }
                // A log with equal first and last LSN is skipped when no pointInTime is set or
                // pointInTime lies after the log; otherwise it bypasses the overlap test below and
                // goes on to be returned.
                if (this.skipEmptyLogs && (backup.FirstLsn == backup.LastLsn))
                {
                    if (!this.pointInTime.HasValue || this.pointInTime.Value > backup.Timestamp)
                    {
                        continue;
                    }
                }
                else if (backup.LastLsn <= lastLsn)
                {
                    // Logs that lastLsn already covers are skipped; only a log ending strictly
                    // before lastLsn raises the error, and only when throwLogException is set.
                    if (this.throwLogException && (backup.LastLsn < lastLsn))
                    {
                        throw new BrokenRestoreChainException(string.Format("The log backup {0} is too early to be used with full backup {1}.", backup.FileName, this.list[fullIndex].FileName));
                    }
                    continue;
                }
                if (this.checkFile && !File.Exists(backup.FileName))
                {
                    throw new BrokenRestoreChainException(string.Format("The existance of backup archive {0} cannot be verified.  The backup archives must be located manually.", Path.GetFileName(backup.FileName)));
                }
                // Advancing lastLsn chains the logs: with lastLsn 100, a log spanning 90 to 150 is
                // returned, and the next log must start at or before 150.
                lastLsn = backup.LastLsn;
                yield return backup;
            }
        }

        /// <summary>Returns an enumerator that iterates through a collection.</summary>
        /// <returns>An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Forwards to the generic iterator so that both interfaces walk the same chain.
            return this.GetEnumerator();
        }

        #endregion IEnumerable<T> Members
    }
}
