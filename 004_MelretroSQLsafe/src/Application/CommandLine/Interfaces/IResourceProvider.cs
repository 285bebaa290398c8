using System;
using Melretro.SQLsafe.Application.CommandLine;

namespace Melretro.SQLsafe.Application.CommandLine.Interfaces
{
    /// <summary>
    /// User to obtain a token of virtual storage resource 
    /// </summary>
    public interface IResourceProvider
    {
        /// <summary>
        /// Gets token for virtual storage resource
        /// </summary>
        /// <param name="id">Unique ID</param>
        /// <param name="name">Fiendly name</param>
        /// <param name="clusterResourceType">Resource type</param>
        /// <returns>Resource</returns>
        IClusterResourceToken CreateResourceToken(String id, String name, ClusterResourceType clusterResourceType);

        /// <summary>
        /// Retrieves the SQL Server cluster token for a SQL Server.
        /// </summary>
        /// <param name="sqlServerGroup">the SQL Server group the Native AAG instance is a part of</param>
        /// <param name="sqlServerName">the SQL Server groups instance name</param>
        /// <returns>the token for the SQL Server cluster resource</returns>
        IClusterResourceToken Create(ClusterGroupToken sqlServerGroup, String sqlServerName);

    }
}
