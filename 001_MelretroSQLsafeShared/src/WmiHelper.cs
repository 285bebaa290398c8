/*
 * Runs WMI queries and method calls against a named host to inspect files, directories, shares,
 * services, processes, environment variables, CPU architecture, cluster membership and the
 * registry, and to start remote commands. Each host method connects through one of three private
 * scope builders, which read the shared Authentication token and, for registry reads, the
 * Use64BitRegistry flag, so setting these changes every later connection. String arguments are
 * escaped into quoted WQL literals, and most lookups return the first matching instance or null.
 * Outside IsClustered and GetSystemInfo, which swallow failures, a COMException is rethrown as
 * InvalidOperationException naming the host.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;


namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Helper class for WMI operations.
    /// </summary>
    /// <remarks>This helper class is not thread safe.</remarks>
    public class WmiHelper
    {
        #region constants

        /// <summary>
        /// Command to make a temporary directory.
        /// </summary>
        /// <remarks>String format: target directory (can contain spaces).</remarks>
        private const string CMD_CREATE_TEMP_DIR = @"cmd.exe /c md ""{0}""";
        #endregion constants


        #region fields

        /// <summary>
        /// Authentication credential.
        /// </summary>
        private AuthToken authToken;

        /// <summary>
        /// Null or false leaves registry access at the provider's default view; only true, and only
        /// in a 32-bit process, requests the 64-bit view in GetManagementScopeDefault.
        /// </summary>
        private bool? use64BitRegistry = null;

        #endregion fields


        #region properties

        /// <summary>
        /// Get or set credentials for WMI access when machine does not trust calling user.
        /// </summary>
        public AuthToken Authentication
        {
            // Each scope builder reads this at connect time, so a change affects every later call;
            // null means the caller's own Windows identity is used.
            get { return authToken; }
            set { authToken = value; }
        }

        public bool? Use64BitRegistry
        {
            get
            {
                return use64BitRegistry;
            }
            set
            {
                use64BitRegistry = value;
            }
        }

        #endregion properties


        #region methods

        #region private methods

        /// <summary>
        /// Get WMI management scope for hostname's CimV2 namespace.
        /// </summary>
        /// <param name="hostname">Remote host.</param>
        /// <returns>ManagementScope object.</returns>
        /// <remarks>A ManagementScope object immediately binds to a WMI namespace when it is constructed.</remarks>
        private ManagementScope GetManagementScopeCimV2(string hostname)
        {
            // The hostname goes into the WMI path unescaped, e.g. "db01" gives \\db01\root\CimV2,
            // and "." targets the local machine.
            var path = String.Format(@"\\{0}\root\CimV2", hostname);

            // WMI queries use Windows integrated authentication if no username and password are provided
            if (authToken == null)
            {
                // Without ConnectionOptions the scope uses default settings and the caller's
                // Windows identity.
                return new ManagementScope(path);
            }
            
            // Otherwise, use connection options to provide username and password
            var connection = new ConnectionOptions();
            // Explicit credentials: impersonate with the given account and enable its privileges,
            // so WMI methods that need those privileges can run.
            connection.Impersonation = ImpersonationLevel.Impersonate;
            connection.Username = authToken.Username;
            connection.Password = authToken.Password;
            connection.EnablePrivileges = true;
            
            return new ManagementScope(path, connection);
        }


        /// <summary>
        /// Get WMI management scope for hostname's MSCluster namespace.
        /// </summary>
        /// <param name="hostname">Remote host.</param>
        /// <returns>ManagementScope object.</returns>
        /// <remarks>A ManagementScope object immediately binds to a WMI namespace when it is constructed.</remarks>
        private ManagementScope GetManagementScopeMSCluster(string hostname, bool isPktPrivacy)
        {
            var path = String.Format(@"\\{0}\root\MSCluster", hostname);
            
            // WMI queries use Windows integrated authentication if no username and password are provided
            var connection = new ConnectionOptions();

            // Only the second attempt in IsClustered passes true, asking for an encrypted,
            // integrity-checked connection.
            if (isPktPrivacy)
            {
                connection.Authentication = AuthenticationLevel.PacketPrivacy;
            }

            // Unlike the CimV2 builder, this always passes a ConnectionOptions, so the
            // packet-privacy setting is kept even when no credentials are set.
            if (authToken == null)
            {
                return new ManagementScope(path, connection);
            }

            // Otherwise, use connection options to provide username and password
            connection.Impersonation = ImpersonationLevel.Impersonate;
            connection.Username = authToken.Username;
            connection.Password = authToken.Password;
            connection.EnablePrivileges = true;

            return new ManagementScope(path, connection);
        }

        /// <summary>
        /// Builds the root\DEFAULT scope used for registry access through StdRegProv; it applies
        /// both the architecture option and any credentials to the same ConnectionOptions.
        /// </summary>
        private ManagementScope GetManagementScopeDefault(string hostname)
        {
            string path = String.Format(@"\\{0}\root\DEFAULT", hostname);
            ConnectionOptions connection = new ConnectionOptions();
            // IntPtr.Size 4 means this is a 32-bit process, and the __ProviderArchitecture value
            // of 64 then makes StdRegProv read the 64-bit registry view instead of the redirected
            // 32-bit one. In a 64-bit process the flag has no effect here.
            if (use64BitRegistry.HasValue && use64BitRegistry.Value && IntPtr.Size == 4)
            {
                connection.Context.Add("__ProviderArchitecture", 64);
            }
            // Same credential handling as the CimV2 scope; without a token the caller's identity
            // is used.
            if (authToken != null)
            {
                connection.Impersonation = ImpersonationLevel.Impersonate;
                connection.Username = authToken.Username;
                connection.Password = authToken.Password;
                connection.EnablePrivileges = true;
            }

            return new ManagementScope(path, connection);
        }
        #endregion private methods


        #region higher-level public methods

        /// <summary>
        /// Determines whether given path points to an existing directory.
        /// </summary>
        /// <param name="path">Path of directory.</param>
        /// <returns>True if path points to an existing directory, false otherwise.</returns>
        public bool DirectoryExists(string hostname, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            try
            {
                // WQL string literals treat the backslash as an escape, so C:\Data becomes
                // C:\\Data; single quotes are doubled so the value stays inside the quoted
                // literal.
                path = path.Replace("'", "''").Replace(@"\", @"\\");
                var scope = GetManagementScopeCimV2(hostname);
                // CIM_Directory names are full paths, so the match needs the complete path
                // including the drive letter.
                var query = new ObjectQuery(String.Format("select Name from CIM_Directory where Name = '{0}'", path));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // Any row at all means the directory exists; the using block still
                        // disposes the searcher on this early return.
                        return true;
                    }
                }
            }
            catch (COMException ex)
            {
                // Only COMException is translated; other exceptions, such as ManagementException,
                // pass through unchanged.
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return false;
        }


        /// <summary>
        /// Create directory.
        /// </summary>
        /// <param name="path">Path of directory to create.</param>
        /// <returns>True if operation succeeds.</returns>
        public bool CreateDirectory(string hostname, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            try
            {
                // Double quotes are removed because the cmd template wraps the path in quotes, and
                // a stray quote would end the argument early.
                path = path.Replace("'", "''").Replace(@"\", @"\\").Replace("\"", "");

                UInt32 processId;

                var command = String.Format(CMD_CREATE_TEMP_DIR, path);
                // Success means the md command was started. The method does not wait for md to
                // finish, so the directory may not exist yet. CreateProcess throws on a nonzero
                // WMI return code, so false only comes back when no process ID is reported.
                if (!CreateProcess(hostname, command, out processId))
                {
                    return false;
                }
                return true;
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }


        /// <summary>
        /// Builds the system TEMP path from two WMI reads: the Windows directory and the
        /// machine-wide TEMP variable.
        /// </summary>
        public string GetWindowsTempDirectory(string hostname)
        {
            var sysRoot = GetWindowsDirectory(hostname);
            if (sysRoot != null)
            {
                try
                {
                    // "<SYSTEM>" selects the machine-wide variable rather than a user's.
                    var systemTempDir = GetEnvironmentVariable(hostname, "TEMP", "<SYSTEM>");
                    // Matching ignores case: %SystemRoot%\TEMP with C:\Windows gives
                    // C:\Windows\TEMP. Any other variables in the value are left unexpanded.
                    var tempDir = Regex.Replace(systemTempDir, "%SYSTEMROOT%", sysRoot, RegexOptions.IgnoreCase);
                    return tempDir;
                }
                catch (COMException ex)
                {
                    throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
                }
            }
            // Null when no Windows directory was returned.
            return null;
        }


        public string GetEnvironmentVariable(string hostname, string varName, string userName)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // Both the name and the user are escaped for the WQL literal; a null argument
                // formats as an empty literal, e.g. Name = ''.
                var str = String.Format("select VariableValue from Win32_Environment WHERE Name = '{0}' AND UserName = '{1}'",
                                        varName == null ? null : varName.Replace("'", "''").Replace(@"\", @"\\"),
                                        userName == null ? null : userName.Replace("'", "''").Replace(@"\", @"\\"));
                var query = new ObjectQuery(str);
                // Only the first matching row is read; null is returned when no variable matches.
                foreach (ManagementObject oj in new ManagementObjectSearcher(scope, query).Get())
                {
                    var setting = oj["VariableValue"].ToString();
                    return setting;
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }


        public string GetWindowsDirectory(string hostname)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // Win32_OperatingSystem has one instance per running system, so the first row is
                // the answer.
                var query = new ObjectQuery("select WindowsDirectory from Win32_OperatingSystem");
                foreach (ManagementObject oj in new ManagementObjectSearcher(scope, query).Get())
                {
                    var sysdir = oj["WindowsDirectory"].ToString();
                    return sysdir;
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }


        public string GetSystemDirectory(string hostname)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // SystemDirectory is the system folder, e.g. C:\Windows\system32, rather than the
                // Windows folder returned by GetWindowsDirectory.
                var query = new ObjectQuery("select SystemDirectory from Win32_OperatingSystem");
                foreach (ManagementObject oj in new ManagementObjectSearcher(scope, query).Get())
                {
                    var sysdir = oj["SystemDirectory"].ToString();
                    return sysdir;
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
            return null;
        }


        /// <summary>
        /// Get filesystem path that windows share maps to, or null if none found.
        /// </summary>
        /// <param name="shareName">Name of Windows share (without leading '\\hostname').</param>
        /// <returns>Path for requested share, or null.</returns>
        public string GetSharePath(string hostname, string shareName)
        {
            if (shareName == null)
            {
                throw new ArgumentNullException("shareName");
            }

            try
            {
                // shareName is the bare share name, e.g. "Backups" for \\host\Backups, escaped for
                // the WQL literal; the query returns the local folder the share exposes.
                shareName = shareName.Replace("'", "''").Replace(@"\", @"\\");

                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery(String.Format("select path from Win32_Share where name = '{0}'", shareName));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // The "as string" cast turns a missing or non-string path into null
                        // instead of throwing.
                        var path = result.GetPropertyValue("path") as string;
                        return path;
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return null;
        }


        /// <summary>
        /// Retrieves the file version, or null if the path points to an invalid file.
        /// </summary>
        /// <param name="path">Path of file.</param>
        /// <returns>File Version.</returns>
        public Version GetFileVersion(string hostname, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            try
            {
                path = path.Replace("'", "''").Replace(@"\", @"\\");

                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery(String.Format("select Version from CIM_DataFile where Name = '{0}'",
                                                          path));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        var versionString = result["Version"].ToString();

                        // sometimes returns it as X, Y, Z, W (need to replace commas with periods for .net to parse)
                        versionString = versionString.Replace(", ", ".");

                        // An empty version string skips this row, and with no other rows the
                        // method returns null.
                        if (!String.IsNullOrEmpty(versionString))
                        {
                            // in case of "12.0.2000.8 (SQL_PreRelease(CTP3).050727-1051)" - strip right off parentheses
                            var parenthesesIndex = versionString.IndexOf(' ');
                            // Only the part before the first space is parsed. A string that
                            // Version cannot parse throws out of this method, since only
                            // COMException is caught.
                            var version = parenthesesIndex == -1
                                              ? new Version(versionString)
                                              : new Version(versionString.Substring(0, parenthesesIndex));
                            return version;
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return null;
        }


        /// <summary>
        /// Copies a local file.
        /// </summary>
        /// <param name="source">Path of source file.</param>
        /// <param name="destination">Path of source file.</param>
        /// <returns>Error code: 0 for success, non-zero otherwise.</returns>
        /// <remarks>Destination is the final filename, not just the destination folder.</remarks>
        public uint CopyFile(string hostname, string source, string destination)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            try
            {
                source = source.Replace("'", "''").Replace(@"\", @"\\");
                destination = destination.Replace("'", "''").Replace(@"\", @"\\");

                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery(String.Format("select * from CIM_DataFile where Name = '{0}'", source));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // Copy takes the full destination file name; its uint return is the
                        // CIM_DataFile status code, 0 on success.
                        var returnValue = (UInt32)result.InvokeMethod("Copy", new object[] { destination });
                        return returnValue;
                    }
                }
                // A missing source file is raised as an exception so callers cannot mistake it
                // for a successful copy.
                throw new InvalidOperationException(String.Format("WmiHelper::CopyFile - Source file not found on {0}", hostname));
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }


        /// <summary>
        /// Deletes a local file.
        /// </summary>
        /// <param name="path">Path of file.</param>
        /// <returns>Error code: 0 for success, non-zero otherwise.</returns>
        public uint DeleteFile(string hostname, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            try
            {
                path = path.Replace("'", "''").Replace(@"\", @"\\");

                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery(String.Format("select * from CIM_DataFile where Name = '{0}'", path));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // Delete takes no arguments, and its return code is passed straight to the
                        // caller.
                        var returnValue = (UInt32)result.InvokeMethod("Delete", new object[0]);
                        return returnValue;
                    }
                }
                // When no file matches, this also returns 0, the same value as a successful
                // delete.
                return 0;
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }


        /// <summary>
        /// An enumeration of supported CPU Families
        /// </summary>
        public enum CpuFamily
        {
            /// <summary>
            /// Also returned when no row is found or the architecture string is not recognised.
            /// </summary>
            Unsupported,
            x86,
            ia64,
            x64,
        }


        /// <summary>
        /// Reports the architecture of the installed Windows, read from the machine-wide
        /// PROCESSOR_ARCHITECTURE variable, while GetCpuFamily reads the processor itself; 32-bit
        /// Windows on a 64-bit processor gives x86 here.
        /// </summary>
        public CpuFamily GetWindowsCpuFamily(string hostname)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                var str = String.Format("select VariableValue from Win32_Environment WHERE Name = 'PROCESSOR_ARCHITECTURE' AND UserName = '<SYSTEM>'");
                var query = new ObjectQuery(str);                
                foreach (ManagementObject oj in new ManagementObjectSearcher(scope, query).Get())
                {
                    // in architecture mode if arch is x86
                    var variableValue = oj["VariableValue"];
                    // A null value becomes an empty string, so every comparison below fails and
                    // the result is Unsupported.
                    var arch = variableValue != null ? variableValue.ToString() : String.Empty;
                    
                    // Comparisons ignore case, so AMD64 and amd64 both match; AMD64 and EM64T both
                    // map to x64.
                    if (String.Compare(arch, "x86", true) == 0)
                    {
                        return CpuFamily.x86;
                    }

                    if (String.Compare(arch, "ia64", true) == 0)
                    {
                        return CpuFamily.ia64;
                    }

                    if (String.Compare(arch, "amd64", true) == 0)
                    {
                        return CpuFamily.x64;
                    }

                    if (String.Compare(arch, "em64t", true) == 0)
                    {
                        return CpuFamily.x64;
                    }

                    // Only the first row is examined; anything unmatched ends here.
                    return CpuFamily.Unsupported;
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return CpuFamily.Unsupported;
        }


        /// <summary>
        /// Reads the processor's numeric architecture code, and with several processors only the
        /// first row decides.
        /// </summary>
        public CpuFamily GetCpuFamily(string hostname)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery("select Architecture from Win32_Processor");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // Only codes 0, 6 and 9 are mapped; any other value gives Unsupported.
                        // int.Parse throws if the property is not numeric.
                        var arch = int.Parse(result["Architecture"].ToString());

                        switch (arch)
                        {
                            case 0:
                                return CpuFamily.x86;
                            case 6:
                                return CpuFamily.ia64;
                            case 9:
                                return CpuFamily.x64;
                            default:
                                return CpuFamily.Unsupported;
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return CpuFamily.Unsupported;
        }


        public bool IsClustered(string hostname)
        {
            var isClustered = false;
            try
            {
                // Default Authentication = Impersonate
                var scope = GetManagementScopeMSCluster(hostname, false);

                // The query only needs to return rows: any MSCluster_Cluster instance means the
                // host belongs to a cluster.
                const string command = "select * from MSCluster_Cluster";
                var query = new ObjectQuery(command);
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (var results = searcher.Get())
                    {
                        try
                        {
                            // Count enumerates the results, so query errors can surface here. They
                            // are caught locally and give false without reaching the
                            // packet-privacy retry below.
                            isClustered = (results.Count != 0);
                        }
                        catch
                        {
                            isClustered = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Use Packet Privacy if access is denied
                try
                {
                    // Second attempt: the same query over a PacketPrivacy connection. Any failure
                    // here also gives false, so this method never throws.
                    var scope = GetManagementScopeMSCluster(hostname, true);

                    const string command = "select * from MSCluster_Cluster";
                    var query = new ObjectQuery(command);
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        using (var results = searcher.Get())
                        {
                            try
                            {
                                isClustered = (results.Count != 0);
                            }
                            catch
                            {
                                isClustered = false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    isClustered = false;
                }
            }

            return isClustered;
        }

		public Version GetMaxDotNetVersion(string hostname)
		{
            // EnumRegistryKeys sits outside the try, so its InvalidOperationException for a failed
            // connection reaches the caller; a null result leaves the answer at 0.0.
            string[] subKeys = EnumRegistryKeys(hostname, RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP");

            // This 0.0 is returned when no subkey parses as a version.
            Version foundVersion = new Version(0,0);

            // Subkeys are tried one by one; a name that is not a version is skipped, not fatal.
            if (subKeys != null)
            {
                foreach (string subKey in subKeys)
                {
                    try
                    {
                        Version thisVersion;

                        // Break down version
                        if (subKey.StartsWith("v"))
                        {
                            thisVersion = new Version(subKey.TrimStart('v'));
                        } 
                        else
                        {
                            thisVersion = new Version(subKey);
                        }

                        if (thisVersion > foundVersion)
                        {
                            foundVersion = thisVersion;
                        }

                        

                    }
                    catch (Exception)
                    {
                        // Have tried to convert an invalid version eg v4.0 client as in 2008 R2 so just ignore
                    }

                }
            }

            return foundVersion;
		}

        /// <summary>
        /// Static and local-only: a ManagementClass built without a scope connects to root\cimv2 on
        /// this machine and ignores Authentication.
        /// </summary>
        public static SystemInfo GetSystemInfo()
        {
            var info = new SystemInfo();

            //Win32_ComputerSystem - Manufacturer
            //Win32_ComputerSystem - Model

            try
            {
                var computerSystemManagementClass = new ManagementClass("Win32_ComputerSystem");

                // Only the first Win32_ComputerSystem instance is read, because of the break
                // below; a failure leaves Manufacturer and Model null, which read as "Unknown".
                foreach (ManagementObject obj in computerSystemManagementClass.GetInstances())
                {
                    foreach (PropertyData propertyData in obj.Properties)
                    {
                        // Every property of the instance is walked, and names are matched without
                        // regard to case.
                        if (propertyData.Name.Equals("Manufacturer", StringComparison.CurrentCultureIgnoreCase))
                        {
                            info.Manufacturer = propertyData.Value as string;
                        }

                        if (propertyData.Name.Equals("Model", StringComparison.CurrentCultureIgnoreCase))
                        {
                            info.Model = propertyData.Value as string;
                        }
                    }
                    break;
                }
            }
            catch (Exception) { }

            //Win32_Processor -Name
            //Win32_Processor -NumberOfCores
            //Win32_Processor -NumberOfLogicalProcessors

            try
            {
                var processorManagementClass = new ManagementClass("Win32_Processor");

                // Every processor instance (one per socket) is visited. Core and logical counts
                // are summed, while CPU is overwritten, so the last socket's name is kept. For
                // example, two sockets of 8 cores and 16 threads give 16 cores and 32 logical
                // processors.
                foreach (ManagementObject obj in processorManagementClass.GetInstances())
                {
                    foreach (PropertyData propertyData in obj.Properties)
                    {
                        if (propertyData.Name.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
                        {
                            info.CPU = propertyData.Value as string;
                        }

                        if (propertyData.Name.Equals("NumberOfCores", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Convert.ToInt32 turns a null value into 0, so a missing count adds
                            // nothing.
                            info.NumberOfCores += Convert.ToInt32(propertyData.Value);
                        }

                        if (propertyData.Name.Equals("NumberOfLogicalProcessors", StringComparison.CurrentCultureIgnoreCase))
                        {
                            info.NumberOfLogicalProcessors += Convert.ToInt32(propertyData.Value);
                        }
                    }
                }
            }
            catch (Exception) {}

            // Failures above are swallowed, so whatever was filled in before them is returned,
            // with "Unknown" text and zero counts for the rest.
            return info;
        }


        #endregion higher-level public methods


        #region service methods

        /// <summary>
        /// True when any Win32_Service row has this name; the row's contents are never read.
        /// </summary>
        public bool ServiceExists(string hostname, string serviceName)
        {
            if (serviceName == null)
            {
                throw new ArgumentNullException("serviceName");
            }

            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // Win32_Service.Name is the service key name, not the display name.
                var query = new ObjectQuery(String.Format("select Name from Win32_Service where Name = '{0}'",
                                                          serviceName.Replace("'", "''")));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        return true;
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return false;
        }


        public string GetServiceExecutablePath(string hostname, string serviceName)
        {
            if (serviceName == null)
            {
                throw new ArgumentNullException("serviceName");
            }

            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                var query = new ObjectQuery(String.Format("select PathName from Win32_Service where Name = '{0}'",
                                                          serviceName.Replace("'", "''")));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        var path = result.GetPropertyValue("PathName") as string;
                        // PathName is the full command line, and Trim removes double quotes only
                        // at both ends. A quoted "C:\Svc\app.exe" becomes C:\Svc\app.exe, but any
                        // arguments after the path stay in the result.
                        return path != null ? path.Trim('"') : null;
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            return null;
        }

        #endregion service methods


        #region WMI Process manipulation

        /// <summary>
        /// Gets the ID of the process or service using the named executable.
        /// </summary>
        /// <param name="processName">File name of remote executable to find, not including path.</param>
        /// <param name="processId">Process ID, if true is returned.</param>
        /// <returns>True if process is running, false otherwise.</returns>
        public bool TryGetProcessID(string hostname, string processName, out UInt32 processId)
        {
            if (processName == null)
            {
                throw new ArgumentNullException("processName");
            }

            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // Name is the executable file name, e.g. app.exe; with several matching processes,
                // the first one WMI returns is reported.
                var query = new ObjectQuery(String.Format("SELECT ProcessId FROM Win32_Process WHERE Name = '{0}'",
                                                          processName.Replace("'", "''")));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // should only be one result
                    foreach (ManagementObject result in searcher.Get())
                    {
                        // ProcessId is parsed from its string form into the out value; when
                        // nothing matches, the out value is set to 0 below.
                        processId = UInt32.Parse(result["ProcessId"].ToString());
                        return true;
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }

            // not running
            processId = 0;
            return false;
        }


        /// <summary>
        /// Executes a command line.
        /// </summary>
        /// <param name="commandLine">Command to execute.</param>
        /// <param name="processId">Process ID of resulting process.</param>
        /// <returns>True if operation succeeds, false otherwise.</returns>
        public bool CreateProcess(string hostname, string commandLine, out UInt32 processId)
        {
            try
            {
                // Win32_Process.Create is a static WMI method, so it is invoked on the class
                // rather than an instance; the process starts on the target host under the
                // connecting account.
                using (var processClass = new ManagementClass(GetManagementScopeCimV2(hostname), new ManagementPath("Win32_Process"), null))
                {
                    using (var inParams = processClass.GetMethodParameters("Create"))
                    {
                        // Only CommandLine is set; the working directory and startup settings keep
                        // their WMI defaults.
                        inParams["CommandLine"] = commandLine;

                        using (var outParams = processClass.InvokeMethod("Create", inParams, null))
                        {
                            var returnValue = (UInt32)outParams["returnValue"];
                            // A missing processId gives 0 rather than a failed cast.
                            processId = (outParams["processId"] != null) ? (UInt32)outParams["processId"] : 0;
                            // Any nonzero Create return code throws, so the result below is false
                            // only when the code is 0 but no process ID came back.
                            if (returnValue != 0)
                            {
                                throw new InvalidOperationException(String.Format("WmiHelper::CreateProcess - Unable to execute {0} on {1}", commandLine, hostname));
                            }
                            return ((returnValue == 0) && (outParams["processId"] != null));
                        }
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }


        /// <summary>
        /// Wait for a process to complete.
        /// </summary>
        /// <param name="processId">Process to wait for.</param>
        /// <param name="timeout">Amount of time to wait before giving up, if process has not terminated.</param>
        /// <returns>True if process terminates within timeout, false otherwise.</returns>
        public bool WaitForProcessToComplete(string hostname, UInt32 processId, TimeSpan timeout)
        {
            try
            {
                var scope = GetManagementScopeCimV2(hostname);
                // processId is numeric, so it goes into the query without quoting or escaping.
                var query = new ObjectQuery(String.Format("SELECT Name FROM Win32_Process WHERE ProcessId = {0}",
                                                          processId));
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // The deadline is fixed once, from the local clock, before polling starts.
                    var timeUp = DateTime.Now.Add(timeout);

                    while (true)
                    {
                        // Each Get reruns the query, and Count then enumerates it. An empty result
                        // means the process has exited or the ID never existed. This is checked
                        // before the deadline, so a zero timeout still gets one check.
                        var results = searcher.Get();

                        // no results
                        if (results.Count == 0)
                        {
                            return true;
                        }

                        // time's up
                        if (DateTime.Now >= timeUp)
                        {
                            // Example: with a 5 s timeout and the process still running, the loop
                            // checks at about 0, 2, 4 and 6 s and returns false at the 6 s check,
                            // so the wait can exceed the timeout by up to one sleep plus query
                            // time.
                            return false;
                        }

                        // wait a while, check again
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }
        #endregion WMI Process manipulation


        #region Registry methods

        /// <summary>
        /// Returns the names of the subkeys directly under keyPath in the given hive on the host,
        /// via StdRegProv EnumKey.
        /// </summary>
        public string[] EnumRegistryKeys(string hostname, RegistryHive hive, string keyPath)
        {
            try
            {
                // StdRegProv lives in root\DEFAULT, whose scope builder also applies the 64-bit
                // registry option.
                using (var registryProvider = new ManagementClass(GetManagementScopeDefault(hostname), new ManagementPath("StdRegProv"), null))
                {
                    // InvokeMethod writes output parameters back into this array, so the trailing
                    // null slot receives the EnumKey output list.
                    object[] parameters =
                    {
                        (uint)hive,
                        keyPath,
                        null,
                    };
                    registryProvider.InvokeMethod("EnumKey", parameters);
                    // If EnumKey supplies no names, the slot stays null and null is returned;
                    // GetMaxDotNetVersion treats that as no versions.
                    var result = (string[])parameters[parameters.Length - 1];
                    return result;
                }
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }


        /// <summary>
        /// Each public wrapper names the StdRegProv read method that matches the registry value
        /// type, and GetRegistryValue casts the output to the wrapper's return type.
        /// </summary>
        public string GetRegistryStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetStringValue");
        }


        public string[] GetRegistryMultiStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string[]>(hostname, hive, keyPath, valueName, "GetMultiStringValue");
        }


        public string GetRegistryExpandedStringValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<string>(hostname, hive, keyPath, valueName, "GetExpandedStringValue");
        }


        /// <summary>
        /// A missing DWORD reads as 0, the same as a stored 0.
        /// </summary>
        public uint GetRegistryDWordValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<uint>(hostname, hive, keyPath, valueName, "GetDWORDValue");
        }

        public ulong GetRegistryQWordValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<ulong>(hostname, hive, keyPath, valueName, "GetQWORDValue");
        }


        public byte[] GetRegistryBinaryValue(string hostname, RegistryHive hive, string keyPath, string valueName)
        {
            return GetRegistryValue<byte[]>(hostname, hive, keyPath, valueName, "GetBinaryValue");
        }


        /// <summary>
        /// readMethod must be a StdRegProv method that takes hive, key path and value name and has
        /// one output after them, as each wrapper above passes.
        /// </summary>
        private T GetRegistryValue<T>(string hostname, RegistryHive hive, string keyPath, string valueName, string readMethod)
        {
            try
            {
                using (var registryProvider = new ManagementClass(GetManagementScopeDefault(hostname), new ManagementPath("StdRegProv"), null))
                {
                    object[] parameters =
                    {
                        (uint)hive,
                        keyPath,
                        valueName,
                        null,
                    };
                    // The output value is written back into the parameters array, into the slot
                    // after valueName; the method's own return code is not read.
                    registryProvider.InvokeMethod(readMethod, parameters);
                    // A missing value leaves the slot null, which gives 0 for uint or ulong and
                    // null for reference types.
                    var result = (T)(parameters[parameters.Length - 1] ?? default(T));
                    return result;
                }
            }
            catch (COMException ex)
            {
                // Connection failures become an InvalidOperationException naming the host, with
                // the COMException kept as the inner exception.
                throw new InvalidOperationException(String.Format("Could not connect to {0}.", hostname), ex);
            }
        }

        #endregion Registry methods


        #endregion methods

    }
}
