using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO
{
    /// <summary>
    /// Writes and reads the blocks of a SQL Safe backup archive file.
    /// </summary>
    /// <remarks>
    /// <para>Layout (all integers little-endian):</para>
    /// <para>Archive header, at offset 0: uint 'SAFE' signature, int length N, N bytes of the
    /// binary-serialized <see cref="BackupArchiveHeader"/>, zeros up to
    /// <see cref="ARCHIVE_CONST.RESERVED_BYTES"/>, the cloud part record (long archive length,
    /// int part size, ulong bytes in the last part; zero for disk files), zeros up to
    /// <see cref="SharedConstants.BackupArchiveHeaderSize"/>. Archives of SQLsafe 1.5 and earlier
    /// start straight with the serialized header.</para>
    /// <para>Backup set header, at each of the archive header's BackupSetPositions: an
    /// <see cref="SQL_HEADER"/> ('SFBS', size of the block), int length N, N bytes of the
    /// binary-serialized <see cref="BackupSetHeader"/>, then the extended info blocks up to the end
    /// of the block (each one an SQL_HEADER and its body: the SQL Server config, file and
    /// filegroup blocks handed over by the engine, and SQL Safe's own info blocks), then zeros to
    /// the next sector on disk. Archives older than 5.0 hold only the serialized header.</para>
    /// <para>Each data block starts with a compressed block header ('SFWB').</para>
    /// </remarks>
    public static class BackupArchiveScribe
    {
        /// <summary>
        /// Fixed sizes of the archive format.
        /// </summary>
        public static class ARCHIVE_CONST
        {
            /// <summary>
            /// The bytes of the archive header kept for the serialized header; the cloud part
            /// record follows them.
            /// </summary>
            public static int RESERVED_BYTES()
            {
                return SharedConstants.BackupArchiveHeaderSize - 512;
            }

            /// <summary>
            /// The size of a metadata info block.
            /// </summary>
            public static uint METADATA_INFO_BYTES()
            {
                return (uint)SQLSAFE_METADATA_INFO.Length;
            }
        }

        #region File signature and archive header

        /// <summary>
        /// Reads the first four bytes of the file; the stream is left at offset 0.
        /// </summary>
        public static BackupArchiveSignature ReadFileSignature(Stream stream)
        {
            var buffer = new byte[4];
            stream.Seek(0, SeekOrigin.Begin);
            var read = ReadFully(stream, buffer, buffer.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return (read == buffer.Length) ? (BackupArchiveSignature)BitConverter.ToUInt32(buffer, 0) : 0;
        }

        /// <summary>
        /// Writes the archive header at the stream's position (offset 0), padded to
        /// <see cref="SharedConstants.BackupArchiveHeaderSize"/> or the next sector above it.
        /// </summary>
        public static void WriteArchiveHeader(Stream stream, BackupArchiveHeader header, int bytesPerSector)
        {
            var data = Serialize(header);
            if (8 + data.Length > ARCHIVE_CONST.RESERVED_BYTES())
            {
                throw new SQLsafeException("The backup archive header is too large.");
            }

            var padded = PadToSector(SharedConstants.BackupArchiveHeaderSize, bytesPerSector);
            var buffer = new byte[padded];
            BitConverter.GetBytes((uint)BackupArchiveSignature.SQLsafe5).CopyTo(buffer, 0);
            BitConverter.GetBytes(data.Length).CopyTo(buffer, 4);
            data.CopyTo(buffer, 8);
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads the archive header from offset 0 and leaves the stream at the end of the padded
        /// header, where the first backup set starts.
        /// </summary>
        /// <param name="stream">The archive.</param>
        /// <param name="binder">An optional binder for the serialized header's types.</param>
        /// <param name="bytesPerSector">The sector size the header was padded to; 0 if unknown.</param>
        public static BackupArchiveHeader ReadArchiveHeader(Stream stream, SerializationBinder binder, int bytesPerSector)
        {
            stream.Seek(0, SeekOrigin.Begin);
            var reader = new BinaryReader(stream);
            var signature = (BackupArchiveSignature)reader.ReadUInt32();
            BackupArchiveHeader header;
            switch (signature)
            {
                case BackupArchiveSignature.SQLsafe1:
                    stream.Seek(0, SeekOrigin.Begin);
                    return (BackupArchiveHeader)Deserialize(stream, binder);
                case BackupArchiveSignature.SQLsafe5:
                    var length = reader.ReadInt32();
                    if (length <= 0 || 8 + length > ARCHIVE_CONST.RESERVED_BYTES())
                    {
                        throw new InvalidDataException("The backup archive header has an invalid length.");
                    }
                    header = (BackupArchiveHeader)Deserialize(ReadBlock(reader, length), binder);
                    break;
                default:
                    throw new InvalidDataException("The file is not a SQL Safe backup archive.");
            }

            stream.Seek(PadToSector(SharedConstants.BackupArchiveHeaderSize, bytesPerSector), SeekOrigin.Begin);
            return header;
        }

        #endregion

        #region Backup set header

        /// <summary>
        /// Writes a backup set header at the stream's position: the serialized header, the
        /// engine's extended info blocks and a metadata info block for each metadata kind the
        /// backup set may carry. The positions of those info blocks are recorded in
        /// <paramref name="metadataInfoLocations"/> so that they can be updated once the metadata
        /// is written. On disk the header is padded to the header's BytesPerSector.
        /// </summary>
        public static void WriteBackupSetHeader(Stream stream, bool isFile, BackupSetHeader header, byte[] extendedBackupSetHeaderData, Dictionary<MetadataType, MetadataLocations> metadataInfoLocations)
        {
            var start = stream.Position;
            var data = Serialize(header);
            var extended = extendedBackupSetHeaderData ?? new byte[0];

            var metadataTypes = new List<MetadataType>();
            metadataTypes.Add(MetadataType.CrossbladeExtentMap);
            if (header.OlrEnabled)
            {
                metadataTypes.Add(MetadataType.Olr);
            }

            var size = SQL_HEADER.Length + 4 + data.Length + extended.Length + metadataTypes.Count * SQLSAFE_METADATA_INFO.Length;
            var memory = new MemoryStream(size);
            var writer = new BinaryWriter(memory);
            new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.BACKUPSET_HEADER, (uint)size).Write(writer);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Write(extended);
            foreach (var type in metadataTypes)
            {
                if (metadataInfoLocations != null)
                {
                    metadataInfoLocations[type] = new MetadataLocations(start + memory.Position, 0);
                }
                WriteMetadataInfo(memory, type, 0);
            }

            var padded = isFile ? PadToSector(start + size, header.BytesPerSector) - start : size;
            memory.SetLength(padded);
            stream.Write(memory.GetBuffer(), 0, (int)padded);
        }

        /// <summary>
        /// Reads a backup set header at the stream's position.
        /// </summary>
        /// <param name="archiveVersion">The archive header's version.</param>
        /// <param name="stream">The archive.</param>
        /// <param name="binder">An optional binder for the serialized header's types.</param>
        /// <param name="bytesPerSector">The sector size for sector-aligned info blocks; 0 for none.</param>
        /// <param name="stripeSet">The archive's stripe set, for headers that do not carry one.</param>
        public static BackupSetHeader ReadBackupSetHeader(Version archiveVersion, Stream stream, SerializationBinder binder, int bytesPerSector, Guid stripeSet)
        {
            return ReadBackupSetHeader(archiveVersion, stream, binder, bytesPerSector, stripeSet, false, true);
        }

        /// <summary>
        /// Reads a backup set header at the stream's position. With <paramref name="initialSniff"/>
        /// set, the stream may hold only the first part of the archive: a header whose extended info
        /// is cut off is returned with the info blocks read so far.
        /// </summary>
        public static BackupSetHeader ReadBackupSetHeader(Version archiveVersion, Stream stream, SerializationBinder binder, int bytesPerSector, Guid stripeSet, bool initialSniff)
        {
            return ReadBackupSetHeader(archiveVersion, stream, binder, bytesPerSector, stripeSet, initialSniff, true);
        }

        /// <summary>
        /// Reads a backup set header at <paramref name="startPosition"/> in the stream.
        /// </summary>
        public static BackupSetHeader ReadBackupSetHeader(Version archiveVersion, Stream stream, SerializationBinder binder, int bytesPerSector, Guid stripeSet, long startPosition)
        {
            stream.Seek(startPosition, SeekOrigin.Begin);
            return ReadBackupSetHeader(archiveVersion, stream, binder, bytesPerSector, stripeSet, false, true);
        }

        /// <summary>
        /// Reads a backup set header read back from TSM, whose stream length is not known until the
        /// data is read, so the block is not checked against the stream length first.
        /// </summary>
        public static BackupSetHeader ReadBackupSetHeaderTSM(Version archiveVersion, Stream stream, SerializationBinder binder, int bytesPerSector, Guid stripeSet, bool initialSniff)
        {
            return ReadBackupSetHeader(archiveVersion, stream, binder, bytesPerSector, stripeSet, initialSniff, false);
        }

        private static BackupSetHeader ReadBackupSetHeader(Version archiveVersion, Stream stream, SerializationBinder binder, int bytesPerSector, Guid stripeSet, bool initialSniff, bool checkLength)
        {
            BackupSetHeader header;
            if (archiveVersion != null && archiveVersion < SQLsafeVersion.Atlas)
            {
                header = (BackupSetHeader)Deserialize(stream, binder);
            }
            else
            {
                var start = stream.Position;
                var reader = new BinaryReader(stream);
                var blockHeader = new SQL_HEADER(reader);
                if (blockHeader.Type != (uint)SQLSAFE_BLOCK_TYPE.BACKUPSET_HEADER)
                {
                    throw new InvalidDataException("Underlying data does not represent the content of a backup set header.");
                }
                if (checkLength)
                {
                    blockHeader.AssertNotEndOfStream(stream);
                }

                header = (BackupSetHeader)Deserialize(ReadBlock(reader, reader.ReadInt32()), binder);

                var end = start + blockHeader.Size;
                try
                {
                    while (stream.Position + SQL_HEADER.Length <= end)
                    {
                        var offset = stream.Position;
                        var infoHeader = new SQL_HEADER(reader);
                        stream.Seek(offset, SeekOrigin.Begin);
                        if (infoHeader.Size < SQL_HEADER.Length)
                        {
                            break;
                        }

                        var info = ReadInfo(reader, infoHeader, bytesPerSector);
                        if (info != null)
                        {
                            header.ExtendedInfo.Add(info);
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                    if (!initialSniff)
                    {
                        throw;
                    }
                }
            }

            if (header.StripeSet == Guid.Empty)
            {
                header.StripeSet = stripeSet;
            }
            return header;
        }

        /// <summary>
        /// Reads the extended info block at the stream's position; a block of unknown type is
        /// skipped and gives null.
        /// </summary>
        private static ISQL_INFO ReadInfo(BinaryReader reader, SQL_HEADER blockHeader, int bytesPerSector)
        {
            switch (blockHeader.Type)
            {
                case (uint)BlockTypes.SqlConfigInfo:
                    return new SQL_CONFIG_INFO(reader);
                case (uint)BlockTypes.SqlFileInfo:
                    return new SQL_FILE_INFO(reader);
                case (uint)BlockTypes.SqlFilegroupInfo:
                    return new SQL_FILEGROUP_INFO(reader);
                case (uint)SQLSAFE_BLOCK_TYPE.METADATA_INFO:
                    return new SQLSAFE_METADATA_INFO(reader);
                case (uint)SQLSAFE_BLOCK_TYPE.ATTRIBUTE_INFO:
                    return new SQLSAFE_ATTRIBUTE_INFO(reader);
                case (uint)SQLSAFE_BLOCK_TYPE.LOGIN_INFO:
                    return new SQLSAFE_LOGIN_INFO(reader, bytesPerSector);
                case (uint)SQLSAFE_BLOCK_TYPE.CRYPT_HACK_INFO:
                    return new SQLSAFE_CRYPT_HACK_INFO(reader);
                case (uint)SQLSAFE_BLOCK_TYPE.STRIPE_CHILD_INFO:
                    return new SQLSAFE_STRIPE_CHILD_INFO(reader);
                default:
                    var offset = reader.BaseStream.Position;
                    new SQL_HEADER(reader).AssertNotEndOfStream(reader.BaseStream);
                    reader.BaseStream.Seek(offset + blockHeader.Size, SeekOrigin.Begin);
                    return null;
            }
        }

        #endregion

        #region Metadata blocks

        /// <summary>
        /// Writes a metadata info block (type and location of a metadata section) at the stream's
        /// position.
        /// </summary>
        public static void WriteMetadataInfo(Stream stream, MetadataType type, long location)
        {
            var writer = new BinaryWriter(stream);
            new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.METADATA_INFO, (uint)SQLSAFE_METADATA_INFO.Length).Write(writer);
            writer.Write((byte)type);
            writer.Write((ulong)location);
            writer.Flush();
        }

        /// <summary>
        /// Writes the header of a metadata section (type and length of the metadata that follows)
        /// at the stream's position, padded to the next sector.
        /// </summary>
        public static void WriteMetadataHeader(Stream stream, MetadataType type, long length, int bytesPerSector)
        {
            var writer = new BinaryWriter(stream);
            new SQL_HEADER((uint)SQLSAFE_BLOCK_TYPE.METADATA_HEADER, (uint)SQLSAFE_METADATA_HEADER.Length).Write(writer);
            writer.Write((byte)type);
            writer.Write((ulong)length);
            writer.Write(new byte[PadToSector(SQLSAFE_METADATA_HEADER.Length, bytesPerSector) - SQLSAFE_METADATA_HEADER.Length]);
            writer.Flush();
        }

        #endregion

        #region Compressed blocks

        /// <summary>
        /// The size of a compressed block header: 20 bytes before 5.0, then 28 bytes with the ECC
        /// length and device block added.
        /// </summary>
        public static int GetCompressedBlockHeaderSize(Version archiveVersion)
        {
            return (archiveVersion != null && archiveVersion < SQLsafeVersion.Atlas) ? 20 : 28;
        }

        /// <summary>
        /// The size of the trailer after a compressed block's data; blocks carry none.
        /// </summary>
        public static int GetCompressedBlockFooterSize(Version archiveVersion)
        {
            return 0;
        }

        /// <summary>
        /// Reads a compressed block header ('SFWB') at the stream's position: uint type, uint block
        /// size, byte device number, byte flags (1 = last block), ushort compression level, int
        /// uncompressed length, int compressed length, and from 5.0 on int ECC length and int device
        /// block.
        /// </summary>
        public static void ReadCompressedBlockHeader(Stream stream, Version archiveVersion, int maxTransferSize, out bool isLastBlock, out int deviceNumber, out CompressionLevel compressionLevel, out int uncompressedLength, out int compressedLength, out int eccLength, out int deviceBlock)
        {
            var buffer = new byte[GetCompressedBlockHeaderSize(archiveVersion)];
            if (ReadFully(stream, buffer, buffer.Length) != buffer.Length)
            {
                throw new EndOfStreamException("Insufficient data to read SFWB block.");
            }
            if (BitConverter.ToUInt32(buffer, 0) != (uint)SQLSAFE_BLOCK_TYPE.WRITE_BLOCK_HEADER)
            {
                throw new InvalidDataException("Underlying data does not represent the content of a compressed block header.");
            }

            deviceNumber = buffer[8];
            isLastBlock = (buffer[9] & 1) != 0;
            compressionLevel = (CompressionLevel)BitConverter.ToUInt16(buffer, 10);
            uncompressedLength = BitConverter.ToInt32(buffer, 12);
            compressedLength = BitConverter.ToInt32(buffer, 16);
            eccLength = (buffer.Length > 20) ? BitConverter.ToInt32(buffer, 20) : 0;
            deviceBlock = (buffer.Length > 24) ? BitConverter.ToInt32(buffer, 24) : 0;

            if (uncompressedLength < 0 || uncompressedLength > maxTransferSize || compressedLength < 0 || eccLength < 0)
            {
                throw new InvalidDataException("The compressed block header has an invalid length.");
            }
        }

        #endregion

        #region Helpers

        private static byte[] Serialize(object graph)
        {
            using (var memory = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memory, graph);
                return memory.ToArray();
            }
        }

        private static object Deserialize(Stream stream, SerializationBinder binder)
        {
            var formatter = new BinaryFormatter();
            if (binder != null)
            {
                formatter.Binder = binder;
            }
            return formatter.Deserialize(stream);
        }

        private static Stream ReadBlock(BinaryReader reader, int length)
        {
            if (length < 0)
            {
                throw new InvalidDataException("The block has an invalid length.");
            }
            var data = reader.ReadBytes(length);
            if (data.Length != length)
            {
                throw new EndOfStreamException("Insufficient data to read the serialized header.");
            }
            return new MemoryStream(data, false);
        }

        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        private static long PadToSector(long length, int bytesPerSector)
        {
            return (bytesPerSector > 0 && length % bytesPerSector != 0) ? length + bytesPerSector - length % bytesPerSector : length;
        }

        private static int PadToSector(int length, int bytesPerSector)
        {
            return (int)PadToSector((long)length, bytesPerSector);
        }

        #endregion
    }
}
