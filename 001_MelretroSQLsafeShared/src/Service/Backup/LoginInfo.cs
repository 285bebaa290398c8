using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// A server login saved with a backup set, so that it can be created again on the server the
    /// database is restored to (see <see cref="LoginMover"/>).
    /// </summary>
    [Serializable]
    public sealed class LoginInfo
    {
        private readonly string name;
        private string databaseUser;
        private string language;
        private byte[] hash;
        private byte[] sid;
        private byte options;

        /// <summary>
        /// Server roles of the login, as saved with the backup set: role names separated by commas.
        /// </summary>
        public string roleString;

        /// <summary>
        /// Creates the login record for the named login.
        /// </summary>
        /// <param name="name">Login name; a Windows login is written DOMAIN\name.</param>
        public LoginInfo(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Gets the login name.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets or sets the database user the login maps to.
        /// </summary>
        public string DatabaseUser
        {
            get { return databaseUser; }
            set { databaseUser = value; }
        }

        /// <summary>
        /// Gets or sets the default language of the login.
        /// </summary>
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Gets or sets the password hash of a SQL Server login; empty for a Windows login.
        /// </summary>
        public byte[] Hash
        {
            get { return hash; }
            set { hash = value; }
        }

        /// <summary>
        /// Gets or sets the security identifier of the login.
        /// </summary>
        public byte[] Sid
        {
            get { return sid; }
            set { sid = value; }
        }

        /// <summary>
        /// Gets or sets the login's option flags, as saved with the backup set.
        /// </summary>
        public byte Options
        {
            get { return options; }
            set { options = value; }
        }
    }
}
