using System;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Type of the resource supported by tokens
    /// </summary>
    public enum ClusterResourceType
    {
        /// <summary>
        /// Unknown resource
        /// </summary>
        Unknown,
        /// <summary>
        /// SQL Server resource
        /// </summary>
        SQLServer,
        /// <summary>
        /// Generic script resource
        /// </summary>
        GenericScript,
        /// <summary>
        /// Physical disk resource
        /// </summary>
        PhysicalDisk
    }
}
