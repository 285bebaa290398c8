/*
 * Runs code under another Windows account's credentials: the constructor logs on and impersonates
 * at once, and Close or Dispose reverts it. The logon uses the new-credentials type, so the given
 * account is used for outbound network access while local access keeps the current identity.
 * Impersonation applies to the calling thread, so reverting should happen on that thread. One
 * instance holds at most one token.
 */
using System;
using System.Runtime.InteropServices;
using Melretro.SQLsafe.Shared;

namespace Core.Logon
{
    public class Impersonation : IDisposable
    {
        #region Private constants

        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        #endregion Private constants


        #region Native calls

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string lpszUserName,
                                            string lpszDomain,
                                            string lpszPassword,
                                            int dwLogonType,
                                            int dwLogonProvider,
                                            ref IntPtr phToken);

        [DllImport( "advapi32.dll", CharSet=CharSet.Auto, SetLastError = true )]
        private static extern int DuplicateToken( IntPtr hToken,
            int impersonationLevel,
            ref IntPtr hNewToken);

        
        [DllImport( "advapi32.dll", CharSet=CharSet.Auto, SetLastError = true )]
        private static extern bool RevertToSelf();
        
        [DllImport("advapi32.DLL", CharSet=CharSet.Auto, SetLastError = true)]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion Native calls


        #region Private data
        
        /// <summary>
        /// Logon token from LogonUser; non-zero means impersonation may be active and Revert has a
        /// handle to close.
        /// </summary>
        private IntPtr _token = IntPtr.Zero;

        #endregion Private data


        #region Constructors

        public Impersonation(string userName, string password)
        {
            Impersonate(userName, password);
        }

        #endregion Constructors


        #region Public methods

        public void Close()
        {
            (this as IDisposable).Dispose();
        }

        #endregion Public methods


        #region IDisposable Members

        volatile private bool disposed;

        /// <summary>
        /// The disposed flag makes repeated Close or Dispose calls revert only once.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                Revert();
            }
        }

        #endregion IDisposable Members


        #region Private helpers

        private void Impersonate(string userName, string password)
        {
            string domain = String.Empty;
            // An empty user name leaves the current identity in place and holds no token, so
            // Dispose then does nothing.
            if (string.IsNullOrEmpty(userName))
            {
                return;
            }
            if (userName.Contains(@"\"))
            {
                string[] parts = userName.Split('\\');
                if (parts.Length > 1)
                {
                    domain = parts[0];
                    userName = parts[1];
                }
            }
            // Drops any token this instance already holds before logging on again.
            Revert() ;
            if (0 != LogonUser(userName, domain, password,
                LOGON32_LOGON_NEW_CREDENTIALS,
                LOGON32_PROVIDER_WINNT50, ref _token))
            {
                // If impersonation fails, the token stays in _token, so a later Revert still
                // closes it.
                if (!ImpersonateLoggedOnUser(_token))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            else
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Returns the thread to its own identity and closes the token; it does nothing when no
        /// token is held.
        /// </summary>
        private void Revert()
        {
            if (IntPtr.Zero != _token)
            {
                RevertToSelf( );
                CloseHandle( _token );
                _token = IntPtr.Zero;
            }
        }

        #endregion Private helpers

    }
}
