/*
 * Serializable bag of SQL Server connection settings for a policy step; Windows authentication is
 * on unless a caller turns it off.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class PolicyConfigData
    {
        public string Host;

        public string InstanceName;

        public string Username;

        public string Password;

        public string Database;

        public string ConnectionString;

        public bool UseWindowsAuthentication = true;
    }
}
