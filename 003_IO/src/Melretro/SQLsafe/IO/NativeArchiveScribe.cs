using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// Reads the headers of native SQL Server backup files (Microsoft Tape Format) for
    /// BackupSetHeader. A file is a TAPE block and then, for each backup set, an SSET block, the
    /// catalog (MSCI) block, data blocks and an ESET block. Each block's streams end with a pad
    /// stream that runs to the next block.
    /// </summary>
    public static class NativeArchiveScribe
    {
        /// <summary>
        /// Size of a soft filemark block, within which its list of previous filemarks lies.
        /// </summary>
        private const int SoftFilemarkBlockSize = 64 * 1024;

        /// <summary>
        /// Length of the MTF common block header.
        /// </summary>
        private const int CommonBlockHeaderLength = 52;

        /// <summary>
        /// Offset in an SSET block of the addresses of its name, description, password and user name.
        /// </summary>
        private const int DataSetNameAddressOffset = 64;

        /// <summary>
        /// Hands BackupSetHeader the three native readers.
        /// </summary>
        public static void Initialize()
        {
            BackupSetHeader.ConfigureNativeSupport(ReadHeaders, ReadArchiveHeader, ReadBackupSetHeaders);
        }

        /// <summary>
        /// Reads the archive header and the header of the backup set at backupsetIndex (1-based).
        /// </summary>
        public static void ReadHeaders(Stream stream, int backupsetIndex, out BackupArchiveHeader archive, out BackupSetHeader backupSet)
        {
            archive = ReadArchiveHeader(stream);
            if (backupsetIndex < 1 || archive.BackupSetPositions.Count < backupsetIndex)
            {
                throw new SQLsafeException(String.Format(@"Backup set index is invalid.  There are {0} backup sets in this archive.", archive.BackupSetPositions.Count));
            }
            stream.Seek(long.Parse(archive.BackupSetPositions[backupsetIndex - 1].ToString()), SeekOrigin.Begin);
            backupSet = ReadBackupSetHeader(stream, backupsetIndex, archive);
        }

        /// <summary>
        /// Walks the blocks of the whole file and records where each backup set starts. A file that
        /// ends inside a backup set is refused as truncated.
        /// </summary>
        public static BackupArchiveHeader ReadArchiveHeader(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            stream.Seek(0, SeekOrigin.Begin);
            uint signature = PeekUInt32(reader);
            if (signature != (uint)BlockTypes.TapeDescriptorBlock)
            {
                throw new InvalidDataException(String.Format("The file does not start with a tape header block ({0}); compressed or encrypted native backups cannot be read.", TypeName(signature)));
            }

            TapeHeaderDescriptorBlock tape = new TapeHeaderDescriptorBlock(reader);
            tape.SeekToEnd(reader);
            SkipStreams(reader);

            List<long> positions = new List<long>();
            Version serverVersion = null;
            long setStart = -1;
            while (stream.Position + CommonBlockHeaderLength <= stream.Length)
            {
                long position = stream.Position;
                uint type = PeekUInt32(reader);
                if (type == (uint)BlockTypes.EndTapeMarkerDescriptorBlock)
                {
                    break;
                }
                if (type == (uint)BlockTypes.StartDataSetDescriptorBlock)
                {
                    positions.Add(position);
                    setStart = position;
                }
                else if (type == (uint)BlockTypes.EndSetDescriptorBlock)
                {
                    setStart = -1;
                }
                else if (type == (uint)BlockTypes.SqlConfigInfoDescriptorBlock && serverVersion == null)
                {
                    // The first catalog gives the version of the SQL Server that wrote the file.
                    new GenericDescriptorBlock(reader).SeekToEnd(reader);
                    SQL_CONFIG_INFO config = ReadCatalog(reader, new List<ISQL_INFO>());
                    if (config != null)
                    {
                        serverVersion = config.ServerVersion;
                    }
                    continue;
                }
                SkipBlock(reader);
            }

            if (setStart >= 0)
            {
                throw new EndOfStreamException(String.Format("The backup set at offset {0} has no end block: the file is truncated.", setStart));
            }
            if (positions.Count == 0)
            {
                throw new InvalidDataException("The file holds no backup set.");
            }

            BackupArchiveHeader archive = new BackupArchiveHeader(serverVersion);
            archive.IsNative = true;
            foreach (long position in positions)
            {
                archive.BackupSetPositions.Add(position);
            }
            return archive;
        }

        /// <summary>
        /// Reads the header of each backup set that the archive header lists.
        /// </summary>
        public static IList<BackupSetHeaderWithArchive> ReadBackupSetHeaders(Stream stream, BackupArchiveHeader header)
        {
            FileStream fileStream = stream as FileStream;
            string fileName = (fileStream != null) ? fileStream.Name : null;
            List<BackupSetHeaderWithArchive> result = new List<BackupSetHeaderWithArchive>(header.BackupSetPositions.Count);
            for (int i = 0; i < header.BackupSetPositions.Count; i++)
            {
                stream.Seek(long.Parse(header.BackupSetPositions[i].ToString()), SeekOrigin.Begin);
                result.Add(new BackupSetHeaderWithArchive(fileName, ReadBackupSetHeader(stream, i + 1, header), header));
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Reads one backup set from its SSET block on: its name and identity from the SSET block,
        /// and the database, its files and the backup type from the SQL Server catalog block.
        /// </summary>
        private static BackupSetHeader ReadBackupSetHeader(Stream stream, int backupsetIndex, BackupArchiveHeader archive)
        {
            BinaryReader reader = new BinaryReader(stream);
            long start = stream.Position;
            if (PeekUInt32(reader) != (uint)BlockTypes.StartDataSetDescriptorBlock)
            {
                throw new InvalidDataException(String.Format("No backup set starts at offset {0}.", start));
            }

            StartOfDataSetDescriptorBlock sset = new StartOfDataSetDescriptorBlock(reader);
            BackupSetHeader header = new BackupSetHeader();
            header.IsNative = true;
            header.BackupSetIndex = backupsetIndex;
            header.StartPosition = start;
            header.StripeSet = archive.StripeSet;
            header.EncryptionTypeUsed = EncryptionType.None;
            header.BackupSetGuid = sset.BackupSetUUID;

            stream.Seek(start + DataSetNameAddressOffset, SeekOrigin.Begin);
            MTF_TAPE_ADDRESS nameAddress = new MTF_TAPE_ADDRESS(reader);
            MTF_TAPE_ADDRESS descriptionAddress = new MTF_TAPE_ADDRESS(reader);
            new MTF_TAPE_ADDRESS(reader);
            MTF_TAPE_ADDRESS userNameAddress = new MTF_TAPE_ADDRESS(reader);
            header.BackupSetName = ReadString(reader, start, nameAddress);
            header.BackupSetDescription = ReadString(reader, start, descriptionAddress);
            header.Username = ReadString(reader, start, userNameAddress);

            stream.Seek(start, SeekOrigin.Begin);
            SkipBlock(reader);

            SQL_CONFIG_INFO config = null;
            while (config == null && stream.Position + CommonBlockHeaderLength <= stream.Length)
            {
                uint type = PeekUInt32(reader);
                if (type == (uint)BlockTypes.EndSetDescriptorBlock)
                {
                    break;
                }
                if (type == (uint)BlockTypes.SqlConfigInfoDescriptorBlock)
                {
                    GenericDescriptorBlock block = new GenericDescriptorBlock(reader);
                    block.SeekToEnd(reader);
                    config = ReadCatalog(reader, header.ExtendedInfo);
                }
                else
                {
                    SkipBlock(reader);
                }
            }
            if (config == null)
            {
                throw new InvalidDataException(String.Format("The backup set at offset {0} has no SQL Server configuration block.", start));
            }

            header.Database = Trim(config.DatabaseName);
            header.ServerInstanceName = Trim(config.ServerName);
            header.StartTime = config.BackupStartDate;
            switch (config.BackupType)
            {
                case 'I':
                    header.BackupType = BackupType.Differential;
                    break;
                case 'L':
                    header.BackupType = BackupType.Log;
                    break;
                case 'F':
                    header.BackupType = BackupType.File;
                    break;
                default:
                    header.BackupType = BackupType.Full;
                    break;
            }

            foreach (ISQL_INFO info in header.ExtendedInfo)
            {
                SQL_FILE_INFO file = info as SQL_FILE_INFO;
                if (file == null || file.IsDropped)
                {
                    continue;
                }
                string groupName = null;
                foreach (ISQL_INFO other in header.ExtendedInfo)
                {
                    SQL_FILEGROUP_INFO group = other as SQL_FILEGROUP_INFO;
                    if (group != null && group.GroupId == file.GroupId)
                    {
                        groupName = Trim(group.GroupName);
                    }
                }
                header.DatabaseFiles.Add(new DatabaseFile(groupName, Trim(file.LogicalName), Trim(file.PhysicalName), file.FileType));
            }
            return header;
        }

        /// <summary>
        /// Reads the streams of a catalog block: the catalog stream holds the SQL Server records
        /// (config, filegroups, files), which are added to infos. Returns the config record.
        /// </summary>
        private static SQL_CONFIG_INFO ReadCatalog(BinaryReader reader, List<ISQL_INFO> infos)
        {
            Stream stream = reader.BaseStream;
            SQL_CONFIG_INFO config = null;
            while (AlignToStream(reader))
            {
                uint id = PeekUInt32(reader);
                DataStream data = new DataStream(reader);
                if (id == (uint)BlockTypes.SqlConfigStream)
                {
                    long end = stream.Position + (long)data.StreamHeader.StreamLength;
                    while (stream.Position + SQL_HEADER.Length <= end)
                    {
                        switch ((BlockTypes)PeekUInt32(reader))
                        {
                            case BlockTypes.SqlConfigInfo:
                                config = new SQL_CONFIG_INFO(reader);
                                infos.Add(config);
                                break;
                            case BlockTypes.SqlFilegroupInfo:
                                infos.Add(new SQL_FILEGROUP_INFO(reader));
                                break;
                            case BlockTypes.SqlFileInfo:
                                infos.Add(new SQL_FILE_INFO(reader));
                                break;
                            default:
                                long recordStart = stream.Position;
                                SQL_HEADER record = new SQL_HEADER(reader);
                                if (record.Size < SQL_HEADER.Length)
                                {
                                    throw new InvalidDataException(String.Format("The {0} record at offset {1} has an invalid size.", record.TypeName, recordStart));
                                }
                                record.AssertNotEndOfStream(stream);
                                stream.Seek(recordStart + record.Size, SeekOrigin.Begin);
                                break;
                        }
                    }
                }
                data.SeekToEnd(reader);
                if (id == (uint)BlockTypes.StreamPad)
                {
                    break;
                }
            }
            return config;
        }

        /// <summary>
        /// Moves past the block at the reader's position and its streams, to the next block.
        /// </summary>
        private static void SkipBlock(BinaryReader reader)
        {
            uint type = PeekUInt32(reader);
            switch ((BlockTypes)type)
            {
                case BlockTypes.SoftFilemarkDescriptorBlock:
                    new SoftFilemarkDescriptorBlock(reader, SoftFilemarkBlockSize).SeekToEnd(reader);
                    break;
                case BlockTypes.SqlFileStreamDescriptorBlock:
                    SkipFileStreamData(reader);
                    break;
                case BlockTypes.TapeDescriptorBlock:
                case BlockTypes.StartDataSetDescriptorBlock:
                case BlockTypes.VolumeDescriptorBlock:
                case BlockTypes.SqlConfigInfoDescriptorBlock:
                case BlockTypes.SqlDataDescriptorBlock:
                case BlockTypes.SqlTransactionLogDescriptorBlock:
                case BlockTypes.SqlLogSequenceNumberDescriptorBlock:
                case BlockTypes.EndSetDescriptorBlock:
                    new GenericDescriptorBlock(reader).SeekToEnd(reader);
                    SkipStreams(reader);
                    break;
                default:
                    throw new InvalidDataException(String.Format("Unknown block {0} at offset {1}.", TypeName(type), reader.BaseStream.Position));
            }
        }

        /// <summary>
        /// Moves past the streams of a block, up to and past its pad stream, or up to the next block.
        /// </summary>
        private static void SkipStreams(BinaryReader reader)
        {
            while (AlignToStream(reader))
            {
                uint id = PeekUInt32(reader);
                DataStream data = new DataStream(reader);
                data.SeekToEnd(reader);
                if (id == (uint)BlockTypes.StreamPad)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Moves past a FILESTREAM block: its data length is at offset 60, and the data is a list of
        /// files, each a BackupDataHeader, its name and its data. A header with no data ends the list
        /// and gives the distance to the next block.
        /// </summary>
        private static void SkipFileStreamData(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            long start = stream.Position;
            stream.Seek(start + 60, SeekOrigin.Begin);
            long position = start + reader.ReadInt32();
            while (true)
            {
                stream.Seek(position + 4, SeekOrigin.Begin);
                int length = reader.ReadInt32();
                stream.Seek(position + 52, SeekOrigin.Begin);
                int nameLength = reader.ReadInt32();
                int dataLength = reader.ReadInt32();
                if (dataLength == 0)
                {
                    stream.Seek(position + length, SeekOrigin.Begin);
                    return;
                }
                position += (long)nameLength + dataLength;
            }
        }

        /// <summary>
        /// Moves to the next 4-byte boundary. Returns false at the end of the stream or when a block,
        /// not a stream, starts there.
        /// </summary>
        private static bool AlignToStream(BinaryReader reader)
        {
            Stream stream = reader.BaseStream;
            stream.Seek((long)AlignmentHelper.Align64((ulong)stream.Position, 4), SeekOrigin.Begin);
            if (stream.Position + DataStreamHeader.Length > stream.Length)
            {
                return false;
            }
            switch ((BlockTypes)PeekUInt32(reader))
            {
                case BlockTypes.TapeDescriptorBlock:
                case BlockTypes.StartDataSetDescriptorBlock:
                case BlockTypes.VolumeDescriptorBlock:
                case BlockTypes.SqlConfigInfoDescriptorBlock:
                case BlockTypes.SqlDataDescriptorBlock:
                case BlockTypes.SqlTransactionLogDescriptorBlock:
                case BlockTypes.SqlLogSequenceNumberDescriptorBlock:
                case BlockTypes.EndSetDescriptorBlock:
                case BlockTypes.EndTapeMarkerDescriptorBlock:
                case BlockTypes.SoftFilemarkDescriptorBlock:
                case BlockTypes.SqlFileStreamDescriptorBlock:
                    return false;
            }
            return true;
        }

        private static uint PeekUInt32(BinaryReader reader)
        {
            uint value = reader.ReadUInt32();
            reader.BaseStream.Seek(-4, SeekOrigin.Current);
            return value;
        }

        private static string ReadString(BinaryReader reader, long blockStart, MTF_TAPE_ADDRESS address)
        {
            if (address.Size == 0)
            {
                return null;
            }
            reader.BaseStream.Seek(blockStart + address.Offset, SeekOrigin.Begin);
            byte[] bytes = reader.ReadBytes(address.Size);
            if (bytes.Length < address.Size)
            {
                throw new EndOfStreamException("Insufficient data to read SSET block.");
            }
            return Trim(Encoding.Unicode.GetString(bytes));
        }

        private static string Trim(string value)
        {
            return (value == null) ? null : value.TrimEnd('\0');
        }

        private static string TypeName(uint type)
        {
            return Encoding.ASCII.GetString(BitConverter.GetBytes(type));
        }
    }
}
