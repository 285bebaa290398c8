/*
 * Declares cdecl P/Invoke entry points into the native XBlade.dll and adds a small amount of
 * managed code on top of them. Most native calls take an IntPtr handle from AllocateMountInfo or
 * AllocateBackupInfo, so a handle must be allocated before it is filled in through the Set and Add
 * functions. Status, trace and error queries take a string key instead of a handle.
 * GetXBladeResultText turns an XBResults code into a lowercase clause for a message. The managed
 * GenerateBackupMaps fills a backup-info handle with every backup file and throws with the native
 * error text if mapping fails. XBException builds its message from that same native error text for
 * a given key.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// All members are static; any state between calls lives inside the native library and is
    /// reached through handles or keys.
    /// </summary>
    static class XBWrapper
    {
        #region Backup
        #region Functions that return a value
        /// <summary>
        /// A bool return with no MarshalAs is read as a 4-byte Win32 BOOL, while parameters marked
        /// U1 below pass a single byte; the two marshalling forms must match what the native export
        /// actually uses.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool InitializeXB(int a);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void UninitializeForExit();
        #endregion

        #region Functions that return a pointer/handle value
        /// <summary>
        /// The returned pointer is the mi argument for the mount and restore setters below;
        /// FreeMountInfo takes it back.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr AllocateMountInfo();

        /// <summary>
        /// The returned pointer is the bi argument for AddBackupFilename and the native
        /// GenerateBackupMaps.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr AllocateBackupInfo();
        #endregion

        #region Functions that take a pointer/handle value
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void FreeMountInfo(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi);
        #endregion

        #region Functions that take a pointer and a string
        /// <summary>
        /// Both password strings go as UTF-16 pointers, and a null string is passed as a null
        /// pointer.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool BuildBackupInfoFromSet(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            int BackupType,
            int iDataSet,
            [MarshalAs(UnmanagedType.LPWStr)] string Password,
            [MarshalAs(UnmanagedType.LPWStr)] string PasswordEncrypted);

        /// <summary>
        /// The file name goes as a UTF-16 pointer because of the explicit LPWStr, so CharSet adds
        /// nothing for these string parameters.
        /// </summary>
        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void AddBackupSetFilename(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string BackupType,
            [MarshalAs(UnmanagedType.LPWStr)] string pBackupFilename);

        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void AddBackupFilename(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr bi,
            [MarshalAs(UnmanagedType.LPWStr)] string pBackupFilename);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void AddWith(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            int iFileset,
            [MarshalAs(UnmanagedType.LPWStr)] string With);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetStop(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string pit);
        #endregion

        #region Functions that take a pointer and a guid
        /// <summary>
        /// The identifier crosses as a string, not a System.Guid, so the caller chooses the text
        /// format.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetGuid(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string g);
        #endregion
        #endregion

        #region Restore

        #region Functions take a pointer and a string
        /// <summary>
        /// From here on, functions that take a key instead of an mi handle identify their target by
        /// this string.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetMountKey(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string XBKey);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetTargetInstance(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string TargetInstance);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetTargetDatabase(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string DatabaseName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetRepositoryPath(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string RepositoryPath);

        /// <summary>
        /// The username and password travel as plain UTF-16 strings to the native side.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetFileAccessAccount(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string WindowsUsername,
            [MarshalAs(UnmanagedType.LPWStr)] string WindowsPassword);

        /// <summary>
        /// bEnable is marshalled as one byte (U1); the three ints are named as second counts and
        /// pass through unchanged.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetIORetryThresholds(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.U1)] bool bEnable,
            int iIORetryDelaySecs,
            int iIOFailAfterRetryingForSecs,
            int iIOTotalRetryTimeAllowed);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetNumberOfWorkerThreads(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            int numberOfWorkerThreads);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetVDBMode(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.U1)] bool bVDBMode);

        /// <summary>
        /// The native side writes a key name into pwszKeyName; keySize tells it how many characters
        /// the builder holds, so it must not exceed the builder's capacity. CharSet.Unicode makes
        /// the StringBuilder buffer UTF-16.
        /// </summary>
        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern bool WrapMount(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            StringBuilder pwszKeyName,
            int keySize);
#endregion

#endregion

#region Overrides

        /// <summary>
        /// This override is addressed by key name, not by an mi handle.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetMaxTransferSize(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName,
            int iMaxTransferSize);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetFilterDrive(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            [MarshalAs(UnmanagedType.LPWStr)] string FilterDrive);

        /// <summary>
        /// Takes only the handle, so it changes a setting and passes no value with it.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetRestart(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi);
#endregion

#region XBPerfMon

#region Stuff taken out of XBPerfMon

        /// <summary>
        /// outSQLLen bounds the native write into outSQL; GetNumSQL supplies the count of indexes
        /// and GetSQLSize a size per index for iSQL.
        /// </summary>
        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void GetSQL(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            int iSQL,
            StringBuilder outSQL,
            int outSQLLen);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetNumSQL(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetSQLSize(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr mi,
            int iSQL);

        /// <summary>
        /// Shares its name with the managed GenerateBackupMaps below and differs by its parameters;
        /// XBResult comes back as a 4-byte unsigned value mapped onto the XBResults enum.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool GenerateBackupMaps(
            [MarshalAs(UnmanagedType.SysInt)] IntPtr bi,
            int nDataSet,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszPasswordKey,
            [MarshalAs(UnmanagedType.U1)] bool bPasswordKeyEncrypted,
            [MarshalAs(UnmanagedType.U4)] out XBResults XBResult);

        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetServiceTracePath(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszTracePath);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool EnableDriverTrace();

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool DisableDriverTrace();

        /// <summary>
        /// Returns a raw unmanaged pointer; no length comes with it through this signature.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr CaptureDriverTrace();

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void FreeTraceBuffer(IntPtr pBuffer);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool EnableServiceTrace(int iEnable);

        /// <summary>
        /// Besides the pointer, the native side reports two sizes through the out ints.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr CaptureServiceTrace(out int iSize, out int iLineLength);

        /// <summary>
        /// This setter and the ones below it take no handle or key, so they are not tied to a
        /// single mount.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetMaxActiveHydrations(int iMaxActiveHydrations);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetNumAsyncDriverThreads(int iNumAsyncDriverThreads);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetDriverNumActiveIOTracking(int iNumActiveIOTracking);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetDecompressedCacheSize(int iDecompressedBlockCacheSize);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetNumLiveIOThreads(int iNumLiveIOThreads);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetNonSparseLogFile(int NonSparseLogFile);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetUseMapDir([MarshalAs(UnmanagedType.U1)] bool bUseMapDir);

        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetMapDir([MarshalAs(UnmanagedType.LPWStr)] string MapDir);

        /// <summary>
        /// outErrorSize must not exceed outError's capacity; both callers in this class pass 1024
        /// with a 1024-capacity builder.
        /// </summary>
        [DllImport("XBlade.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.Cdecl)]
        public static extern void XBGetXBError(
            [MarshalAs(UnmanagedType.LPWStr)] string XBKey,
            StringBuilder outError,
            int outErrorSize);

        /// <summary>
        /// Stage and hydration queries are addressed only by key name and return a 4-byte BOOL.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool IsDataCopyStage(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool IsRecoveryStage(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool IsHydrationPaused(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool IsHydrating(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        /// <summary>
        /// Both totals come back as 64-bit out values; the call computes no percentage itself.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void GetPercentComplete(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName,
            out long piTotalBytesHydrated,
            out long piTotalToHydrate);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool AllDataFilesOpened(
                [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void SetNumCPUs(int iNumCPUs);

#endregion

        /// <summary>
        /// The flag is a single byte (U1), so false and true reach the native side as 0 and 1.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void Remove([MarshalAs(UnmanagedType.LPWStr)] string XBKey, [MarshalAs(UnmanagedType.U1)] bool bRemoveFromDriver);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern void OnlineProcessing(
            [MarshalAs(UnmanagedType.LPWStr)] string XBKey,
            [MarshalAs(UnmanagedType.LPWStr)] string strRepositoryFile,
            long RestoreStartTime);

        /// <summary>
        /// Like the native GenerateBackupMaps, reports its detailed code through a 4-byte out
        /// XBResults.
        /// </summary>
        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool OnlineProcessingDone(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName,
            [MarshalAs(UnmanagedType.U4)]out XBResults XBResult);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool PauseHydration(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

        [DllImport("XBlade.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern bool ResumeHydration(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszKeyName);

#endregion

        #region Manaaged Code

        /// <summary>
        /// Returns a lowercase clause, not a full sentence, so it reads as the tail of a message
        /// the caller builds, as in "...because of failure to get resources on the machine".
        /// </summary>
        public static string GetXBladeResultText(XBResults result)
        {
            // The using block disposes the writer after ToString has produced the returned text.
            using (StringWriter textError = new StringWriter())
            {
                // Codes are grouped so that several map to one text; for example
                // BACKUP_PATH_NOT_FOUND yields "network errors were encountered while reading the
                // backup".
                switch (result)
                {
                    // read errors
                    case XBResults.XBLADE_INVALID_BACKUP_HANDLE:
                    case XBResults.XBLADE_IO_TRUNCATED_HEADER_READ_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_SFWB_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_SFWB_GOR_FAILURE:
                    case XBResults.XBLADE_IO_BACKUP_READ_HEADER_FAILURE:
                    case XBResults.BACKUP_FILE_NOT_FOUND:
                    case XBResults.BACKUP_PATH_NOT_FOUND:
                    case XBResults.BACKUP_FILE_HANDLE_BECAME_INVALID:

                        // Every code in this group, including a missing file or path, is reported
                        // with the network-read wording.
                        textError.Write("network errors were encountered while reading the backup");
                        break;

                    // data read errors
                    case XBResults.XBLADE_IO_CORRUPTED_SAFE_BLOCK_HEADER:
                    case XBResults.XBLADE_IO_TRUNCATED_SFWB_READ_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_SIZE_GT_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_SIZE_LT_FAILURE:
                    case XBResults.XBLADE_IO_NOT_A_SAFE_BLOCK_HEADER:

                        textError.Write("the backup may be corrupt or network errors were encountered while reading the backup");
                        break;

                    // permissions error
                    case XBResults.BACKUP_ACCESS_DENIED:

                        textError.Write("access was denied to read the backup");
                        break;

                    // system resources errors
                    case XBResults.XBLADE_IO_BUFFER_ALLOC_FAILURE:
                    case XBResults.XBLADE_IO_DECOMP_BUFFER_ALLOC_FAILURE:
                    case XBResults.XBLADE_IO_SAFEFILE_CREATE_EVENT_FAILURE:
                    case XBResults.XBLADE_IO_SAFEFILE_BUFFER_ALLOC_FAILURE:

                        // Unlike the other texts, this one begins with "of", so it reads as the
                        // tail of a sentence.
                        textError.Write("of failure to get resources on the machine");
                        break;

                    // file sharing violation error
                    case XBResults.BACKUP_SHARING_VIOLATION:

                        textError.Write("the backups are opened exclusively by another application");
                        break;

                    case XBResults.INVALID_OR_MISSING_PASSWORD:

                        textError.Write("this backup requires a password and no valid password was provided");
                        break;

                    case XBResults.BACKUP_NOT_SUPPORTED:

                        textError.Write("this backup is not supported");
                        break;

                    // Any code not listed above, including codes that do not signal an error,
                    // falls through to this generic text.
                    default:

                        textError.Write("unknown IO or service error");
                        break;
                }

                return textError.ToString();
            }
        }

        /// <summary>
        /// Needs mediaSet to list every backup file of the set; BackupFilename appears only in the
        /// error message.
        /// </summary>
        public static void GenerateBackupMaps(Melretro.SQLsafe.Shared.Service.Backup.IMediaSetInfo mediaSet, string windowsUsername, string windowsPassword)
        {
            // The handle is filled here and handed to the native GenerateBackupMaps; it is not
            // reused after this method returns.
            IntPtr BackupInfo = AllocateBackupInfo();
            foreach (string s in mediaSet.AllBackupFiles)
            {
                // Each file's path is passed to InitWNet with the Windows credentials before that
                // file is added to the handle, keeping authentication and adding in the same
                // per-file order.
                AuthenticationHelper.InitWNet(s, windowsUsername, windowsPassword);
                AddBackupFilename(BackupInfo, s);
            }

            XBResults XBResult;

            // false tells the native side that EncryptionPrivateKey is not an encrypted key;
            // XBResult holds the native code on failure.
            if (!XBWrapper.GenerateBackupMaps(BackupInfo, mediaSet.BackupSetIndex, mediaSet.EncryptionPrivateKey, false, out XBResult))
            {
                StringBuilder xbError = new StringBuilder(1024);
                // A null key is passed here, whereas XBException passes a specific key.
                XBWrapper.XBGetXBError(null, xbError, 1024);

                // The message includes the BackupFilename of the media set, the XBResults value
                // formatted as text, and the native error string; nothing is returned on success.
                throw new SQLsafeException(
                    String.Format("An error was encountered while generating maps for backup (1st file) \"{0}.\"  Error: {1}, {2}",
                    mediaSet.BackupFilename,
                    XBResult,
                    xbError.ToString()));
            }
        }

        #endregion
    }

    /// <summary>
    /// Every constructor calls into XBlade.dll to fetch error text, so if the native library cannot
    /// be loaded, building this exception throws instead.
    /// </summary>
    public class XBException : Exception
    {
        /// <summary>
        /// The message is only the native error text for the key.
        /// </summary>
        public XBException(string xbKeyStr): base(GetXBMessage(xbKeyStr)){}

        /// <summary>
        /// With message "Restore failed." and native text "E", the message becomes "Restore failed.
        /// E", joined by one space.
        /// </summary>
        public XBException(string message, string xbKeyStr): base(string.Format("{0} {1}", message, GetXBMessage(xbKeyStr))){}

        public XBException(string message, Exception innerException, string xbKeyStr)
            : base(string.Format("{0} {1}", message, GetXBMessage(xbKeyStr)), innerException) { }

        /// <summary>
        /// The text is read when the exception is constructed, not when Message is later read, so
        /// it reflects the native error state at that moment.
        /// </summary>
        private static string GetXBMessage(string xbKeyStr)
        {
            StringBuilder xbError = new StringBuilder(1024);
            // The size argument must match the builder's capacity; both are 1024 here, so change
            // them together.
            XBWrapper.XBGetXBError(xbKeyStr, xbError, 1024);                        
            return xbError.ToString();
        }
    }
}
