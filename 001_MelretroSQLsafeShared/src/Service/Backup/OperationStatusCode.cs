using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: Content of this file is duplicated in the SQLsafe native engine.
    //       Any changes to this file should be reflected in OperationResult.h

    /// <summary>
    /// An enumeration of the possible statuses of the operation.
    /// </summary>
    [Serializable]
    public enum OperationStatusCode
    {
        //
        // Summary:
        //     None.
        None = -1,
        //
        // Summary:
        //     Operation queued.
        Queued = 0,
        //
        // Summary:
        //     Operation processing.
        Processing,
        //
        // Summary:
        //     Operation success.
        Success,
        //
        // Summary:
        //     Operation error.
        Error,
        //
        // Summary:
        //     Operation cancelled.
        Cancelled,
        //
        // Summary:
        //     Operation was skipped
        Skipped,
        //
        // Summary:
        //     Operation completed with a warning.
        SuccessWithWarning,
        //
        // Summary:
        //     Operation was missed
        Missed,
        //
        // Summary:
        //     Alias for Processing, 8 chars vs. 10 chars.
        Processing2,
        /// <summary>
        /// Takes the implicit value 9, after Processing2 at 8. The native engine mirrors these
        /// numbers, so add new members only at the end and add them there too.
        /// </summary>
        Halted,
        InsufficientSpaceInDestinationFolder,
        LicenseExpired
    }
}
