/*
 * Contract for an SMO-based backup runner exposing settable progress and server-message handlers,
 * a CreateBackup call and disposal.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    public interface IBackupCreator : IDisposable
    {
        PercentCompleteEventHandler BackupPercentComplete { get; set; }
        void CreateBackup();
        ServerMessageEventHandler MessageEventHandler { get; set; }
    }
}
