/*
 * Adapts the resource-provider contract to ClusterResourceToken, so callers get tokens whose
 * operations run Cluster.exe commands.
 */
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Application.CommandLine.Interfaces;

namespace Melretro.SQLsafe.Application.CommandLine.Workers
{
    public class ClusterExeResourcePropvider : IResourceProvider
    {
        #region IResourceProvider Members

        public IClusterResourceToken CreateResourceToken(string id, string name, ClusterResourceType clusterResourceType)
        {
            return new ClusterResourceToken(id, name, clusterResourceType);
        }

        /// <summary>
        /// Creates the resource in the given SQL Server group via Cluster.exe before returning, and
        /// the returned token's ID stays empty.
        /// </summary>
        public IClusterResourceToken Create(ClusterGroupToken sqlServerGroup, string sqlServerName)
        {
            return ClusterResourceToken.Create(sqlServerGroup, sqlServerName);
        }

        #endregion
    }
}
