/*
 * Declares managed mirrors of native TSM structures so the interop marshaler can copy them to and
 * from unmanaged memory. Field order, field types, Pack = 8 and each SizeConst fix the native
 * offsets, so reordering or resizing a field shifts everything after it. ByValTStr strings are
 * inline, with a fixed length that includes the terminator. Plain string fields marshal as
 * pointers to copies made for the call. IntPtr fields are bare addresses. CharSet.Unicode structs
 * marshal char and string as UTF-16; the rest use the default ANSI charset.
 */
#region Namespaces

using System.Runtime.InteropServices;

#endregion
namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    #region Data blocks

	/// <summary>
	/// With Pack = 8, two padding bytes follow stVersion, giving offsets 0, 4, 8, then bufferPtr at
	/// 16 on 64-bit (12 on 32-bit). Only the buffer's address is held, so the buffer must stay
	/// allocated while native code uses it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct DataBlk
	{
		internal ushort stVersion;
		internal uint bufferLen;
		internal uint numBytes;
		internal System.IntPtr bufferPtr;
		internal uint numBytesCompressed; 
	}

	/// <summary>
	/// No CharSet is given, so driveLetter marshals as one ANSI byte and fsInfo as 501 inline ANSI
	/// characters, leaving at most 500 before the terminator.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct DosFilespaceAttrib
	{
		internal char driveLetter;
		internal ushort fsInfoLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 501)]
		internal string fsInfo;
	}

	/// <summary>
	/// An explicit union: all three members start at offset 0, so the struct is as large as its
	/// largest member and writing one overwrites the others. The NetWare and Unix members share one
	/// type and layout.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	internal struct FilespaceAttributes
	{
		[FieldOffset(0)]
		internal UnixFilespaceAttrib netwareFSAAttr;
		[FieldOffset(0)]
		internal UnixFilespaceAttrib unixFSAttr;
		[FieldOffset(0)]
		internal DosFilespaceAttrib dosFSAttr;
	}

	/// <summary>
	/// objId and partialObjData are raw addresses whose element count is numObjId; nothing here
	/// allocates or frees them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct GetList
	{
		internal ushort stVersion;
		internal uint numObjId;
		internal System.IntPtr objId;
		internal System.IntPtr partialObjData;
	}

	/// <summary>
	/// fsName has no MarshalAs, so it travels as a pointer to a null-terminated UTF-16 copy.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct QueryFilespaceData
	{
		internal ushort stVersion;
		internal string fsName;
	}

	/// <summary>
	/// Unlike QueryFilespaceData and RegFSData, the names here are inline buffers, fsName up to
	/// 1024 and fsType up to 32 characters, so they can be read back after marshaling from native
	/// memory.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct QueryResponseFilespaceData
	{
		internal ushort stVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1025)]
		internal string fsName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		internal string fsType;
		internal Struct64 occupancy;
		internal Struct64 capacity;
		internal FilespaceAttributes fsAttr;
		internal TsmDate backStartDate;
		internal TsmDate backCompleteDate;
		internal TsmDate reserved1;
		internal int bIsUnicode;
        internal uint fsID;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct RegFSData
	{
		internal ushort stVersion;
		internal string fsName;
		internal string fsType;
		internal Struct64 occupancy;
		internal Struct64 capacity;
		internal FilespaceAttributes fsAttr;
	}

    /// <summary>
    /// Each name field is an inline 31-character buffer, so 30 characters fit before the
    /// terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct ManagementClassBindingKey
    {
        internal ushort stVersion;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string mcName;
        internal int backup_cg_exists;
        internal int archive_cg_exists;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string backup_copy_dest;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string archive_copy_dest;
    }

    /// <summary>
    /// owner is inline, while objInfo and mcNameP are pointers; objInfoLength is a separate count.
    /// The OverwriteType fields marshal as 4-byte ints: Ignore 0, Yes 1, No 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct ObjectAttributes
	{
		internal ushort stVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		internal string owner;
		internal Struct64 sizeEstimate;
		internal int objCompressed;
		internal ushort objInfoLength;
		internal string objInfo;
        internal string mcNameP;
		internal OverwriteType compress1;
		internal OverwriteType compress2;
	}

    /// <summary>
    /// Public and serializable. fs and hl hold up to 1024 characters inline and ll up to 256;
    /// dirDelimiter is a 2-byte UTF-16 char.
    /// </summary>
    [System.Serializable()]
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct ObjectName
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1025)]
        public string fs;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1025)]
        public string hl;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        public string ll;
        public byte objType;
        public char dirDelimiter;
    }

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct PartialObjData
	{
		internal ushort stVersion;
		internal Struct64 partialObjOffset;
		internal Struct64 partialObjLength;
	}

    /// <summary>
    /// After marshaling, objInfo and baseObjInfo are 500-byte arrays; objInfolen and baseObjInfolen
    /// say how many leading bytes matter.
    /// </summary>
    [System.Serializable()]
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct QryRespBackupData
    {
        public ushort stVersion;
        public ObjectName objName;
        public uint copyGroup;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public string mcName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string owner;
        public Struct64 objId;
        public Struct64 reserved;
        public byte mediaClass;
        public byte objState;
        public TsmDate insDate;
        public TsmDate expDate;
        public ushort objInfolen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 500, ArraySubType = UnmanagedType.U1)]
        public byte[] objInfo;
        public Struct160 restoreOrderExt;
        public Struct64 sizeEstimate;
        public Struct64 baseObjId;
        public ushort baseObjInfolen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 500, ArraySubType = UnmanagedType.U1)]
        public byte[] baseObjInfo;
        public Struct160 baseRestoreOrder;
        public uint fsID;
        public byte compressType;
        public int isGroupLeader;
        public int isOpenGroup;
        public byte reserved1;
        public int reserved2;
        public ushort reserved3;
        public System.IntPtr reserved4;
    }

    /// <summary>
    /// objName is a raw address and owner a pointer string, while pitDate is copied inline; the
    /// marshaler copies the struct itself, not the memory objName points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct QueryBackupData
	{
		internal ushort stVersion;
		internal System.IntPtr objName;
		internal string owner;
		internal byte objState;
		internal TsmDate pitDate;
	}

    /// <summary>
    /// Five 32-bit unsigned parts, 20 bytes with no padding, since every field is a uint.
    /// </summary>
    [System.Serializable()]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct Struct160
    {
        public uint top;
        public uint hi_hi;
        public uint hi_lo;
        public uint lo_hi;
        public uint lo_lo;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct TsmApiVersion
	{
		internal short stVersion;
		internal short version;
		internal short release;
		internal short level;
		internal short subLevel;
		internal int unicode;
	}

    /// <summary>
    /// The fields take seven bytes (a ushort and five bytes), padded to 8 because the largest
    /// alignment is 2. Values are copied as-is with no range check, so month 0 or 13 passes.
    /// </summary>
    [System.Serializable()]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct TsmDate
    {
        public ushort year;
        public byte month;
        public byte day;
        public byte hour;
        public byte minute;
        public byte second;
    }
    
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct TsmDelArchive
	{
		internal ushort stVersion;
		internal Struct64 objectId;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
	internal struct TsmDelBackup
	{
		internal ushort stVersion;
		internal System.IntPtr objName;
		internal uint copyGroup;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct TsmDelBackupId
	{
		internal ushort stVersion;
		internal Struct64 objectId;
	}

	/// <summary>
	/// Overlays the three delete forms at offset 0: only one is meaningful at a time, and writing
	/// one overwrites the bytes of the others.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Pack = 8)]
	internal struct TsmDeleteInfo
	{
		[FieldOffset(0)]
		internal TsmDelBackup backupInfo;
		[FieldOffset(0)]
		internal TsmDelArchive archiveInfo;
		[FieldOffset(0)]
		internal TsmDelBackupId backupIDInfo;
	}

    /// <summary>
    /// dsmiDir, dsmiConfig and dsmiLog are inline 1280-character buffers (1279 usable), and logName
    /// is 256; argv alone is a pointer string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct TsmEnvSetup
    {
        internal ushort stVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string dsmiDir;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string dsmiConfig;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string dsmiLog;
        internal string argv;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        internal string logName; 
        internal int reserved1;      
        internal int reserved2; 
    }

    /// <summary>
    /// Every string here, passwords included, marshals as a pointer to a UTF-16 copy. apiVersionExP
    /// is a raw address, and numTsmBuffers is a byte, so it is limited to 0–255.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct TsmInitIn
    {
        internal ushort stVersion;
        internal System.IntPtr apiVersionExP;
        internal string clientNodeNameP;
        internal string clientOwnerNameP;
        internal string clientPasswordP;
        internal string userNameP;
        internal string userPasswordP;
        internal string applicationTypeP;
        internal string configfile;
        internal string options;
        internal string dirDelimiter;
        internal int useUnicode;
        internal int bCrossPlatform;
        internal int bService;
        internal int bEncryptKeyEnabled;
        internal string encryptionPasswordP;
        internal int useTsmBuffers;
        internal byte numTsmBuffers;
    }
    
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    internal struct TsmInitOut
    {
        internal ushort stVersion;
        internal short userNameAuthorities;
        internal short infoRC;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string adsmServerName;
        internal ushort serverVer;
        internal ushort serverRel;
        internal ushort serverLev;
        internal ushort serverSubLev;
    }
    
    /// <summary>
    /// Public, but every field is internal, so code outside this assembly can hold and pass the
    /// struct without reading it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct TsmSessionInfo
    {
        internal ushort stVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string serverHost;
        internal ushort serverPort;
        internal TsmDate serverDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        internal string serverType;
        internal ushort serverVer;
        internal ushort serverRel;
        internal ushort serverLev;
        internal ushort serverSubLev;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        internal string nodeType;
        internal char fsdelim; 
        internal char hldelim;
        internal byte compression;
        internal byte archDel; 
        internal byte backDel;
        internal uint maxBytesPerTxn;
        internal ushort maxObjPerTxn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string id; 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string owner;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1280)]
        internal string confFile; 
        internal byte opNoTrace;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string domainName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string policySetName;
        internal TsmDate polActDate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        internal string dfltMCName;
        internal ushort gpBackRetn;
        internal ushort gpArchRetn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        internal string adsmServerName;
        internal int archiveRetentionProtection;
    }

	/// <summary>
	/// The fields are private and assigned nowhere in C#, so their values come only from
	/// marshaling. With no CharSet, fsInfo is 501 inline ANSI characters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct UnixFilespaceAttrib
	{
        private ushort fsInfoLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 501)]
        private string fsInfo;
	}
    #endregion
}
