using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    // NOTE: Content of this file is duplicated in the SQLsafe native engine.
    //       Any changes to this file should be reflected in OperationResult.h

    /// <summary>
    /// An enumeration of the possible statuses of the operation.
    /// </summary>
    [Serializable]
    public enum OperationStatusLevel
    {
        //
        // Summary:
        //     Operation result log levels.
        Unknown,
        //
        // Summary:
        //     Success.
        Success,
        //
        // Summary:
        //     Informational.
        Info,
        //
        // Summary:
        //     Warning.
        Warning,
        //
        // Summary:
        //     Error.
        Error
    }
}
