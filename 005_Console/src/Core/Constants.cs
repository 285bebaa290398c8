/*
 * Shared values: the virtual database file extension, a default application name, and SQL command
 * timeouts.
 */
namespace Core
{
    public class Constants
    {
        public const string VirtualDatabaseFileExtension = ".vdb";

        public const string DefaultApplicationName = "SQLvdb";

        public const int DefaultSqlCommandTimeout = 300;
        public const int DefaultSqlCommandDeleteTimeout = 0;

        /// <summary>
        /// A private constructor, so no instance can be created.
        /// </summary>
        private Constants()
        {
        }
    }
}
