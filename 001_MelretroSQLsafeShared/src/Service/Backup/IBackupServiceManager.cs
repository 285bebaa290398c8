using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The interface to communicate with the backup service instance.
    /// </summary>
    public interface IBackupServiceManager
    {
        /// <summary>
        /// A simple ping commnad to determine connectivity.
        /// </summary>
        /// <returns>Always true. Will return false if it is unreachable.</returns>
        bool Ping();

        /// <summary>
        /// Gets the version of the service.
        /// </summary>
        /// <returns>The version.</returns>
        System.Version GetVersion();

        BackupServiceSystemMetrics GetSystemMetrics();

        /// <summary>
        /// Gets the remote configuration parameters of the backup service.
        /// </summary>
        BackupServiceConfig GetBackupServiceConfig();

        /// <summary>
        /// Sets the remote configuration parameters for the backup service.
        /// </summary>
        /// <param name="serviceConfig">The service configuration parameters.</param>
        /// <returns>true/false, success/failure</returns>
        bool SetBackupServiceConfig(BackupServiceConfig serviceConfig);

        /// <summary>
        /// Gets the data filtering configuration.
        /// </summary>
        FilterServiceConfig GetFilterServiceConfig();

        /// <summary>
        /// Sets the data filtering configuration.
        /// </summary>
        bool SetFilterServiceConfig(FilterServiceConfig serviceConfig);

        /// <summary>
        /// true turns the filter subsystem on and false turns it off. messages is out, so it is
        /// assigned on every normal return, success or not.
        /// </summary>
        void EnableDisableFilterSubsystem(bool enable, out IList<string> messages);

        /// <summary>
        /// Takes the complete server instance name and returns the license data as a string.
        /// </summary>
        string GetLicenseData(string completeServerInstanceName);

        /// <summary>
        /// Adds a custom policy to the agent.
        /// </summary>
        /// <param name="policyModel">The policy to add.</param>
        /// <param name="policyDataFileLocation">The location of the policy definition json file.</param>
        /// <param name="messages">Reason for failure.</param>
        bool AddCustomPolicy(SqlSafeAgentPolicyInfo policyModel, string policyDataFileLocation, out IList<string> messages);

        /// <summary>
        /// Deletes a custom policy from the agent.
        /// </summary>
        /// <param name="policyModel">The policy to be deleted.</param>
        /// <param name="policyDataFileLocation">The location of the policy definition json file.</param>
        /// <param name="messages">Reason for failure.</param>
        bool DeleteCustomPolicy(SqlSafeAgentPolicyInfo policyModel, string policyDataFileLocation, out IList<string> messages);

        /// <summary>
        /// Unlike AddCustomPolicy and DeleteCustomPolicy, takes no policyDataFileLocation; failure
        /// reasons come back through messages.
        /// </summary>
        bool ExecuteInstantCustomPolicy(SqlSafeAgentPolicyInfo policyModel, out IList<string> messages);

        /// <summary>
        /// Reads a policy definition json file into a model.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="messages">Reason for Failure</param>
        /// <returns>A single model containing all the information needed to create a policy.</returns>
        SqlSafeAgentPolicyInfo ReadCustomPolicy(string fileName, out IList<string> messages);

        /// <summary>
        /// The directory and file helpers follow the same bool-plus-out-messages pattern as the
        /// custom policy methods.
        /// </summary>
        bool CheckDirectoryExists(string filePath, out IList<string> messages);

        bool CreateDirectory(string filePath, out IList<string> messages);

        /// <summary>
        /// Takes a list of file names, so several files go in one call.
        /// </summary>
        bool DeleteFilefromAgent(List<string> fileNames, out IList<string> messages);
    }
}
