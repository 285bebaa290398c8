using System;
using Melretro.SQLsafe.Shared.Service;
using System.Net.Sockets;
using Melretro.SQLsafe.Service.Filter.XBlade;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Constants shared by the virtual database code for file naming, the application name and
    /// command text.
    /// </summary>
    internal static class FilterServiceConstants
    {
        //Virtual Database File Extension
        internal const String VirtualDatabaseFileExtension = ".vdb";
        internal const String CompletedVirtualDatabaseFileExtension = ".completed";
        internal const String DefaultApplicationName = @"SQLvdb";

        //Default value for timeouts used in ADO.NET calls
        internal const int DefaultSqlCommandTimeout = 300; //300 seconds
        /// <summary>
        /// Zero is passed on purpose so deletes are not cut off by a client-side timeout.
        /// </summary>
        internal const int DefaultSqlCommandDeleteTimeout = 0; //0 seconds (non-zero value is a server timeout - null value is client timeout)

        //Command to create the virtual database once the virtual volume is attached to the instance
        internal const string CreateVirtualDatabase = @"CREATE DATABASE {0} ON PRIMARY (FILENAME = '{1}') FOR ATTACH";
    }
}
