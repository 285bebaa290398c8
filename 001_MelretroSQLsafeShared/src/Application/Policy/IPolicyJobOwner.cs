using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// An interface to identify the class as owning and using a job GUID.
    /// </summary>
    public interface IPolicyJobOwner
    {
        //
        // Summary:
        //     A GUID used to link multiple SqlAgent Jobs (backup + delete) together.  A policy
        //     is comprised of one or more jobs.
        Guid JobGuid { get; set; }
    }
}
