/*
 * Defines license operations: license keys put, fetched and removed per server instance string. It
 * also reads, sets and validates the management service's own license info. A key, with or without
 * an instance name, can be turned into a license token.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Licensing;

namespace Melretro.SQLsafe.Shared.Service.Management.Licensing
{
    public interface ILicenseManager
    {
        string GetLicense(string serverInstance);

        void PutLicense(string serverInstance, string licenseKey);

        void RemoveLicense(string serverInstance);

        ManagementServiceLicenseInfo GetManagementServiceLicenseInfo();

        ManagementServiceLicenseInfo GetManagementServiceLicenseDataInfo();

        void SetManagementServiceLicenseInfo(ManagementServiceLicenseInfo info);

        void ValidateManagementServiceLicenseInfo(ManagementServiceLicenseInfo info);

        bool TryLicenseDiscoveredInstances(IEnumerable<string> instances);

        SqlSafeLicenseToken GetToken(string licenseKey);
        SqlSafeLicenseToken GetToken(string licenseKey, string instanceName);
    }
}
