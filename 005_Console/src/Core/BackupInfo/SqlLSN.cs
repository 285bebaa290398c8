/*
 * Holds a three-part log sequence number (sequence number, block offset, slot id) and orders
 * values by those parts in turn. The string constructor accepts three forms: packed decimal
 * digits, fixed-width hexadecimal, or colon-separated decimal. Any parse failure leaves the value
 * at 0:0:0. The operators go through the static Compare, which treats a null reference and an
 * all-zero value as the same lowest value. The instance Compare and Equals compare the fields
 * directly.
 */
using System;
using System.Globalization;
using Melretro.SQLsafe.Shared;

namespace Core.BackupInfo
{
    [Serializable()]
    public class SqlLSN : IComparable
    {
        private uint _seqNo;
        private uint _blockOffset;
        private ushort _slotId;

        /// <summary>
        /// Shared all-zero value; IsNull and the static Compare treat any 0:0:0 LSN as null, not
        /// only this instance.
        /// </summary>
        public static readonly SqlLSN Null = new SqlLSN(0, 0, 0);

        public SqlLSN()
        {
            Init();
        }
        public SqlLSN(uint seqNo, uint blockOffset, ushort slotId)
        {
            Init(seqNo, blockOffset, slotId);
        }
        public SqlLSN(SqlLSN Lsn)
        {
            // A null argument leaves all three fields at their default of zero.
            if (Lsn != null)
            {
                Init(Lsn);
            }
        }
        public SqlLSN(string lsn)
        {
            try
            {
                // The colon-free form needs more than 15 characters, so at least one digit is left
                // for the sequence number; e.g. "25000000012300001" gives 25, 123 and 1.
                if (!lsn.Contains(":") && lsn.Length > 15)
                {
                    // Decimal form: sequence number, then 10 digits of block offset and 5 digits of slot id
                    _seqNo = uint.Parse(lsn.Substring(0, lsn.Length - 15));
                    _blockOffset = uint.Parse(lsn.Substring(lsn.Length - 15, 10));
                    _slotId = ushort.Parse(lsn.Substring(lsn.Length - 5, 5));
                }
                else if (lsn.Length == 22 && lsn[8] == ':' && lsn[17] == ':')
                {
                    // Hexadecimal form: XXXXXXXX:XXXXXXXX:XXXX
                    _seqNo = uint.Parse(lsn.Substring(0, 8), NumberStyles.AllowHexSpecifier);
                    _blockOffset = uint.Parse(lsn.Substring(9, 8), NumberStyles.AllowHexSpecifier);
                    _slotId = ushort.Parse(lsn.Substring(18, 4), NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    // Any other text has its spaces removed and is split on colons; parts not
                    // supplied keep their zero default, so "25:123" gives 25:123:0.
                    string[] parts = lsn.Replace(" ", "").Split(new char[] { ':' });
                    if (parts.Length > 0)
                    {
                        _seqNo = Convert.ToUInt32(parts[0]);
                        if (parts.Length > 1)
                        {
                            _blockOffset = Convert.ToUInt32(parts[1]);
                            if (parts.Length > 2)
                            {
                                _slotId = Convert.ToUInt16(parts[2]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("SqlLSN({0}) Exception: ", lsn), e);
                // Resetting clears fields already parsed before the failure, including the failure
                // a null string causes, so bad input yields 0:0:0 rather than a partial value.
                Init();
            }
        }

        public void Init()
        {
            Init(0, 0, 0);
        }
        public void Init(SqlLSN Lsn)
        {
            Init(Lsn.SeqNo, Lsn.BlockOffset, Lsn.SlotId);
        }
        public void Init(uint seqNo, uint blockOffset, ushort slotId)
        {
            _seqNo = seqNo;
            _blockOffset = blockOffset;
            _slotId = slotId;
        }

        /// <summary>
        /// Requires a non-null argument; use the static Compare when either side may be null.
        /// </summary>
        public int Compare(SqlLSN Lsn)
        {
            return Compare(Lsn.SeqNo, Lsn.BlockOffset, Lsn.SlotId);
        }
        /// <summary>
        /// Orders by sequence number, then block offset, then slot id; e.g. 5:0:0 is greater than
        /// 4:999:9 because the sequence numbers decide first.
        /// </summary>
        public int Compare(uint seqNo, uint blockOffset, ushort slotId)
        {
            if (_seqNo < seqNo)
                return -1;
            if (_seqNo > seqNo)
                return 1;
            if (_blockOffset < blockOffset)
                return -1;
            if (_blockOffset > blockOffset)
                return 1;
            if (_slotId < slotId)
                return -1;
            if (_slotId > slotId)
                return 1;
            return 0;
        }

        public bool IsNull()
        {
            return Compare(0, 0, 0) == 0;
        }
        public bool NotNull()
        {
            return Compare(0, 0, 0) != 0;
        }
        /// <summary>
        /// The object cast makes this a reference check; using == here would call the overloaded
        /// operator, which calls back into this method.
        /// </summary>
        public static bool IsNullOrEmpty(SqlLSN x)
        {
            return (object)x == null || x.IsNull();
        }

        public static bool operator <(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) < 0;
        }
        public static bool operator <=(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) <= 0;
        }
        public static bool operator >(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) > 0;
        }
        public static bool operator >=(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) >= 0;
        }
        /// <summary>
        /// Because this goes through the static Compare, x == null is true when x is 0:0:0, and
        /// separate instances with equal fields are equal.
        /// </summary>
        public static bool operator ==(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) == 0;
        }
        public static bool operator !=(SqlLSN x, SqlLSN y)
        {
            return Compare(x, y) != 0;
        }

        // Null and empty LSNs sort before all others
        public static int Compare(SqlLSN x, SqlLSN y)
        {
            if (IsNullOrEmpty(x))
            {
                if (IsNullOrEmpty(y))
                    return 0;
                return -1;
            }
            if (IsNullOrEmpty(y))
                return 1;
            // Both sides are non-null and non-zero here, so the field-by-field instance comparison
            // decides.
            return x.Compare(y);
        }

        public override string ToString()
        {
            // Decimal parts separated by colons, e.g. 25:123:1, not the fixed-width hexadecimal
            // form.
            return string.Format("{0}:{1}:{2}", _seqNo, _blockOffset, _slotId);
        }
        public override bool Equals(object obj)
        {
            // A null or non-SqlLSN object is never equal here, even when this LSN is 0:0:0.
            return obj is SqlLSN && Compare((SqlLSN)obj) == 0;
        }
        public override int GetHashCode()
        {
            // Hash is by value, matching Equals, so equal LSNs land in the same hash bucket.
            unchecked
            {
                return ((int)_seqNo * 397 ^ (int)_blockOffset) * 397 ^ _slotId;
            }
        }

        #region IComparable Members

        int IComparable.CompareTo(object obj)
        {
            if (obj is SqlLSN)
                return Compare((SqlLSN)obj);
            // Any non-SqlLSN object, including null, makes this instance sort first.
            return -1;
        }

        #endregion

        public uint SeqNo
        {
            get { return _seqNo; }
            set { _seqNo = value; }
        }

        public uint BlockOffset
        {
            get { return _blockOffset; }
            set { _blockOffset = value; }
        }

        public ushort SlotId
        {
            get { return _slotId; }
            set { _slotId = value; }
        }
    }
}
