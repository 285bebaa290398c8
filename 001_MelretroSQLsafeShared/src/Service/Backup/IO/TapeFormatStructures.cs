/*
 * Decodes the fixed-layout binary records of a tape-format backup stream with a BinaryReader,
 * including tape and data-set descriptor blocks, SQL configuration, file and filegroup records,
 * and data stream headers. Small value structs decode packed fields: tape addresses, 40-bit dates,
 * 16-byte UUIDs and 10-byte log sequence numbers. The larger readers each record the stream
 * position where they begin, read their fixed fields in order, then seek to variable-length UTF-16
 * strings whose size and offset are given by MTF_TAPE_ADDRESS values relative to that start. The
 * three SQL info records finish by seeking to start plus the size in their SQL_HEADER. Descriptor
 * blocks and data streams instead leave the position wherever reading stopped, and callers move to
 * the next record with SeekToEnd. All of this seeks, so the underlying stream must be seekable.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Melretro.SQLsafe.Shared.Service.Backup.IO {

	namespace TapeFormatStructures {
		/// <summary>
		/// A size/offset pair that points at variable-length data; the offset is relative to the
		/// start of the record that holds the address, which each reader below adds back on before
		/// seeking.
		/// </summary>
		[Serializable]
		public struct MTF_TAPE_ADDRESS {
			/// <summary>
			/// Two ushorts, size first and then offset.
			/// </summary>
			public const int Length = 4;
			private readonly ushort size;
			private readonly ushort offset;

			public ushort Size { get { return this.size; } }
			public ushort Offset { get { return this.offset; } }

			public MTF_TAPE_ADDRESS(ushort size, ushort offset) {
				this.size = size;
				this.offset = offset;
			}

			/// <summary>
			/// Reads size then offset; Write emits the same order, so a written address reads back
			/// unchanged.
			/// </summary>
			public MTF_TAPE_ADDRESS(BinaryReader reader) {
				this.size = reader.ReadUInt16();
				this.offset = reader.ReadUInt16();
			}

			public void Write(BinaryWriter writer) {
				writer.Write(this.size);
				writer.Write(this.offset);
			}
		}

		/// <summary>
		/// A date and time packed into 40 bits across five bytes; a default instance holds no byte
		/// array.
		/// </summary>
		[Serializable]
		public struct MTF_DATE_TIME {
			public const int Length = 5;
			private readonly byte[] packedDateTime;

			public MTF_DATE_TIME(BinaryReader reader) {
				// ReadBytes returns fewer than five bytes at end of stream, and ToDateTime then
				// fails with an index error.
				this.packedDateTime = reader.ReadBytes(MTF_DATE_TIME.Length);
			}

			public DateTime ToDateTime(DateTimeKind kind) {
				// Field widths are year 14, month 4, day 5, hour 5, minute 6 and second 6 bits,
				// most significant first. Example: bytes 1F 90 DE D7 AD give year 1984|36 = 2020,
				// month 3, day 15, hour 13, minute 30, second 45.
				int year = (packedDateTime[0] << 6) | ((packedDateTime[1] & 0xfc) >> 2);
				int month = ((packedDateTime[1] & 0x03) << 2) | ((packedDateTime[2] & 0xc0) >> 6);
				int day = (packedDateTime[2] & 0x3e) >> 1;
				int hour = ((packedDateTime[2] & 0x01) << 4) | ((packedDateTime[3] & 0xf0) >> 4);
				int minute = ((packedDateTime[3] & 0xf) << 2) | ((packedDateTime[4] & 0xc0) >> 6);
				int second = (packedDateTime[4] & 0x3f);
                // A zero year, month or day yields MinValue; other out-of-range fields, such as
                // month 13 or day 30 in February, make the DateTime constructor throw
                // ArgumentOutOfRangeException.
                if (year == 0 || month == 0 || day == 0) {
					//Year can't be zero, so the packed date/time was empty.
					return DateTime.MinValue;
				}
                else
                {
					return new DateTime(year, month, day, hour, minute, second, kind);
				}                
			}
		}

		/// <summary>
		/// Sixteen raw bytes read as-is and turned into a Guid only on demand.
		/// </summary>
		[Serializable]
		public struct MTF_UUID {
			public const int Length = 16;
			private readonly byte[] uuid;

			public MTF_UUID(BinaryReader reader) {
				this.uuid = reader.ReadBytes(MTF_UUID.Length);
			}

			public Guid ToGuid() {
				// The Guid byte-array constructor needs exactly 16 bytes, so a short read at end
				// of stream throws ArgumentException; it treats the first three groups as
				// little-endian.
				return new Guid(this.uuid);
			}

			/// <summary>
			/// Same conversion as ToGuid; it lets properties such as LastFullDatabaseBackup return
			/// the struct field directly as a Guid.
			/// </summary>
			public static implicit operator Guid(MTF_UUID value) {
				return new Guid(value.uuid);
			}
		}

		/// <summary>
		/// Eight-byte prefix of each SQL info record: a four-byte type followed by a size that, as
		/// AssertNotEndOfStream shows, counts these eight header bytes too.
		/// </summary>
		[Serializable]
		public struct SQL_HEADER {
			public const int Length = 8;
			private readonly uint type;
			private readonly uint size;

			public uint Type { get { return this.type; } }
			/// <summary>
			/// Renders the type as four ASCII characters in the machine byte order that
			/// BitConverter uses; it appears in the end-of-stream error message.
			/// </summary>
			public string TypeName { get { return Encoding.ASCII.GetString(BitConverter.GetBytes(this.type)); } }
			public uint Size { get { return this.size; } }

			public SQL_HEADER(uint type, uint size) {
				this.type = type;
				this.size = size;
			}

			public SQL_HEADER(BinaryReader reader) {
				this.type = reader.ReadUInt32();
				this.size = reader.ReadUInt32();
			}

			public void Write(BinaryWriter writer) {
				writer.Write(this.type);
				writer.Write(this.size);
			}

			/// <summary>
			/// Call right after the header has been read, so the current position sits just past
			/// the eight header bytes. Length and Position are only usable on seekable streams,
			/// hence the CanSeek check.
			/// </summary>
			public void AssertNotEndOfStream(Stream stream) {
				ArgumentHelper.AssertNotNull(stream, "stream");
				if (!stream.CanSeek) {
					throw new ArgumentException("Stream must allow seeking.");
				}
				// The header is already consumed, so only size minus 8 bytes must remain. Example:
				// size 100 with 8 bytes left in the stream needs 92, so it throws.
				if (stream.Length - stream.Position < this.size - 8) {
					throw new EndOfStreamException(String.Format("Insufficient data to read {0} block.", this.TypeName));
				}
			}
		}

		/// <summary>
		/// Ten-byte log sequence number stored as two uints and a ushort.
		/// </summary>
		[Serializable]
		public struct SQL_LSN {
			public const int Length = 10;
			private readonly byte[] logSequenceNumber;

			public SQL_LSN(BinaryReader reader) {
				this.logSequenceNumber = reader.ReadBytes(SQL_LSN.Length);
			}

			public void Write(BinaryWriter writer) {
				writer.Write(this.logSequenceNumber);
			}

			/// <summary>
			/// Combines the parts in machine byte order as first·10^15 + second·10^5 + third.
			/// Example: 25, 100, 1 gives 25000000010000001. Since a uint times 10^5 stays below
			/// 10^15 and a ushort stays below 10^5, the three groups never overlap.
			/// </summary>
			public decimal ToDecimal() {
				uint firstPart = BitConverter.ToUInt32(this.logSequenceNumber, 0);
				uint secondPart = BitConverter.ToUInt32(this.logSequenceNumber, 4);
				ushort thirdPart = BitConverter.ToUInt16(this.logSequenceNumber, 8);

				decimal value = (decimal)firstPart * 1000000000000000;
				value += (decimal)secondPart * 100000;
				value += thirdPart;

				return value;
			}

			/// <summary>
			/// Explicit cast with the same result as ToDecimal, used by DatabaseBackupLsn and
			/// CreateLsn.
			/// </summary>
			public static explicit operator decimal(SQL_LSN lsn) {
				return lsn.ToDecimal();
			}
		}

		/// <summary>
		/// Four-byte record identifiers stored as uints, comparable with values such as
		/// SQL_HEADER.Type; TypeName shows one as text.
		/// </summary>
		public enum BlockTypes : uint {
			TapeDescriptorBlock = 0x45504154,
			SqlEncodeMediaHeader = 0x5153534D,
			StartDataSetDescriptorBlock = 0x54455353,
			VolumeDescriptorBlock = 0x424C4F56,
			SqlConfigInfoDescriptorBlock = 0x4943534D,
			SqlDataDescriptorBlock = 0x4144534D,
			SqlTransactionLogDescriptorBlock = 0x4C54534D,
			SqlLogSequenceNumberDescriptorBlock = 0x534C534D,
			EndSetDescriptorBlock = 0x54455345,
			EndTapeMarkerDescriptorBlock = 0x4D544F45,
			SoftFilemarkDescriptorBlock = 0x424D4653,
			StreamPad = 0x44415053,
			StreamPadMBC = 0x5043544F,
			AlignmentStreamPad = 0x44415041,
			SqlConfigStream = 0x4943514D,
			SqlDataStream = 0x4144514D,
			SqlTransactionLogStream = 0x4C54514D,
			SetMapStream = 0x504D5354,
			RaidStream = 0x44494152,
			ChecksumStream = 0x4D555343,
			SqlFileInfo = 0x4E494653,
			SqlFilegroupInfo = 0x49474653,
			SqlConfigInfo = 0x4E494353,
			GenericData = 0x5353514D,
            SqlFileStreamDescriptorBlock = 0x53364850,
			
		}

		/// <summary>
		/// Gives uniform access to the header of the three SQL info records; each implements it
		/// explicitly, so Header is only reachable through the interface.
		/// </summary>
		public interface ISQL_INFO {
			SQL_HEADER Header { get; }
		}

		/// <summary>
		/// Configuration record whose fixed part is read field by field, followed by two UTF-16
		/// names that are located through tape addresses.
		/// </summary>
		[Serializable]
		public sealed class SQL_CONFIG_INFO : ISQL_INFO {
			private readonly SQL_HEADER header;
			private uint flags;
			private readonly uint databaseFileCount;
			private readonly uint logFileCount;
			private uint nextID;
			private uint serverVersion;
			private uint processor;
			private SQL_LSN firstLogSequenceNumber;
			private SQL_LSN lastLogSequenceNumber;
			private SQL_LSN checkpointLogSequenceNumber;
			private SQL_LSN databaseBackupLogSequenceNumber;
			private MTF_DATE_TIME databaseCreationDate;
			private MTF_DATE_TIME backupStartDate;
			private MTF_DATE_TIME backupFinishDate;
			private byte backupType;
			private byte sortOrder;
			private byte sortOrderStatus;
			private byte codePage;
			private byte compatibilityLevel;
			private ushort databaseID;
			private ushort databaseVersion;
			private ulong backupSize;
			private String databaseName;
			private String serverName;
			private uint minimumRestartPage;
			private uint unicodeLocale;
			private uint unicodeCompareFlags;
			private MTF_UUID bindingGuid;
			private uint fileGeneration;
			private byte[] recoveryForkStack;
			private MTF_UUID lastFullDatabaseBackup;
			private byte[] collationID;
			private byte[] reserved;
			private MTF_UUID databaseFamilyID;

			/// <summary>
			/// The reader must be positioned at the start of the SQL_HEADER. Reading the names
			/// moves the position around, so the final seek to start plus header size is what
			/// leaves the reader at the next record whatever the name offsets were.
			/// </summary>
			public SQL_CONFIG_INFO(BinaryReader reader) {
				// Base for both the name offsets and the closing seek.
				long startPosition = reader.BaseStream.Position;

				this.header = new SQL_HEADER(reader);
				// Checked before any field is read, so a truncated record fails with an
				// EndOfStreamException naming the block instead of failing partway through.
				this.header.AssertNotEndOfStream(reader.BaseStream);

				this.flags = reader.ReadUInt32();
				this.databaseFileCount = reader.ReadUInt32();
				this.logFileCount = reader.ReadUInt32();
				this.nextID = reader.ReadUInt32();
				this.serverVersion = reader.ReadUInt32();
				this.processor = reader.ReadUInt32();
				this.firstLogSequenceNumber = new SQL_LSN(reader);
				this.lastLogSequenceNumber = new SQL_LSN(reader);
				this.checkpointLogSequenceNumber = new SQL_LSN(reader);
				this.databaseBackupLogSequenceNumber = new SQL_LSN(reader);
				this.databaseCreationDate = new MTF_DATE_TIME(reader);
				this.backupStartDate = new MTF_DATE_TIME(reader);
				this.backupFinishDate = new MTF_DATE_TIME(reader);
				this.backupType = reader.ReadByte();
				this.sortOrder = reader.ReadByte();
				this.sortOrderStatus = reader.ReadByte();
				this.codePage = reader.ReadByte();
				this.compatibilityLevel = reader.ReadByte();
				this.databaseID = reader.ReadUInt16();
				this.databaseVersion = reader.ReadUInt16();
				this.backupSize = reader.ReadUInt64();
				// Only the addresses are read here; the names are resolved after the fixed fields,
				// because they may lie before or after them.
				MTF_TAPE_ADDRESS databaseNameAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS serverNameAddress = new MTF_TAPE_ADDRESS(reader);
				this.minimumRestartPage = reader.ReadUInt32();
				this.unicodeLocale = reader.ReadUInt32();
				this.unicodeCompareFlags = reader.ReadUInt32();
				this.bindingGuid = new MTF_UUID(reader);
				this.fileGeneration = reader.ReadUInt32();
				// Fixed-width byte runs that are kept unparsed so the fields after them stay
				// aligned.
				this.recoveryForkStack = reader.ReadBytes(56);
				this.lastFullDatabaseBackup = new MTF_UUID(reader);
				this.collationID = reader.ReadBytes(5);
				this.reserved = reader.ReadBytes(3);
				this.databaseFamilyID = new MTF_UUID(reader);

				// Variable length data may come before or after the header.
				if (databaseNameAddress.Size > 0) {
					// Offsets are relative to the record start; the size is a byte count of UTF-16
					// little-endian text, so 20 bytes decode to 10 characters.
					reader.BaseStream.Seek(startPosition + databaseNameAddress.Offset, SeekOrigin.Begin);
					this.databaseName = Encoding.Unicode.GetString(reader.ReadBytes(databaseNameAddress.Size));
				}
				if (serverNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + serverNameAddress.Offset, SeekOrigin.Begin);
					this.serverName = Encoding.Unicode.GetString(reader.ReadBytes(serverNameAddress.Size));
				}

				// Account for trailing FILE definition blocks in case header size was incorrectly identified and skip them.
				reader.BaseStream.Seek(startPosition + this.header.Size, SeekOrigin.Begin);
			}

			public uint DatabaseFileCount { get { return this.databaseFileCount; } }
			public uint LogFileCount { get { return this.logFileCount; } }
			/// <summary>
			/// Top byte is major, next byte minor and low 16 bits build. Example: 0x0A0009C4 gives
			/// 10.0.2500.
			/// </summary>
			public Version ServerVersion { 
				get { 
					return new Version((int)(this.serverVersion >> 24), (int)((this.serverVersion & 0xff0000) >> 16), (int)(this.serverVersion & 0xffff));
				} 
			}
			public uint ServerVersionInt {
				get {
					return this.serverVersion;
				}
			}
			public uint Processor { get { return this.processor; } }
			public decimal FirstLsn { get { return this.firstLogSequenceNumber.ToDecimal(); } }
			public decimal LastLsn { get { return this.lastLogSequenceNumber.ToDecimal(); } }
			public decimal CheckPointLsn { get { return this.checkpointLogSequenceNumber.ToDecimal(); } }
			public decimal DatabaseBackupLsn { get { return (decimal)this.databaseBackupLogSequenceNumber; } }
			public Guid LastFullDatabaseBackup { get { return this.lastFullDatabaseBackup; } }
			/// <summary>
			/// The packed dates are given Local kind; an all-zero date comes back as
			/// DateTime.MinValue.
			/// </summary>
			public DateTime DatabaseCreationDate { get { return this.databaseCreationDate.ToDateTime(DateTimeKind.Local); } }
			public DateTime BackupStartDate { get { return this.backupStartDate.ToDateTime(DateTimeKind.Local); } }
			public DateTime BackupFinishDate { get { return this.backupFinishDate.ToDateTime(DateTimeKind.Local); } }
			/// <summary>
			/// The raw code byte is returned as a character.
			/// </summary>
			public char BackupType { get { return (char)this.backupType; } }
			public ulong BackupSize { get { return this.backupSize; } }
			public String DatabaseName { get { return this.databaseName; } }
			public String ServerName { get { return this.serverName; } }
			public byte CompatibilityLevel { get { return this.compatibilityLevel; } }
			public ushort DatabaseVersion { get { return this.databaseVersion; } }
			/// <summary>
			/// Returns only the last of the five collation bytes that were read.
			/// </summary>
			public byte CollationID { get { return this.collationID[4]; } }

			public uint Flags { get { return this.flags; } }

			public void Write(BinaryWriter writer) {
			}

			/// <summary>
			/// Explicit implementation, so Header is visible only through ISQL_INFO.
			/// </summary>
			SQL_HEADER ISQL_INFO.Header { get { return this.header; } }
		}

		/// <summary>
		/// File record laid out like SQL_CONFIG_INFO: a header, fixed fields, two UTF-16 names
		/// found by tape address, and a closing seek to start plus header size.
		/// </summary>
		[Serializable]
		public sealed class SQL_FILE_INFO : ISQL_INFO {
			private readonly SQL_HEADER header;
			private uint flags;
			private uint fileHeaderSize;
			private uint pageSize;
			private readonly uint fileNumber;
			private uint backedUpPageCount;
			private uint fileType;
			private uint sourceFileBlockSize;
			private ushort groupID;
			private ulong fileSize;
			private String logicalName;
			private String physicalName;
			private SQL_LSN firstCreateIndexLSN;
			private SQL_LSN firstNonloggedLSN;
			private SQL_LSN firstUpdateLSN;
			private ulong maximumSize;
			private ulong growthIncrement;
			private SQL_LSN backupLSN;
			private ulong minimumSize;
			private ulong userShrinkSize;
			private ulong actualShrinkSize;
			private SQL_LSN createLSN;
			private SQL_LSN dropLSN;
			private SQL_LSN differentialBaseLSN;
			private MTF_UUID differentialBaseGuid;

			/// <summary>
			/// Same preconditions and positioning as the configuration reader: start of the header,
			/// a seekable stream, and the end position set by the header size.
			/// </summary>
			public SQL_FILE_INFO(BinaryReader reader) {
				long startPosition = reader.BaseStream.Position;

				this.header = new SQL_HEADER(reader);
				this.header.AssertNotEndOfStream(reader.BaseStream);

				this.flags = reader.ReadUInt32();
				this.fileHeaderSize = reader.ReadUInt32();
				this.pageSize = reader.ReadUInt32();
				this.fileNumber = reader.ReadUInt32();
				this.backedUpPageCount = reader.ReadUInt32();
				this.fileType = reader.ReadUInt32();
				this.sourceFileBlockSize = reader.ReadUInt32();
				this.groupID = reader.ReadUInt16();
				// Two bytes read and discarded so that fileSize lines up.
				reader.ReadUInt16();
				this.fileSize = reader.ReadUInt64();
				MTF_TAPE_ADDRESS logicalNameAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS physicalNameAddress = new MTF_TAPE_ADDRESS(reader);
				this.firstCreateIndexLSN = new SQL_LSN(reader);
				this.firstNonloggedLSN = new SQL_LSN(reader);
				this.firstUpdateLSN = new SQL_LSN(reader);
				this.maximumSize = reader.ReadUInt64();
				this.growthIncrement = reader.ReadUInt64();
				this.backupLSN = new SQL_LSN(reader);
				// Another discarded two-byte gap before minimumSize.
				reader.ReadUInt16();
				this.minimumSize = reader.ReadUInt64();
				this.userShrinkSize = reader.ReadUInt64();
				this.actualShrinkSize = reader.ReadUInt64();
				this.createLSN = new SQL_LSN(reader);
				this.dropLSN = new SQL_LSN(reader);
				this.differentialBaseLSN = new SQL_LSN(reader);
				// Two more discarded bytes before the GUID.
				reader.ReadBytes(2);
				this.differentialBaseGuid = new MTF_UUID(reader);

				// Variable length data may come before or after the header.
				if (logicalNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + logicalNameAddress.Offset, SeekOrigin.Begin);
					this.logicalName = Encoding.Unicode.GetString(reader.ReadBytes(logicalNameAddress.Size));
				}
				if (physicalNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + physicalNameAddress.Offset, SeekOrigin.Begin);
					this.physicalName = Encoding.Unicode.GetString(reader.ReadBytes(physicalNameAddress.Size));
				}

				// Account for trailing FILE definition blocks in case header size was incorrectly identified and skip them.
				reader.BaseStream.Seek(startPosition + this.header.Size, SeekOrigin.Begin);
			}

			public uint FileNumber { get { return this.fileNumber; } }
			public ulong FileSize { get { return this.fileSize; } }
			public ushort GroupId { get { return this.groupID; } }
			public String LogicalName { get { return this.logicalName; } }
			public String PhysicalName { get { return this.physicalName; } }

			/// <summary>
			/// Codes 2 and 3 both map to Log; any other code, for example 4 or 5, gives Unknown.
			/// </summary>
			public DatabaseFileType FileType {
				get {
					switch (this.fileType) {
						case 1:
							return DatabaseFileType.Data;
						case 2:
						case 3:
							return DatabaseFileType.Log;
						case 6:
							return DatabaseFileType.FullTextCatalog;
					}
					return DatabaseFileType.Unknown;
				}
			}

			public ulong MaximumSize { get { return this.maximumSize; } }

			public uint Flags { get { return this.flags; } }
			/// <summary>
			/// True when flag bit 0x20 (32) is set.
			/// </summary>
			public bool IsDropped { get { return (flags & 0x00000020) == 32; } }
			public decimal CreateLsn { get { return (decimal)this.createLSN; } }

			SQL_HEADER ISQL_INFO.Header { get { return this.header; } }
		}

		/// <summary>
		/// Filegroup record: a header, fixed fields and one name, followed by the usual closing
		/// seek to start plus header size.
		/// </summary>
		[Serializable]
		public sealed class SQL_FILEGROUP_INFO : ISQL_INFO {
			/// <summary>
			/// Header 8 + status 4 + group id 2 + allocation policy 2 + name address 4 = 20 bytes
			/// of fixed data.
			/// </summary>
			public const int Length = 20;
			private readonly SQL_HEADER header;
			private uint status;
			private ushort groupID;
			private ushort allocationPolicy;
			private String groupName;

			/// <summary>
			/// Position is taken before the header, so the name offset and the closing seek are
			/// both relative to the header's first byte.
			/// </summary>
			public SQL_FILEGROUP_INFO(BinaryReader reader) {
				long startPosition = reader.BaseStream.Position;

				this.header = new SQL_HEADER(reader);
				this.header.AssertNotEndOfStream(reader.BaseStream);

				this.status = reader.ReadUInt32();
				this.groupID = reader.ReadUInt16();
				this.allocationPolicy = reader.ReadUInt16();
				MTF_TAPE_ADDRESS groupNameAddress = new MTF_TAPE_ADDRESS(reader);

				// Variable length data may come before or after the header.
				if (groupNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + groupNameAddress.Offset, SeekOrigin.Begin);
					this.groupName = Encoding.Unicode.GetString(reader.ReadBytes(groupNameAddress.Size));
				}

				// Account for trailing FILEGROUP definition blocks in case header size was incorrectly identified and skip them.
				reader.BaseStream.Seek(startPosition + this.header.Size, SeekOrigin.Begin);
			}

			public uint Status { get { return this.status; } }
			public ushort GroupId { get { return this.groupID; } }
			public String GroupName { get { return this.groupName; } }

			SQL_HEADER ISQL_INFO.Header { get { return this.header; } }
		}

		/// <summary>
		/// The 52-byte prefix of every descriptor block; only the offset to the first event and the
		/// OS data address are kept.
		/// </summary>
		public struct CommonBlockHeader {
			private const int length = 52;
			private readonly ushort offsetToFirstEvent;
			private readonly MTF_TAPE_ADDRESS osData;

			public ushort OffsetToFirstEvent { get { return this.offsetToFirstEvent; } }
			public MTF_TAPE_ADDRESS OsData { get { return this.osData; } }

			/// <summary>
			/// Reads and discards the fields it does not keep, 48 bytes in all, then seeks so
			/// exactly 52 bytes are consumed whatever was read.
			/// </summary>
			public CommonBlockHeader(BinaryReader reader) {
				long startPosition = reader.BaseStream.Position;

				reader.ReadUInt32();
				reader.ReadUInt32();
				this.offsetToFirstEvent = reader.ReadUInt16();
				reader.ReadByte();
				reader.ReadByte();
				reader.ReadUInt64();
				reader.ReadUInt64();
				reader.ReadUInt16();
				reader.ReadBytes(6);
				reader.ReadUInt32();
				reader.ReadBytes(4);
				// The last field read; the four bytes after it are skipped by the seek.
				this.osData = new MTF_TAPE_ADDRESS(reader);

				reader.BaseStream.Seek(startPosition + CommonBlockHeader.length, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Base of the descriptor block readers; it holds the block start and the common header
		/// that subclasses and SeekToEnd rely on.
		/// </summary>
		public abstract class DescriptorBlock {
			protected CommonBlockHeader commonBlockHeader;
			protected long startPosition;

			/// <summary>
			/// The base constructor runs first, so each subclass reads its own fields from just
			/// past the 52-byte common header.
			/// </summary>
			protected DescriptorBlock(BinaryReader reader) {
				this.startPosition = reader.BaseStream.Position;
				this.commonBlockHeader = new CommonBlockHeader(reader);
			}

			/// <summary>
			/// Jumps to start plus OffsetToFirstEvent, which skips any variable-length data a
			/// subclass read or left unread.
			/// </summary>
			public virtual void SeekToEnd(BinaryReader reader) {
                reader.BaseStream.Seek(startPosition + this.commonBlockHeader.OffsetToFirstEvent, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Soft filemark block carrying two counts and a list of previous filemark addresses.
		/// </summary>
		public sealed class SoftFilemarkDescriptorBlock : DescriptorBlock {
			private uint numberOfFilemarkEntries;
			private uint filemarkEntriesUsed;
			private UInt64[] pbaOfPreviousFilemarksArray;

			public uint NumberOfFileMarkEntries { get { return numberOfFilemarkEntries; } }
			public uint FilemarkEntriesUsed { get { return filemarkEntriesUsed; } }
			public UInt64[] PbaOfPreviousFilemarksArray { get { return pbaOfPreviousFilemarksArray; } }

			/// <summary>
			/// pbaSize bounds the first ulong: only values between 0 and pbaSize, both excluded,
			/// are treated as an offset.
			/// </summary>
			public SoftFilemarkDescriptorBlock(BinaryReader reader, int pbaSize)
				: base(reader) {
				this.numberOfFilemarkEntries = reader.ReadUInt32();
				this.filemarkEntriesUsed = reader.ReadUInt32();

				ulong pba = reader.ReadUInt64();
				// An in-range value is taken as an offset from the block start; otherwise the
				// reader backs up 8 bytes, so the same value becomes the first array entry.
				if ((pba > 0) && (pba < (ulong)pbaSize)) {
					reader.BaseStream.Seek(this.startPosition + (long)pba, SeekOrigin.Begin);
				} else {
					// we read 8 bytes too many so we go back
					reader.BaseStream.Seek(-8, SeekOrigin.Current);
				}
				// at this point we should be at the very end of the soft filemark block, just above all the prev filemark pbas
				ulong allocateSize = this.filemarkEntriesUsed * 8;
				// When entries times 8 exceeds 1 MiB, the constructor returns early and
				// PbaOfPreviousFilemarksArray stays null.
				if (allocateSize > 1024*1024) {
					return;
				}
				// Entries are read one after another from the current position, one ulong each.
				this.pbaOfPreviousFilemarksArray = new ulong[this.filemarkEntriesUsed];
				for (int i = 0; i < this.pbaOfPreviousFilemarksArray.Length; i++) {
					this.pbaOfPreviousFilemarksArray[i] = reader.ReadUInt64();
				}
			}

			/// <summary>
			/// Same as the base method, except that a zero offset falls back to 65536 bytes past
			/// the block start.
			/// </summary>
			public override void SeekToEnd(BinaryReader reader) {
                // if offsetToFirstEvent is 0 we've seen the backup program find the next block based on file
                // markers so we tell ourselves to do that as well by moving on to the next 64k block
                long offsetToUseForSeekingToEnd = this.commonBlockHeader.OffsetToFirstEvent;
                if (offsetToUseForSeekingToEnd == 0)
                {
                    offsetToUseForSeekingToEnd = 64 * 1024;
                }
                reader.BaseStream.Seek(startPosition + offsetToUseForSeekingToEnd, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Reads only the common header, for blocks whose own fields are not needed; SeekToEnd
		/// still skips the whole block.
		/// </summary>
		public sealed class GenericDescriptorBlock : DescriptorBlock {
			public GenericDescriptorBlock(BinaryReader reader)
				: base(reader) {
			}
		}

		/// <summary>
		/// Tape header block: fixed fields followed by four optional UTF-16 strings.
		/// </summary>
		public sealed class TapeHeaderDescriptorBlock : DescriptorBlock {
			private uint mediaFamilyID;
			private uint tapeAttributes;
			private bool tapeRaidFamily;
			private ushort mediaSequenceNumber;
			private ushort passwordEncryptionAlgorithm;
			private ushort softFilemarkBlockSize;
			private ushort mediaBasedCatalogType;
			private String mediaName;
			private String mediaDescription;
			private String mediaPassword;
			private String softwareName;
			private ushort formatLogicalBlockSize;
			private ushort softwareVendorID;
			private MTF_DATE_TIME mediaDate;
			private byte mtfMajorVersion;

			public TapeHeaderDescriptorBlock(BinaryReader reader)
				: base(reader) {
				this.mediaFamilyID = reader.ReadUInt32();
				this.tapeAttributes = reader.ReadUInt32();
				// BitArray indexes bits from the least significant bit of the first byte
				// BitConverter produces, so bit 2 is mask 4 on little-endian machines.
				BitArray bits = new BitArray(BitConverter.GetBytes(tapeAttributes));
				tapeRaidFamily = bits.Get(2);
				this.mediaSequenceNumber = reader.ReadUInt16();
				this.passwordEncryptionAlgorithm = reader.ReadUInt16();
				this.softFilemarkBlockSize = reader.ReadUInt16();
				this.mediaBasedCatalogType = reader.ReadUInt16();
				MTF_TAPE_ADDRESS mediaNameAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS mediaDescriptionAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS mediaPasswordAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS softwareNameAddress = new MTF_TAPE_ADDRESS(reader);
				this.formatLogicalBlockSize = reader.ReadUInt16();
				this.softwareVendorID = reader.ReadUInt16();
				this.mediaDate = new MTF_DATE_TIME(reader);
				this.mtfMajorVersion = reader.ReadByte();

				// Variable length portion of Tape Header Descriptor Block.
				if (mediaNameAddress.Size > 0) {
					// Strings are read in field order, so the final position depends on which
					// string was read last; callers use SeekToEnd afterwards.
					reader.BaseStream.Seek(startPosition + mediaNameAddress.Offset, SeekOrigin.Begin);
					this.mediaName = Encoding.Unicode.GetString(reader.ReadBytes(mediaNameAddress.Size));
				}
				if (mediaDescriptionAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + mediaDescriptionAddress.Offset, SeekOrigin.Begin);
					this.mediaDescription = Encoding.Unicode.GetString(reader.ReadBytes(mediaDescriptionAddress.Size));
				}
				if (mediaPasswordAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + mediaPasswordAddress.Offset, SeekOrigin.Begin);
					this.mediaPassword = Encoding.Unicode.GetString(reader.ReadBytes(mediaPasswordAddress.Size));
				}
				if (softwareNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + softwareNameAddress.Offset, SeekOrigin.Begin);
					this.softwareName = Encoding.Unicode.GetString(reader.ReadBytes(softwareNameAddress.Size));
				}
			}
		}

		/// <summary>
		/// Start-of-data-set block: fixed fields, an optional backup set GUID from the OS data
		/// area, and four optional strings.
		/// </summary>
		public sealed class StartOfDataSetDescriptorBlock : DescriptorBlock {
			private uint ssetAttributes;
			private ushort passwordEncryptionAlgorithm;
			private ushort softwareCompressionAlgorithm;
			private ushort softwareVendorID;
			private ushort dataSetNumber;
			private String dataSetName;
			private String dataSetDescription;
			private String dataSetPassword;
			private String userName;
			private UInt64 physicalBlockAddress;
			private MTF_DATE_TIME mediaWriteDate;
			private byte softwareMajorVersion;
			private byte softwareMinorVersion;
			private sbyte timeZone;
			private byte mtfMinorVersion;
			private byte mediaCatalogVersion;
			private MTF_UUID backupSetGUID;

			public StartOfDataSetDescriptorBlock(BinaryReader reader)
				: base(reader) {
				this.ssetAttributes = reader.ReadUInt32();
				this.passwordEncryptionAlgorithm = reader.ReadUInt16();
				this.softwareCompressionAlgorithm = reader.ReadUInt16();
				this.softwareVendorID = reader.ReadUInt16();
				this.dataSetNumber = reader.ReadUInt16();
				MTF_TAPE_ADDRESS ssetNameAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS ssetDescriptionAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS ssetPasswordAddress = new MTF_TAPE_ADDRESS(reader);
				MTF_TAPE_ADDRESS userNameAddress = new MTF_TAPE_ADDRESS(reader);
				this.physicalBlockAddress = reader.ReadUInt64();
				this.mediaWriteDate = new MTF_DATE_TIME(reader);
				this.softwareMajorVersion = reader.ReadByte();
				this.softwareMinorVersion = reader.ReadByte();
				this.timeZone = reader.ReadSByte();
				this.mtfMinorVersion = reader.ReadByte();
				this.mediaCatalogVersion = reader.ReadByte();
				// The OS data address comes from the common header, not from this block's own
				// fields.
				MTF_TAPE_ADDRESS osDataAddress = this.commonBlockHeader.OsData;

				if (osDataAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + this.commonBlockHeader.OsData.Offset, SeekOrigin.Begin);
					// Only the first 16 bytes of the OS data area are read, as the backup set
					// GUID.
					this.backupSetGUID = new MTF_UUID(reader);
				}

				// Variable length portion of Start Of Data Set Descriptor Block.
				if (ssetNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + ssetNameAddress.Offset, SeekOrigin.Begin);
					this.dataSetName = Encoding.Unicode.GetString(reader.ReadBytes(ssetNameAddress.Size));
				}
				if (ssetDescriptionAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + ssetDescriptionAddress.Offset, SeekOrigin.Begin);
					this.dataSetDescription = Encoding.Unicode.GetString(reader.ReadBytes(ssetDescriptionAddress.Size));
				}
				if (ssetPasswordAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + ssetPasswordAddress.Offset, SeekOrigin.Begin);
					this.dataSetPassword = Encoding.Unicode.GetString(reader.ReadBytes(ssetPasswordAddress.Size));
				}
				if (userNameAddress.Size > 0) {
					reader.BaseStream.Seek(startPosition + userNameAddress.Offset, SeekOrigin.Begin);
					this.userName = Encoding.Unicode.GetString(reader.ReadBytes(userNameAddress.Size));
				}
			}

			/// <summary>
			/// Meaningful only when the block had OS data; otherwise the field holds no bytes and
			/// the Guid constructor throws ArgumentNullException.
			/// </summary>
			public Guid BackupSetUUID { get { return this.backupSetGUID.ToGuid(); } }

		}

		/// <summary>
		/// Twenty-two-byte header in front of each data stream; the reader consumes 16 bytes and
		/// skips the remaining 6 by seeking.
		/// </summary>
		public struct DataStreamHeader {
			public const int Length = 22;
			private readonly UInt64 streamLength;

			public UInt64 StreamLength { get { return this.streamLength; } }

			public DataStreamHeader(BinaryReader reader) {
				long startPosition = reader.BaseStream.Position;

				reader.ReadUInt32();
				reader.ReadUInt16();
				reader.ReadUInt16();
				// Byte count of the stream body, which does not include these 22 header bytes.
				this.streamLength = reader.ReadUInt64();

				// Seeks instead of reading, so the reader always ends exactly 22 bytes past the
				// start.
				reader.BaseStream.Seek(startPosition + DataStreamHeader.Length, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// A data stream positioned by its header; the body's end is start + 22 + StreamLength.
		/// </summary>
		public class DataStream {
			protected DataStreamHeader streamHeader;
			protected long startPosition;

			public DataStreamHeader StreamHeader { get { return streamHeader; } }

			public DataStream(BinaryReader reader) {
				this.startPosition = reader.BaseStream.Position;

				this.streamHeader = new DataStreamHeader(reader);
			}

			public bool AtEndOfStream(BinaryReader reader) {
				// Exact equality: a position past the body's end also returns false.
				if (reader.BaseStream.Position == startPosition + DataStreamHeader.Length + (long)streamHeader.StreamLength) {
					return true;
				}

				return false;
			}

			/// <summary>
			/// Moves to the end of the body, which is where the next stream or block begins.
			/// </summary>
			public void SeekToEnd(BinaryReader reader) {
				reader.BaseStream.Seek(startPosition + DataStreamHeader.Length + (long)streamHeader.StreamLength, SeekOrigin.Begin);
			}
		}
	}
}
