/*
 * Represents an amount of data as a decimal count in a unit, where the unit's enum value serves as
 * its multiplier to bytes. Bytes turns any size into a byte count, and equality, hashing and the
 * conversion to long all go through it. So two sizes given in different units but holding the same
 * bytes are equal and hash alike. ToString picks the largest binary unit the size reaches.
 */
using System;
using System.Globalization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A number of bytes, kept as a size in a <see cref="ByteSizeUnit"/>.
    /// </summary>
    [Serializable]
    public struct ByteSize
    {
        #region Fields

        private readonly decimal size;
        private readonly ByteSizeUnit unit;

        #endregion Fields

        #region Constructors

        public ByteSize(long bytes)
            : this((decimal)bytes, ByteSizeUnit.Byte)
        {
        }

        public ByteSize(decimal bytes)
            : this(bytes, ByteSizeUnit.Byte)
        {
        }

        public ByteSize(decimal size, ByteSizeUnit unit)
        {
            this.size = size;
            this.unit = unit;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The size counted in <see cref="Unit"/>.
        /// </summary>
        public decimal Size
        {
            get { return size; }
        }

        /// <summary>
        /// The unit of <see cref="Size"/>.
        /// </summary>
        public ByteSizeUnit Unit
        {
            // An Unsupported unit is read as Byte, so Bytes multiplies by Byte's value and not
            // Unsupported's.
            get { return unit == ByteSizeUnit.Unsupported ? ByteSizeUnit.Byte : unit; }
        }

        /// <summary>
        /// The size counted in bytes.
        /// </summary>
        public decimal Bytes
        {
            // Decimal multiplication throws OverflowException rather than wrapping when the
            // product is too large.
            get { return size * (ulong)Unit; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The same size counted in bytes.
        /// </summary>
        public ByteSize ToByte()
        {
            return new ByteSize(Bytes);
        }

        /// <summary>
        /// The same size counted in mebibytes.
        /// </summary>
        public ByteSize ToMebibyte()
        {
            return new ByteSize(Bytes / (ulong)ByteSizeUnit.Mebibyte, ByteSizeUnit.Mebibyte);
        }

        public override bool Equals(object obj)
        {
            // Equality is by byte count, not by size and unit, matching the == operator and
            // GetHashCode.
            return obj is ByteSize && ((ByteSize)obj).Bytes == Bytes;
        }

        public override int GetHashCode()
        {
            return Bytes.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(ByteSizeStringSuffix.Symbol);
        }

        /// <summary>
        /// The size in the largest binary unit that it fills at least once, e.g. "32 MiB".
        /// </summary>
        public string ToString(ByteSizeStringSuffix suffix)
        {
            decimal bytes = Bytes;
            ByteSizeUnit show = ByteSizeUnit.Byte;
            foreach (ByteSizeUnit u in new[] { ByteSizeUnit.Kibibyte, ByteSizeUnit.Mebibyte, ByteSizeUnit.Gibibyte, ByteSizeUnit.Tebibyte, ByteSizeUnit.Pebibyte, ByteSizeUnit.Exbibyte })
            {
                // The units are checked in ascending order, so the last one passed is the largest
                // the size reaches. Math.Abs gives a negative size the same unit as its positive
                // value.
                if (Math.Abs(bytes) >= (ulong)u)
                    show = u;
            }
            decimal value = bytes / (ulong)show;
            string name;
            if (suffix == ByteSizeStringSuffix.Name)
                name = value == 1 ? show.ToString() : show + "s";
            else
                name = show == ByteSizeUnit.Byte ? "B" : show.ToString().Substring(0, 1) + "iB";
            // The format groups thousands and shows at most two decimals, using the current
            // culture's separators.
            return string.Format(CultureInfo.CurrentCulture, "{0:#,0.##} {1}", value, name);
        }

        #endregion Methods

        #region Operators

        public static bool operator ==(ByteSize a, ByteSize b)
        {
            return a.Bytes == b.Bytes;
        }

        public static bool operator !=(ByteSize a, ByteSize b)
        {
            return a.Bytes != b.Bytes;
        }

        public static explicit operator ByteSize(long bytes)
        {
            return new ByteSize(bytes);
        }

        public static explicit operator long(ByteSize value)
        {
            // decimal.Round rounds halves to even, so 2.5 bytes becomes 2. Casting a value outside
            // the long range throws OverflowException.
            return (long)decimal.Round(value.Bytes);
        }

        #endregion Operators
    }
}
