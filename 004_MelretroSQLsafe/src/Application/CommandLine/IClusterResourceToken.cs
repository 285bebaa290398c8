using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Represents a virtual storage resource for SQLsafe Filter
    /// </summary>
    public interface IClusterResourceToken
    {
        /// <summary>
        /// Friendly name for resource (e.g. SQLServer1-F:.)
        /// </summary>
        String Name { get; set; }
        /// <summary>
        /// Unique Id (e.g. {12345678-90AB-...})
        /// </summary>
        String ID { get; set; }
        /// <summary>
        /// Value for particular property
        /// </summary>
        /// <param name="name">Property name</param>
        /// <returns>Value for property that depends on the type of token</returns>
        Object GetParameter(String name);
        /// <summary>
        /// Sets a property value
        /// </summary>
        /// <param name="name">Property name</param>
        /// <param name="value">Property value</param>
        void SetParameter(String name, Object value);
        /// <summary>
        /// Taks the resource offline
        /// </summary>
        void Offline();
        /// <summary>
        /// Bring the resource online
        /// </summary>
        void Online();
        /// <summary>
        /// Adds a dependency on another resource
        /// </summary>
        /// <param name="res">Resource to depend on</param>
        void AddDependency(IClusterResourceToken res);
        /// <summary>
        /// Removes a dependency on another resource
        /// </summary>
        /// <param name="res">Resource to depend on</param>
        void RemoveDependency(IClusterResourceToken res);
        /// <summary>
        /// Gets a list of dependencies for this storage resource
        /// </summary>
        /// <param name="resourceList">All resources</param>
        /// <returns>A list of dependent resources</returns>
        IList<IClusterResourceToken> GetDependentDisks(IEnumerable<IClusterResourceToken> resourceList);
        /// <summary>
        /// Type of resource for which this is a token
        /// </summary>
        ClusterResourceType Type { get; set; }
    }
}
