/*
 * Holds a username and password pair with value equality, so two tokens built from the same
 * strings compare equal and hash alike; ToString shows only the username.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A Windows username and password.  Two tokens with the same username and password are equal,
    /// so a token can key a cache.
    /// </summary>
    [Serializable]
    public sealed class AuthToken : IEquatable<AuthToken>
    {
        private readonly string username;
        private readonly string password;

        public AuthToken(string username, string password)
        {
            // Rejecting null here lets Equals and GetHashCode use both fields without null checks.
            ArgumentHelper.AssertNotNull(username, "username");
            ArgumentHelper.AssertNotNull(password, "password");

            this.username = username;
            this.password = password;
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public bool Equals(AuthToken other)
        {
            // A null or non-token argument, passed in through Equals(object) as null, compares
            // unequal.
            return other != null && username == other.username && password == other.password;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AuthToken);
        }

        public override int GetHashCode()
        {
            // Equal tokens always give equal hashes, since both strings are equal.
            return username.GetHashCode() ^ password.GetHashCode();
        }

        public override string ToString()
        {
            return username;
        }
    }
}
