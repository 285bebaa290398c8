namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An enumeration of the possible results when testing write access.
    /// </summary>
    public enum TestFileAccessResult
    {
        /// <summary>
        /// Success is 0, so an uninitialised result reads as Success.
        /// </summary>
        Success,
        FileNotFound,
        FileNotSpecified,
        UnauthorizedAccess,
        SecurityError,
        UncMacrosNotSupported,
        PathTooLong,
        FileInUse
    }
}
