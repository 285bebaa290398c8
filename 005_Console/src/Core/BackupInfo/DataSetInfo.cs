/*
 * Holds the description of one backup data set inside one backup file: its place in a striped
 * media set, the SQL Server identity it came from, and the LSN values that place it in a restore
 * chain. The header constructor fills it from a parsed archive header. When that header carries no
 * SQL_CONFIG_INFO, the LSN and server fields keep defaults and MissingConfigInfo is set. Coalesce
 * later copies those fields from a stripe of the same media set that has them. IsSameStripeBackup
 * and IsMatch are the comparisons DataSetInfoCollection uses to group, order and check stripes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Core.Win32;

namespace Core.BackupInfo
{
    [Serializable]
    public class DataSetInfo : ICloneable
    {
        #region private members

        /// <summary>
        /// Total stripe files in the media set; the header constructor sets it to the stripe child
        /// count plus one, so a header reporting 2 children gives 3.
        /// </summary>
        private int _stripeFileCount;
        /// <summary>
        /// One-based position of this file within its stripe set; 1 marks the primary stripe that
        /// DataSetInfoCollection.PrimaryStripe looks for.
        /// </summary>
        private int _stripeSeqNo;
        private int _dataSet;
        private bool _passwordRequired;
        private bool _missingMaps;

        /// <summary>
        /// True when the header had no SQL_CONFIG_INFO, so server version, LSNs and differential
        /// base hold defaults until Coalesce fills them.
        /// </summary>
        private bool _missingConfigInfo;

        /// <summary>
        /// Identifies the stripe set; DataSetInfoCollection.GetBackupSets treats Guid.Empty as an
        /// unstriped backup.
        /// </summary>
        private Guid _mediaSetId = Guid.Empty;

        private string _file = string.Empty;

        private BackupType _backupSetType;
        private BackupSource _source;
        private ArrayList _databaseFiles = new ArrayList();
        private string _server = string.Empty;
        private int _serverVersion;
        private string _database = string.Empty;
        private DateTime _backupStart = DateTime.MinValue;
        private DateTime _backupFinish = DateTime.MinValue;

        private SqlLSN _firstLSN;
        private SqlLSN _lastLSN;
        private SqlLSN _checkPointLSN;
        private Guid _differentialBaseGUID = Guid.Empty;
        private SqlLSN _differentialBaseLSN;

        #endregion private members

        public DataSetInfo()
        {
        }

        public DataSetInfo(BackupSetHeaderWithArchive header)
        {
            // Scans the header's extended info for the first SQL_CONFIG_INFO entry. List.Find
            // returns null when there is none, and every config-dependent field below then falls
            // back to a default.
            SQL_CONFIG_INFO configInfo = (SQL_CONFIG_INFO) new List<ISQL_INFO>(header.SetHeader.ExtendedInfo).Find(delegate(ISQL_INFO isi) { return isi is SQL_CONFIG_INFO; });

            // Atlas-format headers with at least one stripe child take the stripe set id, so all
            // stripes share one media set id; otherwise the backup set's own guid is used.
            if (SQLsafeVersion.Atlas == header.AssemblyVersion && 0 < header.NumberOfStripeChildren)
            {
                _mediaSetId = header.StripeSet;
            }
            else
            {
                _mediaSetId = header.SetHeader.BackupSetGuid;
            }
            _stripeFileCount = (int) header.NumberOfStripeChildren + 1;
            // The header numbers stripe files from zero; adding one gives the one-based sequence,
            // so stripe file 0 becomes sequence 1, the primary stripe.
            _stripeSeqNo = (int) header.StripeFileNumber + 1;

            // Assigned to the field directly, so the conversion done by the File setter is not
            // applied here.
            _file = header.BackupArchiveFilename;
            // from SetMap
            _dataSet = header.SetHeader.BackupSetIndex;
            _databaseFiles = header.SetHeader.DatabaseFiles;
            _passwordRequired = EncryptionType.None != header.SetHeader.EncryptionTypeUsed;
            _missingMaps = !(header.SetHeader.MapsExist);

            _missingConfigInfo = (null == configInfo);

            // Shifts the header's numbering up by one to map onto BackupType, so a header value of
            // 0 becomes the enum value 1.
            _backupSetType = (BackupType) header.SetHeader.BackupType + 1;
            _source = BackupSource.Unknown;
            _server = header.SetHeader.ServerInstanceName;
            _database = header.SetHeader.Database;
            _serverVersion = (null == configInfo) ? 0 : (int) configInfo.ServerVersionInt;
            _backupStart = header.SetHeader.StartTime;
            _backupFinish = header.SetHeader.StartTime;

            _firstLSN = (null == configInfo) ? new SqlLSN() : new SqlLSN(configInfo.FirstLsn.ToString());
            _lastLSN = (null == configInfo) ? new SqlLSN() : new SqlLSN(configInfo.LastLsn.ToString());
            _checkPointLSN = (null == configInfo) ? new SqlLSN() : new SqlLSN(configInfo.CheckPointLsn.ToString());
            _differentialBaseGUID = (null == configInfo) ? Guid.Empty : configInfo.LastFullDatabaseBackup;
            _differentialBaseLSN = (null == configInfo) ? new SqlLSN() : new SqlLSN(configInfo.DatabaseBackupLsn.ToString());
        }

        #region ICloneable implementation

        /// <summary>
        /// Starts from a memberwise copy, then gives the clone new SqlLSN instances built from each
        /// of the four LSNs in place of the copied references.
        /// </summary>
        public object Clone()
        {
            DataSetInfo info = (DataSetInfo) MemberwiseClone();

            info._firstLSN = new SqlLSN(_firstLSN);
            info._lastLSN = new SqlLSN(_lastLSN);
            info._checkPointLSN = new SqlLSN(_checkPointLSN);
            info._differentialBaseLSN = new SqlLSN(_differentialBaseLSN);
            return info;
        }

        #endregion ICloneable implementation

        /// <summary>
        /// Merges from the collection's primary stripe (sequence 1). Returns false when the
        /// collection is null or has no primary stripe, because Coalesce(null) returns false.
        /// </summary>
        public bool Coalesce(DataSetInfoCollection dataSets)
        {
            return (null != dataSets) && Coalesce(dataSets.PrimaryStripe);
        }

        /// <summary>
        /// Fills this entry's metadata from another stripe of the same backup, returning true only
        /// when it did so.
        /// </summary>
        public bool Coalesce(DataSetInfo info)
        {
            // Nothing is done when this entry already has config info.
            if ((null == info) || !_missingConfigInfo)
            {
                return false;
            }
            // The donor must belong to the same media set and must itself carry config info.
            if ((0 != info.MediaSetId.CompareTo(_mediaSetId) || info.MissingConfigInfo))
            {
                return false;
            }
            // Stripe count and data set index must also agree, so stripes of a different backup
            // set in the same media set are not mixed in.
            if (_stripeFileCount != info.StripeFileCount || _dataSet != info.DataSet)
            {
                return false;
            }
            // File, stripe sequence, media set id, data set index and database file list stay
            // those of this entry. MissingConfigInfo becomes false, because the donor was checked
            // to have config info.
            _passwordRequired = info.PasswordRequired;
            _missingConfigInfo = info.MissingConfigInfo;
            _missingMaps = info.MissingMaps;
            _backupSetType = info.BackupSetType;
            _source = info.Source;
            _server = info.Server;
            _database = info.Database;
            _serverVersion = info.ServerVersion;
            _backupStart = info.BackupStart;
            _backupFinish = info.BackupFinish;
            _firstLSN = info.FirstLSN;
            _lastLSN = info.LastLSN;
            _checkPointLSN = info.CheckPointLSN;
            _differentialBaseGUID = info.DifferentialBaseGUID;
            _differentialBaseLSN = info.DifferentialBaseLSN;
            return true;
        }

        #region public members

        public Guid MediaSetId
        {
            get { return _mediaSetId; }
            set { _mediaSetId = value; }
        }

        public int StripeFileCount
        {
            get { return _stripeFileCount; }
            set { _stripeFileCount = value; }
        }

        public int StripeSeqNo
        {
            get { return _stripeSeqNo; }
            set { _stripeSeqNo = value; }
        }

        public int DataSet
        {
            get { return _dataSet; }
            set { _dataSet = value; }
        }

        public ArrayList DatabaseFiles
        {
            get { return _databaseFiles; }
            set { _databaseFiles = value; }
        }

        public bool PasswordRequired
        {
            get { return _passwordRequired; }
            set { _passwordRequired = value; }
        }

        public bool MissingMaps
        {
            get { return _missingMaps; }
            set { _missingMaps = value; }
        }

        public bool MissingConfigInfo
        {
            get { return _missingConfigInfo; }
            set { _missingConfigInfo = value; }
        }

        public BackupType BackupSetType
        {
            get { return _backupSetType; }
            set { _backupSetType = value; }
        }

        public BackupSource Source
        {
            get { return _source; }
            set { _source = value; }
        }

        /// <summary>
        /// Values set through this property pass through WNet.GetUNCPath before being stored;
        /// IsMatch compares the stored text case-insensitively.
        /// </summary>
        public string File
        {
            get { return _file; }
            set { _file = WNet.GetUNCPath(value); }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        public int ServerVersion
        {
            get { return _serverVersion; }
            set { _serverVersion = value; }
        }

        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        public DateTime BackupStart
        {
            get { return _backupStart; }
            set { _backupStart = value; }
        }

        public DateTime BackupFinish
        {
            get { return _backupFinish; }
            set { _backupFinish = value; }
        }

        public SqlLSN FirstLSN
        {
            get { return _firstLSN; }
            set { _firstLSN = value; }
        }

        public SqlLSN LastLSN
        {
            get { return _lastLSN; }
            set { _lastLSN = value; }
        }

        public SqlLSN CheckPointLSN
        {
            get { return _checkPointLSN; }
            set { _checkPointLSN = value; }
        }

        public Guid DifferentialBaseGUID
        {
            get { return _differentialBaseGUID; }
            set { _differentialBaseGUID = value; }
        }

        public SqlLSN DifferentialBaseLSN
        {
            get { return _differentialBaseLSN; }
            set { _differentialBaseLSN = value; }
        }

        #endregion public members

        #region public methods

        public override string ToString()
        {
            return string.Format("Server:{0} Database:{1} AsOf:{2}", _server, _database, _backupStart);
        }

        #endregion public methods

        /// <summary>
        /// Copies only the stripe identity: media set id, stripe count and sequence number. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public void CopyRaidInfo(DataSetInfo from)
        {
            _mediaSetId = from.MediaSetId;
            _stripeFileCount = from.StripeFileCount;
            _stripeSeqNo = from.StripeSeqNo;
        }

        /// <summary>
        /// This is an introduction to comparing BackupSets and we can't really assume
        /// much about the "other" dataset.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool IsSameStripeBackup(DataSetInfo info)
        {
            // A stripe count of zero or less never matches; this includes an entry built by the
            // parameterless constructor.
            if (0 >= StripeFileCount)
            {
                return false;
            }

            // Type, database and server are compared only when both entries have config info or
            // both lack it, with case ignored for the names. When exactly one lacks it, only media
            // set and data set decide.
            if (info.MissingConfigInfo == MissingConfigInfo)
            {
                // if we're missing the config info in either one, skip these checks until after coallescing...

                if (BackupSetType != info.BackupSetType)
                {
                    return false;
                }
                if (0 != string.Compare(Database, info.Database, true))
                {
                    return false;
                }
                if (0 != string.Compare(Server, info.Server, true))
                {
                    return false;
                }
            }

            // Media set id and data set index must match in every case, so entries from different
            // stripe sets, or from different sets in one file, are rejected.
            if (MediaSetId != info.MediaSetId)
            {
                return false;
            }
            if (DataSet != info.DataSet)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats two entries as the same when they name the same file (ignoring case) and the same
        /// data set index; DataSetInfoCollection.IsMatch applies it pairwise.
        /// </summary>
        internal bool IsMatch(DataSetInfo dataSetInfo)
        {
            if (0 != string.Compare(_file, dataSetInfo._file, true))
            {
                return false;
            }

            return _dataSet == dataSetInfo._dataSet;
        }
    }
}
