namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// Defines an anonymous delegate for stored procedures.
    /// </summary>
    /// <param name="instanceName">
    /// The name of the current instance.
    /// </param>
    /// <param name="databaseName">
    /// The name of the database to query.
    /// </param>
    /// <returns>True if the database is expected to exist in all versions of SQL Server, false otherwise.</returns>
    public delegate bool SystemDatabasePredicate(string instanceName, string databaseName);
}
