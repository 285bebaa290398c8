using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Native_Backup
{
    /// <summary>
    /// Disposable. The handler properties are plain delegates, so assigning one replaces the
    /// previous handler.
    /// </summary>
    public interface IRestoreCreator : IDisposable
    {
        /// <summary>
        /// event called when on a change in the percent restored of the restore operation being executed.
        /// </summary>
        PercentCompleteEventHandler RestoreCreatedPercentComplete { get; set; }
        /// <summary>
        /// SMO server messages, separate from the SqlClient info messages in
        /// SQLMessageEventHandler.
        /// </summary>
        ServerMessageEventHandler MessageEventHandler { get; set; }

        /// <summary>
        /// event called when SQL Server is giving information about the restore through a message.
        /// </summary>
        SqlInfoMessageEventHandler SQLMessageEventHandler { get; set; }

        /// <summary>
        /// Restores a database through a sql restore. Requires database properties to be set and SMO connections to be configured prior to calling this method. Returns if restore was successful or not.
        /// </summary>
        IList<string> RestoreDatabase();
    }
}
