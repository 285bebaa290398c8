/*
 * Defines the calls a management service offers: liveness and repository checks, version and
 * metrics, reading and writing its configuration, and trial runs of repository and SMTP settings.
 * The Try-style methods return a bool and pass details back through out parameters.
 */
using System;
using System.ComponentModel;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    public interface IManagementServiceManager
    {
        bool Ping();

        bool RepositoryAvailable();

        Version GetVersion();

        ManagementServiceSystemMetrics GetSystemMetrics();
        ManagementServiceConfig GetManagementServiceConfig();

        /// <summary>
        /// Marked obsolete with error set to true, so any call fails to compile, and it is hidden
        /// from editor completion; implementers must still supply it.
        /// </summary>
        [Obsolete("Use WriteManagementServiceConfig(ManagementServiceConfig, out string[]) instead.", true), EditorBrowsable(EditorBrowsableState.Never)]
        void SetManagementServiceConfig(ManagementServiceConfig serviceConfig);

        void SetManagementServiceConfig(ManagementServiceConfig serviceConfig, out string[] messages);
        bool TryRepositoryConnection(SqlServerDatabaseToken database, SqlServerAuthToken auth, out string[] messages);
        void TestRepositoryConnection(SqlServerConnectionToken connection, Version clientRepositoryVersion);

        bool TrySmtpNotificationSettings(SmtpNotificationSettings settings, out string error);
    }
}
