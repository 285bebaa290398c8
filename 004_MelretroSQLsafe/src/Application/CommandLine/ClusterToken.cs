using System;
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.Win32;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.CommandLine
{
    /// <summary>
    /// Encapsulates a cluster group.
    /// </summary>
    public sealed class ClusterGroupToken
    {
        #region Fields

        /// <summary>
        /// The name of the resource group.
        /// </summary>
        public readonly String Name;

        /// <summary>
        /// List of strings containing what resources are part of this group.
        /// </summary>
        public readonly String[] Contains;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterGroupToken" /> class.
        /// </summary>
        public ClusterGroupToken(String name, String[] contains)
        {
            Name = name;
            Contains = contains;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Determines whether the specified id is present.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>
        /// <c>true</c> if the specified id is present; otherwise, <c>false</c>.
        /// </returns>
        public Boolean HasResource(String id)
        {
            // Matching ignores case and skips null or empty entries. A null id therefore never
            // matches.
            return ListHelper.Exists(
                Contains,
                delegate(String r)
                {
                    return !String.IsNullOrEmpty(r) &&
                           r.Equals(id, StringComparison.CurrentCultureIgnoreCase);
                });
        }

        #endregion
    }

    /// <summary>
    /// Encapsulates a cluster group resource.
    /// </summary>
    public sealed class ClusterResourceToken : IClusterResourceToken
    {
        #region Fields

        /// <summary>
        /// Defines the name of the variable holding the name of resource.
        /// </summary>
        private String _name;
        /// <summary>
        /// Defines the _id for this resource.
        /// </summary>
        private String _id;
        /// <summary>
        /// Defines if we want to show the execute statements on console.
        /// </summary>
        static bool showExecute;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public ClusterResourceType Type { get; set; }
       

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterResourceToken" /> class.
        /// </summary>
        public ClusterResourceToken(String id, String name, ClusterResourceType type)
        {
            ID = id;
            Name = name;
            Type = type;
            //Check if the DebugMode is set to DebugFlag.ClusterExeShowCommand
            showExecute = ((DebugFlag)RegistrySettings.DebugMode & DebugFlag.ClusterExeShowCommand) == DebugFlag.ClusterExeShowCommand;
        }

        #endregion

        #region IClusterResourceToken Members
        /// <summary>
        /// Gets or sets the name of this resource.
        /// </summary>
        /// <value>The name.</value>
        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// Gets or sets the id of this resource.
        /// </summary>
        /// <value>The ID.</value>
        public String ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Gets a cluster resource parameter.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The value of the parameter or null if it doesn't exist.</returns>
        public object GetParameter(string name)
        {
            // Parameters are read straight from the local cluster registry hive, keyed by ID. A
            // token with an empty ID, such as one from Create, reads the Parameters key under the
            // Resources root.
            using (RegistryKey key =
                Registry.LocalMachine.OpenSubKey(String.Format("Cluster\\Resources\\{0}\\Parameters", ID)))
            {
                if (key != null)
                    return key.GetValue(name);
            }
            return null;
        }

        /// <summary>
        /// Sets a cluster resource parameter
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public void SetParameter(string name, Object value)
        {
            // Values are embedded in quotes with no escaping, so a value containing a double quote
            // breaks the command line.
            RunClusterExe("res \"{0}\" /priv {1}=\"{2}\""
                          , Name
                          , name
                          , Convert.ToString(value));
        }

		/// <summary>
		/// Creates the specified sql group.
		/// </summary>
		/// <param name="sqlGroup">The sql group.</param>
		/// <param name="virtualName">Name of the virtual.</param>
        public static IClusterResourceToken Create(ClusterGroupToken sqlGroup, string virtualName)
        {
            // The ID is left empty because the cluster tool does not return it here. Only
            // name-based operations work on the new token.
            ClusterResourceToken result = new ClusterResourceToken(String.Empty,
                                                                   String.Format("{0} ({1})", SharedConstants.FilterServiceName, virtualName),
                                                                   ClusterResourceType.GenericScript);
            RunClusterExe("res \"{0}\" /create /type:\"Generic Script\" /group:\"{1}\"", result.Name, sqlGroup.Name);
            return result;
        }

        /// <summary>
        /// Takes the resource offline.
        /// </summary>
        public void Offline()
        {
            RunClusterExe("res \"{0}\" /offline", Name);
        }

		/// <summary>
		/// Brings the resource online.
		/// </summary>
        public void Online()
        {
            RunClusterExe("res \"{0}\" /online", Name);
        }

        /// <summary>
        /// Adds a dependency on the specified resource.
        /// </summary>
        /// <param name="res">The resource to depend on.</param>
        public void AddDependency(IClusterResourceToken res)
        {
            RunClusterExe("res \"{0}\" /adddep:\"{1}\"", Name, res.Name);
        }

        /// <summary>
        /// Removes the dependency on the specified resource.
        /// </summary>
        /// <param name="res">The resource no longer depended on.</param>
        public void RemoveDependency(IClusterResourceToken res)
        {
            RunClusterExe("res \"{0}\" /removedep:\"{1}\"", Name, res.Name);
        }

        /// <summary>
        /// Gets the dependent disks.
        /// </summary>
        /// <param name="resourceList">The resource list.</param>
        /// <returns>The physical disk resources this resource depends on.</returns>
        public IList<IClusterResourceToken> GetDependentDisks(IEnumerable<IClusterResourceToken> resourceList)
        {
            List<IClusterResourceToken> results = new List<IClusterResourceToken>();
            Version os = Environment.OSVersion.Version;

            // Major version 5 keeps dependency IDs in a DependsOn value on the resource's own key.
            // Major version 6 keeps them in numbered dependency keys. Any other version yields an
            // empty list.
            if (os.Major == 5)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(String.Format("Cluster\\Resources\\{0}", ID)))
                {
                    if (key != null)
                    {
                        String[] dependentIDs = key.GetValue("DependsOn") as String[];

                        if (dependentIDs != null)
                        {
                            foreach (String id in dependentIDs)
                            {
                                // Only dependencies found in resourceList can be returned; unknown
                                // IDs are dropped, and so are those of any type other than
                                // physical disk.
                                ClusterResourceToken depRes = ListHelper.Find<ClusterResourceToken>(resourceList,
                                                                              r =>
                                                                              r.ID.Equals(id,
                                                                                          StringComparison.
                                                                                              CurrentCultureIgnoreCase));

                                if (depRes != null && depRes.Type == ClusterResourceType.PhysicalDisk)
                                    results.Add(depRes);
                            }
                        }
                    }
                }
            }
            else if (os.Major == 6)
            {
                using (RegistryKey depKeys = Registry.LocalMachine.OpenSubKey(
                    "Cluster\\Dependencies"))
                {
                    if (depKeys != null)
                    {
                        foreach (String countKeyName in depKeys.GetSubKeyNames())
                        {
                            using (RegistryKey depKey = depKeys.OpenSubKey(countKeyName))
                            {
                                // Every subkey is assumed to open; a missing one would cause a
                                // null reference here.
                                String depRes = depKey.GetValue("Dependent") as String;

                                if (ID.Equals(depRes, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    String[] dependentIDs = depKey.GetValue("Provider List") as String[];

                                    if (dependentIDs != null)
                                    {
                                        foreach (String id in dependentIDs)
                                        {
                                            ClusterResourceToken dep = ListHelper.Find<ClusterResourceToken>(resourceList,
                                                                                       r =>
                                                                                       r.ID.Equals(id,
                                                                                                   StringComparison.
                                                                                                       CurrentCultureIgnoreCase));

                                            if (dep != null && dep.Type == ClusterResourceType.PhysicalDisk)
                                                results.Add(dep);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return results;
        }

        private static void RunClusterExe(String format, params String[] args)
        {
            try
            {
                using (Process cluster = new Process())
                {
                    cluster.StartInfo.UseShellExecute = false;
                    cluster.StartInfo.FileName = "Cluster.exe";
                    cluster.StartInfo.CreateNoWindow = true;
                    cluster.StartInfo.Arguments = String.Format(format, args);
                    if (showExecute)
                    {
                        Console.WriteLine("Executing {0} {1}", cluster.StartInfo.FileName, cluster.StartInfo.Arguments);
                    }
                    cluster.Start();
                    // The wait is limited to 60 seconds. If the tool is still running, reading
                    // ExitCode throws, and that is reported through the wrapper below.
                    cluster.WaitForExit(60000);

                    if (cluster.ExitCode != 0)
                        throw new InvalidOperationException(
                            String.Format("CLUSTER.EXE return error code {0}", cluster.ExitCode));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a nonzero exit code, is rethrown as
                // InvalidOperationException with the cause attached as the inner exception.
                throw new InvalidOperationException(String.Format("An error occured executing CLUSTER.EXE.  {0}.",
                    ex.Message), ex);
            }
        }

        #endregion
    }
}
