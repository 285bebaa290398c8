/*
 * Lists mounted-database states with fixed integer values. Values 0–6 run contiguously, then come
 * sparse groups at 100, 200–204, 255 and 304–309, with 307 unassigned. Casts and serialized values
 * depend on these numbers.
 */
namespace Melretro.SQLsafe.Shared.Service.Filter
{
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
        Unmounted = 304,
        Interrupted = 305,
        CancelledOrDbWasDeleted = 306,
        FilterDriverInvalidDatabase = 308,
        FilterDriverLostBetweenOperations = 309
    }
}
