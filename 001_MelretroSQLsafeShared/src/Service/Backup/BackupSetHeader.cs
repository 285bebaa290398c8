/*
 * Holds the metadata of one backup set inside a backup archive, and reads such headers from local
 * or network files, Azure blob pieces, Amazon S3 objects and tape or Tsm storage. Each reader
 * first reads a file signature to choose between this program's own archive reader and the native
 * SQL Server readers. The native readers are delegates held in static fields and set through
 * ConfigureNativeSupport; while they are null, native archives throw InvalidOperationException. An
 * archive header is read first and gives BackupSetPositions, the offsets of the backup set
 * headers, and the set headers are then read at those offsets. In strict mode the archive types of
 * all selected files must form either all single-device files or one stripe set with exactly one
 * master.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using Melretro.SQLsafe.Shared.Enums;
using Melretro.SQLsafe.Shared.Service.Backup.IO;
using Melretro.SQLsafe.Shared.Service.Backup.IO.TapeFormatStructures;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using SQLSafeCloud.Cloud;

#endregion

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Instances are serialized field by field, so the private field names and types are part of
    /// the stored format: renaming or retyping one changes what existing serialized headers
    /// deserialize into. Fields marked OptionalField below may be absent from older data; they keep
    /// their defaults until OnDeserialized runs.
    /// </summary>
    [Serializable]
    public sealed class BackupSetHeader
    {
        /// <summary>
        /// Upper bound of 16,777,216 bytes (16 MiB) on how many leading bytes
        /// GetBackupSetMetadataFromTape reads while looking for a complete header; it also caps the
        /// re-read size derived from DataStartPosition.
        /// </summary>
        private const int SNIFF_MAX = 16777216;
        /// <summary>
        /// Step in bytes by which the tape reader enlarges each read attempt; it is also subtracted
        /// before the loop increment so that a chosen target size is read exactly.
        /// </summary>
        private const int SNIFF_BLOCK = 512;

        /// <summary>
        /// Reader for both headers of a native SQL Server backup, used by ReadHeaders and
        /// ReadHeadersFromCloud. This delegate and the two below are set only by
        /// ConfigureNativeSupport and stay null until then, in which case every native path throws
        /// InvalidOperationException.
        /// </summary>
        private static NativeReadHeadersDelegate ReadNativeHeaders;
        /// <summary>
        /// Reads only the archive-level header of a native backup; GetHeadersFromStream and the
        /// Azure and S3 readers use it in place of ReadArchiveHeader when the signature is native.
        /// </summary>
        private static NativeReadArchiveHeaderDelegate ReadNativeArchiveHeader;
        /// <summary>
        /// Reads every backup set header of a native archive; ReadBackupSetHeaders calls it only
        /// when the archive header is marked native and the stream is a FileStream.
        /// </summary>
        private static NativeReadBackupSetHeaderDelegate ReadNativeBackupSetHeaders;

        private string serverInstanceName;
        private string database;
        /// <summary>
        /// Created once in the constructor and exposed without a setter, so callers change the list
        /// contents rather than replace the list.
        /// </summary>
        private readonly ArrayList stripedBackupFiles;
        private BackupType backupType;
        /// <summary>
        /// Like the striped file list, created once and filled by callers through the getter.
        /// </summary>
        private readonly ArrayList databaseFiles;
        private CompressionLevel compressionLevelUsed;
        private EncryptionType encryptionTypeUsed;
        private Guid backupSetGuid;
        private string backupSetName;
        private string backupSetDescription;
        private int numberOfVirtualDevices;
        private int vdiTransferBlockSize;
        private int vdiMaxTransferSize;
        private long startPosition;
        private long dataStartPosition;
        private int bytesPerSector;
        private int backupSetIndex;
        private string username;
        private DateTime startTime;
        private long databaseSize;
        private SqlServerVersionMajor sqlServerVersionMajor;

        #region 9.1

        /// <summary>
        /// From here on the fields are OptionalField, so serialized headers that lack them still
        /// deserialize and leave them at their defaults: false, 0, null, a default Guid, and null
        /// for the nullable int.
        /// </summary>
        [OptionalField] private bool olrEnabled;
        [OptionalField] private int writeBlockSize;
        [OptionalField] private long olrMetadataOffset;
        /// <summary>
        /// Offset from UTC in quarter-hours, so one unit is 15 minutes and the sbyte range covers
        /// -128 to 127 quarter-hours; StartTimeUtc divides it by 4 to get hours.
        /// </summary>
        [OptionalField] private sbyte utcOffset;
        /// <summary>
        /// List of typed info blocks read from the archive; the derived properties below search it
        /// by block class or header type and use the first match.
        /// </summary>
        [OptionalField] private List<ISQL_INFO> extendedInfo;
        [OptionalField] private Guid stripeSet;
        /// <summary>
        /// Cache for ProcessorArchitecture: null means not yet looked up, and -1 is stored once a
        /// lookup finds no config block.
        /// </summary>
        [OptionalField] private int? processorArchitecture;
        [OptionalField] private bool isNative;

        #endregion

        /// <summary>
        /// Creates both file lists and an empty ExtendedInfo, so a new instance never starts with a
        /// null list, and records the current UTC offset in quarter-hours. Example: -300 minutes
        /// gives -300 / 15 = -20; the cast to sbyte truncates toward zero, so 350 minutes gives 23.
        /// </summary>
        public BackupSetHeader()
        {
            databaseFiles = new ArrayList();
            stripedBackupFiles = new ArrayList();
            extendedInfo = new List<ISQL_INFO>();
            utcOffset = (sbyte)(TimeHelper.GetUtcOffsetMinutes() / 15f);
        }

        /// <summary>
        /// Runs once before the type is first used and tries to enable native backup reading by
        /// loading SQLsafeIO.dll and calling a static Initialize method, with no arguments, on a
        /// type found by name in it. GetEntryAssembly can return null in some hosted processes, and
        /// then the application base directory is searched instead of the entry assembly's folder.
        /// </summary>
        static BackupSetHeader()
        {
            try
            {
                var entry = System.Reflection.Assembly.GetEntryAssembly();
                var ioAssembly = (entry == null)
                                   ? System.Reflection.Assembly.LoadFile(AppDomain.CurrentDomain.BaseDirectory + "\\SQLsafeIO.dll")
                                   : System.Reflection.Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(entry.Location), "SQLsafeIO.dll"));
                // The type is looked up without throwing and case-sensitively; when it is absent
                // nothing is initialized and the native delegates keep whatever value they already
                // had.
                var archiveScribeType = ioAssembly.GetType(@"Melretro.SQLsafe.IO.NativeArchiveScribe", false, false);

                if (archiveScribeType != null)
                {
                    // InvokeMember with a null target calls a static method; an exception from it,
                    // or from LoadFile when the assembly is missing, lands in the catch below.
                    archiveScribeType.InvokeMember("Initialize", System.Reflection.BindingFlags.InvokeMethod, null, null, null);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level so the type still loads; the native
                // delegates then stay null and native archives are rejected later with
                // InvalidOperationException.
                Logger.Debug("An error occurred while initializing support for SQL Server native backups.  Only SQL Safe archives will be readable.  Diagnostic Information follows:", ex);
            }
        }

        /// <summary>
        /// Replaces all three native reader delegates at once; passing null for any of them
        /// disables that native path. The fields are static, so the setting is shared by every
        /// caller in the process.
        /// </summary>
        public static void ConfigureNativeSupport(NativeReadHeadersDelegate combinedReader, NativeReadArchiveHeaderDelegate archiveHeaderReader, NativeReadBackupSetHeaderDelegate backupsetHeaderReader)
        {
            ReadNativeHeaders = combinedReader;
            ReadNativeArchiveHeader = archiveHeaderReader;
            ReadNativeBackupSetHeaders = backupsetHeaderReader;
        }

        public string ServerInstanceName
        {
            get { return serverInstanceName; }
            set { serverInstanceName = value; }
        }

        public string Database
        {
            get { return database; }
            set { database = value; }
        }

        /// <summary>
        /// Returns the field itself, so changes made through it affect this header.
        /// </summary>
        public ArrayList StripedBackupFiles
        {
            get { return stripedBackupFiles; }
        }

        public BackupType BackupType
        {
            get { return backupType; }
            set { backupType = value; }
        }

        public ArrayList DatabaseFiles
        {
            get { return databaseFiles; }
        }

        public CompressionLevel CompressionLevelUsed
        {
            get { return compressionLevelUsed; }
            set { compressionLevelUsed = value; }
        }

        public EncryptionType EncryptionTypeUsed
        {
            get { return encryptionTypeUsed; }
            set { encryptionTypeUsed = value; }
        }

        public Guid BackupSetGuid
        {
            get { return backupSetGuid; }
            set { backupSetGuid = value; }
        }

        public string BackupSetName
        {
            get { return backupSetName; }
            set { backupSetName = value; }
        }

        public string BackupSetDescription
        {
            get { return backupSetDescription; }
            set { backupSetDescription = value; }
        }

        public int NumberOfVirtualDevices
        {
            get { return numberOfVirtualDevices; }
            set { numberOfVirtualDevices = value; }
        }

        public int VdiTransferBlockSize
        {
            get { return vdiTransferBlockSize; }
            set { vdiTransferBlockSize = value; }
        }

        public int VdiMaxTransferSize
        {
            get { return vdiMaxTransferSize; }
            set { vdiMaxTransferSize = value; }
        }

        /// <summary>
        ///   file position of upcoming write (so far)
        /// </summary>
        public long StartPosition
        {
            get { return startPosition; }
            set { startPosition = value; }
        }

        /// <summary>
        /// The absolute file offset of the first database file in the archive. 
        /// </summary>
        /// <remarks>
        /// As of 9.1, SQL Safe will calculate signing coverage based on this value rather than the end of the header asset.  This
        /// means that all assets before the first file should be taken into account when calculating file digests.  Older 
        /// archives (8.5 and 8.8) will generate a value of -1 and we will fall back to calculating coverage over header assets only.
        /// </remarks>
        /// <value>The position of the start of the database file data (prior to compression and encryption).</value>
        public long DataStartPosition
        {
            get { return dataStartPosition; }
            set { dataStartPosition = value; }
        }

        public int BytesPerSector
        {
            get { return bytesPerSector; }
            set { bytesPerSector = value; }
        }

        /// <summary>
        /// The index of the backup set (for multiple backup sets per archive).
        /// </summary>
        /// <remarks>
        /// Beginning with SQLsafe 8.0, it is possible to have more than one backup set per file.
        /// In SQLsafe Backup and Compression v2.8, only one backup set per file was permitted
        /// so this number defaulted to 1.
        /// </remarks>
        /// <value>The index of the backup set</value>
        public int BackupSetIndex
        {
            get { return backupSetIndex; }
            set { backupSetIndex = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        /// <summary>
        /// Converts StartTime back to UTC with the stored quarter-hour offset. Example: StartTime
        /// 14:00 with UtcOffset -20 gives AddHours(20 / 4 = 5), so 19:00; with UtcOffset 22 it
        /// gives AddHours(-5.5), so 08:30. The result keeps the Kind that StartTime had.
        /// </summary>
        public DateTime StartTimeUtc
        {
            get { return startTime.AddHours(-utcOffset / 4d); }
        }

        /// <summary>
        /// Backed by the databaseSize field; the setter stores the value without any unit
        /// conversion.
        /// </summary>
        public long DatabaseSizeKB
        {
            get { return databaseSize; }
            set { databaseSize = value; }
        }

        /// <summary>
        /// Size of the backup in KB taken from the first SQL_CONFIG_INFO block in ExtendedInfo, by
        /// integer division. Example: a BackupSize of 5,242,880 bytes gives 5,120, and 1,500 bytes
        /// gives 1. Returns 0 when ExtendedInfo is null or holds no config block; there is no
        /// backing field or setter.
        /// </summary>
        public long BackupSizeKB
        {
            get
            {
                if (extendedInfo != null)
                {
                    foreach (var i in extendedInfo)
                    {
                        var config = i as SQL_CONFIG_INFO;
                        if (config != null)
                        {
                            // Only the first config block counts; any later ones are ignored.
                            return (long)config.BackupSize / 1024L;
                        }
                    }
                }
                return 0;
            }
        }

        public SqlServerVersionMajor SqlServerVersionMajor
        {
            get { return sqlServerVersionMajor; }
            set { sqlServerVersionMajor = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether SQL Safe's Online Restore is enabled.
        /// </summary>
        /// <value><c>true</c> if online restore is enabled; otherwise, <c>false</c>.</value>
        public bool OlrEnabled
        {
            get { return olrEnabled; }
            set { olrEnabled = value; }
        }

        /// <summary>
        /// Gets or sets the write block size used.
        /// </summary>
        /// <value>The write block size.</value>
        public int WriteBlockSize
        {
            get { return writeBlockSize; }
            set { writeBlockSize = value; }
        }

        /// <summary>
        /// The absolute file offset of the first desired segment of the SQLsafe OLR Metadata info.
        /// </summary>
        /// <value>The location of the SQLsafe OLR metadata piece, or 0 if not enabled.</value>
        public long OlrMetadataOffset
        {
            get { return olrMetadataOffset; }
            set { olrMetadataOffset = value; }
        }

        /// <summary>
        /// Gets or sets how many quarter-hours the local machine is adrift of UTC.
        /// </summary>
        /// <value>The UTC offset.</value>
        public sbyte UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        /// <value>The extended info.</value>
        public List<ISQL_INFO> ExtendedInfo
        {
            // The setter is internal, so only code in this assembly can replace the list; other
            // callers add to it, as GetBackupSetMetadataFromTape does.
            get { return extendedInfo; }
            internal set { extendedInfo = value; }
        }

        /// <summary>
        /// Gets or sets the stripe set GUID.
        /// </summary>
        /// <value>The stripe set GUID.</value>
        public Guid StripeSet
        {
            get { return stripeSet; }
            set { stripeSet = value; }
        }

        /// <summary>
        /// Gets the type of processor on the host server on which the backup was created.
        /// </summary>
        /// <value>The type of processor.</value>
        /// <note>Per the MSDN documentation on the system information structure, this should always be 0;  However, in 
        /// SQL Server 7, this is the processor NUMBER, whereas in subsequent versions it is the ARCHITECTURE type (x86/Intel64 = 0).</note>
        public int ProcessorArchitecture
        {
            // Looks the value up on first read and caches it in processorArchitecture, so later
            // changes to ExtendedInfo are not seen. The first SQL_CONFIG_INFO supplies Processor
            // cast to int; with no such block the cache becomes -1. It needs ExtendedInfo to be
            // non-null, which the constructor and OnDeserialized set up.
            get
            {
                if (!processorArchitecture.HasValue)
                {
                    foreach (var info in extendedInfo)
                    {
                        var config = info as SQL_CONFIG_INFO;
                        if (config != null)
                        {
                            processorArchitecture = (int)config.Processor;
                            return processorArchitecture.Value;
                        }
                    }
                    processorArchitecture = -1;
                }

                return processorArchitecture.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the archive has checksum.
        /// </summary>
        /// <value><c>true</c> if the archive has checksum; otherwise, <c>false</c>.</value>
        public bool HasChecksum
        {
            // True when the first SQL_CONFIG_INFO block has the bit with value 16 set in Flags:
            // Flags 19 (16 + 2 + 1) has it, Flags 15 does not. False when ExtendedInfo is null or
            // holds no config block; later config blocks are never checked.
            get
            {
                if (extendedInfo != null)
                {
                    foreach (var info in extendedInfo)
                    {
                        var config = info as SQL_CONFIG_INFO;
                        if (config != null)
                        {
                            return ((config.Flags & 16u) == 16u);
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this header is from a native SQL Server backup.
        /// </summary>
        /// <value>
        /// <c>true</c> if this header is from a native SQL Server backup; otherwise, <c>false</c>.
        /// </value>
        public bool IsNative
        {
            get { return isNative; }
            set { isNative = value; }
        }

        /// <summary>
        /// Gets a value indicating if this archive has map blocks.
        /// </summary>
        /// <value><c>true</c> if map blocks exist; otherwise, <c>false</c>.</value>
        public bool MapsExist
        {
            // True when any ExtendedInfo entry has the METADATA_INFO header type and a non-zero
            // Location; the cast in the predicate runs only after the type test passed, because &&
            // stops at the first false operand.
            get
            {
                return extendedInfo.Exists(i => i.Header.Type == (uint)SQLSAFE_BLOCK_TYPE.METADATA_INFO && ((SQLSAFE_METADATA_INFO)i).Location != 0);
            }
        }

        /// <summary>
        /// Gets the engine version string.
        /// </summary>
        /// <value>The engine version string.</value>
        public string EngineVersionString
        {
            // Finds the first ATTRIBUTE_INFO entry whose Name equals "Engine", ignoring case, and
            // returns its Value; a missing entry and a null Value both give an empty string, so
            // callers never get null. Equals is called on Name, so attribute blocks with that type
            // need a non-null Name.
            get
            {
                var version = extendedInfo.Find(i => i.Header.Type == (uint)SQLSAFE_BLOCK_TYPE.ATTRIBUTE_INFO && ((SQLSAFE_ATTRIBUTE_INFO)i).Name.Equals("Engine", StringComparison.OrdinalIgnoreCase)) as SQLSAFE_ATTRIBUTE_INFO;
                if (version != null)
                {
                    return version.Value ?? String.Empty;
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Gets the SQL Server version of the server on which the backup was created.
        /// </summary>
        /// <value>The SQL server version.</value>
        public Version SqlServerVersion
        {
            // Returns the ServerVersion of the first entry whose header type equals the constant
            // below; the as-cast gives null when that entry is not an SQL_CONFIG_INFO, and null is
            // also returned when no entry matches.
            get
            {
                var version = extendedInfo.Find(i => i.Header.Type == 1313424211u) as SQL_CONFIG_INFO;
                return version != null ? version.ServerVersion : null;
            }
        }

        /// <summary>
        /// Determines whether the database file encapsulates a file that was created during the backup operation.
        /// </summary>
        /// <param name="file">The <see cref="DatabaseFile"/> to check.</param>
        /// <returns>
        /// 	<c>true</c> if the database file encapsulates a file that was created during backup; otherwise, <c>false</c>.
        /// </returns>
        public bool IsNewDatabaseFile(DatabaseFile file)
        {
            // Matches the file to the first SQL_FILE_INFO whose LogicalName equals its logical
            // name under current-culture, case-insensitive rules, then compares that block's
            // CreateLsn with FirstLsn of the first SQL_CONFIG_INFO. Example: CreateLsn 500 and
            // FirstLsn 400 give true, CreateLsn 300 gives false, and equal values give true. A
            // null file, an empty logical name, or a missing file or config block all give false.
            if (file != null)
            {
                var logicalName = file.LogicalFilename;
                if (!String.IsNullOrEmpty(logicalName))
                {
                    var masterFile = extendedInfo.Find(m => (m is SQL_FILE_INFO) && logicalName.Equals(((SQL_FILE_INFO)m).LogicalName, StringComparison.CurrentCultureIgnoreCase)) as SQL_FILE_INFO;
                    var configs = extendedInfo.Find(m => m is SQL_CONFIG_INFO) as SQL_CONFIG_INFO;
                    if (masterFile != null && configs != null)
                    {
                        return masterFile.CreateLsn >= configs.FirstLsn;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the file read-only with read sharing and reads one archive header plus the backup
        /// set header at the 1-based backupsetIndex. The file signature picks the route: native
        /// signatures go to ReadNativeHeaders, every other value to this program's own reader. Both
        /// out parameters are set to null first, and the stream is closed in finally whether
        /// reading succeeds or throws.
        /// </summary>
        public static void ReadHeaders(string filename, int backupsetIndex, out BackupArchiveHeader archiveHeader, out BackupSetHeader backupsetHeader)
        {
            Stream stream = null;
            NativeReadArchiveHeaderDelegate nativeArchiveHeaderReader = ReadArchiveHeader;
            NativeReadBackupSetHeaderDelegate nativeHeaderReader = ReadBackupSetHeaders;

            archiveHeader = null;
            backupsetHeader = null;
            try
            {
                stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                var signature = BackupArchiveScribe.ReadFileSignature(stream);
                switch (signature)
                {
                    case BackupArchiveSignature.MssqlTape:
                    case BackupArchiveSignature.MssqlCompressed:
                        // Native archives need the delegate installed by ConfigureNativeSupport;
                        // without it the call stops here with InvalidOperationException.
                        if (ReadNativeHeaders == null)
                        {
                            throw new InvalidOperationException("Native SQL Server backups are not supported.");
                        }
                        ReadNativeHeaders(stream, backupsetIndex, out archiveHeader, out backupsetHeader);
                        break;
                    default:
                        int bytesPerSector;
# pragma warning disable 612,618
                        NativeMethods.GetBytesPerSector(Path.GetPathRoot(filename), out bytesPerSector);
# pragma warning restore 612,618

                        archiveHeader = BackupArchiveScribe.ReadArchiveHeader(stream, null, bytesPerSector);
                        try
                        {
                            // Archives older than the Leda version whose stripe file number is
                            // above 1 get no backup set header: backupsetHeader stays null while
                            // archiveHeader is still returned, so callers must allow for a null
                            // set header.
                            if (archiveHeader.AssemblyVersion < SQLsafeVersion.Leda && archiveHeader.StripeFileNumber > 1)
                            {
                                backupsetHeader = null;
                            }
                            else
                            {
                                // backupsetIndex is 1-based. Example: with 3 positions, index 3
                                // reads position [2] and index 4 throws; index 0 or below passes
                                // this check but fails on the list access. Any exception in this
                                // try, this one included, is wrapped by the catch below as "The
                                // backup set header cannot be read." with the original as inner
                                // exception.
                                if (archiveHeader.BackupSetPositions.Count < backupsetIndex)
                                {
                                    throw new SQLsafeException(String.Format(@"Backup set index is invalid.  There are {0} backup sets in this archive.", archiveHeader.BackupSetPositions.Count));
                                }

                                var position = archiveHeader.BackupSetPositions[backupsetIndex - 1];
                                // The list element goes through its string form, so any element
                                // whose ToString gives a decimal integer works; anything else
                                // throws FormatException, which the catch wraps.
                                var startPosition = long.Parse(position.ToString());

                                stream.Seek(startPosition, SeekOrigin.Begin);
                                // The set header is read with a fixed sector size of 4096, not the
                                // bytesPerSector used for the archive header, and with the
                                // archive's stripe set GUID.
                                backupsetHeader = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, stream, null, 4096, archiveHeader.StripeSet);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new SQLsafeException("The backup set header cannot be read.", ex);
                        }
                        break;
                }

                // Final check for both routes: a reader that returns no archive header, or a
                // header without BackupSetPositions, is reported as not a valid archive.
                if (archiveHeader == null || archiveHeader.BackupSetPositions == null)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                }
            }
            finally
            {
                // The stream is still null here when opening the file threw.
                ArgumentHelper.CloseStream(stream);
            }
        }

        //Read Archive Header and backup set Header for cloud media files . This routine is the clone of "ReadHeaders" , as this works for file stream this routine is written for memory stream
        public static void ReadHeadersFromCloud(int backupsetIndex, out BackupArchiveHeader archiveHeader, out BackupSetHeader backupsetHeader, Stream stream) 
        {
            // Follows the ReadHeaders flow on a stream the caller supplies, with three
            // differences: the sector size is a fixed 512 because no volume can be queried, an old
            // multi-stripe archive throws instead of giving a null set header, and the finally
            // block closes the caller's stream, so it cannot be used after this call.
            archiveHeader = null;
            backupsetHeader = null;
            try
            {
                var signature = BackupArchiveScribe.ReadFileSignature(stream);
                switch (signature)
                {
                    case BackupArchiveSignature.MssqlTape:
                    case BackupArchiveSignature.MssqlCompressed:
                        if (ReadNativeHeaders == null)
                        {
                            throw new InvalidOperationException("Native SQL Server backups are not supported.");
                        }
                        ReadNativeHeaders(stream, backupsetIndex, out archiveHeader, out backupsetHeader);
                        break;
                    default:
                        // Fixed sector size for the archive header, since there is no local volume
                        // to query.
                        const int bytesPerSector = 512;


                        archiveHeader = BackupArchiveScribe.ReadArchiveHeader(stream, null, bytesPerSector);
                        try
                        {
                            if (archiveHeader.AssemblyVersion < SQLsafeVersion.Leda && archiveHeader.StripeFileNumber > 1)
                            {
                                // Raised inside the try, so the catch below rewraps it and callers
                                // see SQLsafeException with this exception as its inner exception.
                                throw new SQLsafeApplicationException("This backup version is not supported");
                            }
                            else
                            {
                                if (archiveHeader.BackupSetPositions.Count < backupsetIndex)
                                {
                                    throw new SQLsafeException(String.Format(@"Backup set index is invalid.  There are {0} backup sets in this archive.", archiveHeader.BackupSetPositions.Count));
                                }

                                var position = archiveHeader.BackupSetPositions[backupsetIndex - 1];
                                var startPosition = long.Parse(position.ToString());

                                stream.Seek(startPosition, SeekOrigin.Begin);
                                backupsetHeader = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, stream, null, 4096, archiveHeader.StripeSet);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new SQLsafeException("The backup set header cannot be read.", ex);
                        }
                        break;
                }

                if (archiveHeader == null || archiveHeader.BackupSetPositions == null)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                }
            }
            finally
            {
                // Closes the stream the caller passed in, on success and on failure alike.
                ArgumentHelper.CloseStream(stream);
            }
        }

        /// <summary>
        /// File overload without explicit credentials; it forwards a null user name and password to
        /// the credential overload.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict)
        {
            return BackupSetHeader.GetBackupSetMetadata(archiveFiles, strict, null, null);

        }

        /// <summary>
        /// Overload resolution on the config type picks the storage route; a CloudConfig goes to
        /// the Amazon S3 reader.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict, CloudConfig config)
        {
            return BackupSetHeader.GetBackupSetMetadataFromCloud(archiveFiles, strict, config);
        }

        /// <summary>
        /// An AzureConfig goes to the Azure blob reader.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict, AzureConfig config)
        {
            return BackupSetHeader.GetBackupSetMetadataFromAzure(archiveFiles, strict, config);
        }

        /// <summary>
        /// Opens every listed file, connecting each distinct directory of a rooted path once with
        /// the given Windows credentials, then passes all streams to GetHeadersFromStream. The
        /// streams are closed in finally even when an open or a read throws, and the result is
        /// returned as a read-only wrapper.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> archiveFiles, bool strict, string windowsUsername, string windowsPassword)
        {
            var result = new List<BackupSetHeaderWithArchive>();
            // Directories already connected, compared case-insensitively under the current
            // culture, so InitWNet runs at most once per directory.
            var connectedPaths = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            var backupStreams = new FileStream[archiveFiles.Count];
            NativeReadArchiveHeaderDelegate nativeArchiveHeaderReader = ReadArchiveHeader;
            NativeReadBackupSetHeaderDelegate nativeHeaderReader = ReadBackupSetHeaders;

            try
            {
                for (var i = 0; i < archiveFiles.Count; i++)
                {
                    var filename = archiveFiles[i];
                    var dirName = Path.GetDirectoryName(filename);

                    // UNC Check
                    if (Path.IsPathRooted(filename))
                    {
                        // When GetDirectoryName gave null and the name starts with three
                        // backslashes, the leading backslashes are collapsed to exactly two and
                        // the directory is taken again. Example: three backslashes before
                        // server\share\db.bak become two, giving the directory \\server\share. The
                        // rebuilt name is used only for this directory lookup.
                        if (dirName == null && !String.IsNullOrEmpty(filename) && filename.StartsWith(@"\\\"))
                        {
                            filename = @"\\" + filename.TrimStart(new[] { '\\' });
                            dirName = Path.GetDirectoryName(filename);
                        }

                        if ((!String.IsNullOrEmpty(dirName)) && !connectedPaths.ContainsKey(dirName))
                        {
                            connectedPaths.Add(dirName, 0);
                            // Receives the original list entry, not the rebuilt name, together
                            // with the credentials; a failure here propagates, and the finally
                            // block closes the streams opened so far.
                            AuthenticationHelper.InitWNet(archiveFiles[i], windowsUsername, windowsPassword);
                        }
                    }

// ReSharper disable EmptyGeneralCatchClause
                    try
                    {
                        // Tries read-write access with full sharing first; when that fails with an
                        // IO or access error, the file is reopened read-only with read sharing.
                        // Other exception types are not caught and propagate.
                        backupStreams[i] = new FileStream(archiveFiles[i], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    }
                    catch (IOException)
                    {
                        backupStreams[i] = new FileStream(archiveFiles[i], FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        backupStreams[i] = new FileStream(archiveFiles[i], FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
// ReSharper restore EmptyGeneralCatchClause
                }
                // Every file must open before any header is read; the returned list replaces the
                // empty one created above.
                result = GetHeadersFromStream(strict, backupStreams);
            }
            finally
            {
                // Some streams may already have been closed by ReadBackupSetHeaders; calling Close
                // again on a closed FileStream does nothing.
                for (var i = 0; i < backupStreams.Length; i++)
                {
                    if (backupStreams[i] != null)
                        backupStreams[i].Close();
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Works in two passes over the streams. The first pass reads every archive header and
        /// throws as soon as one is missing, so no backup set header is read unless every file has
        /// an archive header. The second pass decides from the archive types which streams to read
        /// set headers from; each stream read that way is closed by ReadBackupSetHeaders. The
        /// result follows stream order, then position order within a stream.
        /// </summary>
        public static List<BackupSetHeaderWithArchive> GetHeadersFromStream(bool strict, Stream[] archiveStream)
        {
            NativeReadArchiveHeaderDelegate nativeArchiveHeaderReader;
            var headers = new BackupArchiveHeader[archiveStream.Length];
            var result = new List<BackupSetHeaderWithArchive>();

            for (var i = 0; i < archiveStream.Length; i++)
            {
                var signature = BackupArchiveScribe.ReadFileSignature(archiveStream[i]);
                switch (signature)
                {
                    case BackupArchiveSignature.MssqlTape:
                    case BackupArchiveSignature.MssqlCompressed:
                        if (ReadNativeArchiveHeader == null)
                        {
                            throw new InvalidOperationException("Native SQL Server backups are not supported.");
                        }
                        // The signature is checked per stream, so native and own-format files can
                        // be mixed in one call.
                        nativeArchiveHeaderReader = ReadNativeArchiveHeader;
                        break;
                    default:
                        nativeArchiveHeaderReader = ReadArchiveHeader;
                        break;
                }
                try
                {
                    headers[i] = nativeArchiveHeaderReader(archiveStream[i]);
                }
                catch (FormatException fe)
                {
                    // Format and invalid-data errors keep only their message in
                    // SqlSafeHeaderFromatException; any other exception is wrapped with the
                    // original kept as inner exception.
                    throw new SqlSafeHeaderFromatException(fe.Message);
                }
                catch (InvalidDataException ide)
                {
                    throw new SqlSafeHeaderFromatException(ide.Message);
                }
                catch (Exception eSqlsafe)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.", eSqlsafe);
                }

                if (headers[i] == null || headers[i].BackupSetPositions == null)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                }
            }

            // Strict mode checks all files against the first file's archive type. A type that
            // matches no case leaves singleStripe false and master 0, so only the first stream is
            // read.
            if (strict)
            {
                var singleStripe = false;
                var master = 0;

                // An empty stream array fails here with IndexOutOfRangeException; in non-strict
                // mode it returns an empty list instead.
                switch (headers[0].BackupArchiveTypeUsed)
                {
                    case BackupArchiveHeader.BackupArchiveType.SingleDevice:
                        // Single-device first: every other file must also be single-device, and
                        // set headers are then read from each file.
                        for (var i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed != BackupArchiveHeader.BackupArchiveType.SingleDevice)
                            {
                                throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                            }
                        }
                        singleStripe = true;
                        break;
                    case BackupArchiveHeader.BackupArchiveType.StripeMaster:
                        // Stripe master first: no other file may be a master; master stays 0, so
                        // only the first file's set headers are read. The child files' stripe sets
                        // are not compared with the master's here.
                        for (var i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                            {
                                throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                            }
                        }
                        break;
                    case BackupArchiveHeader.BackupArchiveType.StripeChild:
                        // Stripe child first: exactly one of the remaining files must be the
                        // master, and its index becomes master. Example: types [child, master,
                        // child] give masterCount 1 and master 1, while [child, child] or [child,
                        // master, master] throw.
                        var masterCount = 0;
                        for (var i = 1; i < headers.Length; i++)
                        {
                            if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                            {
                                master = i;
                                masterCount++;
                            }
                        }

                        if (masterCount != 1)
                        {
                            throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                        }
                        break;
                }

                // IERA-31054
                if (singleStripe)
                {
                    // Get from _all_ archives.
                    for (var i = 0; i < archiveStream.Length; i++)
                    {
                        // Set headers from every file are concatenated in file order.
                        result.AddRange(ReadBackupSetHeaders(archiveStream[i], headers[i]));
                    }
                }
                else
                {
                    // Get from Stripe Master
                    result.AddRange(ReadBackupSetHeaders(archiveStream[master], headers[master]));
                }
            }
            else
            {
                // Non-strict mode reads set headers from every file without checking archive
                // types, so stripe child files contribute whatever ReadBackupSetHeaders returns
                // for them.
                for (var i = 0; i < headers.Length; i++)
                {
                    result.AddRange(ReadBackupSetHeaders(archiveStream[i], headers[i]));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads archive and set headers of files stored as one or more Azure blob pieces,
        /// downloading only ranges of each blob rather than whole files. The first 100 KB of each
        /// file's first piece is fetched to read its size values and archive header, and
        /// ReadBackupSetHeadersForAzure later downloads small ranges at each set position. The
        /// strict rules match GetHeadersFromStream. Any exception is logged at debug level and not
        /// rethrown, so the caller receives whatever headers were gathered before it, possibly
        /// none.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadataFromAzure(IList<string> archiveFiles, bool strict, AzureConfig azureConfig)
        {
            var result = new List<BackupSetHeaderWithArchive>();
            var connectedPaths = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            var backupStreams = new Stream[archiveFiles.Count];
            // Check whether file is native one or SQLSafe one .
            NativeReadArchiveHeaderDelegate nativeArchiveHeaderReader = ReadArchiveHeader;
            NativeReadBackupSetHeaderDelegate nativeHeaderReader = ReadBackupSetHeaders;
            //Default bytes for download :  For network irrespective of which region is for azure 
            var bytes = 1024 * 100;  //100KB

            try
            {
                long fileSizeBeforeDownload = 0;
                var fileCounts = 0;
                ulong lastFileBytes_for_upload = 0UL;
                // Offset at which ReadFileCountAndSize reads its values from the partial stream.
                var sqlsafeHeaderSize = BackupArchiveScribe.ARCHIVE_CONST.RESERVED_BYTES();
                // Piece number 1, given to GetFileName so that the first piece of each file is
                // fetched.
                const int fileNameLength = 1;
                var container = AzureHelper.GetBlobContainer(azureConfig);
                var backupArchiveHeaders = new BackupArchiveHeader[archiveFiles.Count];

                for (var i = 0; i < archiveFiles.Count; i++)
                {
                    backupStreams[i] = new MemoryStream();
                    // A file counts as old when CheckFileExist does not find it under the given
                    // name; GetFileName takes this flag with the piece number when it builds the
                    // blob name.
                    var isOldFile = !AzureHelper.CheckFileExist(archiveFiles[i], container, false);
                    backupStreams[i] = AzureHelper.GetPartialStream(AzureHelper.GetFileName(fileNameLength, archiveFiles[i], isOldFile), azureConfig, 0, bytes);  // Gets the SQLSafe header from the file
                    backupStreams[i].Seek(0, SeekOrigin.Begin);
                    Logger.Debug("GetBackupSetMetadataFromAzure : Read partial archive stream from azure successfully");
                    // fileSizeBeforeDownload, fileCounts and lastFileBytes_for_upload are shared
                    // by the loop and overwritten for each file, so after the loop they hold the
                    // last file's values; that last fileCounts is what every
                    // ReadBackupSetHeadersForAzure call below receives.
                    AzureHelper.ReadFileCountAndSize(backupStreams[i], ref fileSizeBeforeDownload, ref fileCounts, ref lastFileBytes_for_upload, sqlsafeHeaderSize);  //Reads  the block size from the SQLSafeHeader using offset of sqlsafeHeaderSize bytes
                    Logger.Debug("GetBackupSetMetadataFromAzure : Initializing parameters filecount, filesize and last file size.");
                    var signature = BackupArchiveScribe.ReadFileSignature(backupStreams[i]);

                    switch (signature)
                    {
                        case BackupArchiveSignature.MssqlTape:
                        case BackupArchiveSignature.MssqlCompressed:
                            if (ReadNativeArchiveHeader == null)
                            {
                                throw new InvalidOperationException("Native SQL Server backups are not supported.");
                            }
                            nativeArchiveHeaderReader = ReadNativeArchiveHeader;
                            break;

                        default:
                            nativeArchiveHeaderReader = ReadArchiveHeader;
                            break;
                    }

                    try
                    {
                        backupArchiveHeaders[i] = nativeArchiveHeaderReader(backupStreams[i]);
                        Logger.Debug(string.Format("GetBackupSetMetadataFromAzure : Archive header read successfully for file name :{0}", archiveFiles[i]));
                    }
                    catch (Exception ex)  //where size set in sqlsafeheader is not equal to actual block size of file
                    {
                        // Any header error is logged with the file name and rethrown as
                        // SQLsafeException, which the outer catch then logs and does not rethrow.
                        Logger.Debug(string.Format("Error  while reading the archive header for file: {0}", archiveFiles[i]), ex);
                        throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.", ex);
                    }

                    if (backupArchiveHeaders[i] == null || backupArchiveHeaders[i].BackupSetPositions == null)
                    {
                        throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                    }
                }

                // The same strict rules as GetHeadersFromStream, but set headers are fetched by
                // blob name through ReadBackupSetHeadersForAzure rather than from the partial
                // streams, which are only closed in finally.
                if (strict)
                {
                    var singleStripe = false;
                    var master = 0;

                    switch (backupArchiveHeaders[0].BackupArchiveTypeUsed)
                    {
                        case BackupArchiveHeader.BackupArchiveType.SingleDevice:
                            for (var i = 1; i < backupArchiveHeaders.Length; i++)
                            {
                                if (backupArchiveHeaders[i].BackupArchiveTypeUsed != BackupArchiveHeader.BackupArchiveType.SingleDevice)
                                {
                                    throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                }
                            }
                            singleStripe = true;
                            break;

                        case BackupArchiveHeader.BackupArchiveType.StripeMaster:
                            for (var i = 1; i < backupArchiveHeaders.Length; i++)
                            {
                                if (backupArchiveHeaders[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                                {
                                    throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                }
                            }
                            break;

                        case BackupArchiveHeader.BackupArchiveType.StripeChild:
                            var masterCount = 0;
                            for (var i = 1; i < backupArchiveHeaders.Length; i++)
                            {
                                if (backupArchiveHeaders[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                                {
                                    master = i;
                                    masterCount++;
                                }
                            }

                            if (masterCount != 1)
                            {
                                throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                            }
                            break;
                    }

                    // IERA-31054
                    if (singleStripe)
                    {
                        // Get from _all_ archives.
                        for (var i = 0; i < backupStreams.Length; i++)
                        {
                            result.AddRange(ReadBackupSetHeadersForAzure(archiveFiles[i], azureConfig, backupArchiveHeaders[i], fileCounts));
                        }
                    }
                    else
                    {
                        // Get from Stripe Master
                        result.AddRange(ReadBackupSetHeadersForAzure(archiveFiles[master], azureConfig, backupArchiveHeaders[master], fileCounts));
                    }
                }
                else
                {
                    for (var i = 0; i < backupArchiveHeaders.Length; i++)
                    {
                        result.AddRange(ReadBackupSetHeadersForAzure(archiveFiles[i], azureConfig, backupArchiveHeaders[i], fileCounts));
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged; a failure anywhere above yields a partial or empty
                // list rather than an exception.
                Logger.Debug(ex.Message);
            }
            finally
            {
                for (var i = 0; i < backupStreams.Length; i++)
                {
                    if (backupStreams[i] != null)
                    {
                        backupStreams[i].Close();
                    }
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Reads headers from Amazon S3 objects through AmazonS3DownloadStream. Own-format objects
        /// are read from their streams, while native objects are first tried through a local copy
        /// that the file overload of GetBackupSetMetadata reads and that is then deleted. Headers
        /// gathered from local copies are inserted into the result at their file index after the
        /// stream-based results are complete. Unlike the Azure reader, errors here reach the caller
        /// once finally has closed the streams.
        /// </summary>
        internal static IList<BackupSetHeaderWithArchive> GetBackupSetMetadataFromCloud(IList<string> archiveFiles, bool strict, CloudConfig cloudConfig)
        {
            var result = new List<BackupSetHeaderWithArchive>();
            var additionalBackupSetHeadersFromAzureForTSM = new Dictionary<int, IList<BackupSetHeaderWithArchive>>();
            var connectedPaths = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            var backupStreams = new Stream[archiveFiles.Count];

            // Check whether file is native one or SQLSafe one .
            NativeReadArchiveHeaderDelegate nativeArchiveHeaderReader = ReadArchiveHeader;
            NativeReadBackupSetHeaderDelegate nativeHeaderReader = ReadBackupSetHeaders;

            // Client limits come from registry settings; the timeouts are read as seconds, and the
            // region comes from the cloud config's RegionEndpointName.
            var awsclientConnectionLimit = RegistrySettings.AWSConnectionLimit;
            var awstimeout = RegistrySettings.AWSTimeout;
            var awsreadWriteTimeout = RegistrySettings.AWSReadWriteTimeout;
            var awsmaxErrorRetry = RegistrySettings.AWSMaxErrorRetry;
            var awssignatureVersion = RegistrySettings.AWSSignatureVersion;

            var amazoS3Config = new AmazonS3Config
            {
                ConnectionLimit = awsclientConnectionLimit,
                Timeout = TimeSpan.FromSeconds(awstimeout),
                ReadWriteTimeout = TimeSpan.FromSeconds(awsreadWriteTimeout),
                MaxErrorRetry = awsmaxErrorRetry,
                SignatureVersion = awssignatureVersion,
                ProxyHost = null,
                ReadEntireResponse = false,
                RegionEndpoint = RegionEndpoint.GetBySystemName(cloudConfig.RegionEndpointName)
            };

            Logger.DebugFormat("***S3 ConnectionLimit: {0}", awsclientConnectionLimit);
            Logger.DebugFormat("***S3 Timeout: {0}", awstimeout);
            Logger.DebugFormat("***S3 ReadWriteTimeout: {0}", awsreadWriteTimeout);
            Logger.DebugFormat("***S3 MaxErrorRetry: {0}", awsmaxErrorRetry);
            Logger.DebugFormat("***S3 SignatureVersion: {0}", awssignatureVersion);

            var credentials = new BasicAWSCredentials(cloudConfig.AccessKey, cloudConfig.SecretKey);
            var client = new AmazonS3Client(credentials, amazoS3Config);


            var transfer = new TransferUtility(client);

            try
            {
                for (var i = 0; i < archiveFiles.Count; i++)
                {
                    var filename = archiveFiles[i];

                    // Every object is opened before any header is read; the finally block closes
                    // whichever streams exist when an error occurs.
                    backupStreams[i] = new AmazonS3DownloadStream(filename, cloudConfig, false);
                }

                var headers = new BackupArchiveHeader[backupStreams.Length];
                for (var i = 0; i < backupStreams.Length; i++)
                {

                    var signature = BackupArchiveScribe.ReadFileSignature(backupStreams[i]);

                    switch (signature)
                    {
                        case BackupArchiveSignature.MssqlTape:
                        case BackupArchiveSignature.MssqlCompressed:

                            var filename = archiveFiles[i];

                            // The local folder for a native object is chosen in order: the
                            // config's DownloadLocation, then the registry's
                            // VerifyTempDOwnloadLocation, then the install path. Example: folder
                            // D:\temp and object key backups/db.bak give D:\temp\db.bak, because
                            // Path.GetFileName also splits on the forward slash. With all three
                            // empty, dirName is the bare file name, which is relative to the
                            // current directory.
                            var downloadlocation = !string.IsNullOrEmpty(cloudConfig.DownloadLocation)
                                                       ? cloudConfig.DownloadLocation
                                                       : !string.IsNullOrEmpty(
                                                           RegistrySettings.VerifyTempDOwnloadLocation)
                                                             ? RegistrySettings.VerifyTempDOwnloadLocation
                                                             : string.Empty;
                            var dirName = Path.GetFileName(filename);

                            if (string.IsNullOrEmpty(downloadlocation))
                            {
                                downloadlocation = RegistrySettings.InstallPath;
                            }

                            if (!string.IsNullOrEmpty(downloadlocation))
                            {
                                dirName = downloadlocation + "\\" + dirName;
                            }

                            // The stream at this index is replaced by one built with the local
                            // path, and that path is then read as an ordinary local file.
                            backupStreams[i] = new AmazonS3DownloadStream(filename, cloudConfig, dirName);
                            try
                            {
                                // Reads the local file through the file overload with the same
                                // strict flag; its result is stored by file index and inserted
                                // after the loop.
                                var value = GetBackupSetMetadata(new List<string> { dirName }, strict);

                                additionalBackupSetHeadersFromAzureForTSM.Add(i, value);

                                try
                                {
                                    // Deletion errors are ignored so that a leftover local copy
                                    // does not fail the read.
                                    File.Delete(dirName);
                                }
                                catch
                                {
                                    // we tried to do housekeeping
                                }

                                // Skips the header read below, so headers[i] stays null for this
                                // file.
                                continue;
                            }
                            catch (Exception)
                            {
                                // When the local read fails for any reason, the native archive
                                // reader is used on the stream instead; it must have been
                                // installed by ConfigureNativeSupport.
                                if (ReadNativeArchiveHeader == null)
                                {
                                    throw new InvalidOperationException("Native SQL Server backups are not supported.");
                                }

                                nativeArchiveHeaderReader = ReadNativeArchiveHeader;
                            }

                            break;

                        default:
                            nativeArchiveHeaderReader = ReadArchiveHeader;
                            break;
                    }

                    try
                    {
                        headers[i] = nativeArchiveHeaderReader(backupStreams[i]);
                    }
                    catch (Exception ex)
                    {
                        // Any reader failure is wrapped as an invalid-archive error and is not
                        // caught again in this method.
                        throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.", ex);
                    }

                    if (headers[i] == null || headers[i].BackupSetPositions == null)
                    {
                        throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                    }
                }


                // When the first object took the local-copy path, headers[0] is null and no
                // stream-based set headers are read for any object; only the local-copy results
                // are returned.
                if (headers[0] != null)
                {
                    if (strict)
                    {
                        var singleStripe = false;
                        var master = 0;

                        switch (headers[0].BackupArchiveTypeUsed)
                        {
                            case BackupArchiveHeader.BackupArchiveType.SingleDevice:
                                for (var i = 1; i < headers.Length; i++)
                                {
                                    if (headers[i].BackupArchiveTypeUsed != BackupArchiveHeader.BackupArchiveType.SingleDevice)
                                    {
                                        throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                    }
                                }
                                singleStripe = true;
                                break;
                            case BackupArchiveHeader.BackupArchiveType.StripeMaster:
                                for (var i = 1; i < headers.Length; i++)
                                {
                                    if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                                    {
                                        throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                    }
                                }
                                break;
                            case BackupArchiveHeader.BackupArchiveType.StripeChild:
                                var masterCount = 0;
                                for (var i = 1; i < headers.Length; i++)
                                {
                                    if (headers[i].BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeMaster)
                                    {
                                        master = i;
                                        masterCount++;
                                    }
                                }

                                if (masterCount != 1)
                                {
                                    throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                }
                                break;
                        }

                        // IERA-31054
                        if (singleStripe)
                        {
                            // Get from _all_ archives.
                            for (var i = 0; i < backupStreams.Length; i++)
                            {
                                // ReadBackupSetHeaders takes each entry's file name from the
                                // stream when it is a FileStream or an AmazonAbstractStream.
                                result.AddRange(ReadBackupSetHeaders(backupStreams[i], headers[i]));
                            }
                        }
                        else
                        {
                            // Get from Stripe Master
                            result.AddRange(ReadBackupSetHeaders(backupStreams[master], headers[master]));
                        }
                    }
                    else
                    {
                        for (var i = 0; i < headers.Length; i++)
                        {
                            result.AddRange(ReadBackupSetHeaders(backupStreams[i], headers[i]));
                        }
                    }
                }
            }
            finally
            {
                for (var i = 0; i < backupStreams.Length; i++)
                {
                    if (backupStreams[i] != null)
                    {
                        backupStreams[i].Close();
                    }
                }
            }

            // Only the first header of each local-copy result is inserted, at the index of its
            // file in archiveFiles. Example: with archiveFiles holding one native object, the
            // stream-based result is empty and the local result [h] becomes the whole result [h].
            // A key larger than the current result count makes Insert throw
            // ArgumentOutOfRangeException.
            foreach (var item in additionalBackupSetHeadersFromAzureForTSM)
            {
                var additionalHeader = item.Value;
                if (additionalHeader.Count > 0)
                {
                    result.Insert(item.Key, additionalHeader[0]);
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Reads archive and set headers from tape or Tsm storage by reopening the stream over a
        /// growing prefix from offset 0 and parsing that prefix in memory until a complete set
        /// header is found. vdNumber picks which striped low-level entry to use when
        /// TsmStripedLowLevels is set.
        /// </summary>
        internal static BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig operationConfig, out BackupArchiveHeader archiveHeader, int vdNumber = 0)
        {
            string tapeName = null;
            // For a backup configuration, BackupSetDescription is passed as the tape name; any
            // other configuration gives TapeStream a null name.
            if (operationConfig is BackupOperationConfig)
            {
                tapeName = (operationConfig as BackupOperationConfig).BackupSetDescription;
            }

            var tempHT = new Hashtable();
            // The storage options are cloned so that setting the low-level entry does not change
            // the caller's table; Hashtable.Clone is shallow, so the values themselves are shared.
            tempHT = (Hashtable)operationConfig.StorageConfigOptions.Clone();
// ReSharper disable CanBeReplacedWithTryCastAndCheckForNull
            if (operationConfig.BackupDestinationType != BackupDestinationType.Tsm && operationConfig.TsmStripedLowLevels != null && operationConfig.TsmStripedLowLevels.Count > 0)
            {
                // For destinations other than Tsm that have striped low levels, the entry at
                // vdNumber becomes the LowLevel option; Tsm destinations use the options as given.
                tempHT[Tape.TSM.TSMOption.LowLevel] = operationConfig.TsmStripedLowLevels[vdNumber];
            }
// ReSharper restore CanBeReplacedWithTryCastAndCheckForNull
            using (var inStream = new Tape.TapeStream(operationConfig.StorageProvider, tempHT, FileAccess.Read, tapeName))
            {
                // Now begin the loop

                var blockCount = SNIFF_MAX;
                // Passed to both set header readers and part of the completeness test below.
                var initialSniff = true;
                // The first attempt reads 512 * 66 = 33,792 bytes, and each retry adds 512 until
                // blockCount, which starts at 16,777,216, is passed. Example: the second and third
                // attempts read 34,304 and 34,816 bytes.
                for (var readBackSize = 512 * 66; readBackSize <= blockCount; readBackSize += SNIFF_BLOCK)
                {
                    Logger.DebugFormat("Attempting to read backup archive metadata from first {0:#,0} bytes.", readBackSize);
                    try
                    {
                        // Reopen is called with offset 0 and the current size, and CopyStream
                        // fills the memory buffer; when it returns false nothing is parsed and the
                        // next, larger size is tried.
                        inStream.Reopen(0, readBackSize);
                        using (var memoryStream = new MemoryStream())
                        {
                            if (ArgumentHelper.CopyStream(inStream, memoryStream, readBackSize))
                            {
                                // The archive header is parsed from the buffer with a sector size
                                // of 0.
                                archiveHeader = BackupArchiveScribe.ReadArchiveHeader(memoryStream, null, 0);

                                // A stripe child can only be read when striped low levels are
                                // configured; otherwise the files are rejected as not forming a
                                // matching stripe set.
                                if (archiveHeader.BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeChild)
                                {
                                    if (operationConfig.TsmStripedLowLevels == null || operationConfig.TsmStripedLowLevels.Count == 0)
                                    {
                                        throw new SQLsafeException("Files selected must be either all single-stripe archive files or must be matching stripe files from a striped backup set.");
                                    }
                                }

                                BackupSetHeader backupSetHeader;
                                if (operationConfig.BackupDestinationType == BackupDestinationType.Tsm)
                                {
                                    // When we connect to TSM the stream must know so it doesn't use a non-existant length property 
                                    // for reading!!!
                                    backupSetHeader = BackupArchiveScribe.ReadBackupSetHeaderTSM(archiveHeader.AssemblyVersion, memoryStream, null, 0, archiveHeader.StripeSet, initialSniff);
                                }
                                else
                                {
                                    // Both branches pass sector size 0 and the archive's stripe
                                    // set GUID.
                                    backupSetHeader = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, memoryStream, null, 0, archiveHeader.StripeSet, initialSniff);
                                }


                                if (backupSetHeader != null)
                                {
                                    // The header counts as complete when its DataStartPosition
                                    // lies at or before the tape stream's Position after the copy,
                                    // or when the archive's major version is below 5, which is
                                    // accepted from any prefix. Extended attributes from the tape
                                    // stream are then appended to ExtendedInfo; the foreach casts
                                    // each item to SQLSAFE_ATTRIBUTE_INFO.
                                    if ((initialSniff && backupSetHeader.DataStartPosition <= inStream.Position) || (archiveHeader.AssemblyVersion.Major < 5))
                                    {
                                        // read all extended data
                                        foreach (SQLSAFE_ATTRIBUTE_INFO tempInfo in inStream.GetExtendedAttributes())
                                        {
                                            backupSetHeader.ExtendedInfo.Add(tempInfo);
                                        }

                                        Logger.DebugFormat("Successfully read complete backup set header from first {0:#,0} bytes.", readBackSize);

                                        return backupSetHeader;
                                    }

                                    Logger.DebugFormat("Successfully read partial backup set header from first {0:#,0} bytes.  Re-reading first {1:#,0} bytes to read all header information.", readBackSize, backupSetHeader.DataStartPosition);
                                    initialSniff = true;
                                    // Otherwise the next attempt reads exactly DataStartPosition
                                    // bytes, capped at SNIFF_MAX: readBackSize is set 512 below
                                    // the target and the loop increment adds the 512 back.
                                    // Example: DataStartPosition 100,000 gives blockCount 100,000,
                                    // readBackSize 99,488, and a next read of 100,000 bytes. A
                                    // null set header instead just lets the size grow by 512.
                                    blockCount = Math.Min((int)backupSetHeader.DataStartPosition, SNIFF_MAX);
                                    readBackSize = blockCount - SNIFF_BLOCK;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is EndOfStreamException || ex is SerializationException) // IERA-31203, 31204 -- Ignore data mismatched from ending data block.
                        {
                            // End-of-stream and serialization errors mean the prefix was too short
                            // to parse, so the next, larger size is tried; the corruption
                            // exception below is thrown only when readBackSize exceeds blockCount.
                            Logger.DebugFormat("Could not read backup archive metadata from first {0:#,0} bytes.", readBackSize);
                            // Unexpected EOF, but requested size is big enough.
                            if (readBackSize <= blockCount)
                            {
                                continue;
                            }
                            SQLsafeException.Throw(ex, "The backup archive header cannot be read.  This backup archive is corrupted.");
                        }

                        // Log all other exceptions.
                        if (!(ex is EndOfStreamException) && !(ex is SerializationException))
                        {
                            // Any other exception is logged with full details and rethrown as
                            // SQLsafeException carrying only its message.
                            Logger.DebugFormat("An error was encountered while attempting to read the backup archive header.  Troubleshooting information follows:\n{0}", ex);
                        }

                        SQLsafeException.Throw("The backup archive header cannot be read.  {0}", ex.Message);
                    }
                }

                // Reached when the size passes blockCount without a complete header being found.
                throw new SQLsafeException("Too many attempts: The backup set header cannot be read.");
            }
        }

        /// <summary>
        /// Reads only the archive header of a file, opened read-only while letting other processes
        /// read and write it, and returns its AssemblyVersion. A missing header or position list is
        /// reported as an invalid archive, and a null version as an archive from an unsupported old
        /// release.
        /// </summary>
        internal static Version GetBackupArchiveVersion(string archiveFilename)
        {
            using (var fstream = new FileStream(archiveFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fstream.Seek(0, SeekOrigin.Begin);
                BackupArchiveHeader archiveHeader;

                try
                {
                    archiveHeader = BackupArchiveScribe.ReadArchiveHeader(fstream, null, 4096);
                }
                catch (Exception ex)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.", ex);
                }

                if (archiveHeader == null || archiveHeader.BackupSetPositions == null)
                {
                    throw new SQLsafeException("The header for the backup archive cannot be read.  The file may not be a valid backup archive.");
                }

                if (archiveHeader.AssemblyVersion == null)
                {
                    throw new SQLsafeException("This version of SQL Safe does not support backup archive files created with SQLsafe 1.5 or earlier.");
                }
                return archiveHeader.AssemblyVersion;
            }
        }

        /// <summary>
        /// Own-format archive header reader with a 4096-byte sector size; it has the shape of
        /// NativeReadArchiveHeaderDelegate, so the readers above can swap it for the native reader
        /// according to the signature.
        /// </summary>
        private static BackupArchiveHeader ReadArchiveHeader(Stream stream)
        {
            return BackupArchiveScribe.ReadArchiveHeader(stream, null, 4096);
        }

        /// <summary>
        /// Downloads a small range at each backup set position and parses the set header from it,
        /// growing the range after an end-of-stream error. fileSize is used as the length of each
        /// blob piece: startPosition / fileSize gives the zero-based piece, and GetFileName
        /// receives that number plus 1. The caller passes the fileCounts value filled in by
        /// ReadFileCountAndSize.
        /// </summary>
        private static IList<BackupSetHeaderWithArchive> ReadBackupSetHeadersForAzure(string fileName, AzureConfig config, BackupArchiveHeader archiveHeader, int fileSize)
        {
            var downloadSize = 4096;
            var isFound = false;
            var trialCount = 0;
            // The capacity is preset to the position count, but an entry is added only for a set
            // whose header was read.
            var result = new List<BackupSetHeaderWithArchive>(archiveHeader.BackupSetPositions.Count);
            for (var i = 0; i < archiveHeader.BackupSetPositions.Count; i++)
            {
                downloadSize = 4096;
                isFound = false;
                trialCount = 0;
                // At most five attempts per backup set, with range sizes of 4,096, 8,192, 16,384,
                // 32,768 and 65,536 bytes; after the fifth failure trialCount is 5, the loop ends,
                // and that set adds no entry.
                while (!isFound)
                {

                    if (trialCount > 4)
                    {
                        break;
                    }

                    Logger.Debug(string.Format("ReadBackupSetHeadersForAzure : {0} attempt to download backup set header for {1}th backup set from azure", trialCount, i));



                    // Positions go through their string form, as in ReadHeaders, and are
                    // recomputed at the start of every attempt.
                    var startPosition = long.Parse(archiveHeader.BackupSetPositions[i].ToString());
                    // Example with fileSize 10,000: position 25,000 gives piece index 2 and offset
                    // 5,000, and since 5,000 + 4,096 <= 10,000, one range of 4,096 bytes is read
                    // from piece 3. Position 27,000 gives offset 7,000 and 11,096 > 10,000, so
                    // 4,096 bytes come from piece 3 at offset 7,000 and 1,096 bytes from piece 4
                    // at offset 0.
                    var current_block = (int)(startPosition / fileSize);

                    Stream downloadstream = new MemoryStream();
                    Stream downloadstream1 = new MemoryStream();

                    // Positions up to and including fileSize are read from piece 1 at the absolute
                    // offset.
                    if (fileSize < startPosition)
                    {
                        if (startPosition - current_block * fileSize + downloadSize <= fileSize)
                        {
                            var isOldClassFileName = true;
                            // Errors from the existence check are ignored and leave the old-name
                            // flag set to true.
                            try
                            {
                                if ((int)(startPosition / fileSize) == 0)
                                {
                                    isOldClassFileName = !AzureHelper.CheckFileExist(fileName,
                                        AzureHelper.GetBlobContainer(config), false);
                                }
                            }
                            catch
                            {
                            }
                            downloadstream = AzureHelper.GetPartialStream(
                                AzureHelper.GetFileName((int)(startPosition / fileSize) + 1, fileName, isOldClassFileName),
                                config, startPosition - current_block * fileSize, downloadSize);
                        }
                        else
                        {
                            Logger.Debug(string.Format("ReadBackupSetHeadersForAzure : Downloading backup set header for {0}th backup set from two files from azure", i));
                            // The two-piece path always builds both blob names with the old-name
                            // flag set.
                            downloadstream = AzureHelper.GetPartialStream(
                                AzureHelper.GetFileName((int)(startPosition / fileSize) + 1, fileName, true),
                                config, startPosition - current_block * fileSize, downloadSize);
                            downloadstream1 = AzureHelper.GetPartialStream(
                                AzureHelper.GetFileName((int)(startPosition / fileSize) + 2, fileName, true),
                                config, 0, (int)(startPosition - current_block * fileSize + downloadSize) - fileSize);

                            downloadstream1.Seek(0, SeekOrigin.Begin);
                            // The second range is rewound and written into downloadstream from
                            // that stream's current position.
                            downloadstream1.CopyTo(downloadstream);

                            Logger.Debug(string.Format("ReadBackupSetHeadersForAzure : Successfully downloaded backup set header for {0}th backup set from two files", i));
                        }
                    }
                    else
                    {
                        var isOldClassFileName = true;
                        try
                        {
                            isOldClassFileName = !AzureHelper.CheckFileExist(fileName,
                                AzureHelper.GetBlobContainer(config), false);
                        }
                        catch
                        {
                        }
                        downloadstream = AzureHelper.GetPartialStream(
                            AzureHelper.GetFileName(1, fileName, isOldClassFileName), config, startPosition,
                            downloadSize);

                    }
                    downloadstream.Seek(0, SeekOrigin.Begin);
                    // An empty download ends the whole method with null, dropping results already
                    // gathered for earlier backup sets.
                    if (downloadstream.Position == downloadstream.Length)
                    {
                        return null;
                    }


                    var header = new BackupSetHeader();
                    try
                    {
                        if (fileSize < startPosition)
                        {
                            // For positions past the first piece, the offset passed to
                            // ReadBackupSetHeader becomes the offset within the piece, matching
                            // the range that was downloaded.
                            startPosition = startPosition - current_block * fileSize;
                        }
                        // Stripe child archives newer than Atlas have their set header read; older
                        // child files get a blank header from the default constructor.
                        if (archiveHeader.BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeChild)
                        {
                            if (archiveHeader.AssemblyVersion > SQLsafeVersion.Atlas)
                            {
                                header = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, downloadstream, null, 4096, archiveHeader.StripeSet, startPosition);
                                isFound = true;
                                Logger.Debug(String.Format("ReadBackupSetHeadersForAzure : Successfully read backup set header for {0}th backup set.", i));
                            }
                            //Else we get a blank header, with version == null.
                            else
                            {
                                header = new BackupSetHeader();
                                isFound = true;
                            }
                        }
                        else
                        {
                            header = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, downloadstream, null, 4096, archiveHeader.StripeSet, startPosition);
                            isFound = true;
                            Logger.Debug(String.Format("ReadBackupSetHeadersForAzure : Successfully read backup set header for {0}th backup set.", i));
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        // End-of-stream means the range was too short, so the attempt is repeated
                        // with twice the size; any other parse error ends the call with
                        // SQLsafeException.
                        isFound = false;
                        Logger.Debug(String.Format("ReadBackupSetHeadersForAzure : Unsuccessfull attempt to read backup set header for {0}th backup set.", i));
                    }
                    catch (Exception ex)
                    {
                        throw new SQLsafeException("The backup set header cannot be read.", ex);
                    }

                    if (isFound)
                    {
                        result.Add(new BackupSetHeaderWithArchive(fileName, header, archiveHeader));
                    }
                    else
                    {
                        downloadSize += downloadSize;
                        trialCount++;
                        Logger.Debug(string.Format("ReadBackupSetHeadersForAzure : Updating download size to {0} and trial count to {1}.", downloadSize, trialCount));
                    }

                    downloadstream.Close();
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Reads every backup set header of one archive from a seekable stream and tags each with
        /// the archive's file name, then closes the stream before returning, so callers cannot
        /// reuse it. An exception thrown before that point leaves the stream open for the caller's
        /// finally block.
        /// </summary>
        private static IList<BackupSetHeaderWithArchive> ReadBackupSetHeaders(Stream archiveStream, BackupArchiveHeader archiveHeader)
        {
            var result = new List<BackupSetHeaderWithArchive>(archiveHeader.BackupSetPositions.Count);

            //OK, well we're dealing with two kinds of streams (AmazonAbstractStream and FileStream)
            //To get the headers correctly, we have to know which kind of stream we have.

            var fileStream = archiveStream as FileStream;
            // Native archives are read through ReadNativeBackupSetHeaders only from a FileStream;
            // for any other stream type nothing is added and the list comes back empty.
            if (archiveHeader.IsNative)
            {
                if (ReadNativeBackupSetHeaders == null)
                {
                    throw new InvalidOperationException("Native SQL Server backups are not supported.");
                }
                if (fileStream != null)
                {
                    result.AddRange(ReadNativeBackupSetHeaders(fileStream, archiveHeader));
                }
            }
            else
            {
                foreach (var position in archiveHeader.BackupSetPositions)
                {
                    var startPosition = long.Parse(position.ToString());
                    // Each position is an absolute offset; a position equal to the stream length
                    // adds no entry, so the result can hold fewer entries than there are
                    // positions.
                    archiveStream.Seek(startPosition, SeekOrigin.Begin);
                    {
                        if (archiveStream.Position != archiveStream.Length)
                        {
                            var header = new BackupSetHeader();
                            try
                            {
                                // Stripe child archives newer than Atlas have a real set header;
                                // older child files get a blank header with default values. Any
                                // parse error is wrapped as SQLsafeException.
                                if (archiveHeader.BackupArchiveTypeUsed == BackupArchiveHeader.BackupArchiveType.StripeChild)
                                {
                                    if (archiveHeader.AssemblyVersion > SQLsafeVersion.Atlas)
                                    {
                                        header = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, archiveStream, null, 4096, archiveHeader.StripeSet);
                                    }
                                    else
                                    {
                                        header = new BackupSetHeader();
                                    }
                                }
                                else
                                {
                                    header = BackupArchiveScribe.ReadBackupSetHeader(archiveHeader.AssemblyVersion, archiveStream, null, 4096, archiveHeader.StripeSet);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new SQLsafeException("The backup set header cannot be read.", ex);
                            }

                            //Sadly, this is really the only way to get the file names.  The AmazonAbstractStream and the archive streams simply do not keep the names we need...
                            var amazonStream = archiveStream as AmazonAbstractStream;
                            // Stays null in the result for stream types other than FileStream and
                            // AmazonAbstractStream.
                            string fileName = null;
                            if (fileStream != null)
                            {
                                fileName = fileStream.Name;
                            }
                            else if (amazonStream != null)
                            {
                                fileName = amazonStream.FileName;
                            }
                            result.Add(new BackupSetHeaderWithArchive(fileName, header, archiveHeader));
                        }
                    }
                }
            }
            archiveStream.Close();
            return result.AsReadOnly();
        }

        // initialize other stuff
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // pre-8.0 archive: create empty list of ISQL_INFOs
            if (extendedInfo == null)
            {
                // When the list is missing it is created empty, and the UTC offset is recomputed
                // from the current time zone's offset at StartTime, in quarter-hours; for example,
                // +60 minutes gives 4. When the list was present, the stored utcOffset is kept
                // unchanged.
                extendedInfo = new List<ISQL_INFO>();
                utcOffset = (sbyte)(TimeHelper.GetCurrentTimeZone().GetUtcOffset(startTime).TotalMinutes / 15d);
            }
        }

        public override bool Equals(object obj)
        {
            // A null argument, or an object of another type, is never equal to this header.
            if (obj == null)
            {
                return false;
            }

            var b = obj as BackupSetHeader;
            // Equality rests only on the backup set GUID.
            return b != null && backupSetGuid == b.backupSetGuid;
        }

        public override int GetHashCode()
        {
            // Hashes the same GUID that Equals compares, so hashed collections agree with Equals;
            // changing BackupSetGuid while the header sits in a dictionary or set makes it
            // unfindable there.
            return backupSetGuid.GetHashCode();
        }
    }
}
