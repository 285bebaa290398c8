
/*
 * Holds, read-only after construction, the server instance, database name, security model and SQL
 * login details for reaching one database.
 */
namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public class DatabaseConnectionInfo
    {
        private readonly string _serverInstanceName;
        private readonly string _databaseName;
        private readonly SecurityModel _securityModel;
        private readonly string _sqlUsername;
        private readonly string _sqlPassword;

        /// <summary>
        /// Returns the instance name exactly as passed to the constructor, and nothing here joins a
        /// server name to an instance name.
        /// </summary>
        public string CompleteServerInstanceName
        {
            get { return _serverInstanceName; }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
        }

        public SecurityModel SecurityModel
        {
            get { return _securityModel; }
        }

        public string SqlUsername
        {
            get { return _sqlUsername; }
        }

        public string SqlPassword
        {
            get { return _sqlPassword; }
        }

        /// <summary>
        /// Stores every argument unchanged and without checks, so null or empty values reach the
        /// getters; the username and password are kept whatever security model is given.
        /// </summary>
        public DatabaseConnectionInfo(string completeServerInstanceName, string databaseName, SecurityModel securityModel, string sqlUsername, string sqlPassword)
        {
            _serverInstanceName = completeServerInstanceName;
            _databaseName = databaseName;
            _securityModel = securityModel;
            _sqlUsername = sqlUsername;
            _sqlPassword = sqlPassword;
        }
    }
}
