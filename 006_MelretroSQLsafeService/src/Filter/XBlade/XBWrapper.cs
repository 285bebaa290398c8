/*
 * Declares the managed entry points into the native XBlade.dll library, plus two helpers built on
 * them. Most calls either take an IntPtr handle from AllocateMountInfo or AllocateBackupInfo, or
 * take a key string that names an item on the native side. The handle calls fill in that
 * structure: file names, targets, credentials and tuning. WrapMount then writes a key name into a
 * caller buffer, and the key-based calls query or steer that item. GetXBladeResultText turns
 * XBResults codes into short text, and the managed GenerateBackupMaps overload runs an allocate,
 * add-files, generate sequence and throws SQLsafeException on failure.
 */
using System;
using System.Runtime.InteropServices;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// Every extern uses the Cdecl convention. Each binds to the export named like the method
    /// unless EntryPoint says otherwise. A bool return without MarshalAs is marshalled as a 4-byte
    /// Win32 BOOL, while parameters marked U1 pass a single byte.
    /// </summary>
    static class XBWrapper
    {
        /// <summary>
        /// A false return from the native side reaches callers as a plain false, with no exception.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitializeXB(int a);

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UninitializeForExit();

        /// <summary>
        /// Returns a native pointer that the managed side only passes back to other calls as the mi
        /// argument.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AllocateMountInfo();

        /// <summary>
        /// The returned pointer is passed as the bi argument of AddBackupFilename and the extern
        /// GenerateBackupMaps.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AllocateBackupInfo();

        /// <summary>
        /// Takes an mi pointer such as AllocateMountInfo returns; use the pointer no further after
        /// this call.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeMountInfo( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi );

        /// <summary>
        /// Strings marked LPWStr go out as UTF-16 even without CharSet, because MarshalAs on a
        /// parameter takes precedence over the CharSet setting.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BuildBackupInfoFromSet( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, int BackupType, int iDataSet, [MarshalAs( UnmanagedType.LPWStr )] string Password,
            [MarshalAs( UnmanagedType.LPWStr )]string PasswordEncrypted );

        /// <summary>
        /// EntryPoint repeats the method name, so the bound export is the same as without it.
        /// </summary>
        [DllImport("XBlade.dll", EntryPoint = "AddBackupSetFilename", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void AddBackupSetFilename( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string BackupType, [MarshalAs( UnmanagedType.LPWStr )] string pBackupFilename );

        [DllImport("XBlade.dll", EntryPoint = "AddBackupFilename", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void AddBackupFilename( [MarshalAs( UnmanagedType.SysInt )] IntPtr bi, [MarshalAs( UnmanagedType.LPWStr )] string pBackupFilename );

        /// <summary>
        /// iFileset picks which file set the With string is attached to within the mi structure.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AddWith( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, int iFileset, [MarshalAs( UnmanagedType.LPWStr )] string With );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetStop( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string pit );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetGuid( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string g );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMountKey( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string XBKey );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTargetInstance( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string TargetInstance );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTargetDatabase( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string DatabaseName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRepositoryPath( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string RepositoryPath );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFileAccessAccount( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string WindowsUsername,
            [MarshalAs( UnmanagedType.LPWStr )] string WindowsPassword );

        /// <summary>
        /// Only bEnable is passed as one byte; the three counts go as 4-byte ints, in the order
        /// delay, fail-after and total allowed.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetIORetryThresholds( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.U1 )] bool bEnable, int iIORetryDelaySecs,
            int iIOFailAfterRetryingForSecs, int iIOTotalRetryTimeAllowed );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumberOfWorkerThreads( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, int numberOfWorkerThreads );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetVDBMode( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.U1 )] bool bVDBMode );

        /// <summary>
        /// pwszKeyName is an output buffer: the native code writes into the StringBuilder, and
        /// keySize tells it the room there. Keep keySize no larger than the builder's capacity, or
        /// the writes can run past the marshalled buffer.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool WrapMount( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, System.Text.StringBuilder pwszKeyName, int keySize );

        /// <summary>
        /// This call and the functions below that take pwszKeyName or XBKey address their target by
        /// key string rather than by an mi handle.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMaxTransferSize( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName, int iMaxTransferSize );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFilterDrive( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, [MarshalAs( UnmanagedType.LPWStr )] string FilterDrive );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRestart( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi );

        /// <summary>
        /// Copies the SQL text with index iSQL into outSQL. outSQLLen must fit the builder's
        /// capacity, like keySize in WrapMount.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void GetSQL( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, int iSQL, System.Text.StringBuilder outSQL, int outSQLLen );

        /// <summary>
        /// Returns a count of SQL texts, and GetSQLSize takes the same kind of index as GetSQL.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNumSQL( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSQLSize( [MarshalAs( UnmanagedType.SysInt )] IntPtr mi, int iSQL );

        /// <summary>
        /// XBResult is marshalled as a 4-byte unsigned value into the XBResults enum. The managed
        /// overload further down calls this extern after adding the backup files to bi.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GenerateBackupMaps( [MarshalAs( UnmanagedType.SysInt )] IntPtr bi, int nDataSet,
            [MarshalAs( UnmanagedType.LPWStr )] string pwszPasswordKey, [MarshalAs( UnmanagedType.U1 )] bool bPasswordKeyEncrypted,
            [MarshalAs( UnmanagedType.U4 )] out XBResults XBResult );

        /// <summary>
        /// A process-wide setting: no handle or key is passed.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetServiceTracePath( [MarshalAs( UnmanagedType.LPWStr )] string pwszTracePath );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EnableDriverTrace();

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DisableDriverTrace();

        /// <summary>
        /// The returned IntPtr is raw unmanaged memory that the marshaller does not free;
        /// FreeTraceBuffer takes such a pointer.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CaptureDriverTrace();

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeTraceBuffer( IntPtr pBuffer );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EnableServiceTrace( int iEnable );

        /// <summary>
        /// Besides the buffer pointer, iSize and iLineLength come back through out parameters.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CaptureServiceTrace( out int iSize, out int iLineLength );

        /// <summary>
        /// These tuning setters, like SetNonSparseLogFile, SetUseMapDir and SetMapDir below, take
        /// no handle or key and so act outside any single mount structure.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMaxActiveHydrations( int iMaxActiveHydrations );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumAsyncDriverThreads( int iNumAsyncDriverThreads );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDriverNumActiveIOTracking( int iNumActiveIOTracking );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDecompressedCacheSize( int iDecompressedBlockCacheSize );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumLiveIOThreads( int iNumLiveIOThreads );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNonSparseLogFile( int NonSparseLogFile );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetUseMapDir( [MarshalAs( UnmanagedType.U1 )] bool bUseMapDir );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void SetMapDir( [MarshalAs( UnmanagedType.LPWStr )] string MapDir );


        // database functions
        //------------------------------------------------------------------------------------------------------------------------


        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void XBGetXBError( [MarshalAs( UnmanagedType.LPWStr )] string XBKey, System.Text.StringBuilder outError, int outErrorSize );

        /// <summary>
        /// Each of these stage and state checks takes a key name and returns a 4-byte BOOL.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsDataCopyStage( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsRecoveryStage( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsHydrationPaused( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsHydrating( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        /// <summary>
        /// Gives two raw byte totals rather than a percentage, so callers do the division
        /// themselves. For example, 250 hydrated of 1000 gives 25%. A zero total must be handled
        /// before dividing.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPercentComplete( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName, out long piTotalBytesHydrated, out long piTotalToHydrate );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AllDataFilesOpened( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetNumCPUs( int iNumCPUs );

        /// <summary>
        /// bRemoveFromDriver is passed as one byte and controls whether driver-side state is also
        /// removed for this key.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Remove( [MarshalAs( UnmanagedType.LPWStr )] string XBKey, [MarshalAs( UnmanagedType.U1 )] bool bRemoveFromDriver );

        /// <summary>
        /// RestoreStartTime crosses as a 64-bit integer; its unit is whatever the native side
        /// expects.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OnlineProcessing( [MarshalAs( UnmanagedType.LPWStr )] string XBKey, [MarshalAs( UnmanagedType.LPWStr )] string strRepositoryFile, long RestoreStartTime );

        /// <summary>
        /// The bool result and the out XBResult both come back; the code tells more than the bool
        /// alone.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OnlineProcessingDone( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName, [MarshalAs( UnmanagedType.U4 )] out XBResults XBResult );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PauseHydration( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        [DllImport("XBlade.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ResumeHydration( [MarshalAs( UnmanagedType.LPWStr )] string pwszKeyName );

        /// <summary>
        /// Maps an XBResults code to a lower-case clause with no final period. Several codes share
        /// one text, and any code not listed falls to the default text.
        /// </summary>
        public static string GetXBladeResultText( XBResults result )
        {
            using ( System.IO.StringWriter sw = new System.IO.StringWriter() )
            {
                switch ( result )
                {
                    // These handle, read and file-location codes are all reported as network read
                    // errors.
                    case XBResults.XBLADE_INVALID_BACKUP_HANDLE:
                    case XBResults.XBLADE_IO_TRUNCATED_HEADER_READ_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_SFWB_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_SFWB_GOR_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_HEADER_FAILURE:
                    case XBResults.BACKUP_FILE_NOT_FOUND:
                    case XBResults.BACKUP_PATH_NOT_FOUND:
                    case XBResults.BACKUP_FILE_HANDLE_BECAME_INVALID:
                        sw.Write( "network errors were encountered while reading the backup" );
                        break;
                    // These block-header, truncation and decompression-size codes get a text that
                    // allows either corruption or network trouble.
                    case XBResults.XBLADE_IO_CORRUPTED_SAFE_BLOCK_HEADER:
                    case XBResults.XBLADE_IO_TRUNCATED_SFWB_READ_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_SIZE_GT_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_SIZE_LT_FAILURE:
                    case XBResults.XBLADE_IO_NOT_A_SAFE_BLOCK_HEADER:
                        sw.Write( "the backup may be corrupt or network errors were encountered while reading the backup" );
                        break;
                    case XBResults.BACKUP_ACCESS_DENIED:
                        sw.Write( "access was denied to read the backup" );
                        break;
                    // Allocation and event-creation failures are reported as a lack of machine
                    // resources.
                    case XBResults.XBLADE_IO_BUFFER_ALLOC_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_BUFFER_ALLOC_FAILURE:
                    case XBResults.XBLADE_IO_SAFEFILE_CREATE_EVENT_FAILURE:
                    case XBResults.XBLADE_IO_SAFEFILE_BUFFER_ALLOC_FAILURE:
                        sw.Write( "of failure to get resources on the machine" );
                        break;
                    case XBResults.BACKUP_SHARING_VIOLATION:
                        sw.Write( "the backups are opened exclusively by another application" );
                        break;
                    case XBResults.INVALID_OR_MISSING_PASSWORD:
                        sw.Write( "this backup requires a password and no valid password was provided" );
                        break;
                    // This case names the enum by its full namespace, but XBResults resolves to
                    // the same type as in the other cases.
                    case Melretro.SQLsafe.Shared.Service.Filter.XBResults.BACKUP_NOT_SUPPORTED:
                        sw.Write( "this backup is not supported" );
                        break;
                    // Any code not listed, including codes added to the enum later, yields this
                    // generic text, so the method always returns non-empty text.
                    default:
                        sw.Write( "unknown IO or service error" );
                        break;
                }

                // Only one Write runs per call, so the writer holds exactly the chosen text.
                return sw.ToString();
            }
        }

        /// <summary>
        /// Managed overload that builds a backup-info structure for every file of a media set and
        /// asks the native side to generate maps for it. It returns normally on success and throws
        /// SQLsafeException when the native call reports false.
        /// </summary>
        public static void GenerateBackupMaps( IMediaSetInfo mediaSet, string windowsUsername, string windowsPassword )
        {
            // The pointer from AllocateBackupInfo is held only in this local and is not passed to
            // any free call here.
            IntPtr mi = XBWrapper.AllocateBackupInfo();

            // Files are added in the order AllBackupFiles yields them. For each path, InitWNet
            // runs with the given credentials before the name is handed to the native side.
            foreach ( string f in mediaSet.AllBackupFiles )
            {
                AuthenticationHelper.InitWNet( f, windowsUsername, windowsPassword );
                XBWrapper.AddBackupFilename( mi, f );
            }

            XBResults result;

            // With five arguments, this call binds to the extern overload rather than recursing.
            // The false argument tells the native side that EncryptionPrivateKey is passed as is,
            // not as an encrypted key.
            if ( !GenerateBackupMaps( mi, mediaSet.BackupSetIndex, mediaSet.EncryptionPrivateKey, false, out result ) )
            {
                // The 1024 passed to XBGetXBError matches the builder's capacity, so the native
                // text is bounded by this buffer.
                System.Text.StringBuilder err = new System.Text.StringBuilder( 1024 );
                // A null key is passed because no WrapMount key exists for this backup-info work.
                // XBGetXBError is called without checking what it writes, and any text it leaves
                // goes into the message.
                XBGetXBError( null, err, 1024 );
                // The message names only mediaSet.BackupFilename even when several files were
                // added. It then shows the XBResults name followed by the native error text.
                throw new SQLsafeException( string.Format( "An error was encountered while generating maps for backup (1st file) \"{0}.\"  Error: {1}, {2}", mediaSet.BackupFilename, result, err.ToString() ) );
            }
        }
    }
}
