using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Helper class for performing authentication.
    /// </summary>
    public static class AuthenticationHelper
    {
        /// <summary>
        /// The cache maps a username plus encrypted password to a logged-on identity and keeps it
        /// for the life of the process. All access goes through the Sync lock.
        /// </summary>
        private static Sync<System.Collections.Generic.Dictionary<AuthToken, WindowsIdentity>> identityCache2 =
            new Sync<System.Collections.Generic.Dictionary<AuthToken, WindowsIdentity>>(
                new System.Collections.Generic.Dictionary<AuthToken, WindowsIdentity>());

        /// <summary>
        /// Removes the specified user credentials from the authentication cache if and only if a cached identity
        /// exists that is identical (eg. same username and same password).
        /// </summary>
        /// <param name="fullUsername">The fully-qualified username to use.</param>
        /// <param name="password">The password to use.</param>
        public static void RemoveFromCache(string fullUsername, string password)
        {
            if (fullUsername != null)
            {
                // The key must be built exactly as in GetCurrentIdentity, or the entry to remove
                // will never match. A null password becomes an empty-string component.
                AuthToken authToken = new AuthToken(fullUsername, EncryptionHelper.QuickEncryptInternal(password, false) ?? string.Empty);
                using (identityCache2.Lock())
                {
                    if (identityCache2.Value.ContainsKey(authToken))
                        identityCache2.Value.Remove(authToken);
                }
            }
        }

        /// <summary>
        /// Gets or creates the impersonation identity using the specified username and password.  If the current
        /// security context already has an identity with that username, the context is returned.
        /// </summary>
        /// <param name="fullUsername">The fully-qualified username form of the account name (i.e. [DOMAIN\]Username).</param>
        /// <param name="password">The user's password.</param>
        /// <returns>The current user's identity.</returns>
        public static WindowsIdentity GetCurrentIdentity(string fullUsername, string password)
        {
            return GetCurrentIdentity(fullUsername, password, true);
        }

        /// <summary>
        /// Gets or creates the impersonation identity using the specified username and password.  If the current
        /// security context already has an identity with that username, the context is returned.
        /// </summary>
        /// <param name="fullUsername">The fully-qualified username form of the account name (i.e. [DOMAIN\]Username).</param>
        /// <param name="password">The user's password.</param>
        /// <param name="network">True if impersonation should happen on the network - false will force impersonation to a local account only.</param>
        /// <returns>The current user's identity.</returns>
        public static WindowsIdentity GetCurrentIdentity(string fullUsername, string password, bool network)
        {
            // A null username skips the cache and logon, and falls through to the ambient identity
            // below.
            if (fullUsername != null)
            {
                AuthToken authToken =
                    new AuthToken(fullUsername,
                                  EncryptionHelper.QuickEncryptInternal(password, false) ?? string.Empty);
                // The lock is held across LogonUser, so concurrent callers with the same
                // credentials produce only one cached identity.
                using (identityCache2.Lock())
                {
                    if (identityCache2.Value.ContainsKey(authToken))
                        return identityCache2.Value[authToken];

                    IntPtr userToken = IntPtr.Zero;
                    IntPtr duplicateToken = IntPtr.Zero;
                    try
                    {
                        string domain = ParseDomainFromFullUsername(fullUsername);
                        string username = ParseUsernameFromFullUsername(fullUsername);

                        Logger.Debug(String.Format("Authenticating username {0}\\{1}", domain, username));

                        // With network true, NewCredentials keeps the local identity and uses the
                        // supplied credentials only for outbound connections. With false, a
                        // Network logon is performed.
                        if (!NativeMethods.LogonUser(username, domain, password,
                                                     network
                                                         ? (int) NativeMethods.LogonType.NewCredentials
                                                         : (int) NativeMethods.LogonType.Network,
                                                     (int) NativeMethods.LogonProvider.WinNT50,
                                                     ref userToken))
                        {
                            // The error must be read immediately after the failed call, before
                            // another Win32 call overwrites it.
                            int err = Marshal.GetLastWin32Error();

                            // Error 1314: A required privilege is not held by the client - add the user account into 
                            //             the Local Security Policy Console and add the appropriate privileges
                            if (err == 1314)
                            {
                                string errstring = String.Format(
                                    "Could not impersonate user {0}; confirm that the service user account has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).",
                                    fullUsername) + " Error message: {0}";
                                Logger.Debug((int) SQLsafeError.WindowsImpersonationFailed + " " +
                                             string.Format(errstring, NativeMethods.GetErrorMessage(err)));
                                throw new
                                    SQLsafeException(string.Format(errstring, NativeMethods.GetErrorMessage(err)));
                            }

                            // could not logon the user - maybe they are mistyping their domain\user or passsword
                            string logonErrText = string.Format("Could not logon user, error message: {0}",
                                                                NativeMethods.GetErrorMessage(err));
                            Logger.Debug((int) SQLsafeError.WindowsImpersonationFailed + " " + logonErrText);
                            throw new SecurityException(logonErrText);
                        }

                        // The logon token is duplicated at impersonation level so the resulting
                        // identity can be used with Impersonate.
                        if (
                            !NativeMethods.DuplicateToken(userToken, (int) NativeMethods.SecurityImpersonationLevel.Impersonation,
                                                          ref duplicateToken))
                        {
                            int err = Marshal.GetLastWin32Error();

                            throw new SecurityException(string.Format("Could not logon user (with impersonation token), error message: {0}",
                                                                        NativeMethods.GetErrorMessage(err)));
                        }

                        // The WindowsIdentity constructor takes its own copy of the token, which
                        // is why both raw handles can be closed in the finally block.
                        WindowsIdentity identity = new NamedWindowsIdentity(duplicateToken, fullUsername);
                        identityCache2.Value.Add(authToken, identity);
                        return identity;
                    }
                    finally
                    {
                        // This also runs when logon failed and a handle is still IntPtr.Zero.
                        NativeMethods.CloseHandle(userToken);
                        NativeMethods.CloseHandle(duplicateToken);
                    }
                }
            }

            // Prefers the thread principal's Windows identity and falls back to the process
            // identity (GetCurrent() rather than GetCurrent(false), which Mono lacks). Neither is
            // cached.
            WindowsIdentity windid = Thread.CurrentPrincipal.Identity as WindowsIdentity;
            if (windid == null)
                windid = WindowsIdentity.GetCurrent();
            return windid;
        }

        /// <summary>
        /// Initiates the Windows Network Connections to the given path
        /// </summary>
        /// <param name="path">Path that will be accessed</param>
        /// <param name="username">Username to use when accessing</param>
        /// <param name="password">Password to use when accessing</param>
        public static bool InitWNet(string path, string username, string password)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path cannot be empty.", "path");

            // Non-UNC paths need no network connection and return true. A UNC path without both a
            // server and share part returns false.
            if (path.StartsWith(@"\\"))
            {
                string[] parts = path.TrimStart('\\').Split('\\');

                if (parts.Length >= 2)
                {
                    // netbios share first (\\servername\sharename)
                    string share = string.Format(@"\\{0}\{1}", parts[0], parts[1]);

                    try
                    {
                        // blindly disconnect our current credentials from this share first
                        NativeMethods.WNetCancelConnection2(share, 0, true);
                        Directory.EnumerateFiles(share);
                        Directory.GetCreationTime(share);
                        return true;
                    }
                    catch
                    {
                        Logger.DebugFormat("Initializing Windows Networking for share: \"{0}\"", share);

                        // set the share info
                        NativeMethods.NETRESOURCE ressourceStruct =
                            new NativeMethods.NETRESOURCE();
                        ressourceStruct.dwScope = (uint) NativeMethods.ResourceScope.GlobalNetwork;
                        ressourceStruct.dwUsage = (uint) NativeMethods.ResourceUsage.Connectable;
                        ressourceStruct.dwType = (uint) NativeMethods.ResourceType.Disk;
                        ressourceStruct.LocalName = null;
                        ressourceStruct.RemoteName = share;
                        ressourceStruct.Provider = null;

                        int errorcode = NativeMethods.WNetAddConnection2(
                            ref ressourceStruct,
                            password,
                            username,
                            0);
                        // Only the WNet result is reported; access is not probed again after
                        // connecting.
                        return errorcode == (int) NativeMethods.ERROR.SUCCESS;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Creates a <see cref="WindowsImpersonationContext"/> of the current process account, and switches its identity
        /// to that of a remote network account (may be a local account).  Useful for accessing protected files like
        /// XML policies.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateRemoteUser()
        {
            return ImpersonateRemoteUser(true);
        }

        /// <summary>
        /// Creates a <see cref="WindowsImpersonationContext"/> of the current process account, and switches its identity
        /// to that of a remote network account (may be a local account).  Useful for accessing protected files like
        /// XML policies.
        /// </summary>
        /// <param name="network">Determines whether impersonation happens on the network - set to false for local account</param>
        public static WindowsImpersonationContext ImpersonateRemoteUser(bool network)
        {
            return ImpersonateRemoteUser(null, null, network);
        }

        /// <summary>
        /// Creates a <see cref="WindowsImpersonationContext"/> of the current process account, and switches its identity
        /// to that of a remote network account (may be a local account).  Useful for accessing protected files like
        /// XML policies.
        /// </summary>
        /// <param name="windowsUsername">Username used for authentication on the remote server</param>
        /// <param name="windowsPassword">Password for the user on the remote server</param>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string windowsUsername, string windowsPassword)
        {
            return ImpersonateRemoteUser(windowsUsername, windowsPassword, true);
        }

        /// <summary>
        /// Creates a <see cref="WindowsImpersonationContext"/> of the current process account, and switches its identity
        /// to that of a remote network account (may be a local account).  Useful for accessing protected files like
        /// XML policies.
        /// </summary>
        /// <param name="windowsUsername">Username used for authentication on the remote server</param>
        /// <param name="windowsPassword">Password for the user on the remote server</param>
        /// <param name="network">Determines whether impersonation happens on the network - set to false for local account</param>
        public static WindowsImpersonationContext ImpersonateRemoteUser(string windowsUsername, string windowsPassword, bool network)
        {
            // if the credentials passed in are blank, impersonate current user without refreshing identity
            bool accessTestedExisingCredentials = windowsUsername == null;
            //retry Impersonation once if we have a  defined username - if not already tried
            do
            {
                //go ahead and refresh identity to get freshly validated credentials
                WindowsIdentity identity = GetCurrentIdentity(windowsUsername, windowsPassword, network);
                //if blank
                if (identity == null)
                    break;
                try
                {
                    string previousIdentityName = WindowsIdentity.GetCurrent().Name;
                    WindowsImpersonationContext context = identity.Impersonate();
                    Logger.DebugFormat("Impersonated \"{0}\".  Prior user was \"{1}\".", identity.Name, previousIdentityName);
                    return context;
                }
                catch (Exception e)
                {
                    //attempt to refresh identity from cache (just credentials, bad domain for example) and try once more 
                    //if we have a username, user name, and password
                    if (!accessTestedExisingCredentials)
                    {
                        // Evicting the entry forces GetCurrentIdentity to call LogonUser again on
                        // the next pass.
                        RemoveFromCache(windowsUsername, windowsPassword);
                        accessTestedExisingCredentials = true;
                        continue;
                    }
                    // no luck on a refresh, Fail!!
                    throw new SQLsafeException(string.Format("Could not impersonate user {0}; confirm that the service user account has the 'Impersonate a client after authentication' privilege and the 'Act as part of the operating system' privilege (if on Windows 2000 or earlier).", identity.Name), e);
                }
            } while (true);

            throw new SecurityException("A valid Windows username and password must be provided.");
        }

        /// <summary>
        /// Undoes the specified <see cref="WindowsImpersonationContext"/>, if it is non-null.
        /// </summary>
        /// <param name="impersonationContext">The <see cref="WindowsImpersonationContext"/> to undo.</param>
        public static void UndoImpersonation(ref WindowsImpersonationContext impersonationContext)
        {
            if (impersonationContext != null)
            {
                // The name is captured before Undo, because afterwards the thread reports the
                // restored identity.
                string previousIdentityName = Thread.CurrentPrincipal.Identity.Name;
                impersonationContext.Undo();
                Logger.DebugFormat("Unimpersonated \"{0}\".  Current user is \"{1}\".", previousIdentityName,
                    WindowsIdentity.GetCurrent().Name);
                impersonationContext.Dispose();
                // Nulling the caller's reference makes repeated calls no-ops instead of undoing
                // twice.
                impersonationContext = null;
            }
        }

        /// <summary>
        /// Parses the domain from the fully-qualified version of a username (i.e. [DOMAIN\]Username).
        /// </summary>
        /// <param name="fullUsername">The fully-qualified username to use.</param>
        private static string ParseDomainFromFullUsername(string fullUsername)
        {
            int index = fullUsername.IndexOf(@"\");
            if (index > 0)
                return fullUsername.Substring(0, index);
            return ".";
        }

        /// <summary>
        /// Parses the username from the fully-qualified version of a username (i.e. [DOMAIN\]Username).
        /// </summary>
        /// <param name="fullUsername">The fully-qualified username to use.</param>
        private static string ParseUsernameFromFullUsername(string fullUsername)
        {
            int index = fullUsername.IndexOf(@"\") + 1;
            if (index > 0)
                return fullUsername.Substring(index, fullUsername.Length - index);
            else
                return fullUsername;
        }

        /// <summary>
        /// Represents a <see cref="WindowsIdentity"/> that can have its name overridden with a supplied name.
        /// </summary>
        sealed class NamedWindowsIdentity : WindowsIdentity
        {
            private string name;

            /// <summary>
            /// Initializes a new <see cref="NamedWindowsIdentity"/> instance.
            /// </summary>
            /// <param name="userToken">The userToken to use.</param>
            /// <param name="knownName">The exact specified username to use.</param>
            public NamedWindowsIdentity(IntPtr userToken, string knownName)
                : base(userToken)
            {
                // Names are upper-cased so Name reads the same regardless of the caller's casing.
                // A null or empty name falls back to the base identity's name.
                this.name = !string.IsNullOrEmpty(knownName) ? knownName.ToUpper() : null;
            }

            /// <summary>
            /// Gets the original windows username (unless an override was supplied in the constructor, in which case
            /// that name is used).
            /// </summary>
            public override string Name
            {
                get { return name ?? base.Name; }
            }
        }
    }
}
