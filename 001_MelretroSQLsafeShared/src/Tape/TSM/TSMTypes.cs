#region Namespaces


// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Global
// ReSharper disable MemberCanBeInternal
// ReSharper disable FieldCanBeMadeReadOnly.Local

#endregion
namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    #region TSM Enums

    /// <summary>
    /// Plain enums whose values come from declaration order, starting at 0, so inserting or
    /// reordering a member renumbers every member after it.
    /// </summary>
    public enum GetType
    {
        Backup,
        Archive
    }

    /// <summary>
    /// Ignore is 0, Yes 1 and No 2; ObjectAttributes marshals its compress fields of this type as
    /// 4-byte ints.
    /// </summary>
    public enum OverwriteType
    {
        Ignore,
        Yes,
        No
    }

    public enum QueryType
    {
        Archive,
        Backup,
        BackupActive,
        Filespace,
        ManagementClass,
        /// <summary>
        /// Reserved1–Reserved4 hold values 5–8 and Reserved5 holds 11, which keeps BackupGroups at
        /// 9 and ProxyNodePeer at 13.
        /// </summary>
        Reserved1,
        Reserved2,
        Reserved3,
        Reserved4,
        BackupGroups,
        OpenGroups,
        Reserved5,
        ProxyNodeAuth,
        ProxyNodePeer
    }

    public enum SendType
    {
        Backup,
        Archive,
        BackupMountWait,
        ArchiveMountWait
    }

    public enum TSMOption
    {
        ClientNode,
        ClientOwnerPassword,
        Filespace,
        HighLevel,
        LowLevel,
        ConfigFile,
        IncludeInactive,
        Id,
        ManagementClass,
        CopyGroup,
        EstimatedObjectSize,
        PasswordGenerate,
        TcpServerAddress,
        TcpPort,
        TSMOPT_USE_DEFAULT_ON_FAILURE
    }

    public enum TsmDeleteType
    {
        Archive,
        Backup,
        BackupId
    }

    #endregion
}
