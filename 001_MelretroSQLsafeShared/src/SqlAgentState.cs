namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Values are not consecutive; they are kept as fixed numbers, so do not renumber.
    /// </summary>
    public enum ClusterState
    {
        NotInstalled = 0,
        NotConfigured = 1,
        NotRunning = 3,
        Running = 19
    };

    /// <summary>
    /// Numbers match the recovery model codes stored elsewhere, so they must not change.
    /// </summary>
    public enum RecoveryModel
    {
        Simple = 0,
        Full = 1,
        BulkLogged = 2
    }

    /// <summary>
    /// Fixed numeric values; they are compared and stored as integers.
    /// </summary>
    public enum SqlAgentState
    {
        Stopped     = 0, // The service is not running.
        Running     = 1, // The service is running.
        Stopping    = 2, // The service stopping.
        Starting    = 3, // The service are starting.
        Unknown     = 4, // The service is in an unknown state.
        Failed      = 5, // The startup routine encounters an error.
    };

    public enum SqlServerEditionType
    {
        Unknown,
        Desktop,
        Standard,
        Enterprise,
        Express,
        Azure
    }

    /// <summary>
    /// Values are major version numbers, e.g. 10 for 2008, so a parsed major version casts
    /// directly.
    /// </summary>
    public enum SqlServerVersionMajor
    {
        Unknown = 0,
        Sql7 = 7,
        Sql2000 = 8,
        Sql2005 = 9,
        Sql2008 = 10,
        Sql2012 = 11,
        Sql2014 = 12,
    }
}
