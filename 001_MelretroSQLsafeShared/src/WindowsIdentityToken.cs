using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Represents a Windows identity a credentials associated with that identity.
    /// </summary>
    public sealed class WindowsIdentityToken
    {
        private readonly WindowsIdentity identity;
        private readonly SecureString password;

        /// <summary>
        /// Initializes a new <see cref="WindowsIdentityToken"/> instance.
        /// </summary>
        /// <param name="identity">The Windows identity associated with these credentials.</param>
        /// <param name="password">The password for the specified <paramref name="identity"/>.</param>
        public WindowsIdentityToken(WindowsIdentity identity, string password)
        {
            this.identity = identity;
            // A null or empty password leaves no SecureString, and GetAuthToken then returns null.
            if (!string.IsNullOrEmpty(password))
            {
                //Copy the password into a read-only SecureString; it is decrypted only
                //when an AuthToken is generated
                this.password = new SecureString();
                foreach (char c in password)
                {
                    this.password.AppendChar(c);
                }
                // The string is read-only so it cannot be changed after construction.
                this.password.MakeReadOnly();
            }
        }

        /// <summary>
        /// The Windows identity associated with these credentials.
        /// </summary>
        public WindowsIdentity Identity
        {
            get { return identity; }
        }

        /// <summary>
        /// Uses the Windows identity and password to generate an <see cref="AuthToken"/>,
        /// but decrypts the password before so that the returned token is usable.
        /// </summary>
        public AuthToken GetAuthToken()
        {
            if (password != null)
            {
                //decrypt the password
                IntPtr charString = Marshal.SecureStringToBSTR(password);
                try
                {
                    return new AuthToken(identity.Name, Marshal.PtrToStringBSTR(charString));
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(charString);
                }
            }

            return null;
        }
    }
}
