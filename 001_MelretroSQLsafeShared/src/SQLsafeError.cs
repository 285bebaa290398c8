namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Error numbers written at the start of a log entry, so an entry can be found by number.
    /// </summary>
    public enum SQLsafeError
    {
        WindowsImpersonationFailed = 1314,
    }
}
