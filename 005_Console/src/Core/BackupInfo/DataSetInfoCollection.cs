/*
 * Groups DataSetInfo entries that together form one backup set, usually the stripes of one striped
 * backup, and answers questions about the group. GetBackupSets splits a flat list into such
 * groups. The summary properties then read the first entry, and Coalesce copies config info from
 * the primary stripe into stripes that lack it. Several methods sort the list in place by stripe
 * sequence number, so calling them changes the order of entries. GetMissingStripeSeqNo and
 * AddMissingStripedDataSets index this[0] and so fail on an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Core.BackupInfo
{
    [Serializable]
    public class DataSetInfoCollection : List<DataSetInfo>, ICloneable
    {
        #region public methods

        /// <summary>
        /// Deep-copies each entry through DataSetInfo.Clone, so the copy can be changed without
        /// touching this collection's entries.
        /// </summary>
        public object Clone()
        {
            DataSetInfoCollection cloned = new DataSetInfoCollection();
            cloned.Capacity = Count;
            foreach (DataSetInfo original in this)
            {
                cloned.Add((DataSetInfo) original.Clone());
            }
            return cloned;
        }

        /// <summary>
        /// Splits the entries into backup sets. Unstriped entries become one-entry groups in input
        /// order; striped entries are grouped first by media set id and then by data set index.
        /// </summary>
        public List<DataSetInfoCollection> GetBackupSets()
        {
            List<DataSetInfoCollection> backupSets = new List<DataSetInfoCollection>();
            DataSetInfoCollection currentSet;
            Dictionary<int, DataSetInfoCollection> dataSetDictionary;
            Dictionary<Guid, Dictionary<int, DataSetInfoCollection>> mediaSetDictionary =
                new Dictionary<Guid, Dictionary<int, DataSetInfoCollection>>();
            foreach (DataSetInfo info in this)
            {
                // Guid.Empty or a stripe count of 1 or less marks an entry that needs no partner
                // stripes.
                if (Guid.Empty == info.MediaSetId || 1 >= info.StripeFileCount)
                {
                    // We have a normal backup set; add it.
                    currentSet = new DataSetInfoCollection();
                    currentSet.Add(info);
                    backupSets.Add(currentSet);
                }
                else if (mediaSetDictionary.ContainsKey(info.MediaSetId))
                {
                    // We've seen this mediaset already; get its dataset dictionary.
                    dataSetDictionary = mediaSetDictionary[info.MediaSetId];
                    // Check for the given dataset number.
                    if (dataSetDictionary.ContainsKey(info.DataSet))
                    {
                        // We've seen this backupset already; add it.
                        dataSetDictionary[info.DataSet].Add(info);
                    }
                    else
                    {
                        currentSet = new DataSetInfoCollection();
                        currentSet.Add(info);
                        dataSetDictionary.Add(info.DataSet, currentSet);
                    }
                }
                else
                {
                    // We have a new MediaSet (AWE or EMC) backupset; add it.
                    dataSetDictionary = new Dictionary<int, DataSetInfoCollection>();
                    currentSet = new DataSetInfoCollection();
                    currentSet.Add(info);
                    dataSetDictionary.Add(info.DataSet, currentSet);
                    mediaSetDictionary.Add(info.MediaSetId, dataSetDictionary);
                }
            }
            // Striped groups are appended only after the loop, behind every unstriped group. For
            // example, two entries sharing media set G, stripe count 2 and data set 1, plus one
            // entry with Guid.Empty, yield the Guid.Empty group first and then one group of two.
            foreach (Dictionary<int, DataSetInfoCollection> mediaGroups in mediaSetDictionary.Values)
            {
                backupSets.AddRange(mediaGroups.Values);
            }
            return backupSets;
        }

        #endregion public methods

        #region public properties

        /// <summary>
        /// This and the other single-value properties below read only the first entry, assuming all
        /// entries describe the same backup; an empty collection returns the shown default.
        /// </summary>
        public BackupType BackupType
        {
            get { return (Count > 0) ? this[0].BackupSetType : BackupType.Unknown; }
        }

        public BackupSource Source
        {
            get { return (Count > 0) ? this[0].Source : BackupSource.Unknown; }
        }

        public bool PasswordRequired
        {
            get { return Count > 0 && this[0].PasswordRequired; }
        }

        /// <summary>
        /// True if any entry lacks maps, unlike the properties that read only the first entry.
        /// </summary>
        public bool MissingMaps
        {
            get
            {
                foreach (DataSetInfo set in this)
                {
                    if (set.MissingMaps)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first entry with stripe sequence 1, or null when none is present, for
        /// example when only later stripes were found.
        /// </summary>
        public DataSetInfo PrimaryStripe
        {
            get
            {
                foreach (DataSetInfo set in this)
                {
                    if (1 == set.StripeSeqNo)
                    {
                        return set;
                    }
                }
                return null;
            }
        }

        public string Server
        {
            get { return (Count > 0) ? this[0].Server : string.Empty; }
        }

        public int ServerVersion
        {
            get { return (Count > 0) ? this[0].ServerVersion : 0; }
        }

        public string Database
        {
            get { return (Count > 0) ? this[0].Database : string.Empty; }
        }

        public Guid MediaSetId
        {
            get { return (Count > 0) ? this[0].MediaSetId : Guid.Empty; }
        }

        public int DataSet
        {
            get { return (Count > 0) ? this[0].DataSet : 0; }
        }

        public DateTime StartDate
        {
            get { return (Count > 0) ? this[0].BackupStart : DateTime.MinValue; }
        }

        public DateTime FinishDate
        {
            // An empty collection reports DateTime.MaxValue here, while StartDate reports
            // DateTime.MinValue.
            get { return (Count > 0) ? this[0].BackupFinish : DateTime.MaxValue; }
        }

        public SqlLSN CheckPointLSN
        {
            get { return (Count > 0) ? this[0].CheckPointLSN : SqlLSN.Null; }
        }

        public SqlLSN DifferentialBaseLSN
        {
            get { return (Count > 0) ? this[0].DifferentialBaseLSN : SqlLSN.Null; }
        }

        public SqlLSN LastLSN
        {
            get { return (Count > 0) ? this[0].LastLSN : SqlLSN.Null; }
        }

        public SqlLSN FirstLSN
        {
            get { return (Count > 0) ? this[0].FirstLSN : SqlLSN.Null; }
        }

        /// <summary>
        /// Lists each entry's file on its own line, pre-sizing the builder at 260 characters per
        /// entry; an empty collection gives an empty string.
        /// </summary>
        public string Files
        {
            get
            {
                if (Count > 0)
                {
                    StringBuilder sb = new StringBuilder(Count * 260);
                    foreach (DataSetInfo infoObj in this)
                    {
                        sb.AppendLine(infoObj.File);
                    }
                    return sb.ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Does nothing, not even sorting, when there is no primary stripe. If the primary itself
        /// lacks config info, it is passed to its own Coalesce, which returns false.
        /// </summary>
        public void Coalesce()
        {
            DataSetInfo primary = PrimaryStripe;
            if (null != primary)
            {
                foreach (DataSetInfo datasetObj in this)
                {
                    if (datasetObj.MissingConfigInfo)
                    {
                        datasetObj.Coalesce(primary);
                    }
                }
                SortByStripeSeqNo();
            }
        }

        #endregion public properties

        #region public methods

        /// <summary>
        /// Returns the stripe sequence numbers absent from the stripe set of the lowest-numbered
        /// entry, sorting the collection in place first.
        /// </summary>
        public List<int> GetMissingStripeSeqNo()
        {
            List<int> missing = new List<int>(this[0].StripeFileCount);

            int stripeSeqNo = 0;

            // Sorting first makes this[0] the lowest sequence number and lets the loop find gaps
            // in one pass; entries that fail IsSameStripeBackup against it are skipped.
            SortByStripeSeqNo();
            foreach (DataSetInfo info in this)
            {
                if (this[0].IsSameStripeBackup(info))
                {
                    while (++stripeSeqNo < info.StripeSeqNo)
                    {
                        missing.Add(stripeSeqNo);
                    }
                }
            }
            // Adds the numbers after the highest one seen, up to the stripe count. For example,
            // with 4 stripes and sequences 1 and 3 present, the loop above adds 2 and this loop
            // adds 4.
            while (stripeSeqNo++ < this[0].StripeFileCount)
            {
                missing.Add(stripeSeqNo);
            }
            return missing;
        }

        /// <summary>
        /// True when the entries form one whole backup: either a single unstriped entry, or stripes
        /// of one backup numbered exactly 1 to Count after sorting.
        /// </summary>
        public bool IsCompleteBackupSet()
        {
            int count = 0;
            // no backup sets, not complete
            if (Count <= 0)
            {
                return false;
            }

            // non-striped backups are easy
            if (1 == Count && (0 == this[0].StripeFileCount || 1 == this[0].StripeFileCount))
            {
                return true;
            }
            // fewer stripe set members than stripes, fail

            if (this[0].StripeFileCount > Count)
            {
                return false;
            }
            // count them up and compare with good ones

            SortByStripeSeqNo();
            foreach (DataSetInfo info in this)
            {
                if (!this[0].IsSameStripeBackup(info))
                {
                    return false;
                }
                // Sequence numbers must run 1, 2, 3 without gaps or repeats; with 3 stripes,
                // sequences 1, 2, 4 fail at the third entry.
                if (++count != info.StripeSeqNo)
                {
                    return false;
                }
            }
            return true;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Sorts in place with List.Sort, which does not keep the relative order of entries with
        /// equal sequence numbers.
        /// </summary>
        private void SortByStripeSeqNo()
        {
            Sort(delegate(DataSetInfo info1, DataSetInfo info2) { return info1.StripeSeqNo.CompareTo(info2.StripeSeqNo); });
        }

        #endregion private methods

        /// <summary>
        /// Compares only the first entries of the two collections; an empty collection on either
        /// side counts as a match.
        /// </summary>
        internal bool IsSameStripeBackup(DataSetInfoCollection backupsetCollection)
        {
            //check for empty set case...
            if (0 >= Count || 0 >= backupsetCollection.Count)
            {
                return true;
            }

            return this[0].IsSameStripeBackup(backupsetCollection[0]);
        }

        internal bool StripeSeqNoExists(int seqNo)
        {
            foreach (DataSetInfo info in this)
            {
                if (info.StripeSeqNo == seqNo)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first entry with the given data set index, or null.
        /// </summary>
        public DataSetInfo GetDataSet(int dSet)
        {
            DataSetInfo result = null;
            foreach (DataSetInfo info in this)
            {
                if (info.DataSet == dSet)
                {
                    result = info;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Requires equal counts, then sorts both collections in place and requires the same file
        /// and data set index at each position.
        /// </summary>
        internal bool IsMatch(DataSetInfoCollection matchSet)
        {
            if (Count != matchSet.Count)
            {
                return false;
            }
            SortByStripeSeqNo();
            matchSet.SortByStripeSeqNo();
            for (int i = 0; i < Count; ++i)
            {
                if (!this[i].IsMatch(matchSet[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the entries of dataSets that belong to the same stripe backup as this[0] and whose
        /// sequence number is not yet present, returning true if any were added. The added
        /// instances are shared with dataSets and the result is not re-sorted. Because
        /// StripeSeqNoExists sees entries added earlier in this loop, two incoming entries with the
        /// same sequence number add only one.
        /// </summary>
        public bool AddMissingStripedDataSets(DataSetInfoCollection dataSets)
        {
            bool add = false;
            foreach (DataSetInfo info in dataSets)
            {
                if (this[0].IsSameStripeBackup(info) && (!StripeSeqNoExists(info.StripeSeqNo)))
                {
                    Add(info);
                    add = true;
                }
            }
            return add;
        }
    }
}
