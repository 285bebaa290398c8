/*
 * Builds trees of SharedFileSystemEntry for local drives, local paths and network servers and
 * shares. Local browsing reads DirectoryInfo at most two levels deep. Each remote entry point
 * takes _serversLock, clears the server map and calls SharedFileSystemEntries. That method fills
 * the map by walking the network resource tree and then lists servers, a server's shares, or, for
 * a \\server\share path, hands off to the local listing code. Top-level server lists are also kept
 * in NetworkPathCache, which a timer empties and rebuilds every ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melretro.SQLsafe.Shared.FileSystem.NetworkAccess;

namespace Melretro.SQLsafe.Shared.FileSystem
{
    public static class SharedFileSystemWorker
    {
        /// <summary>
        /// Maps server remote names found by GetServers to their resource. Every public remote
        /// method clears it under _serversLock before use, so it holds only servers enumerated
        /// during the current call.
        /// </summary>
        private static readonly Dictionary<string, NetworkResource> _serversDictionary = new Dictionary<string, NetworkResource>();
        private static readonly object _serversLock = new object();
        /// <summary>
        /// Keyed by entry Path. It is only filled for requests with an empty root, so it never
        /// holds listings below the server level.
        /// </summary>
        private static ConcurrentDictionary<string, SharedFileSystemEntry> NetworkPathCache = new ConcurrentDictionary<string, SharedFileSystemEntry>();
        private static readonly TimeSpan CacheLifeTime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Created when the class is first used. It fires ten minutes later and then every ten
        /// minutes.
        /// </summary>
        private static readonly Timer CacheClearTimer = new Timer(Callback, null, CacheLifeTime, CacheLifeTime);

        /// <summary>
        /// Empties the cache and starts a rebuild on a worker task. The rebuild goes through
        /// GetRemoteFolderListCached, which takes _serversLock, so it waits for any remote call in
        /// progress.
        /// </summary>
        private static void Callback(object state)
        {
            if (NetworkPathCache.Any())
            {
                NetworkPathCache.Clear();
            }

            Task.Factory.StartNew(() => GetRemoteFolderListCached());
        }

        /// <summary>
        /// With no root, returns each ready drive with its first-level folders as children; a
        /// non-ready drive such as an empty disc drive is skipped. With a root, returns the root's
        /// folders, each holding its own subfolders. Errors at the top level rethrow, except access
        /// denied. Errors inside a subfolder are logged, and that folder gets no children.
        /// </summary>
        public static List<SharedFileSystemEntry> GetFolderList(string root = "")
        {
            if (string.IsNullOrEmpty(root))
            {
                return Environment.GetLogicalDrives()
                    .Where(d => new DriveInfo(d).IsReady)
                    .Select(a => new DriveInfo(a).RootDirectory)
                    .Select(a =>
                    {
                        var tmp = new SharedFileSystemEntry(a.FullName, a.Name);
                        tmp.Childs.AddRange(GetDirectorties(a));
                        return tmp;
                    }).ToList();
            }

            return GetDirectorties(new DirectoryInfo(root), true, true);
        }

        /// <summary>
        /// Same shape, but files are added after folders. Without a root, each drive lists its
        /// folders, each carrying its filtered files, followed by the drive root's files. With a
        /// root, each folder holds its files and then its subfolders (with their files), followed
        /// by the root's own files. Credentials are used only when a root is given.
        /// </summary>
        public static List<SharedFileSystemEntry> GetFolderListWithFiles(string root = "", IList<string> filter = null, string userName = null, string password = null)
        {
            if (string.IsNullOrEmpty(root))
            {
                return GetDrives.Select(a =>
                {
                    SharedFileSystemEntry tmp = new SharedFileSystemEntry(a.FullName, a.Name);
                    tmp.Childs.AddRange(GetDirectortiesWithFiles(a, filter, false, true));
                    return tmp;
                }).ToList();
            }

            return GetDirectortiesWithFiles(new DirectoryInfo(root), filter, true, true, userName, password);
        }

        /// <summary>
        /// Clears the server map and goes through the cache. Only an empty root can be answered
        /// from the cache; any other root is resolved fresh.
        /// </summary>
        public static List<SharedFileSystemEntry> GetRemoteFolderListCached(string root = null)
        {
            lock (_serversLock)
            {
                _serversDictionary.Clear();
                return GetNetworkFoldersCached(root);
            }
        }

        /// <summary>
        /// The filter only affects \\server\share paths. An empty root with a filled cache returns
        /// the cached server list whatever the filter is.
        /// </summary>
        public static List<SharedFileSystemEntry> GetRemoteFolderListCachedWithFiles(IList<string> filter, string root = null)
        {
            lock (_serversLock)
            {
                _serversDictionary.Clear();
                return GetNetworkFoldersCached(root, true, filter);
            }
        }

        /// <summary>
        /// Same as the cached form but always enumerates, and never reads or fills
        /// NetworkPathCache.
        /// </summary>
        public static List<SharedFileSystemEntry> GetRemoteFolderList(string root = null)
        {
            lock (_serversLock)
            {
                _serversDictionary.Clear();
                return SharedFileSystemEntries(root);
            }
        }

        /// <summary>
        /// userName and password only reach the \\server\share branch. There,
        /// GetDirectortiesWithFiles passes them to AuthenticationHelper.InitWNet before reading the
        /// folder.
        /// </summary>
        public static List<SharedFileSystemEntry> GetRemoteFolderListWithFiles(IList<string> filter, string root = null, string userName = null, string password = null)
        {
            lock (_serversLock)
            {
                _serversDictionary.Clear();
                return SharedFileSystemEntries(root, true, filter, userName, password);
            }
        }

        /// <summary>
        /// Returns well-known folders as single entries with no children. Environment.GetFolderPath
        /// gives an empty string for a folder not present on the machine, so an entry's Path can be
        /// empty.
        /// </summary>
        public static List<SharedFileSystemEntry> GetSpecialFolder()
        {
            var dirStack = new List<SharedFileSystemEntry>();
            var mySystem = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var mydesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var mypersonal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var userprofile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var mymusic = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            var mycommonmusic = Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic);
            var commonpictures = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            var mypictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures);
            var myvideos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos);

            dirStack.Add(new SharedFileSystemEntry(mySystem, "System"));
            dirStack.Add(new SharedFileSystemEntry(mydesktop, "DesktopDirectory"));
            dirStack.Add(new SharedFileSystemEntry(mypersonal, "MyDocuments"));
            dirStack.Add(new SharedFileSystemEntry(userprofile, "User"));
            dirStack.Add(new SharedFileSystemEntry(mymusic, "MyMusic"));
            dirStack.Add(new SharedFileSystemEntry(mycommonmusic, "CommonMusic"));
            dirStack.Add(new SharedFileSystemEntry(commonpictures, "CommonPictures"));
            dirStack.Add(new SharedFileSystemEntry(mypictures, "MyPictures"));
            dirStack.Add(new SharedFileSystemEntry(pictures, "CommonPictures"));
            dirStack.Add(new SharedFileSystemEntry(myvideos, "MyVideos"));
            dirStack.Add(new SharedFileSystemEntry(videos, "CommonVideos"));
            return dirStack;
        }

        /// <summary>
        /// Evaluated lazily, so each enumeration re-reads the drive list and readiness.
        /// </summary>
        private static IEnumerable<DirectoryInfo> GetDrives
        {
            get
            {
                return Environment.GetLogicalDrives()
                    .Where(d => new DriveInfo(d).IsReady)
                    .Select(a => new DriveInfo(a).RootDirectory);
            }
        }

        /// <summary>
        /// ToList runs the Select inside the try, so errors from the nested calls are caught here
        /// too. Access denied is logged and gives an empty list. Other errors rethrow only when
        /// throwErrorOnFault is set. With loadSub, subfolders are read with throwing off, so one
        /// unreadable folder does not fail the whole listing.
        /// </summary>
        private static List<SharedFileSystemEntry> GetDirectorties(DirectoryInfo di, bool loadSub = false, bool throwErrorOnFault = true)
        {
            try
            {
                var di2 = di.GetDirectories();
                return di2.Select(a =>
                {
                    var s = new SharedFileSystemEntry(a.FullName, a.Name);
                    if (loadSub)
                    {
                        s.Childs.AddRange(GetDirectorties(a, false, false));
                    }
                    return s;
                }).ToList();
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Debug(ex);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                if (throwErrorOnFault)
                {
                    throw;
                }
            }

            return new List<SharedFileSystemEntry>();
        }

        /// <summary>
        /// Folders come first, in the order GetDirectories returns them, then this folder's files
        /// filtered and sorted by name. A missing folder gives an empty list rather than an error.
        /// Access denied is logged and gives an empty list; any other error is logged and rethrown.
        /// </summary>
        private static List<SharedFileSystemEntry> GetDirectortiesWithFiles(
            DirectoryInfo di,
            IList<string> filter = null,
            bool loadSub = false,
            bool loadFiles = true,
            string userName = null,
            string password = null)
        {
            try
            {
                // Credentials are applied only when both are non-blank. This happens before the
                // Exists check, so the check runs after InitWNet.
                if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
                {
                    AuthenticationHelper.InitWNet(di.FullName, userName, password);
                }

                if (!di.Exists)
                {
                    return new List<SharedFileSystemEntry>();
                }

                var dirs = di.GetDirectories();
                var entries = dirs.Select(a =>
                    {
                        // Child folders are built with throwing off. A child that fails other than
                        // by access denial is still returned, with whatever children it already
                        // had.
                        return GetFileEntry(filter, loadSub, a, false);
                    }).ToList();

                if (loadFiles)
                {
                    // loadFiles is false for nested calls from GetFileEntry, so a folder's files
                    // are not added twice under it.
                    entries.AddRange(di.GetFiles().Where(f => FilterFiles(filter, f)).OrderBy(a => a.Name).Select(f => new SharedFileSystemEntry(f.FullName, f.Name, false)).ToList());
                }
                return entries;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Debug(ex);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                throw;
            }

            return new List<SharedFileSystemEntry>();
        }

        /// <summary>
        /// Builds a folder entry whose children are its filtered files sorted by name. With
        /// loadSub, its subfolders follow, each with its files but nothing deeper. The entry is
        /// returned even when reading fails and the error is not rethrown; in that case it keeps
        /// any children added before the error.
        /// </summary>
        private static SharedFileSystemEntry GetFileEntry(IList<string> filter, bool loadSub, DirectoryInfo a, bool throwErrorOnFault = true)
        {
            var child = new SharedFileSystemEntry(a.FullName, a.Name, true);
            try
            {
                child.Childs.AddRange(a.GetFiles().Where(f => FilterFiles(filter, f)).OrderBy(aa => aa.Name).Select(f => new SharedFileSystemEntry(f.FullName, f.Name, false)));
                if (loadSub)
                {
                    child.Childs.AddRange(GetDirectortiesWithFiles(a, filter, false, false));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Debug(ex);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                if (throwErrorOnFault)
                {
                    throw ex;
                }
            }
            return child;
        }

        /// <summary>
        /// Filter entries are compared with FileInfo.Extension, which includes the dot. For
        /// example, ".bak" matches "db.BAK" ignoring case, while "bak" matches nothing. A null or
        /// empty filter, or one holding only "*", passes every file. A "*" mixed with extensions
        /// acts as a wildcard for nothing.
        /// </summary>
        private static bool FilterFiles(IList<string> filter, FileInfo a)
        {
            if (filter == null || filter.Count == 0 || filter.All(f => f.Equals("*")))
            {
                return true;
            }
            return filter.Any(s => s.Equals(a.Extension, StringComparison.CurrentCultureIgnoreCase));
        }

        private static List<SharedFileSystemEntry> GetNetworkFoldersCached(string root = null, bool loadFiles = false, IList<string> filter = null)
        {
            // Only empty-root requests use the cache. A filled cache is returned as it is, with no
            // enumeration.
            if (string.IsNullOrEmpty(root) && NetworkPathCache.Any())
            {
                return NetworkPathCache.Select(a => a.Value).ToList();
            }
            var entries = SharedFileSystemEntries(root, loadFiles, filter);
            if (string.IsNullOrEmpty(root))
            {
                // The update function returns the existing value, so an entry already cached under
                // that Path is kept.
                entries.ForEach(a => { NetworkPathCache.AddOrUpdate(a.Path, a, (k, v) => v); });
            }
            return entries;
        }


        /// <summary>
        /// Resolves root in this order. Empty: enumerate the network from the connection context
        /// and return one entry per server. A key already in _serversDictionary: list that server.
        /// A \\server\share path: local-style listing. A \\server name: query that server directly.
        /// Anything else: enumerate the network and recurse only if the name then appears as a key;
        /// otherwise return an empty list.
        /// </summary>
        private static List<SharedFileSystemEntry> SharedFileSystemEntries(string root = null, bool loadFiles = false, IList<string> filter = null, string userName = null, string password = null)
        {
            var ent = new List<SharedFileSystemEntry>();
            try
            {
                // Example: "" lists servers; "\\FS01\Backups" matches IsRemoteFolder; "\\FS01"
                // matches only IsLikeServer; "FS01" reaches the final branch.
                if (string.IsNullOrEmpty(root))
                {
                    Logger.DebugFormat(" Root should be null, or empty ", root);
                    foreach (NetworkResource res in NetworkResourceEnumerator.EnumerateResources(null, ResourceScope.Context, ResourceType.Disk, ResourceUsage.All))
                    {
                        Logger.DebugFormat("Try to ger remote Server", res.lpLocalName, res.lpRemoteName);
                        GetServers(res);
                    }
                    // Each server becomes an entry whose path and name are both its remote name.
                    ent.AddRange(_serversDictionary.Keys.Select(servername => new SharedFileSystemEntry(servername, servername)));
                    Logger.DebugFormat("count of dirctory =", ent.Count);
                }
                else
                {
                    Logger.DebugFormat("if root is not null or empty begin, root =  ", root);
                    // The dictionary uses the default case-sensitive comparer. After upper-casing,
                    // root matches only keys that were stored in upper case.
                    root = root.ToUpper();
                    if (_serversDictionary.ContainsKey(root))
                    {
                        Logger.DebugFormat(" if serverDictionary contain root Begin");

                        ent.AddRange(GetDirectorysFromRemoteDevice(_serversDictionary[root]).Select(dir => new SharedFileSystemEntry(dir, dir)));
                        Logger.DebugFormat("if serverDictionary contain root END, count of directory  = ", ent.Count);
                    }
                    else
                    {
                        // This check must come before IsLikeServer, because every path matching
                        // the share pattern also matches the server pattern.
                        if (IsRemoteFolder(root))
                        {
                            Logger.DebugFormat("if IsRemoteFolder Begin, Run GetFolderList() root = ", root);
                            return loadFiles ? GetFolderListWithFiles(root, filter, userName, password) : GetFolderList(root);
                        }
                        if (IsLikeServer(root))
                        {
                            Logger.DebugFormat("if IsLikeServer Begin, try to get remote servers names, root = ", root);
                            var res = new NetworkResource() { lpRemoteName = root, DisplayType = ResourceDisplayType.Server };
                            ent.AddRange(GetDirectorysFromRemoteDevice(res).Select(dir => new SharedFileSystemEntry(dir, dir)));
                            Logger.DebugFormat(" if IsLikeServer contain root END, count of directory  = ", ent.Count);
                        }
                        else
                        {
                            Logger.DebugFormat("if user put only server name ,Begin, try to getRemoteFolderList(), root = ", root);
                            // Called only to refill _serversDictionary; its returned list is
                            // discarded.
                            SharedFileSystemEntries();
                            if (!_serversDictionary.ContainsKey(root))
                            {
                                return ent;
                            }
                            // root is now a known key, so the recursive call takes the first
                            // branch with default arguments. Files and credentials are not passed
                            // on.
                            return SharedFileSystemEntries(root);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                throw;
            }

            return ent;
        }

        private static bool IsRemoteFolder(string folder)
        {
            Logger.DebugFormat("IS FOLDER forlder = ", folder);
            // The pattern is unanchored. It matches any string containing two backslashes, some
            // text, a backslash and more text, for example \\FS01\Backups.
            string pattern = @"\\\\.+\\.+";
            var regex = new Regex(pattern);
            return regex.IsMatch(folder);
        }

        private static bool IsLikeServer(string folder)
        {
            string pattern = @"\\\\.+";
            var regex = new Regex(pattern);
            return regex.IsMatch(folder);
        }

        private static bool IsShared(NetworkResource res)
        {
            return res.DisplayType == ResourceDisplayType.Share || res.DisplayType == ResourceDisplayType.ShareAdmin;
        }

        /// <summary>
        /// For a share, lists its subfolder paths on disk; a failure is logged and gives an empty
        /// list. For any other resource, such as a server, returns the remote names of its child
        /// network resources, and enumeration errors are not caught here.
        /// </summary>
        private static List<string> GetDirectorysFromRemoteDevice(NetworkResource res)
        {
            var directories = new List<string>();
            if (IsShared(res))
            {
                try
                {
                    directories.AddRange(Directory.GetDirectories(res.lpRemoteName));
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex);
                }
            }
            else
            {
                directories.AddRange(NetworkResourceEnumerator.EnumerateResources(res, ResourceScope.GlobalNetwork, ResourceType.Any, ResourceUsage.All).Select(res2 => res2.lpRemoteName));
            }
            return directories;
        }

        /// <summary>
        /// Walks the network resource tree depth first. A server node is recorded and not descended
        /// into. Any other node is opened and walked in turn. Dictionary.Add throws when a name is
        /// already present; SharedFileSystemEntries logs and rethrows that exception.
        /// </summary>
        private static void GetServers(NetworkResource res)
        {
            Logger.DebugFormat("getServers begin; res.lpLocalName, res.lpProvider, res.Scope ", res.lpLocalName, res.lpProvider, res.Scope);
            foreach (NetworkResource res2 in NetworkResourceEnumerator.EnumerateResources(res, ResourceScope.GlobalNetwork, ResourceType.Any, ResourceUsage.All))
            {
                if (res2.DisplayType == ResourceDisplayType.Server)
                {
                    _serversDictionary.Add(res2.lpRemoteName, res2);
                }
                else
                {
                    GetServers(res2);
                }
            }
            Logger.DebugFormat(" getServers END; serverDictionary ==", _serversDictionary.Count);
        }

        /// <summary>
        /// For a folder, counts only its direct files that pass the filter, not files in
        /// subfolders. Any other path counts as one. File.GetAttributes throws for a missing path,
        /// including the default empty root.
        /// </summary>
        public static int GetFileCount(string root = "", IList<string> filter = null)
        {
            var attr = File.GetAttributes(root);
            if (attr.HasFlag(FileAttributes.Directory))
            {
                return new DirectoryInfo(root).GetFiles().Count(f => FilterFiles(filter, f));
            }
            return 1;
        }
    }
}
