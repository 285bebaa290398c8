using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A collection of DatabaseTables. This class has no other logic associated with it and simply exists to provide
    /// a strongly typed collection.
    /// </summary>
    public class DatabaseTableCollection : List<DatabaseTable>
    {
    }

    /// <summary>
    /// Helper class contains meta data about tables in a SQL Server database. Read-only.
    /// </summary>
    public class DatabaseTable
    {
        /// <summary>
        /// Gets the schema name.
        /// </summary>
        public readonly string Schema;
        /// <summary>
        /// Gets the table name.
        /// </summary>
        public readonly string Table;
        /// <summary>
        /// Gets the object id of the table.
        /// </summary>
        public readonly int Object_Id;

        /// <summary>
        /// Constructor for an instance of this class.
        /// </summary>
        /// <param name="schema">The database schema name for the table.</param>
        /// <param name="table">The name of the table within the schema.</param>
        /// <param name="object_id">The object ID for this table within the database.</param>
        public DatabaseTable(string schema, string table, int object_id)
        {
            // The fields are readonly, so these assignments are the only place they are ever set.
            // Values are stored exactly as passed, with no null or empty check on the schema or
            // table name.
            this.Schema = schema;
            this.Table = table;
            // Nothing checks that the id matches the names, so callers must pass all three for the
            // same table.
            this.Object_Id = object_id;
        }
    }
}
