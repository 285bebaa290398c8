namespace Melretro.SQLsafe.Shared.Service.Filter
{
    /// <summary>
    /// Values 0 to 6 follow the SQL Server database states; codes from 100 up are product-specific,
    /// and 255 marks an unknown state.
    /// </summary>
    [System.Serializable()]
    public enum MountedDatabaseStatusCode
    {
        Online = 0,
        Restoring = 1,
        Recovering = 2,
        RecoveryPending = 3,
        Suspect = 4,
        Emergency = 5,
        Offline = 6,
        ServerOffline = 100,
        CreatingContentMap = 200,
        Creating = 201,
        CreateFailed = 202,
        LicenseExpired = 203,
        Detached = 204,
        Unknown = 255,
        WrapMountStarted = 300,
        SqlRestoreStmtCreated = 301,
        Mounted = 302,
        Succeeded = 303,
        Unmounted = 304,
        Interrupted = 305,
        CancelledOrDbWasDeleted = 306,
        XBFailure = 307,
        FilterDriverInvalidDatabase = 308,
        FilterDriverLostBetweenOperations = 309,
        OfflineLicense = 310,
        LicenseVersionMismatch = 311,
        Other = 312,
        Created = 400,
        Available = 401,
        NoKey = 402,
        READY = 403,
        ATTACHING = 404,
        CREATE_INITIALIZING = 405,
        CREATE_MOUNTING_DATABASES = 406,
        CREATE_HAD_ERROR = 407,
        DELETING = 408,
        DROPPING = 409,
        DROPPED_BY_USER = 410,
        REMOUNT_ATTACHING = 411,
        REMOUNT_NOT_YET_ARRIVED = 412,
        REMOUNT_NOT_YET_ARRIVED_ERROR = 413,
        SERVICE_ERROR = 414
    }
}
