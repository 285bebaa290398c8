using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System;
using System.Text;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Snapshot of machine, runtime and process state, taken once at construction. Every field is
    /// readonly and only the nested views read it, so a deserialized instance still reports the
    /// state of the machine and moment where it was collected.
    /// </summary>
    [Serializable]
    public class SystemMetrics
    {
        #region Fields
        /// <summary>
        /// The constructor sets these fields inside one try block. If any step throws, every field
        /// after that step keeps its default, so null and zero are valid values for readers.
        /// </summary>
        private readonly Version clrVersion;
        private readonly int clrIntSize;

        private readonly Version osVersion;
        private readonly string osServicePack;
        private readonly string osArchitecture;
        private readonly int osMemLoad;
        private readonly UInt64 osMemTotalPhysical;
        private readonly UInt64 osMemAvailPhysical;
        private readonly UInt64 osMemTotalPageFile;
        private readonly UInt64 osMemAvailPageFile;
        private readonly UInt64 osMemTotalVirtual;
        private readonly UInt64 osMemAvailVirtual;
        /// <summary>
        /// Marked optional so that a serialized stream with no entry for this field still
        /// deserializes; in that case the field stays false.
        /// </summary>
        [OptionalField]
        private readonly bool osFipsEnabled;
        [OptionalField]
        private readonly bool osFipsSupported;
        [OptionalField]
        private readonly Version osDotNetFxVersion;

        /// <summary>
        /// Optional for the same reason. A stream without this entry leaves the default
        /// ClusterState value.
        /// </summary>
        [OptionalField]
        private readonly ClusterState osClusterState;
        /// <summary>
        /// Optional, so it can be null after deserialization; ClusterNodes maps null to an empty
        /// array.
        /// </summary>
        [OptionalField]
        private readonly string[] osClusterNodeNames;

        private readonly string procUserName;
        private readonly string procUserDomainName;
        private readonly long procMemPeakWorkingSet;
        private readonly long procMemPrivateBytes;
        private readonly long procMemWorkingSet;
        private readonly int procId;

        private readonly string applicationFolder;
        private readonly Version applicationVersion;
        /// <summary>
        /// Stores the time zone with the snapshot so GetUtcOffset can use the collecting machine's
        /// zone, not the zone of the reader.
        /// </summary>
        private readonly TimeZone applicationTimeZone;

        /// <summary>
        /// Recorded in UTC; GetUtcOffset turns it back into local time using applicationTimeZone.
        /// </summary>
        private readonly DateTime timeStamp;
        /// <summary>
        /// Built as the user's domain, a backslash and Environment.MachineName.
        /// </summary>
        private readonly string machineName;

        [OptionalField]
        private readonly bool tsmClientInstalled;

        /// <summary>
        /// These three views point back to this instance and are serialized with it, so the
        /// back-references come along. They are null if the constructor threw before the last
        /// lines.
        /// </summary>
        private readonly CLRMetrics clr;
        private readonly OSMetrics os;
        private readonly ProcessMetrics proc;
        #endregion

        #region P/Invoke Structs, Methods and Constants

        /// <summary>
        /// The struct must have its Length field set to its own size before this call. The return
        /// value is not checked, so a failed call leaves every memory figure at zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Field order and widths follow the native layout of MEMORYSTATUSEX, so do not reorder
        /// fields or change their types. AvailableExtendedVirtual is not copied anywhere but must
        /// stay to keep the size right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MEMORYSTATUSEX
        {
            public int Length;
            public int MemoryLoad;
            public UInt64 TotalPhysical;
            public UInt64 AvailablePhysical;
            public UInt64 TotalPageFile;
            public UInt64 AvailablePageFile;
            public UInt64 TotalVirtual;
            public UInt64 AvailableVirtual;
            public UInt64 AvailableExtendedVirtual;
        }

        /// <summary>
        /// Level 100 fills a WKSTA_INFO_100 in a buffer allocated by the system. That buffer must
        /// be released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 NetWkstaGetInfo(IntPtr name, Int32 level, ref IntPtr ptr);

        [DllImport("netapi32.dll")]
        private static extern Int32 NetApiBufferFree(IntPtr ptr);

        /// <summary>
        /// The string fields are marshalled from native string pointers. The layout must match the
        /// level-100 structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WKSTA_INFO_100
        {
            public UInt32 wki100_platform_id;
            public String wki100_computername;
            public String wki100_langroup;
            public UInt32 wki100_ver_major;
            public UInt32 wki100_ver_minor;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Gets the latest available version of the Microsoft .NET Framework.
        /// </summary>
        /// <returns>A <see cref="Version"/> instance contain the latest version.</returns>
        /// <remarks>In the event the registry cannot be opened or an unforseen error occurs the version of the CLR will be returned.</remarks>
        private Version GetDotNetFxVersion()
        {
            // Any failure, including a missing NDP key, returns the running CLR version instead of
            // throwing.
            try
            {
                // If the key is missing, OpenSubKey returns null and GetSubKeyNames throws a
                // NullReferenceException. The outer catch turns that into the CLR fallback.
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP"))
                {
                    string[] versionNames = ndpKey.GetSubKeyNames();
                    // The running CLR version is the floor: a registry entry replaces it only when
                    // the entry is strictly higher.
                    Version clrVersion = Environment.Version;
                    if (versionNames != null)
                    {
                        foreach (string versionName in versionNames)
                        {
                            // This inner try lets one subkey that cannot be parsed be skipped
                            // without dropping the whole scan.
                            try
                            {
                                // Only subkeys that start with a digit, optionally after a leading
                                // 'v' such as "v4.0", are treated as versions, so non-version
                                // subkeys are skipped. The TrimStart below removes that 'v'.
                                if (versionName.Length > 1 && char.IsNumber(versionName[versionName[0] == 'v' ? 1 : 0]))
                                {
                                    // version
                                    Version currentVersion = new Version(versionName.TrimStart(new char[] { 'v' }));
                                    // Version comparison is per component. For example, 4.0.30319
                                    // is greater than 4.0, which is greater than 3.5.
                                    if (currentVersion > clrVersion)
                                        clrVersion = currentVersion;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    return clrVersion;
                }
            }
            catch (Exception)
            {
                return Environment.Version;// Default to CLR version.
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Protected, so instances come from Current or from a subclass. Errors are logged, not
        /// rethrown, so the caller may get a partly filled object whose later fields are default
        /// and whose CLR, OperatingSystem and Process views may be null.
        /// </summary>
        protected SystemMetrics()
        {
            try
            {
                Process process = System.Diagnostics.Process.GetCurrentProcess();
                StringBuilder adHocUserName = new StringBuilder();
                // The domain and computer name come from Environment, which Mono has; it has no
                // netapi32 for NetWkstaGetInfo.
                adHocUserName.Append(Environment.UserDomainName).Append(@"\").Append(Environment.MachineName);
                MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();
                // The memory figures come from ComputerInfo, which Mono has; it has no kernel32 for
                // GlobalMemoryStatusEx.
                Microsoft.VisualBasic.Devices.ComputerInfo computer = new Microsoft.VisualBasic.Devices.ComputerInfo();
                memStatus.TotalPhysical = computer.TotalPhysicalMemory;
                memStatus.AvailablePhysical = computer.AvailablePhysicalMemory;
                memStatus.TotalVirtual = computer.TotalVirtualMemory;
                memStatus.AvailableVirtual = computer.AvailableVirtualMemory;

                this.clrVersion = Environment.Version;
                // 4 for a 32-bit process and 8 for a 64-bit one. CLRMetrics uses this to derive
                // Is32Bit and Is64Bit.
                this.clrIntSize = IntPtr.Size;
                this.osVersion = Environment.OSVersion.Version;
                // An empty service pack string is stored as "RTM", so readers never see null or
                // empty here.
                this.osServicePack = !string.IsNullOrEmpty(Environment.OSVersion.ServicePack) ? Environment.OSVersion.ServicePack : "RTM";
                // A 32-bit process under WOW64 sees the emulated architecture in
                // PROCESSOR_ARCHITECTURE, and PROCESSOR_ARCHITEW6432 holds the real one. That is
                // why the WOW64 variable is checked first, to report the real OS architecture.
                this.osArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                                        Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                this.osMemLoad = memStatus.MemoryLoad;
                this.osMemTotalPhysical = memStatus.TotalPhysical;
                this.osMemAvailPhysical = memStatus.AvailablePhysical;
                this.osMemTotalPageFile = memStatus.TotalPageFile;
                this.osMemAvailPageFile = memStatus.AvailablePageFile;
                this.osMemTotalVirtual = memStatus.TotalVirtual;
                this.osMemAvailVirtual = memStatus.AvailableVirtual;
                this.osDotNetFxVersion = this.GetDotNetFxVersion();
                this.osFipsEnabled = EncryptionHelper.IsFipsEnabled();
                // This compares against the OS version read above, so the field must be set after
                // osVersion.
                this.osFipsSupported = osVersion >= SharedConstants.MinWindowsVersionFips;

                this.osClusterState = NativeMethods.GetNodeClusterState();
                this.osClusterNodeNames = NativeMethods.GetNodeClusterNodeNames();

                this.procUserName = Environment.UserName;
                this.procUserDomainName = Environment.UserDomainName;
                this.procMemPeakWorkingSet = process.PeakWorkingSet64;
                this.procMemPrivateBytes = process.PrivateMemorySize64;
                this.procMemWorkingSet = process.WorkingSet64;
                this.procId = process.Id;

                // GetEntryAssembly can return null when the code runs in a host without a managed
                // entry point. That throws here, and every field from this point on stays at its
                // default.
                Assembly assembly = Assembly.GetEntryAssembly();
                this.applicationFolder = System.IO.Path.GetDirectoryName(assembly.Location);
                this.applicationVersion = assembly.GetName().Version;
                this.applicationTimeZone = TimeHelper.GetCurrentTimeZone();

                // The timestamp is taken near the end of collection, so it is slightly later than
                // the memory readings.
                this.timeStamp = DateTime.UtcNow;
                this.machineName = adHocUserName.ToString();

                this.tsmClientInstalled = NativeUtilities.IsTsmApiAvailable();
                // The views are created last and hold this instance. If any earlier step throws,
                // these three stay null.
                this.clr = new CLRMetrics(this);
                this.os = new OSMetrics(this);
                this.proc = new ProcessMetrics(this);
            }
            catch (Exception ex)
            {
                // The exception is swallowed on purpose. Current therefore rarely sees an
                // exception and usually returns a partly filled object instead of null.
                Logger.DebugFormat("Error occured while collecting System Metrics.  {0}", ex);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Each read makes a new snapshot, with native calls, a registry scan and a process query.
        /// Cache the result instead of reading it repeatedly.
        /// </summary>
        public static SystemMetrics Current
        {
            get
            {
                try
                {
                    return new SystemMetrics();
                }
                catch (Exception exception)
                {
                    Logger.Debug("Error getting system metrics.", exception);
                    // Null is returned only when the constructor itself throws outside its own try
                    // block. Failures during collection still return an instance.
                    return null;
                }
            }
        }

        public CLRMetrics CLR { get { return this.clr; } }
        public OSMetrics OperatingSystem { get { return this.os; } }
        public ProcessMetrics Process { get { return this.proc; } }

        /// <summary>
        /// Gets the path of the folder where the application is running.
        /// </summary>
        /// <value>The path of the folder where the application is running.</value>
        public string ApplicationFolder
        {
            get
            {
                // If the entry assembly was not available, this falls back to the folder of the
                // assembly that holds this code.
                if (string.IsNullOrEmpty(this.applicationFolder))
                {
                    string asmLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    return asmLocation;
                }
                return this.applicationFolder;
            }
        }

        /// <summary>
        /// Gets the version of the entry assembly of the application.
        /// </summary>
        /// <value>The version of the entry assembly of the application.</value>
        public Version ApplicationVersion
        {
            get { return this.applicationVersion; }
        }

        /// <summary>
        /// Gets the timezone information for where the application is running.
        /// </summary>
        /// <value>The timezone information for where the application is running.</value>
        public TimeZone ApplicationTimeZone
        {
            get { return this.applicationTimeZone; }
        }

        /// <summary>
        /// Gets the timestamp information of when the current system metrics were collected.
        /// </summary>
        /// <value>The timestamp information.</value>
        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        /// <summary>
        /// Gets the name of the machine collecting the system metrics.
        /// </summary>
        /// <value>The name of the machine.</value>
        public string MachineName
        {
            get { return this.machineName; }
        }

        /// <summary>
        /// Gets UTC offset for the current metrics instance.
        /// </summary>
        /// <returns>The UTC offset for the current metrics instance.</returns>
        public TimeSpan GetUtcOffset()
        {
            // The stored UTC timestamp is turned into local time first, so the offset reflects
            // daylight saving in effect when the snapshot was taken. For example, a UTC+1 zone in
            // summer time gives +2 hours.
            return this.applicationTimeZone.GetUtcOffset(this.applicationTimeZone.ToLocalTime(this.timeStamp));
        }

        /// <summary>
        /// Gets an indicated whether or not the TSM is installed.
        /// </summary>
        /// <value>True if the TSM API is installed; otherwise false.</value>
        public bool TsmClientInstalled { get { return this.tsmClientInstalled; } }
        #endregion

        #region Nested Types

        /// <summary>
        /// A read-only view over the parent snapshot's CLR fields. It holds no data of its own.
        /// </summary>
        [Serializable]
        public sealed class CLRMetrics
        {
            #region Fields
            private readonly SystemMetrics metrics;
            #endregion

            #region Constructor
            internal CLRMetrics(SystemMetrics metrics)
            {
                this.metrics = metrics;
            }
            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the CLR.
            /// </summary>
            /// <value>The general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the CLR.</value>
            public Version Version { get { return this.metrics.clrVersion; } }

            /// <summary>
            /// Gets a boolean value indicating whether or not the CLR is 32-bit.
            /// </summary>
            /// <value><b>True</b> if the CLR is 32-bit; otherwise <b>false</b>.</value>
            public Boolean Is32Bit { get { return this.metrics.clrIntSize == 4; } }

            /// <summary>
            /// Gets a boolean value indicating whether or not the CLR is 64-bit.
            /// </summary>
            /// <value><b>True</b> if the CLR is 64-bit; otherwise <b>false</b>.</value>
            public Boolean Is64Bit { get { return this.metrics.clrIntSize == 8; } }

            /// <summary>
            /// Gets the general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the .NET Framework.
            /// </summary>
            /// <value>The general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the .NET Framework.</value>
            public Version DotNetFxVersion { get { return this.metrics.osDotNetFxVersion; } }
            #endregion
        }

        /// <summary>
        /// A read-only view over the parent snapshot's OS fields. The architecture properties
        /// dereference osArchitecture, so they throw if the snapshot failed before that field was
        /// set.
        /// </summary>
        [Serializable]
        public sealed class OSMetrics
        {
            #region Variables
            private readonly SystemMetrics metrics;
            #endregion

            #region Constructor
            internal OSMetrics(SystemMetrics metrics)
            {
                this.metrics = metrics;
            }
            #endregion

            #region Public Properties
            /// <summary>
            /// Gets the general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the operating system.
            /// </summary>
            /// <value>The general version (i.e. &lt;Major&gt;.&lt;Minor&gt;.&lt;Build&gt;.&lt;Revision&gt;) of the operating system.</value>
            public Version Version { get { return this.metrics.osVersion; } }

            /// <summary>
            /// Gets the service pack level of the operating system.
            /// </summary>
            /// <value>The service pack level of the operating system.</value>
            /// <remarks>If the operating system does not possess a service pack level this property will return RTM.</remarks>
            public string ServicePack { get { return this.metrics.osServicePack; } }

            /// <summary>
            /// Gets the architecture of the operating system.
            /// </summary>
            /// <value>The architecture of the operating system.</value>
            public string Architecture { get { return this.metrics.osArchitecture; } }

            /// <summary>
            /// Gets the <i>approximate</i> percentage of physical memory in use.
            /// </summary>
            /// <value>The <i>approximate</i> percentage of physical memory in use.</value>
            public int MemPhysicalInUsePercent { get { return this.metrics.osMemLoad; } }

            /// <summary>
            /// Gets the amount of physical memory (in bytes).
            /// </summary>
            /// <value>The amount of physical memory (in bytes).</value>
            public UInt64 MemPhysicalTotal { get { return this.metrics.osMemTotalPhysical; } }

            /// <summary>
            /// Gets the amount of physical memory not in-use (in bytes).
            /// </summary>
            /// <value>The amount of physical memory not in-use (in bytes).</value>
            public UInt64 MemPhysicalAvailable { get { return this.metrics.osMemAvailPhysical; } }

            /// <summary>
            /// Gets the amount of page file memory (in bytes).
            /// </summary>
            /// <value>The amount of page file memory (in bytes).</value>
            public UInt64 MemPageFileTotal { get { return this.metrics.osMemTotalPageFile; } }

            /// <summary>
            /// Gets the amount of page file memory not in-use (in bytes).
            /// </summary>
            /// <value>The amount of page file memory not in-use (in bytes).</value>
            public UInt64 MemPageFileAvailable { get { return this.metrics.osMemAvailPageFile; } }

            /// <summary>
            /// Gets the amount of virtual memory (in bytes).
            /// </summary>
            /// <value>The amount of virtual memory (in bytes).</value>
            public UInt64 MemVirtualTotal { get { return this.metrics.osMemTotalVirtual; } }

            /// <summary>
            /// Gets the amount of virtual memory not in-use (in bytes).
            /// </summary>
            /// <value>The amount of virtual memory not in-use (in bytes).</value>
            public UInt64 MemVirtualAvailable { get { return this.metrics.osMemAvailVirtual; } }

            /// <summary>
            /// Gets a boolean value indicating whether or not the operating system is 32-bit.
            /// </summary>
            /// <value><b>True</b> if the operating system is 32-bit; otherwise <b>false</b>.</value>
            public Boolean Is32Bit { get { return this.metrics.osArchitecture.Equals("x86", StringComparison.OrdinalIgnoreCase); } }

            /// <summary>
            /// Gets a boolean value indicating whether or not the operating system is 64-bit.
            /// </summary>
            /// <value><b>True</b> if the operating system is 64-bit; otherwise <b>false</b>.</value>
            public Boolean Is64Bit
            {
                get
                {
                    // Itanium is counted as 64-bit along with the x64 names. Any other
                    // architecture string gives false for both Is32Bit and Is64Bit.
                    return
                        this.metrics.osArchitecture.Equals("amd64", StringComparison.OrdinalIgnoreCase) ||
                        this.metrics.osArchitecture.Equals("em64t", StringComparison.OrdinalIgnoreCase) ||
                        this.metrics.osArchitecture.Equals("ia64", StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Gets the latest available version of the Microsoft .NET Framework.
            /// </summary>
            /// <value>The latest available version of the Microsoft .NET Framework.</value>
            public Version DotNetFxVersion { get { return this.metrics.osDotNetFxVersion; } }

            /// <summary>
            /// Gets indicates whether or not FIPS is enabled on the machine metrics were collected.
            /// </summary>
            /// <value>True if FIPS is enabled; otherwise false.</value>
            public bool IsFipsEnabled { get { return this.metrics.osFipsEnabled; } }

            /// <summary>
            /// Gets indicates whether or not FIPS is supported on the machine metrics were collected.
            /// </summary>
            /// <value>True if FIPS is supported; otherwise false.</value>
            public bool IsFipsSupported { get { return this.metrics.osFipsSupported; } }

            /// <summary>
            /// Gets the cluster state of the machine from which the metrics were collected.
            /// </summary>
            /// <value>The <see cref="ClusterState"/> of the machine from which the metrics were collected.</value>
            public ClusterState ClusterState { get { return this.metrics.osClusterState; } }

            /// <summary>
            /// Gets the node names of the cluster in which the machine collecting the metrics was collected on.
            /// </summary>
            /// <value>The names of all nodes in the cluster.</value>
            /// <remarks>If the machine collection the metrics is not part of a cluster an empty list will be returned.</remarks>
            public string[] ClusterNodes { get { return this.metrics.osClusterNodeNames ?? new string[0]; } }
            #endregion
        }

        /// <summary>
        /// A read-only view over the parent snapshot's process fields. Values are copied when the
        /// snapshot is taken and do not change afterwards.
        /// </summary>
        [Serializable]
        public sealed class ProcessMetrics
        {
            #region Variables
            private readonly SystemMetrics metrics;
            #endregion

            #region Constructor
            internal ProcessMetrics(SystemMetrics metrics)
            {
                this.metrics = metrics;
            }
            #endregion

            #region Public Properties
            /// <summary>
            /// Gets the name of the current user.
            /// </summary>
            /// <value>The name of the current user.</value>
            public string UserName { get { return this.metrics.procUserName; } }

            /// <summary>
            /// Gets the domain name where the current user is valid.
            /// </summary>
            /// <value>The domain name where the current user is valid.</value>
            public string UserDomainName { get { return this.metrics.procUserDomainName; } }

            /// <summary>
            /// Gets the maximum amount of memory in bytes mapped to the current process, at any one time.
            /// </summary>
            /// <value>The maximum amount of memory in bytes mapped to the current process at any one time.</value>
            public Int64 MemPeakTotalBytes { get { return this.metrics.procMemPeakWorkingSet; } }

            /// <summary>
            /// Gets the total amount of memory in bytes allocated for this process and cannot be shared with other processes.
            /// </summary>
            /// <value>The total amount of memory in bytes allocated for this process and cannot be shared with other processes.</value>
            public Int64 MemPrivateBytes { get { return this.metrics.procMemPrivateBytes; } }

            /// <summary>
            /// Gets the amount of memory in bytes mapped to the current process.
            /// </summary>
            /// <value>The amount of memory in bytes mapped to the current process.</value>
            public Int64 MemTotalBytes { get { return this.metrics.procMemWorkingSet; } }

            /// <summary>
            /// Gets the unique process identification number.
            /// </summary>
            /// <value>The unique process identification number.</value>
            public Int32 Id { get { return this.metrics.procId; } }
            #endregion
        }
        #endregion
    }

    /// <summary>
    /// Adds the backup service's connection flags. Custom serialization writes this class's and the
    /// base fields under their field names, so every flag round trips, then the management
    /// connection flag again under a fixed key.
    /// </summary>
    [Serializable]
    public sealed class BackupServiceSystemMetrics : SystemMetrics, ISerializable
    {
        #region Private Variables
        private bool isManagementServiceConnected;
        private bool isFilterServiceAvailable;
        private bool isFilterServiceConnected;
        private bool isFilterDriverAvailable;
        private bool isFilterDriverConnected;
        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor has already collected the system metrics when this body runs.
        /// </summary>
        public BackupServiceSystemMetrics(bool isManagementServiceConnected)
        {
            this.isManagementServiceConnected = isManagementServiceConnected;
            // A missing service makes the Status read throw. The catch leaves "available" false,
            // because it is set to true only after Status has been read without error.
            try
            {
                isFilterServiceAvailable = false;
                using (System.ServiceProcess.ServiceController filterService = new System.ServiceProcess.ServiceController(SharedConstants.FilterServiceName))
                {
                    // StartPending counts as connected, so a service that is still starting is not
                    // reported as down.
                    isFilterServiceConnected = filterService.Status == System.ServiceProcess.ServiceControllerStatus.Running || filterService.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
                    isFilterServiceAvailable = true;
                }
            }
            catch (Exception)
            {
                isFilterServiceConnected = false;
            }

            // Same pattern as the filter service, using the driver's service name.
            try
            {
                isFilterDriverAvailable = false;
                using (System.ServiceProcess.ServiceController filterDriver = new System.ServiceProcess.ServiceController(SharedConstants.FilterDriverName))
                {
                    isFilterDriverConnected = filterDriver.Status == System.ServiceProcess.ServiceControllerStatus.Running || filterDriver.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
                    isFilterDriverAvailable = true;
                }
            }
            catch(Exception)
            {
                isFilterDriverConnected = false;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets indicates whether or not the SQLsafe backup service is connected to the management service.
        /// </summary>
        /// <value><c>true</c> if the backup service is connected to the management service; otherwise <c>false</c>.</value>
        public bool IsManagementServiceConnected { get { return this.isManagementServiceConnected; } }

        /// <summary>
        /// Gets indicates whether or not the CDP filter service is available.
        /// </summary>
        /// <value><c>true</c> if the CDP filter service is available; otherwise <c>false</c>.</value>
        public bool IsFilterServiceAvailable { get { return this.isFilterServiceAvailable; } }

        /// <summary>
        /// Gets indicates whether or not the SQLsafe backup service is connected to the CDP filter service.
        /// </summary>
        /// <value><c>true</c> if the backup service is connected to the CDP filter service; otherwise <c>false</c>.</value>
        public bool IsFilterServiceConnected { get { return this.isFilterServiceConnected; } }

        /// <summary>
        /// Gets indicates whether or not the CDP filter driver service is available.
        /// </summary>
        /// <value><c>true</c> if the CDP filter driver service is available; otherwise <c>false</c>.</value>
        public bool IsFilterDriverAvailable { get { return this.isFilterDriverAvailable; } }

        /// <summary>
        /// Gets indicates whether or not the SQLsafe backup service is connected to the CDP filter driver service.
        /// </summary>
        /// <value><c>true</c> if the backup service is connected to the CDP filter driver service; otherwise <c>false</c>.</value>
        public bool IsFilterDriverConnected { get { return this.isFilterDriverConnected; } }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="BackupServiceSystemMetrics"/> class.
        /// </summary>
        /// <param name="info">The information required to serialize the instance.</param>
        /// <param name="context">The context information for this serialization.</param>
        private BackupServiceSystemMetrics(SerializationInfo info, StreamingContext context)
        {
            // Deserialization errors are only written to the console, so a failed stream can
            // produce an instance with default fields instead of an exception.
            try
            {
                ArgumentHelper.DeserializeBaseType(this, true, info, context);
                // The key must match the one written in GetObjectData, or GetBoolean throws and
                // the flag stays false.
                isManagementServiceConnected = info.GetBoolean("\u0001");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        #endregion

        #region ISerializable Members
        /// <summary>
        /// Gets the <see cref="SystemMetrics"/> data required to serialize the instance.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> instance where to add the instance data.</param>
        /// <param name="context">The streaming context for this serialization.</param>
        /// <exception cref="System.Runtime.Serialization.SerializationException">The associated <see cref="System.Runtime.Serialization.ISerializable.GetObjectData"/> method is not fully trusted.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="info"/> is <b>null</b>.</exception>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the base-class fields first; the constructor reads them back in the same way
            // with DeserializeBaseType.
            ArgumentHelper.SerializeBaseType(this, true, info, context);
            info.AddValue("\u0001", isManagementServiceConnected);
        }
        #endregion
    }

    /// <summary>
    /// Adds the management service's repository and maintenance flags. Both flags round trip under
    /// their field names; the repository flag is also written under a fixed key.
    /// </summary>
    [Serializable]
    public sealed class ManagementServiceSystemMetrics : SystemMetrics, ISerializable
    {
        #region Private Variables
        private readonly bool isRepositoryConnected;
        private readonly bool isMaintenanceRunning;
        #endregion

        #region Constructor
        public ManagementServiceSystemMetrics(bool isRepositoryConnected, bool isMaintenanceRunning)
        {
            this.isRepositoryConnected = isRepositoryConnected;
            this.isMaintenanceRunning = isMaintenanceRunning;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets indicates whether or not the SQLsafe management service is connected to the repository.
        /// </summary>
        /// <value><c>true</c> if the management service is connected to the repository; otherwise <c>false</c>.</value>
        public bool IsRepositoryConnected { get { return this.isRepositoryConnected; } }

        /// <summary>
        /// Gets indicates whether or not maintenance is running.
        /// </summary>
        /// <value><c>true</c> if maintenance is running; otherwise <c>false</c>.</value>
        public bool IsMaintenanceRunning { get { return this.isMaintenanceRunning; } }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementServiceSystemMetrics"/> class.
        /// </summary>
        /// <param name="info">The information required to serialize the instance.</param>
        /// <param name="context">The context information for this serialization.</param>
        private ManagementServiceSystemMetrics(SerializationInfo info, StreamingContext context)
        {
            try
            {
                ArgumentHelper.DeserializeBaseType(this, true, info, context);
                // This must use the same key as GetObjectData. The key matches the one used by the
                // sibling class but is written into a separate object's data.
                isRepositoryConnected = info.GetBoolean("\u0001");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        #endregion

        #region ISerializable Members
        /// <summary>
        /// Gets the <see cref="SystemMetrics"/> data required to serialize the instance.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> instance where to add the instance data.</param>
        /// <param name="context">The streaming context for this serialization.</param>
        /// <exception cref="System.Runtime.Serialization.SerializationException">The associated <see cref="System.Runtime.Serialization.ISerializable.GetObjectData"/> method is not fully trusted.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="info"/> is <b>null</b>.</exception>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes this class's and the base-class fields, then the repository flag again.
            ArgumentHelper.SerializeBaseType(this, true, info, context);
            info.AddValue("\u0001", isRepositoryConnected);
        }
        #endregion
    }
}
