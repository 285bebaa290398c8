/*
 * Minimal status contract exposing the GUID of the operation it describes.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public interface IOperationStatus
    {
        Guid OperationGuid { get; }
    }
}
