/*
 * Wraps one FullBackupRange for the point-in-time timeline. Its date and LSN bounds and its set
 * lookups are passed through to the range, and they fall back to MinValue, SqlLSN.Null or an empty
 * collection when no range is held. CalcBackupRects lays out a rectangle for each backup file set
 * that overlaps the visible window and stores them in _mapRects. DrawItem and
 * GetBackupSetFromPoint then read that map, so CalcBackupRects must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Core.BackupInfo;

namespace Console.Controls.PIT
{
    internal class BackupTimeSpan
    {
        private FullBackupRange _range;
        /// <summary>
        /// Layout of each visible file set, rebuilt from scratch by every CalcBackupRects call; it
        /// is null until the first call.
        /// </summary>
        private Dictionary<BackupFileSet, Rectangle> _mapRects;

        private BackupTimeSpan(){ }
        internal BackupTimeSpan(FullBackupRange range)
        {
            _range = range;
        }

        internal DateTime BeginDate 
        {
            get 
            { 
                if (_range != null)
                    return _range.BeginDate; 

                return DateTime.MinValue;
            }
        }

        internal DateTime EndDate
        {
            get
            {
                if (_range != null)
                    return _range.EndDate;

                return DateTime.MinValue;
            }
        }

        internal SqlLSN BeginLSN
        {
            get
            {
                if (_range != null)
                {
                    return _range.BeginLSN;
                }
                return SqlLSN.Null;
            }
        }

        internal SqlLSN EndLSN
        {
            get
            {
                if (_range != null)
                {
                    return _range.EndLSN;
                }
                return SqlLSN.Null;
            }
        }

        /// <summary>
        /// Replaces the map with one rectangle per file set that overlaps [start, end], each placed
        /// by ComputeRect. It returns the largest Right among them, or 0 when none overlap, and the
        /// display uses that value to widen its own row.
        /// </summary>
        internal int CalcBackupRects(Rectangle rectParm, DateTime start, DateTime end, float pixelsPerMinute)
        {
            _mapRects = new Dictionary<BackupFileSet, Rectangle>();
            Rectangle rectNew;
            int maxRight = 0;

            if (_range != null && _range.BackupSets != null)
            {
                foreach (BackupFileSet set in _range.BackupSets)
                {
                    if (IsWithinRange(set, start, end))
                    {
                        rectNew = ComputeRect(rectParm, set, start, end, pixelsPerMinute);
                        maxRight = Math.Max(maxRight, rectNew.Right);
                        // Dictionary.Add throws ArgumentException if BackupSets yields the same
                        // set twice.
                        _mapRects.Add(set, rectNew);
                    }
                }
            }

            return maxRight;
        }

        /// <summary>
        /// rectParm is a struct copy, so changing it leaves the caller's rectangle alone; only its
        /// Y and Height carry over, and X is measured from 0. Example: start 10:00, end 12:00, 2
        /// pixels per minute and a set from 10:30 to 13:00 give X = 30*2 = 60; the end is clipped
        /// to 12:00, so Width = 90*2 = 180; Inflate(-1,-1) then gives X 61 and width 178.
        /// </summary>
        private Rectangle ComputeRect(Rectangle rectParm, BackupFileSet fileSet, DateTime start, DateTime end, float pixelsPerMinute)
        {
            TimeSpan span;
            // Clip the set's finish to the window end so a set running past the window stops at
            // its edge.
            DateTime adjEnd = (end < fileSet.FinishDate) ? end : fileSet.FinishDate;
            rectParm.X = 0;
            rectParm.Width = 0;

            if (fileSet.StartDate > start)
            {
                span = fileSet.StartDate - start;
                rectParm.X = (int)(span.TotalMinutes * pixelsPerMinute + 0.5);
                span = adjEnd - fileSet.StartDate;
            }
            else
            {
                // A set that began at or before the window start keeps X at 0, so only the part
                // inside the window is measured.
                span = adjEnd - start;
            }
            rectParm.Width = (int)(span.TotalMinutes * pixelsPerMinute + 0.5);
            // Minimum width is half a minute's worth of pixels, e.g. 5 at 10 pixels per minute.
            // The cast truncates, so below 2 pixels per minute the minimum is 0, Inflate can leave
            // the width at or below zero, and DrawItem then skips the rectangle.
            if (rectParm.Width < (int)(pixelsPerMinute / 2.0))
            {
                rectParm.Width = (int)(pixelsPerMinute / 2.0);
            }
            rectParm.Inflate(-1,-1);
            return rectParm;
        }

        /// <summary>
        /// Touching an edge counts as overlapping; a set is excluded only if it finishes before
        /// start or starts after end.
        /// </summary>
        private bool IsWithinRange(BackupFileSet fileSet, DateTime start, DateTime end)
        {
            if (fileSet.FinishDate < start)
                return false;

            if (fileSet.StartDate > end)
                return false;

            return true;
        }

        /// <summary>
        /// Fills each laid-out rectangle as a rounded shape coloured by backup type; types other
        /// than Full, Diff and Log are left undrawn.
        /// </summary>
        internal void DrawItem(Graphics g)
        {
            foreach (KeyValuePair<BackupFileSet, Rectangle> pair in _mapRects)
            {
                if (pair.Value.Width > 0)
                {
                    using (System.Drawing.Drawing2D.GraphicsPath path = Console.Helpers.UI.GraphicsHelper.RoundRect(pair.Value, 6))
                    {
                        switch (pair.Key.BackupType)
                        {
                            case BackupType.Full:
                                g.FillPath(Brushes.Blue, path);
                                break;
                            case BackupType.Diff:
                                g.FillPath(Brushes.LightBlue, path);
                                break;
                            case BackupType.Log:
                                g.FillPath(Brushes.Green, path);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the overloads below, this does not check BackupSets for null, so it can return
        /// null; the collection's enumeration skips that case.
        /// </summary>
        internal IEnumerable<BackupFileSet> GetBackupSets()
        {
            if (_range != null)
            {
                return _range.BackupSets;
            }
            return new List<BackupFileSet>();
        }

        internal BackupFileSetCollection GetBackupSets(DateTime dateTime)
        {
            if (_range != null && _range.BackupSets != null)
            {
                return _range.BackupSets.GetNeededFileSetsForDate(dateTime);
            }
            return new BackupFileSetCollection();
        }

        internal BackupFileSetCollection GetBackupSets(SqlLSN lsn)
        {
            if (_range != null && _range.BackupSets != null)
            {
                return _range.BackupSets.GetNeededFileSetsForLSN(lsn);
            }
            return new BackupFileSetCollection();
        }

        /// <summary>
        /// Requires a non-null range, as does GetClosestSelectable; IsWithinLog and
        /// IsValidRestorePoint return false instead.
        /// </summary>
        internal bool IsSelectableTime(DateTime dateTime)
        {
            return _range.IsSelectableTime(dateTime);
        }

        internal bool IsValidRestorePoint(SqlLSN lsn)
        {
            return (_range != null && _range.BackupSets != null && _range.BackupSets.IsValidRestorePoint(lsn));
        }

        internal bool IsWithinLog(DateTime dateTime)
        {
            return (_range != null && _range.IsWithinLog(dateTime));
        }

        internal DateTime GetClosestSelectable(DateTime dateTime, bool snap)
        {
            return _range.GetClosestSelectable(dateTime, snap);
        }

        /// <summary>
        /// Returns the first rectangle in map order that contains the point, or null. The rectangle
        /// is a copy, so widening it for the test leaves the map unchanged; one narrower than 4
        /// pixels grows by 4 minus its width on each side, e.g. width 1 becomes 7.
        /// </summary>
        internal BackupFileSet GetBackupSetFromPoint(Point point)
        {
            Rectangle rectocmp;
            foreach (KeyValuePair<BackupFileSet, Rectangle> pair in _mapRects)
            {
                rectocmp = pair.Value;
                if (rectocmp.Width < 4)
                {
                    rectocmp.Inflate(4 - rectocmp.Width, 0);
                }
                if (rectocmp.Contains(point))
                {
                    return pair.Key;
                }
            }
            return null;
        }
    }
}
