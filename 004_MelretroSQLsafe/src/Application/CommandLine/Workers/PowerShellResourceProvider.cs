using System;
using System.Collections.Generic;
using System.Diagnostics;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Application.CommandLine.Interfaces;

namespace Melretro.SQLsafe.Application.CommandLine.Workers
{
    /// <summary>
    /// Supplies cluster resource tokens whose operations run through the failover cluster
    /// PowerShell cmdlets, for systems where the cluster command tool is no longer installed.
    /// </summary>
    public class PowerShellResourceProvider : IResourceProvider
    {
        #region IResourceProvider Members

        public IClusterResourceToken CreateResourceToken(string id, string name, ClusterResourceType clusterResourceType)
        {
            return new PowerShellResourceToken(new ClusterResourceToken(id, name, clusterResourceType));
        }

        /// <summary>
        /// Creates a new resource in the cluster itself, not just a token object.
        /// </summary>
        public IClusterResourceToken Create(ClusterGroupToken sqlServerGroup, string sqlServerName)
        {
            var result = (PowerShellResourceToken)CreateResourceToken(String.Empty,
                String.Format("{0} ({1})", SharedConstants.FilterServiceName, sqlServerName), ClusterResourceType.GenericScript);
            PowerShellResourceToken.RunCmdlet("Add-ClusterResource -Name '{0}' -Group '{1}' -ResourceType 'Generic Script'", result.Name, sqlServerGroup.Name);
            return result;
        }

        #endregion

        /// <summary>
        /// A cluster resource whose changes are made by cmdlets; its parameters and dependencies
        /// are read from the cluster hive as the cluster tool's tokens read them.
        /// </summary>
        private sealed class PowerShellResourceToken : IClusterResourceToken
        {
            private readonly ClusterResourceToken token;

            internal PowerShellResourceToken(ClusterResourceToken token)
            {
                this.token = token;
            }

            public String Name { get { return token.Name; } set { token.Name = value; } }

            public String ID { get { return token.ID; } set { token.ID = value; } }

            public ClusterResourceType Type { get { return token.Type; } set { token.Type = value; } }

            public Object GetParameter(String name)
            {
                return token.GetParameter(name);
            }

            public void SetParameter(String name, Object value)
            {
                RunCmdlet("Get-ClusterResource -Name '{0}' | Set-ClusterParameter -Name '{1}' -Value '{2}'", Name, name, Convert.ToString(value));
            }

            public void Offline()
            {
                RunCmdlet("Stop-ClusterResource -Name '{0}'", Name);
            }

            public void Online()
            {
                RunCmdlet("Start-ClusterResource -Name '{0}'", Name);
            }

            public void AddDependency(IClusterResourceToken res)
            {
                RunCmdlet("Add-ClusterResourceDependency -Resource '{0}' -Provider '{1}'", Name, res.Name);
            }

            public void RemoveDependency(IClusterResourceToken res)
            {
                RunCmdlet("Remove-ClusterResourceDependency -Resource '{0}' -Provider '{1}'", Name, res.Name);
            }

            public IList<IClusterResourceToken> GetDependentDisks(IEnumerable<IClusterResourceToken> resourceList)
            {
                // The cluster tool's token matches dependencies against its own token type, so
                // the list is unwrapped first and the matches wrapped again.
                var unwrapped = new List<IClusterResourceToken>();
                foreach (IClusterResourceToken res in resourceList)
                {
                    var wrapped = res as PowerShellResourceToken;
                    unwrapped.Add(wrapped != null ? wrapped.token : res);
                }
                var results = new List<IClusterResourceToken>();
                foreach (IClusterResourceToken disk in token.GetDependentDisks(unwrapped))
                {
                    results.Add(new PowerShellResourceToken((ClusterResourceToken)disk));
                }
                return results;
            }

            /// <summary>
            /// Runs one cmdlet line with the failover cluster module loaded; a non-zero exit code
            /// is an error. Quotes in the values are doubled for PowerShell's single-quoted strings.
            /// </summary>
            internal static void RunCmdlet(String format, params String[] args)
            {
                try
                {
                    for (int i = 0; i < args.Length; i++)
                        args[i] = (args[i] ?? String.Empty).Replace("'", "''");

                    using (Process powerShell = new Process())
                    {
                        powerShell.StartInfo.UseShellExecute = false;
                        powerShell.StartInfo.FileName = "powershell.exe";
                        powerShell.StartInfo.CreateNoWindow = true;
                        powerShell.StartInfo.Arguments = String.Format("-NoProfile -NonInteractive -Command \"Import-Module FailoverClusters; " + format + "\"", args);
                        powerShell.Start();
                        powerShell.WaitForExit(60000);

                        if (powerShell.ExitCode != 0)
                            throw new InvalidOperationException(
                                String.Format("POWERSHELL.EXE return error code {0}", powerShell.ExitCode));
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(String.Format("An error occured executing POWERSHELL.EXE.  {0}.",
                        ex.Message), ex);
                }
            }
        }
    }
}
