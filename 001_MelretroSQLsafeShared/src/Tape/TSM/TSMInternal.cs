using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Holds constants and P/Invoke declarations for the native client library. It is only a
    /// namespace for statics, so the private constructor blocks instantiation.
    /// </summary>
    internal sealed class NativeMethods
    {
        #region Constructor

        private NativeMethods()
        {
            // no instantiations allowed
        }

        #endregion

        #region Constants

        internal const int TsmRcOk                         = 0;     // OK                                       /RC0
        internal const int TsmRcSuccessful                 = 0;     // Successful (dsmQuery return code (RC)    /RC0
        /// <summary>
        /// A finished code ends a query or get loop normally. Callers must test for it before
        /// treating a nonzero code as an error.
        /// </summary>
        internal const int TsmRcFinished                   = 121;   // Successful, no more information to send. And other RC
        internal const int TsmRcFilespaceAlreadyRegistered = 2062;  // File space previously defined or defined by another node (client)
        internal const int TsmRcMoreData                   = 2200;  // One or more data segments are unavailable in the buffer

        internal const int TsmApiVersion                   = 5;     // API version application is compiled with        
        internal const int TsmApiRelease                   = 2;     // API release application is compiled with       
        internal const int TsmApiLevel                     = 2;     // API level application is compiled with         
        internal const int TsmApiSublevel                  = 0;     // API sublevel application is compiled with      
        /// <summary>
        /// This value is 2, not 0, so a query that finds nothing cannot be detected by comparing
        /// with TsmRcOk.
        /// </summary>
        internal const int TsmQueryNoResults               = 2;     // A query found zero records

        internal const int TsmPathMax                      = 1024;  // Maximum length of a full B/A path
        internal const int TsmNameMax                      = 255;   // Maximum length of a single B/A path component     
        internal const int TsmMaxManagementClassNameLength = 30;    // Path (name) length of a management class in a policy set in the server
        internal const int TsmMaxCopygroupDestinationLength = 30;   // Max length of a destination field in a copygroup
        internal const int TsmMaxOwnerLength               = 64;    // Max/default length of owner name 
        internal const int TsmMaxFilespaceNameLength       = 1024;  // Max/default length of filespace name 
        internal const int TsmMaxFilespaceTypeLength       = 32;    // Max/default length of filespace type 
        internal const int TsmMaxHighLevelLength           = 1024;  // Max/default length of high level name 
        internal const int TsmMaxLowLevelLength            = 256;   // Max/default length of low level name 
        internal const int TsmMaxObjectInfoLength          = 255;   // Max/default length of object information data
        internal const int TsmMaxFilespaceInfoLength       = 500;   // Max/default length of filespace information data.
        internal const int TsmMaxServerNameLength          = 64;    // Max/default length of server name.
        internal const int TsmMaxServerTypeLength          = 32;    // Max/default length of server type
        internal const int TsmMaxRcMsgLength               = 1024;  // Max/default length of error message 
        internal const int TsmMaxPlatformLength            = 16;    // Max/default length of platform
        internal const int TsmMaxIdLength                  = 64;    // Max length of a TSM ID -- username, nodename etc 
        internal const int TsmMaxDomainLength              = 30;    // Max length of the name of a policy domain. 
        internal const int TsmMaxPolicySetNameLength       = 30;    // Max length of the name of a policy set.

        internal const int TsmObjectFile                   = 1;

        internal const int TsmVoteCommit                   = 1;
        internal const int TsmVoteAbort                    = 2;

        internal const byte TsmActive                       = 1;     // Backup is active
        internal const byte TsmInActive                     = 2;     // Backup is inactive. Query only.
        internal const byte TsmAnyMatch                     = 255;   // Do not restrict search to a state of backup. Query only.

        internal const int TsmMultiThread                  = 1;     // Multi-thread
        internal const int TsmSingleThread                 = 0;     // Single-thread

        // structure versions
        internal const int ManagementClassBindKeyVersion    = 1;
        /// <summary>
        /// Every native structure starts with an stVersion field that must be set to the matching
        /// value below before the call, so the library reads the layout this code was built
        /// against.
        /// </summary>
        internal const int EnvSetUpVersion                  = 4;
        internal const int InitExInVersion                  = 4;     // Client Initialization In structure
        internal const int ApiVersionExVer                  = 2;     // Version/Release/Level data block
        internal const int RegisterFilespaceDataVersion     = 1;     // Register filespace structure
        internal const int ObjectAttributeVersion           = 2;
        internal const int DataBlockVersion                 = 2;     // Data block structure
        internal const int QueryBackupDataVersion           = 2;     // Query input structure       
        internal const int QryRespBackupDataVersion         = 5;     // Backup data query structure
        internal const int QueryFilespaceDataVersion        = 1;     // Query input filespace structure
        internal const int QueryResponseFilespaceDataVersion = 4;     // Filespace data query structure
        internal const int GetListVersion                   = 2;
        internal const int GetListPORVersion                = 3;
        internal const int PartialObjVersion                = 1;
        internal const int SessionInfoVersion               = 3;
        internal const int DelBackupVersion                 = 1;     // DsmDeleteObj data structure
        internal const int DelArchiveVersion                = 1;     // DsmDeleteObj data structure
        internal const int DelBackupIdVersion               = 1;     // DsmDeleteObj data structure

        #endregion

        #region DLL Imports

        /// <summary>
        /// Every import binds to the 64-bit library by its exact export name. The process must
        /// therefore run as 64-bit and find tsmapi64.dll on the DLL search path.
        /// </summary>
        [DllImport( "tsmapi64.dll",  EntryPoint = "tsmQueryApiVersionEx", SetLastError = true, ExactSpelling = true)]
        internal static extern void TsmQueryApiVersionEx(  ref TsmApiVersion apiVersion );

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmQuerySessInfo",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmQuerySessInfo(UInt32 tsmHandle, ref TsmSessionInfo sessInfoP);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmSetUp", SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmSetUp(Int32 mtFlag, ref TsmEnvSetup envSetUp);

        /// <summary>
        /// The message buffer is marshalled as UTF-16. Its capacity must hold TsmMaxRcMsgLength
        /// characters, the longest message the library can write.
        /// </summary>
        [DllImport("tsmapi64.dll", EntryPoint = "tsmRCMsg", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmRCMsg(UInt32 tsmHandle, Int16 tsmRC, StringBuilder msg);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmInitEx", SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmInitEx(ref UInt32 tsmHandleP, ref TsmInitIn tsmInitExInP, ref TsmInitOut tsmInitExOutP);

        /// <summary>
        /// Skips the code-access security stack walk for this call only. The other imports do not
        /// have it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport ("tsmapi64.dll", EntryPoint = "tsmTerminate", SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmTerminate( UInt32 tsmHandle);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmRegisterFS",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmRegisterFilespace(UInt32 tsmHandle, ref RegFSData regFilespaceP);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBeginTxn",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmBeginTxn(UInt32 tsmHandle);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmBindMC",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmBindManagementClass(UInt32 tsmHandle, ref ObjectName objNameP, SendType sendType, ref ManagementClassBindingKey mcBindKeyP);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmSendObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmSendObj(UInt32 tsmHandle, SendType sendType, IntPtr sendBuff, ref ObjectName objNameP, ref ObjectAttributes objAttrPtr, IntPtr dataBlkPtr);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmSendData",  SetLastError = true, ExactSpelling = true )]
        internal static extern Int16 TsmSendData(UInt32 tsmHandle, ref  DataBlk dataBlkPtr);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmEndSendObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmEndSendObj(UInt32 tsmHandle);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmDeleteObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmDeleteObj(UInt32 tsmHandle, TsmDeleteType tsmDeleteType, TsmDeleteInfo tsmDeleteInfo);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmEndTxn",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmEndTxn( UInt32 tsmHandle, byte vote, ref ushort reason);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmBeginGetData",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmBeginGetData(UInt32 tsmHandle, byte mountWait, GetType getType, ref GetList dsmGetObjListP);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmGetObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmGetObj(UInt32 tsmHandle, ref Struct64 objIdP, ref DataBlk dataBlkPtr);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmEndGetObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmEndGetObj(UInt32 tsmHandle);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmGetData",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmGetData(UInt32 tsmHandle, ref DataBlk dataBlkPtr);

        [DllImport("tsmapi64.dll", EntryPoint = "tsmEndGetData",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmEndGetData(UInt32 tsmHandle);

        /// <summary>
        /// The IntPtr overload is used for query types whose input buffer is marshalled by hand.
        /// The overload below takes a backup query structure directly. Both bind to the same native
        /// entry point.
        /// </summary>
        [DllImport("tsmapi64.dll",  EntryPoint = "tsmBeginQuery",  SetLastError = true, ExactSpelling = true )]
        internal static extern Int16 TsmBeginQuery(UInt32 tsmHandle, QueryType queryType, IntPtr queryBuffer);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmBeginQuery",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmBeginQuery(UInt32 tsmHandle, QueryType queryType, ref QueryBackupData queryBuffer);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmGetNextQObj",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmGetNextQueryObj(UInt32 tsmHandle, ref DataBlk dataBlkPtr);

        [DllImport("tsmapi64.dll",  EntryPoint = "tsmEndQuery",  SetLastError = true, ExactSpelling = true)]
        internal static extern Int16 TsmEndQuery(UInt32 tsmHandle);

        #endregion
    }

    /// <summary>
    /// A 64-bit object id that the native library holds as two 32-bit halves, with hi first. Pack 8
    /// keeps the layout the same as the native structure.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct Struct64
    {
        public static implicit operator String(Struct64 value)
        {
            return ((UInt64)value).ToString();
        }

        /// <summary>
        /// Accepts only decimal strings that parse as UInt64. Null, empty, negative or overflowing
        /// text throws InvalidCastException.
        /// </summary>
        public static implicit operator Struct64(String value)
        {
            UInt64 newValue;
            if (UInt64.TryParse(value, out newValue))
            {
                return (Struct64)newValue;
            }
            else
            {
                throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Joins the halves as (hi &lt;&lt; 32) | lo. For example, hi 1 and lo 5 give 4294967301.
        /// </summary>
        public static implicit operator UInt64(Struct64 value)
        {
            UInt64 newValue = value.hi;
            newValue <<= 32;
            newValue |= value.lo;
            return newValue;
        }

        public static implicit operator Struct64(UInt64 value)
        {
            Struct64 newLow32;
            // Shifting left and then right by 32 clears the upper half. For 4294967301, lo becomes
            // 5 and hi becomes 1.
            newLow32.lo = (UInt32)(value << 32 >> 32);
            newLow32.hi = (UInt32)(value >> 32);
            return newLow32;
        }

        public override String ToString()
        {
            return ((UInt64)this).ToString();
        }
        
        public UInt32 hi;
        public UInt32 lo;
    }
    /// <summary>
    ///     Contains native utility methods.
    /// </summary>
    public sealed class NativeUtilities
    {
        #region Statics & Fields

        /// <summary>
        /// envlock makes environment setup run once. tsmlock guards the two readiness flags.
        /// </summary>
        private static readonly object envlock = new object();
        private static readonly object tsmlock = new object();
        private static bool environmentIsReady;
        private static bool apiIsValid;
        internal static TsmApiVersion appApiVersion;

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor is never called because no instance is created, so appApiVersion stays
        /// default until ValidateAPILibrary succeeds.
        /// </summary>
        private NativeUtilities()
        {
            appApiVersion.stVersion = 4;
            appApiVersion.version = NativeMethods.TsmApiVersion;
            appApiVersion.release = NativeMethods.TsmApiRelease;
            appApiVersion.level = NativeMethods.TsmApiLevel;
            appApiVersion.subLevel = NativeMethods.TsmApiSublevel;
            appApiVersion.unicode = NativeMethods.TsmMultiThread;
        }

        #endregion

        #region Native Utility Methods

        /// <summary>
        /// Returns false on any failure rather than throwing. This works as a probe for whether the
        /// library loads and is recent enough. Once both the library and the environment are ready,
        /// it skips the check.
        /// </summary>
        public static bool IsTsmApiAvailable()
        {
            try
            {
                // Verify that the requirements are met.
                if (!TSMIsReady)
                {
                    ValidateAPILibrary(true);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        // Validates API version compatibliity.
        internal static void ValidateAPILibrary()
        {
            ValidateAPILibrary(false);
        }

        private static void ValidateAPILibrary(bool silent)
        {
            TsmApiVersion apiVersion;

            // Query the client version.
            apiVersion = new TsmApiVersion();
            // If the library cannot load, this call throws (for example, DllNotFoundException). In
            // that case IsTsmApiAvailable returns false.
            NativeWrappers.QueryAPIVersionEx(ref apiVersion);

            // Verify that the client code was compiled with a compatible version
            const Int32 minAPIversion = 5 * 10000 + 2 * 1000 + 2 * 100 + 0;
            Int32 apiVersionInt = 10000 * apiVersion.version + 1000 * apiVersion.release + 100 * apiVersion.level + apiVersion.subLevel;

            if (!silent)
            {
                Logger.DebugFormat("TSM Library Version {0}, Release {1}, Level {2}.{3} (Unicode: {4})", apiVersion.version, apiVersion.release, apiVersion.level, apiVersion.subLevel, apiVersion.unicode == NativeMethods.TsmMultiThread ? "Yes" : "No");
            }

            if (apiVersionInt < minAPIversion)
            {
                throw new ProviderVersionException("TSM library tsmapi.dll version is incompatible.");
            }

            // Fill mandatory fields in the version block and remember it.
            appApiVersion = apiVersion;
            appApiVersion.unicode = NativeMethods.TsmMultiThread;
            ApiIsValid = true;
        }

        private static bool EnvironmentIsValid
        {
            get
            {
                return environmentIsReady;
            }

            set
            {
                lock (tsmlock)
                {
                    environmentIsReady = value;
                }
            }
        }

        private static bool ApiIsValid
        {
            get
            {
                return apiIsValid;
            }

            set
            {
                lock (tsmlock)
                {
                    apiIsValid = value;
                }
            }
        }

        internal static bool TSMIsReady
        {
            get
            {
                lock (tsmlock)
                {
                    if (ApiIsValid && EnvironmentIsValid)
                        return true;
                    else
                        return false;
                }
            }
        }

        // Application API version for initFlags
        internal static TsmApiVersion ApplicationApiVersion
        {
            get { return appApiVersion; }
        }

        // Performs various tasks to setup the client environment...
        internal static void SetupEnvironment()
        {
            // The lock and the flag check together make the native setup run at most once per
            // process, even when several sessions start at the same time.
            lock (envlock)
            {
                if (!EnvironmentIsValid)
                {
                    var setUpOptions = new TsmEnvSetup();

                    // Fill the mandatory value in the structure
                    setUpOptions.stVersion = NativeMethods.EnvSetUpVersion;

                    // Generate the path string to the dsm_env.opt file (the environment setup file)
                    String filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"dsm_env.opt");
                    // Creates an empty dsm_env.opt next to the assembly if it is missing. The
                    // setup call needs the path to point to an existing file. This fails if the
                    // directory is not writable.
                    FileStream fs = File.Open(filename, FileMode.OpenOrCreate);
                    setUpOptions.dsmiConfig = filename;
                    fs.Close();

                    NativeWrappers.SetUpEnvironment((int)NativeMethods.TsmMultiThread, setUpOptions);

                    EnvironmentIsValid = true;
                }
            }
        }

        internal static string GetErrorMessageNoKill(Int16 returnCode, UInt32 handle)
        {
            var builder = new StringBuilder(NativeMethods.TsmMaxRcMsgLength + 1);

            NativeMethods.TsmRCMsg(handle, returnCode, builder);

            return builder.ToString();
        }

        /// <summary>
        /// Unlike GetErrorMessageNoKill, this also ends the session. The handle must not be used
        /// after the call.
        /// </summary>
        internal static string GetErrorMessageKill(Int16 returnCode, UInt32 handle)
        {
            var builder = new StringBuilder(NativeMethods.TsmMaxRcMsgLength + 1);

            NativeMethods.TsmRCMsg(handle, returnCode, builder);

            NativeMethods.TsmTerminate(handle);

            return builder.ToString();
        }

        public static TsmSessionHandle StartSession(Hashtable options)
        {
            return StartSession(options, false);
        }

        /// <summary>
        ///     Starts a TSM Session and initializes the TSM API.
        /// </summary>
        /// <returns>A <see cref="TsmSessionHandle" /> object representing the TSM session.</returns>
        public static TsmSessionHandle StartSession(Hashtable options, bool getSessionHandleOnly)
        {
            // With getSessionHandleOnly true, the version check, the null check on options and
            // environment setup are all skipped. A null options value then fails on the first
            // lookup instead of raising SQLsafeException.
            if (!getSessionHandleOnly)
            {
                ValidateAPILibrary();  // Ensure compatible library

                if(options == null)
                    throw new SQLsafeException("Null object was passed to method.");

                // Call function to prep the environment for the api
                SetupEnvironment();
            }

            UInt32 sessionHandle = 0;

            var sessionInputBlock = new TsmInitIn();
            var sessionOutputBlock = new TsmInitOut();

            TsmApiVersion apiVersion = ApplicationApiVersion;

            // Pin the managed memory and fill in sessionInputBlock parameters
            GCHandle gch = GCHandle.Alloc(apiVersion, GCHandleType.Pinned);

            try
            {
                sessionInputBlock.stVersion = NativeMethods.InitExInVersion;
                sessionInputBlock.apiVersionExP = gch.AddrOfPinnedObject();
                sessionInputBlock.applicationTypeP = "SQLsafe";
                sessionInputBlock.useUnicode = RegistrySettings.BackupService.TsmUseUnicode;
                sessionInputBlock.bEncryptKeyEnabled = 0;
                sessionInputBlock.useTsmBuffers = 0;

                // Node and password are set only when both are present. With just one of them, the
                // client falls back to its options file.
                if ((options[TSMOption.ClientNode] != null) && (options[TSMOption.ClientOwnerPassword] != null))
                {
                    sessionInputBlock.clientNodeNameP = options[TSMOption.ClientNode] as string;
                    sessionInputBlock.clientPasswordP = options[TSMOption.ClientOwnerPassword] as string;
                }

                if (!string.IsNullOrEmpty(sessionInputBlock.clientNodeNameP))
                {
                    // Options accumulate as a space-separated command line. Each one ends with a
                    // space so the next one can be appended directly.
                    sessionInputBlock.options = "-passwordaccess=prompt "; // Tell TSM to not prompt for nodename/password
                }
                if (options[TSMOption.TcpServerAddress] != null)
                {
                    sessionInputBlock.options = string.Format("{0}-tcpserveraddress={1} ", sessionInputBlock.options, options[TSMOption.TcpServerAddress]);
                }
                if (options[TSMOption.TcpPort] != null)
                {
                    sessionInputBlock.options = string.Format("{0}-tcpport={1} ", sessionInputBlock.options, options[TSMOption.TcpPort]);
                }

                if (options[TSMOption.ConfigFile] != null)
                {
                    sessionInputBlock.configfile = options[TSMOption.ConfigFile] as string;
                }

                try
                {
                    NativeWrappers.InitSession(ref sessionHandle, ref sessionInputBlock,
                                                                 ref sessionOutputBlock);
                }

                catch (TsmSessionInitException tex)
                {
                    // An "already active connection" error is rethrown as it is. Retrying with the
                    // other encoding could not help.
                    if (tex.Message.Contains("RC137")) //There is already an active connection with this descriptor
                        throw tex;

                    //With the SAP connector, managing the datadomain server, we had to pass in Tsm.useUnicode = 0; (use ascii = 1 unicode)
                    //at which point that it stored that in the registry so that nothing would need to change for normal tsmconnector operations.
                    var UseUnicode = RegistrySettings.BackupService.TsmUseUnicode;
                    // Any failure other than RC137 retries once with the opposite Unicode setting.
                    // If the retry succeeds, that setting is saved to the registry. If it also
                    // throws, the exception propagates and the registry is left unchanged.
                    if (UseUnicode == 0)
                        UseUnicode = 1;
                    else
                        UseUnicode = 0;

                    Logger.Debug("NativeUtilities.StartSession: Caught TsmSessionInitException. Retrying as with TsmUseUnicode = " + UseUnicode +
                        ".  Exception message: " + tex.Message);

                    sessionInputBlock.useUnicode = UseUnicode;
                    NativeWrappers.InitSession(ref sessionHandle, ref sessionInputBlock, 
                                                                ref sessionOutputBlock);

                    RegistrySettings.BackupService.TsmUseUnicode = UseUnicode;  //if that doesn't throw an exception then that's the correct Value.
                }
            }
            finally
            {
                gch.Free();
            }

            TsmSessionInfo info = new TsmSessionInfo();
            // The value 3 matches NativeMethods.SessionInfoVersion.
            info.stVersion = 3;
            NativeWrappers.QuerySessionInfo(sessionHandle, ref info);

            Logger.DebugFormat("Opened TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}) as node \"{9}\" with TSM Client Version {10}, Release {11}, Level {12}.{13}.", sessionHandle, info.serverVer, info.serverRel, info.serverLev, info.serverSubLev, info.serverHost, info.serverPort, info.serverType, info.adsmServerName, info.id, appApiVersion.version, appApiVersion.release, appApiVersion.level, appApiVersion.subLevel);

            return new TsmSessionHandle(sessionHandle, info);
        }

        /// <summary>
        ///     Ends a TSM session.
        /// </summary>
        /// <param name="sessionHandle">A <see cref="TsmSessionHandle" /> object representing the TSM session.</param>
        public static void EndSession(TsmSessionHandle sessionHandle)
        {
            // The session info is read before Dispose, so the log line can still describe the
            // session being closed.
            TsmSessionInfo info = sessionHandle.Info;

            Logger.DebugFormat("Closed TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}).", sessionHandle, info.serverVer, info.serverRel, info.serverLev, info.serverSubLev, info.serverHost, info.serverPort, info.serverType, info.adsmServerName);

            sessionHandle.Dispose();
        }

        #endregion

        #region Misc

        /// <summary>
        ///     Converts the TSM date format to a .NET DateTime object.
        /// </summary>
        /// <param name="tsmDate">A TSMdate object.</param>
        /// <returns>A .NET DateTime object.</returns>
        public static DateTime ConvertTsmDate(TsmDate tsmDate)
        {
            // The DateTime has no DateTimeKind set. An out-of-range field, such as a month of 0,
            // throws ArgumentOutOfRangeException.
            return new DateTime(tsmDate.year, tsmDate.month, tsmDate.day, tsmDate.hour, tsmDate.minute, tsmDate.second);
        }

        #endregion
    }
}
