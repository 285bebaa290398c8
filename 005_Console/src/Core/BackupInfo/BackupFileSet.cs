/*
 * Describes one backup within a set of backup files. It stores the backup type, data set number
 * and two password fields itself, and reads server, database, dates and LSNs from a wrapped
 * DataSetInfoCollection. Most of those getters fall back to an empty string, zero, MinValue,
 * Unknown or SqlLSN.Null when no collection is attached. Striped files of the same backup are
 * merged into the collection, and IsMatch compares two sets field by field. The class is
 * serializable and cloneable.
 */
namespace Core.BackupInfo
{
    using System;
    using Melretro.SQLsafe.Shared.Encryption;

    [Serializable()]
    public class BackupFileSet : ICloneable
    {
        /// <summary>
        /// Copied from the collection when constructed; later changes to the collection do not
        /// update these two fields.
        /// </summary>
        private BackupType _backupType;
        private int _dataSet;

        private DataSetInfoCollection _dataSets;
        /// <summary>
        /// Holds the value produced by EncryptionHelper.QuickEncrypt; the Password getter decrypts
        /// it when read.
        /// </summary>
        private string _password = string.Empty;
        /// <summary>
        /// Stored and returned exactly as assigned, with no encryption step.
        /// </summary>
        private string _passwordEncrypted = string.Empty;

        /// <summary>
        /// Leaves _dataSets null, so the delegating getters return their fallback values until a
        /// collection is attached.
        /// </summary>
        private BackupFileSet()
        {
        }

        /// <summary>
        /// Reads BackupType and DataSet from the collection right away, so dataSetCollection must
        /// not be null.
        /// </summary>
        public BackupFileSet(DataSetInfoCollection dataSetCollection)
        {
            _dataSets = dataSetCollection;
            _backupType = _dataSets.BackupType;
            _dataSet = _dataSets.DataSet;
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the encrypted password strings, and then
        /// the collection is replaced with its own clone so the copy does not share it. This
        /// requires _dataSets to be set, because Clone is called on it.
        /// </summary>
        public object Clone()
        {
            // Clone the base first
            BackupFileSet clone = (BackupFileSet)this.MemberwiseClone();

            // Now clone the collection
            clone._dataSets = (DataSetInfoCollection)(_dataSets.Clone());

            return clone;
        }

        public BackupType BackupType
        {
            get { return _backupType; }
            set { _backupType = value; }
        }
        public int DataSet
        {
            get { return _dataSet; }
            set { _dataSet = value; }
        }
        /// <summary>
        /// A value assigned here is encrypted on the way in and decrypted on the way out.
        /// </summary>
        public string Password
        {
            get { return EncryptionHelper.QuickDecrypt(_password); }
            set { _password = EncryptionHelper.QuickEncrypt(value); }
        }
        public string PasswordEncrypted
        {
            get { return _passwordEncrypted; }
            set { _passwordEncrypted = value; }
        }
        public DataSetInfoCollection DataSets
        {
            get { return _dataSets; }
            set { _dataSets = value; }
        }

        public string Server
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.Server;
                return string.Empty;
            }
        }

        public int ServerVersion
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.ServerVersion;
                return 0;
            }
        }

        public string Database
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.Database;
                return string.Empty;
            }
        }

        public BackupSource Source
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.Source;
                return BackupSource.Unknown;
            }
        }

        /// <summary>
        /// False when no collection is attached; otherwise the collection's flag is returned.
        /// </summary>
        public bool MissingMaps
        {
            get { return _dataSets != null && _dataSets.MissingMaps; }
        }

        public bool PasswordRequired
        {
            get { return _dataSets != null && _dataSets.PasswordRequired; }
        }

        /// <summary>
        /// True only when a collection is attached, it requires a password, and neither password
        /// field holds any text. The check reads the stored fields, not the decrypted value.
        /// </summary>
        public bool PasswordMissing
        {
            get
            {
                return (_dataSets != null) &&
                    (_dataSets.PasswordRequired &&
                    String.IsNullOrEmpty(_password) &&
                    String.IsNullOrEmpty(_passwordEncrypted));
            }
        }

        public DateTime StartDate
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.StartDate;
                return DateTime.MinValue;
            }
        }

        public DateTime FinishDate
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.FinishDate;
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// This and the other LSN properties return SqlLSN.Null when no collection is attached.
        /// </summary>
        public SqlLSN CheckPointLSN
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.CheckPointLSN;
                return SqlLSN.Null;
            }
        }

        public SqlLSN DifferentialBaseLSN
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.DifferentialBaseLSN;
                return SqlLSN.Null;
            }
        }

        public SqlLSN LastLSN
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.LastLSN;
                return SqlLSN.Null;
            }
        }

        public SqlLSN FirstLSN
        {
            get
            {
                if (_dataSets != null)
                    return _dataSets.FirstLSN;
                return SqlLSN.Null;
            }
        }

        /// <summary>
        /// Creates the collection on first use, appends the data set, and hands back the same
        /// instance it was given.
        /// </summary>
        public DataSetInfo AddBackupFile(DataSetInfo dataSet)
        {
            if (_dataSets == null)
                _dataSets = new DataSetInfoCollection();

            _dataSets.Add(dataSet);

            return dataSet;
        }

        internal bool Remove(DataSetInfo dataSet)
        {
            return _dataSets.Remove(dataSet);
        }

        /// <summary>
        /// With no collection yet, any backup is accepted as the same stripe backup, so the first
        /// one can start the set.
        /// </summary>
        internal bool IsSameStripeBackup(DataSetInfoCollection backupsetCollection)
        {
            if (_dataSets == null)
                return true;

            return _dataSets.IsSameStripeBackup(backupsetCollection);
        }

        /// <summary>
        /// With no collection, the given collection is adopted as is, not copied. Otherwise its
        /// entries are added only when they belong to the same stripe backup and their stripe
        /// sequence number is not already present, so a repeated stripe is skipped. A collection
        /// from a different backup is left out without any error.
        /// </summary>
        internal void MergeStripeBackup(DataSetInfoCollection backupsetCollection)
        {
            if (_dataSets == null)
            {
                _dataSets = backupsetCollection;
                return;
            }

            if (IsSameStripeBackup(backupsetCollection))
            {
                foreach (DataSetInfo ds in backupsetCollection)
                {
                    if (!_dataSets.StripeSeqNoExists(ds.StripeSeqNo))
                        _dataSets.Add(ds);
                }
            }
        }

        /// <summary>
        /// Compares backup type, data set number, and both stored password fields with a
        /// case-sensitive string.Compare, then the collections themselves. The comparison stops at
        /// the first difference.
        /// </summary>
        internal bool IsMatch(BackupFileSet matchSet)
        {
            if (_backupType != matchSet._backupType)
                return false;

            if (_dataSet != matchSet._dataSet)
                return false;

            if (0 != string.Compare(_password, matchSet._password, false))
                return false;

            if (0 != string.Compare(_passwordEncrypted, matchSet._passwordEncrypted, false))
                return false;

            return _dataSets.IsMatch(matchSet._dataSets);
        }
    }
}
