using System;
using System.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// A simple structure containing 2 file locations related to SQLSAFE_METADATA_INFO.
    /// </summary>
    public sealed class MetadataLocations
    {
        public long InfoLocation;
        public long HeaderLocation;

        public MetadataLocations(long infoLocation, long headerLocation)
        {
            InfoLocation = infoLocation;
            HeaderLocation = headerLocation;
        }
    }

    /// <summary>
    /// Container for a SQLsafe metadata info block. It holds the type of a metadata object
    /// and the location of that object from the start of the tape set.
    /// </summary>
    [Serializable]
    public sealed class SQLSAFE_METADATA_INFO : ISQL_INFO
    {
        /// <summary>
        /// 17 bytes: the 8 byte header, one type byte and an 8 byte location. The reader's final
        /// seek depends on this total.
        /// </summary>
        public const short Length = 17;

        readonly SQL_HEADER header;
        byte type;
        ulong location;

        /// <summary>
        /// Creates an instance of this object with the given values. The length will
        /// be set to <see cref="Length"/> bytes.
        /// </summary>
        /// <param name="type">The type of the object.</param>
        /// <param name="location">The location of the object from the start of the tape set</param>
        public SQLSAFE_METADATA_INFO(byte type, ulong location)
        {
            // The header size is set to Length, so a reader of this block seeks to exactly the end
            // of the type and location.
            this.header = new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.METADATA_INFO, (uint)Length);
            this.type = type;
            this.location = location;
        }

        /// <summary>
        /// Creates an instance of this class by reading the data from the given <see cref="BinaryReader"/>.
        /// </summary>
        /// <param name="reader">The BinaryReader containing the header.</param>
        public SQLSAFE_METADATA_INFO(BinaryReader reader)
        {
            long offset = reader.BaseStream.Position;
            header = new SQL_HEADER(reader);
            header.AssertNotEndOfStream(reader.BaseStream);

            // The type is checked before the payload is read, so a misplaced block is rejected
            // instead of being parsed as a type and location.
            if (header.Type != (uint)SQLSAFE_BLOCK_TYPE.METADATA_INFO)
                throw new InvalidDataException("Underlying data does not represent the content of a SQLSAFE_METADATA_INFO.");

            // The type byte comes before the ulong. BinaryReader reads the ulong little-endian, so
            // the writer must match both order and byte order.
            type = reader.ReadByte();
            location = reader.ReadUInt64();

            // make sure out header still lines up exactly where we think it should.
            reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
        }

        /// <summary>
        /// The type of the object.
        /// </summary>
        public byte Type
        {
            get { return type; }
        }

        /// <summary>
        /// The location of the object from the start of the tape set
        /// </summary>
        public ulong Location
        {
            get { return location; }
        }

        SQL_HEADER ISQL_INFO.Header
        {
            get { return header; }
        }
    }

    /// <summary>
    /// Container for a SQLsafe metadata header. A type byte and a ulong which indicates
    /// the length of the metadata are stored after the header.
    /// </summary>
    public sealed class SQLSAFE_METADATA_HEADER
    {
        /// <summary>
        /// Same 17 byte layout as SQLSAFE_METADATA_INFO, with the metadata length in place of the
        /// location.
        /// </summary>
        public const short Length = 17;

        readonly SQL_HEADER header;
        byte type;
        ulong metadataLength;

        /// <summary>
        /// Creates an instance of this object with the given values. The length will
        /// be set to <see cref="Length"/> bytes.
        /// </summary>
        /// <param name="type">The type of the object.</param>
        /// <param name="metadataLength">The length of the metadata section in bytes.</param>
        public SQLSAFE_METADATA_HEADER(byte type, ulong metadataLength)
        {
            // Unlike SQLSAFE_METADATA_INFO, this class is neither serializable nor an ISQL_INFO,
            // so its header is only used internally.
            this.header = new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.METADATA_HEADER, (uint)Length);
            this.type = type;
            this.metadataLength = metadataLength;
        }

        /// <summary>
        /// Creates an instance of this class by reading the data from the given <see cref="BinaryReader"/>.
        /// </summary>
        /// <param name="reader">The BinaryReader containing the header.</param>
        public SQLSAFE_METADATA_HEADER(BinaryReader reader)
        {
            long offset = reader.BaseStream.Position;
            header = new SQL_HEADER(reader);
            header.AssertNotEndOfStream(reader.BaseStream);

            // The type is checked before the payload is read, so an info block at this position is
            // rejected rather than misread as a header.
            if (header.Type != (uint)SQLSAFE_BLOCK_TYPE.METADATA_HEADER)
                throw new InvalidDataException("Underlying data does not represent the content of a SQLSAFE_METADATA_HEADER.");

            type = reader.ReadByte();
            metadataLength = reader.ReadUInt64();

            // make sure out header still lines up exactly where we think it should.
            reader.BaseStream.Seek(offset + header.Size, SeekOrigin.Begin);
        }

        /// <summary>
        /// The type of the object.
        /// </summary>
        public byte Type
        {
            get { return type; }
        }

        /// <summary>
        /// The length of the metadata section in bytes.
        /// </summary>
        public ulong MetadataLength
        {
            get { return metadataLength; }
        }
    }
}
