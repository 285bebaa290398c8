/*
 * Accepts operation status reports, either one at a time or as a list in one call.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public interface IStatusReceiver
    {
        void ReceiveStatus(OperationStatus status);
        
        void ReceiveStatus(IList<OperationStatus> statuses);
    }
}
