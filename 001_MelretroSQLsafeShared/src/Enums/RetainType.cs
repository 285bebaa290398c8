namespace Melretro.SQLsafe.Shared.Enums
{
    // NOTE: Content of this file is duplicated in the extended stored procedures.
    //       Any changes to this file should be reflected in RetainType.h.


    /// <summary>
    /// An enumeration of the types of objects we can
    /// manage in the repository.
    /// </summary>
    public enum RetainType
    {
        /// <summary>
        /// Values start at 1, so an uninitialised RetainType field holds 0, which names no member.
        /// </summary>
        Full = 1,
        Differential = 2,
        TLog = 3,
        File = 4,
        Restore = 5,
    }
}
