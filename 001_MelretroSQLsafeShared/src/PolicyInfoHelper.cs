using System;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Provides common utility methods for working with policy info objects.
    /// </summary>
    public static class PolicyInfoHelper
    {

        /// <summary>
        /// Gets a string that is a valid filename for the specified policy info object.
        /// </summary>
        /// <param name="plicyName">The policy name to use.</param>
        public static string GetPolicyFileName(string plicyName, string sqlServerName, string serverName)
        {
            // Spaces become underscores. In the policy and SQL server names backslash maps to "_#",
            // and in the policy name slash to "#_", so the two separators stay distinguishable. For
            // example "Daily Full\A", "SQL1\INST", "SRV 2" gives "Daily_Full_#A_SQL1_#INST_SRV_2". A
            // null argument throws NullReferenceException.
            return string.Format("{0}_{1}_{2}", 
                plicyName.Replace(' ', '_').Replace("\\", "_#").Replace("/", "#_"), 
                sqlServerName.Replace(' ', '_').Replace("\\", "_#"), 
                serverName.Replace(' ', '_') );
        }

        /// <summary>
        /// Gets a string that is a valid filename for the specified policy info object.
        /// </summary>
        /// <param name="policyInfo"></param>
        public static string GetPolicyFileName(SqlSafeAgentPolicyInfo policyInfo)
        {
            return GetPolicyFileName(policyInfo.PolicyName, policyInfo.SqlServerName, policyInfo.ServerName);
        }

        /// <summary>
        /// Gets a string that is a valid filename for the specified policy info object.
        /// </summary>
        /// <param name="plicyName">The policy name to use.</param>
        public static string GetPolicyFileNameWithExtension(string plicyName, string sqlServerName, string serverName)
        {
            // Same name as GetPolicyFileName with ".xml" appended.
            return string.Format("{0}.{1}",
                PolicyInfoHelper.GetPolicyFileName(plicyName, sqlServerName, serverName),
                "xml");
        }
    }
}
