using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Principal;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Static entry points for reaching the backup service over remoting, probing whether it
    /// answers, writing and reading sector-aligned serialized objects, and checking file and
    /// directory access under an impersonated identity.
    /// </summary>
    public static class BackupServiceHelper
    {
        /// <summary>
        /// The channel name must stay identical to the one UnregisterClientRemotingChannel removes.
        /// </summary>
        public static void RegisterClientRemotingChannel()
        {
            RemotingHelper.RegisterClientChannel("SQLsafeBackupClient");
        }

        public static void UnregisterClientRemotingChannel()
        {
            RemotingHelper.UnregisterClientChannel("SQLsafeBackupClient");
        }

        public static IBackupRemotable GetBackupRemotableObject(string remoteServer)
        {
            return GetBackupRemotableObject(remoteServer,
                ServicePorts.Instance.BackupServerTcpPort);
        }

        public static IBackupRemotable GetBackupRemotableObject(string remoteServer, bool isCluster)
        {
            return GetBackupRemotableObject(remoteServer,
                ServicePorts.Instance.BackupServerTcpPort, false, true);
        }

        public static IBackupRemotable GetBackupRemotableObject(string remoteServer, int backupServerTcpPort)
        {
            return GetBackupRemotableObject(remoteServer, backupServerTcpPort, false);
        }

        /// <summary>
        /// Throws SQLsafeException for a null or empty server name before any remoting call is
        /// made.
        /// </summary>
        public static IBackupRemotable GetBackupRemotableObject(string remoteServer, int backupServerTcpPort, bool forceTcp)
        {
            if(string.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            // Every overload for this interface uses the same service name and type-name strings;
            // keep them in step.
            return RemotingHelper.GetRemotingObject<IBackupRemotable>(
                "SQLsafeBackupServer",
                remoteServer,
                backupServerTcpPort,
                "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable",
                true,
                forceTcp);
        }

        /// <summary>
        /// The same as the three-argument overload, except that it passes a trailing true to
        /// RemotingHelper.
        /// </summary>
        public static IBackupRemotable GetBackupRemotableObject(string remoteServer, int backupServerTcpPort, bool forceTcp, bool isCluster)
        {
            if (string.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            return RemotingHelper.GetRemotingObject<IBackupRemotable>(
                "SQLsafeBackupServer",
                remoteServer,
                backupServerTcpPort,
                "Melretro.SQLsafe.Shared.Service.Backup.IBackupRemotable",
                true,
                forceTcp,
                true);
        }

        public static IBackupServiceManager GetBackupServiceManagerObject(string remoteServer)
        {
            return GetBackupServiceManagerObject(remoteServer,
                ServicePorts.Instance.BackupServerTcpPort);
        }

        /// <summary>
        /// Leaves the forceTcp choice to the shorter RemotingHelper overload.
        /// </summary>
        public static IBackupServiceManager GetBackupServiceManagerObject(string remoteServer, int backupServerTcpPort)
        {
            if (string.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            return RemotingHelper.GetRemotingObject<IBackupServiceManager>(
                "SQLsafeBackupServer",
                remoteServer,
                backupServerTcpPort,
                "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager",
                true);
        }

        public static IBackupServiceManager GetBackupServiceManagerObject(string remoteServer, int backupServerTcpPort, bool forceTcp)
        {
            if (string.IsNullOrEmpty(remoteServer))
            {
                throw new SQLsafeException("Remote server is null or empty");
            }

            return RemotingHelper.GetRemotingObject<IBackupServiceManager>(
                "SQLsafeBackupServer",
                remoteServer,
                backupServerTcpPort,
                "Melretro.SQLsafe.Shared.Service.Backup.IBackupServiceManager", 
                true,
                forceTcp);
        }

        /// <summary>
        /// Only the success flag is returned; the reported version is discarded.
        /// </summary>
        public static bool IsReady(string serverName)
        {
            Version version;
            return IsReady(serverName, ServicePorts.Instance.BackupServerTcpPort, out version);
        }

        public static bool IsReady(string serverName, int port, out Version version)
        {
            BackupServiceConfig config;
            BackupServiceSystemMetrics metrics;
            return IsReady(serverName, port, out version, out config, out metrics);
        }

        /// <summary>
        /// Returns false with every output null when no manager is obtained or any remote call
        /// throws; no exception escapes.
        /// </summary>
        public static bool IsReady(string serverName, int port, out Version version, out BackupServiceConfig config, 
                                   out BackupServiceSystemMetrics metrics)
        {
            try
            {
                // A null or empty server name throws here, lands in the catch, and yields false.
                IBackupServiceManager manager2 = GetBackupServiceManagerObject(serverName, port);
                if (manager2 != null)
                {
                    version = manager2.GetVersion();
                    config = manager2.GetBackupServiceConfig();
                    // Metrics are requested only when the remote version supports that feature, so
                    // older services are never asked for them. Otherwise metrics is null even
                    // though the method returns true.
                    metrics = SQLsafeVersion.IsFeatureSupported(ProductFeature.ServiceSystemMetrics, version) ? manager2.GetSystemMetrics() : null;
                    return true;
                }

                version = null;
                config = null;
                metrics = null;
                return false;
            }
            catch (Exception)
            {
                version = null;
                config = null;
                metrics = null;
                return false;
            }
        }
        
        /// <summary>
        /// Any exception from the remote call becomes false, with its message in the out parameter;
        /// the message is empty when the call succeeds.
        /// </summary>
        static bool IsReady(IBackupRemotable remotable, out string message)
        {
            try
            {
                Version remoteVersion = remotable.GetVersion();
                Version currentVersion = typeof (BackupServiceHelper).Assembly.GetName().Version;
                int versionDiff = Math.Abs(currentVersion.Major - remoteVersion.Major);
                message = string.Empty;
                return versionDiff >= 0 || versionDiff == currentVersion.Major ||
                       versionDiff == remoteVersion.Major;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Any exception from the remote call becomes false, with its message in the out parameter;
        /// the message is empty when the call succeeds.
        /// </summary>
        static bool IsReady(IBackupServiceManager remotable, out string message)
        {
            try
            {
                Version remoteVersion = remotable.GetVersion();
                Version currentVersion = typeof (BackupServiceHelper).Assembly.GetName().Version;
                int versionDiff = Math.Abs(currentVersion.Major - remoteVersion.Major);
                message = string.Empty;
                return versionDiff >= 0 || versionDiff == currentVersion.Major ||
                       versionDiff == remoteVersion.Major;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Serializes the object to the given stream, adding padding to fill
        /// out the entire stream to a sector length (buffer).
        /// </summary>
        /// <param name="bf">The binary formatter to use to serialize the object.</param>
        /// <param name="targetStream">The stream to receive the serialized data.</param>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="bytesPerSector">How many bytes per sector.  Pass 0 for no sector/padding.</param>
        /// <returns>The number of bytes written (original object size + padding).</returns>
        public static long SerializeToSectorBoundary(BinaryFormatter bf, Stream targetStream, object obj, int bytesPerSector)
        {
            ArgumentHelper.AssertNotNull(bf, "bf");

            // The capacity is only an initial size, and serialization grows the stream as needed.
            // A negative bytesPerSector makes the MemoryStream constructor throw.
            using (MemoryStream m = new MemoryStream(bytesPerSector))
            {
                // First serialize the data, with Padding to fill out the remaining
                // bytes in that sector
                bf.Serialize(m, obj);

                // Determine how many bytes we're off by
                int padding = bytesPerSector > 0 ? bytesPerSector - ((int)m.Length % bytesPerSector) : 0;
                // Example with 512-byte sectors: a 700-byte payload gets 324 zero bytes, for 1024
                // in total. A payload already on a boundary, such as 1024, still gets a whole
                // extra 512-byte sector, for 1536. DeserializeToSectorBoundary uses the same
                // formula, so the two must change together.
                byte[] padZeroes = new byte[padding];
                m.Write(padZeroes, 0, padding);

                // With a null targetStream this is a size probe: the padded length is computed and
                // returned, but nothing is written.
                if(targetStream != null)
                    targetStream.Write(m.ToArray(), 0, (int)m.Length);

                // The padded length, not the length of the payload alone.
                return m.Length;
            }
        }

        /// <summary>
        /// Deserializes an object in the current stream.
        /// Once the object is deserialized, the stream advances its position to the next sector boundary.
        /// </summary>
        /// <param name="bf">The binary formatter to use to deserialize the object.</param>
        /// <param name="targetStream">The stream to deserialize the object from.</param>
        /// <param name="bytesPerSector">How many bytes per sector.  Pass 0 for no sector/padding alignment.</param>
        /// <returns>The deserialized object.</returns>
        public static object DeserializeToSectorBoundary(BinaryFormatter bf, Stream targetStream, int bytesPerSector)
        {
            ArgumentHelper.AssertNotNull(bf, "bf");
            ArgumentHelper.AssertNotNull(targetStream, "targetStream");

            // The stream must report Position and support Seek, because the padding is skipped
            // relative to where the object ends.
            long beforeDeserPos = targetStream.Position;

            object retObj = bf.Deserialize(targetStream);

            // Seek past the padding
            long afterDeserPos = targetStream.Position;

            // Length of the serialized object alone; the int cast assumes one object is under 2
            // GB.
            int deserLength = (int)(afterDeserPos - beforeDeserPos);

            int padding = 0;

            if (bytesPerSector > 0)
            {
                // Mirrors the writer's padding, including the whole extra sector when the payload
                // ends exactly on a boundary. Any difference would leave the stream partway into
                // the padding for the next read.
                padding = bytesPerSector - (deserLength % bytesPerSector);
            }
            // With bytesPerSector 0 this seeks by 0 and leaves the position where deserialization
            // stopped.
            targetStream.Seek(padding, SeekOrigin.Current);

            return retObj;
        }

        /// <summary>
        /// Enum values not listed fall to the default case, which shows the numeric value marked
        /// unsupported instead of throwing.
        /// </summary>
        public static string GetSQLServerProductName(SqlServerVersionMajor v)
        {
            switch (v)
            {
                case SqlServerVersionMajor.Sql7:
                    return "SQL Server 7.0";
                case SqlServerVersionMajor.Sql2000:
                    return "SQL Server 2000";
                case SqlServerVersionMajor.Sql2005:
                    return "SQL Server 2005";
                case SqlServerVersionMajor.Sql2008:
                    return "SQL Server 2008";
                case SqlServerVersionMajor.Sql2012:
                    return "SQL Server 2012";
                case SqlServerVersionMajor.Sql2014:
                    return "SQL Server 2014";
                default:
                    return string.Format("SQL Server {0} (UNSUPPORTED)", (int)v);
            }
        }

        /// <summary>
        /// Gets the directory a file is in, dealing with the n leading backslashes
        /// as would happen from '\\\\server\share\folder\file.ext'
        /// Path.GetDirectoryName will return null for these, 
        /// even though they are valid paths to the file location.
        /// </summary>
        /// <returns/>
        /// <param name="fileName"></param>
        public static string GetDirectoryName(string fileName)
        {
            // The backslashes are collapsed only when the first lookup returns null for a rooted
            // path starting with three or more backslashes. The path is then retried with exactly
            // two, so \\\\server\share\f.bak is looked up as \\server\share\f.bak. Every other
            // input, null included, returns the first result unchanged.
            string directoryName = System.IO.Path.GetDirectoryName(fileName);
            if (System.IO.Path.IsPathRooted(fileName) && directoryName == null && !String.IsNullOrEmpty(fileName) && fileName.StartsWith(@"\\\"))
            {
                fileName = @"\\" + fileName.TrimStart('\\');
                directoryName = System.IO.Path.GetDirectoryName(fileName);
            }
            return directoryName;
        }

        /// <summary>
        /// Given a list of full backup files (assumed to be the full original list
        /// for a striped backup), checks to see if the full backup file exists
        /// and if all stripes exist.
        /// </summary>
        /// <param name="backupFilename"></param>
        /// <param name="stripedBackupFiles">null or empty list if this isn't a striped backup</param>
        /// <param name="windowsUsername"></param>
        /// <param name="windowsPassword"></param>
        /// <returns>list of bools that is the size of stripedBackupFiles plus the backupFilename
        ///          The first bool is for backupFilename, the rest for the stripes.</returns>
        public static List<bool> TestFileExists(string backupFilename, 
            List<string> stripedBackupFiles, 
            string windowsUsername, 
            string windowsPassword)
        {
            // Result order: the backup file first, then one entry per stripe in list order. A null
            // stripe list yields a single entry.
            var retVal = new List<bool>();
            
            WindowsImpersonationContext impersonationContext = null;
            try
            {
                // Impersonation is set up for network access if the main file or any stripe is a
                // UNC path.
                bool isNetworkPath = (backupFilename != null && backupFilename.StartsWith(@"\\"));
                if(stripedBackupFiles != null)
                {
                    foreach (var f in stripedBackupFiles)
                        isNetworkPath |= (f != null && f.StartsWith(@"\\"));
                }

                impersonationContext = 
                    AuthenticationHelper.ImpersonateRemoteUser(windowsUsername,
                                                          windowsPassword, isNetworkPath);
                AuthenticationHelper.InitWNet(backupFilename, windowsUsername,
                                              windowsPassword);

                // File.Exists returns false instead of throwing for missing, inaccessible or null
                // paths, so denied access reads as absent.
                if (File.Exists(backupFilename))
                    retVal.Add(true);
                else
                    retVal.Add(false);

                // Now the stripes
                if (stripedBackupFiles != null)
                {
                    foreach (var f in stripedBackupFiles)
                    {
                        AuthenticationHelper.InitWNet(f, windowsUsername,
                                                      windowsPassword);
                        if (File.Exists(f))
                            retVal.Add(true);
                        else
                            retVal.Add(false);
                    }
                }
            }
            finally
            {
                // Impersonation is reverted even when a check throws.
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
            }

            // I know right now this will be two entries, 
            // but maybe we're multiplexing someday
            retVal.TrimExcess();

            return retVal;
        }

        /// <summary>
        /// Maps file-system failures to TestFileAccessResult values instead of throwing.
        /// SQLsafeException and exception types not listed below still propagate.
        /// </summary>
        public static TestFileAccessResult TestFileAccess(OperationType operationTypeUsed,
            string testFilename, StorageDevice storageDevice, string windowsUsername,
            string windowsPassword, int ordinal, string databaseName, string instanceName)
        {
            WindowsImpersonationContext impersonationContext = null;
            string tmpDirectory = string.Empty;
            try
            {
                // InstantRestore and VirtualDatabase skip impersonation unless a Windows user name
                // is given.
                if((operationTypeUsed != OperationType.InstantRestore
                    && operationTypeUsed != OperationType.VirtualDatabase)
                    || !string.IsNullOrEmpty(windowsUsername)) // vd with windows user connects to a network share, so it needs to impersonate
                {
                    impersonationContext =
                        AuthenticationHelper.ImpersonateRemoteUser(windowsUsername, windowsPassword,
                                                              testFilename != null
                                                              && testFilename.StartsWith(@"\\"));
                }
                // InitWNet runs for every operation type, whether or not impersonation was
                // started.
                AuthenticationHelper.InitWNet(testFilename, windowsUsername, windowsPassword);

                // Sigh.  File names can have macros in them and/or be fully qualified, an incomplete path
                // with no macros (e.g. file w/o directory) /and/ an incomplete path with macros.  When the
                // path has macros it gets delegated to the c++ client to generate the true filename /unless/
                // it's a remote operation, in which case we get the raw path and need to extract the directory.

                // After some more experimentation seems like not having a directory blows up the c++ client no
                // matter what.

                tmpDirectory = testFilename;
                // Find the first macro we can
                int indexFirstMacro = FilenameMacro.IndexOfFirstMacro(tmpDirectory);
                // Cuts at the last backslash before the first macro and appends a new GUID. This
                // keeps the directory part and gives a placeholder name that cannot match an
                // existing file. If no backslash precedes the macro, lastSlash is -1 and only the
                // GUID remains.
                if (indexFirstMacro > -1)
                {
                    // Hey - what if the macro isn't in the filename but rather the directory name?!?!?!  Well, then
                    // we need to back up by 1
                    int lastSlash = tmpDirectory.Substring(0, indexFirstMacro).LastIndexOf('\\');

                    // Now just set the string to the directory name
                    tmpDirectory = tmpDirectory.Substring(0, lastSlash + 1) + Guid.NewGuid().ToString();
                }

                // BUG 37731 check for * in file name, since it will be a macro at this point
                if (tmpDirectory.Contains("*"))
                {
                    // Hey - what if the macro isn't in the filename but rather the directory name?!?!?!  Well, then
                    // we need to back up by 1
                    int lastSlash = tmpDirectory.LastIndexOf('\\');

                    // Now just set the string to the directory name
                    tmpDirectory = tmpDirectory.Substring(0, lastSlash + 1) + Guid.NewGuid().ToString();
                }

                Logger.DebugFormat("Directory: \"{0}\"", System.IO.Path.GetDirectoryName(tmpDirectory));
                if (operationTypeUsed == OperationType.Backup)
                {
                    // Check the directory
                    Logger.Debug("Checking directory validity.");
                    // accessCheck is true so that access and I/O failures reach the catch blocks
                    // below unwrapped.
                    CheckBackupArchiveDirectory(tmpDirectory, storageDevice, true);

                    // Create the file and write to it, deleting when done
                    Logger.Debug("Checking directory write access.");
                    
                    // FileMode.Create truncates an existing file of this name, and the using block
                    // deletes it. Opening it ReadWrite is what proves write access.
                    string tmp = System.IO.Path.GetDirectoryName(tmpDirectory) + "\\" + "testaccess.tmp";
                    using(FileStream fs = new FileStream(tmp,
                                         FileMode.Create,
                                         FileAccess.ReadWrite,
                                         FileShare.ReadWrite))
                    {
                        fs.Close();
                        File.Delete(tmp);
                    }

                    // Reset the filename to a reasonable one in case it's got macros
                    testFilename = 
                        FilenameMacro.Apply(
                            testFilename, DateTime.Now, 
                            ordinal, ordinal,
                            databaseName, instanceName, BackupType.Full, Guid.Empty);

                    Logger.DebugFormat("Filename: \"{0}\"", testFilename);
                    
                    // Finally attempt to verify that we have the ability to read or create this file.
                    Logger.Debug("Checking file read/write access.");
                    // For Backup a missing target file is acceptable, so only an existing file is
                    // opened for reading.
                    if (File.Exists(testFilename))
                    {
                        using (FileStream fs = File.Open(testFilename,
                                                         FileMode.Open,
                                                         FileAccess.Read, FileShare.ReadWrite))
                        {
                            fs.Close();
                        }
                    }
                    
                }
                else
                {
                    Logger.DebugFormat("Filename: \"{0}\"", testFilename);
                    // Ok, here we'll attempt to test for read access
                    Logger.Debug("Checking file read access.");
                    // Other operation types need the file to exist; FileNotFoundException is
                    // mapped below.
                    using(FileStream fs = File.Open(testFilename, FileMode.Open,
                                                FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Close();
                    }
                }

                // It's actually possible to make it this far and 
                // not have a file at all!
                Logger.Debug("Checking file is not directory.");
                // For Backup, File.Exists is false for a directory, so a directory path can pass
                // the checks above; it is caught here instead of reporting success.
                if(Directory.Exists(testFilename))
                {
                    return TestFileAccessResult.FileNotSpecified;
                }

                Logger.Debug("Check successful.");
                return TestFileAccessResult.Success;
            }
            catch (FileNotFoundException)
            {
                // sigh - network scenario... isn't really just file not found! 
                // although I'm still going to call it that
                if (!tmpDirectory.StartsWith(@"\\"))
                {
                    Logger.Debug("Check failed.  File not found.");
                    return TestFileAccessResult.FileNotFound;
                }
                
                // On a UNC path with no user name, a not-found error may mean the share refused
                // the service identity, so it is reported as SecurityError. When tmpDirectory was
                // never assigned it is empty, and this branch is not taken.
                Logger.Debug("Check failed.  "
                    + (windowsUsername == null ? "File not found or unauthorized access."
                                               : "File not found."));

                return (windowsUsername == null ? TestFileAccessResult.SecurityError : TestFileAccessResult.FileNotFound);
            }
            catch (DirectoryNotFoundException)
            {
                // sigh - network scenario... isn't really just file not found! 
                // although I'm still going to call it that
                if (!tmpDirectory.StartsWith(@"\\"))
                {
                    Logger.Debug("Check failed.  Directory not found.");
                    return TestFileAccessResult.FileNotFound;
                }

                Logger.Debug("Check failed.  "
                    + (windowsUsername == null ? "Directory not found or unauthorized access."
                                               : "Directory not found."));

                return (windowsUsername == null ? TestFileAccessResult.SecurityError : TestFileAccessResult.FileNotFound);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Debug("Check failed.  Unauthorized access.");
                return TestFileAccessResult.UnauthorizedAccess;
            }
            catch (SecurityException)
            {
                Logger.Debug("Check failed.  Invalid credentials.");
                return TestFileAccessResult.SecurityError;
            }
            catch (PathTooLongException)
            {
                Logger.Debug("Check failed.  Path too long.");
                return TestFileAccessResult.PathTooLong;
            }
            catch (IOException ioException)
            {
                // The low 16 bits of the HRESULT carry the Win32 code. 0x20 is reported as
                // FileInUse, and every other I/O error as SecurityError.
                int result = Marshal.GetHRForException(ioException);
                int win32ErrorCode = result & 0xFFFF;
                Logger.DebugFormat("Check failed.  An I/O error occurred (Error {0}), which could be caused by network or " +
                               "security issues.  Lack of domain trust can cause this error.  Check will assume invalid " +
                               "credentials.", win32ErrorCode);

                if (win32ErrorCode == 0x20)
                    return TestFileAccessResult.FileInUse;

                return TestFileAccessResult.SecurityError;
            }
            catch (SQLsafeException e)
            {
                Logger.DebugFormat("Check failed.  {0}", e.Message);
                // Logged, then rethrown with its original stack trace.
                throw;
            }
            finally
            {
                // Runs on every exit path, with a null context when no impersonation was started.
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
            }
        }

        /// <summary>
        /// This is the same as TestFileAccess (and eventually we can combine the two),
        /// but instead of specifying a file we only specify the directory.
        /// </summary>
        /// <param name="operationTypeUsed"></param>
        /// <param name="testFilename"></param>
        /// <param name="storageDevice"></param>
        /// <param name="windowsUsername"></param>
        /// <param name="windowsPassword"></param>
        /// <returns></returns>
        public static TestFileAccessResult TestDirectoryAccess(OperationType operationTypeUsed,
            string testFilename, StorageDevice storageDevice, string windowsUsername,
            string windowsPassword, int ordinal, string databaseName, string instanceName)
        {
            // Same steps as TestFileAccess, but only Backup touches the file system. Other
            // operation types return Success after impersonation and InitWNet.
            WindowsImpersonationContext impersonationContext = null;
            string tmpDirectory = string.Empty;
            try
            {
                if ((operationTypeUsed != OperationType.InstantRestore
                    && operationTypeUsed != OperationType.VirtualDatabase)
                    || !string.IsNullOrEmpty(windowsUsername)) // vd with windows user connects to a network share, so it needs to impersonate
                {
                    impersonationContext =
                        AuthenticationHelper.ImpersonateRemoteUser(windowsUsername, windowsPassword,
                                                              testFilename != null
                                                              && testFilename.StartsWith(@"\\"));
                }
                AuthenticationHelper.InitWNet(testFilename, windowsUsername, windowsPassword);

                // Sigh.  File names can have macros in them and/or be fully qualified, an incomplete path
                // with no macros (e.g. file w/o directory) /and/ an incomplete path with macros.  When the
                // path has macros it gets delegated to the c++ client to generate the true filename /unless/
                // it's a remote operation, in which case we get the raw path and need to extract the directory.

                // After some more experimentation seems like not having a directory blows up the c++ client no
                // matter what.

                tmpDirectory = testFilename;
                // Find the first macro we can
                int indexFirstMacro = FilenameMacro.IndexOfFirstMacro(tmpDirectory);
                if (indexFirstMacro > -1)
                {
                    // Hey - what if the macro isn't in the filename but rather the directory name?!?!?!  Well, then
                    // we need to back up by 1
                    int lastSlash = tmpDirectory.Substring(0, indexFirstMacro).LastIndexOf('\\');

                    // Now just set the string to the directory name
                    tmpDirectory = tmpDirectory.Substring(0, lastSlash + 1) + Guid.NewGuid().ToString();
                }

                // BUG 37731 check for * in file name, since it will be a macro at this point
                if (tmpDirectory.Contains("*"))
                {
                    // Hey - what if the macro isn't in the filename but rather the directory name?!?!?!  Well, then
                    // we need to back up by 1
                    int lastSlash = tmpDirectory.LastIndexOf('\\');

                    // Now just set the string to the directory name
                    tmpDirectory = tmpDirectory.Substring(0, lastSlash + 1) + Guid.NewGuid().ToString();
                }

                Logger.DebugFormat("Directory: \"{0}\"", System.IO.Path.GetDirectoryName(tmpDirectory));

                if (operationTypeUsed == OperationType.Backup)
                {
                    // Check the directory
                    Logger.Debug("Checking directory validity.");
                    CheckBackupArchiveDirectory(tmpDirectory, storageDevice, true);

                    // Create the file and write to it, deleting when done
                    Logger.Debug("Checking directory write access.");

                    // Special case: if we have Directory: c:\ then the second path element is empty
                    // leading to an invalid path.  So when we have that case, if directory name is empty
                    // we add a \ on the directory path...
                    if (System.IO.Path.GetDirectoryName(tmpDirectory) == null)
                    {
                        tmpDirectory += "\\";
                    }


                    string tmp = System.IO.Path.GetDirectoryName(tmpDirectory) + "\\" + "testaccess.tmp";
                    using (FileStream fs = new FileStream(tmp,
                        FileMode.Create,
                        FileAccess.ReadWrite,
                        FileShare.ReadWrite))
                    {
                        fs.Close();
                        File.Delete(tmp);
                    }
                }

                Logger.Debug("Check successful.");
                return TestFileAccessResult.Success;
            }
            catch (FileNotFoundException)
            {
                // sigh - network scenario... isn't really just file not found! 
                // although I'm still going to call it that
                if (!tmpDirectory.StartsWith(@"\\"))
                {
                    Logger.Debug("Check failed.  File not found.");
                    return TestFileAccessResult.FileNotFound;
                }

                Logger.Debug("Check failed.  "
                    + (windowsUsername == null ? "File not found or unauthorized access."
                                               : "File not found."));

                return (windowsUsername == null ? TestFileAccessResult.SecurityError : TestFileAccessResult.FileNotFound);
            }
            catch (DirectoryNotFoundException)
            {
                // sigh - network scenario... isn't really just file not found! 
                // although I'm still going to call it that
                if (!tmpDirectory.StartsWith(@"\\"))
                {
                    Logger.Debug("Check failed.  Directory not found.");
                    return TestFileAccessResult.FileNotFound;
                }

                Logger.Debug("Check failed.  "
                    + (windowsUsername == null ? "Directory not found or unauthorized access."
                                               : "Directory not found."));

                return (windowsUsername == null ? TestFileAccessResult.SecurityError : TestFileAccessResult.FileNotFound);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Debug("Check failed.  Unauthorized access.");
                return TestFileAccessResult.UnauthorizedAccess;
            }
            catch (SecurityException)
            {
                Logger.Debug("Check failed.  Invalid credentials.");
                return TestFileAccessResult.SecurityError;
            }
            catch (PathTooLongException)
            {
                Logger.Debug("Check failed.  Path too long.");
                return TestFileAccessResult.PathTooLong;
            }
            catch (IOException ioException)
            {
                int result = Marshal.GetHRForException(ioException);
                int win32ErrorCode = result & 0xFFFF;
                Logger.DebugFormat("Check failed.  An I/O error occurred (Error {0}), which could be caused by network or " +
                               "security issues.  Lack of domain trust can cause this error.  Check will assume invalid " +
                               "credentials.", win32ErrorCode);

                if (win32ErrorCode == 0x20)
                    return TestFileAccessResult.FileInUse;

                return TestFileAccessResult.SecurityError;
            }
            catch (SQLsafeException e)
            {
                Logger.DebugFormat("Check failed.  {0}", e.Message);
                throw;
            }
            finally
            {
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
            }
        }

        /// <summary>
        /// Initial check on filename/directory... after this we can check
        /// the full filename generated.  This will make sure the directory
        /// is there.  If the directory is '\\\\', which happens for network
        /// shares... hope we're in Administrative mode and ignore it.
        ///</summary>
        /// <param name="filename"/>
        /// <param name="storageDevice"></param>
        /// <param name="accessCheck"></param>
        /// <exception cref="InvalidBackupArchiveDirectoryException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="PathTooLongException"/>
        /// <exception cref="IOException"/>
        /// <exception cref="FileNotFoundException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        public static void CheckBackupArchiveDirectory(string filename, StorageDevice storageDevice, bool accessCheck)
        {
            // don't bother looking on (virtual) tape device - filename is something like '//./tape0'
            if (storageDevice == StorageDevice.Tape)
                return;

            // A bare file name gives an empty directory and skips creation; a null filename does
            // too.
            string dir = System.IO.Path.GetDirectoryName(filename);

            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                try
                {
                    // Missing directories, including intermediate levels, are created as a side
                    // effect of the check.
                    Directory.CreateDirectory(dir);
                }
                catch (Exception e)
                {
                    // With accessCheck, access and I/O failures propagate unchanged so callers can
                    // map them. All other failures, and every failure when accessCheck is false,
                    // become InvalidBackupArchiveDirectoryException.
                    if (accessCheck)
                    {
                        // Re-throw security exceptions so the correct txt file
                        // description will print when we get them in the client
                        // we lose a lot of translation when having to go back to string form
                        // when doing the remote stuff.
                        if (e is UnauthorizedAccessException || e is SecurityException || e is IOException)
                            throw;
                    }

                    throw new InvalidBackupArchiveDirectoryException(
                        string.Format("Directory {0} does not exist and cannot be created. {1}",
                                      dir, e.Message));
                }
            }
        }
    }
}
