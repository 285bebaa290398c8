/*
 * Holds one license record and builds its combined key string. An enterprise license prefixes the
 * key with a fixed product tag, any other license with the instance name. For example, instance
 * "SRV1" and key "K" give "SRV1,K".
 */
namespace Melretro.SQLsafe.Shared.Licensing
{
    public class LicenseItem
    {
        public int LicenseId { get; set; }

        public string  InstanceName { get; set; }

        public string LicenseKey { get; set; }

        public bool IsEnterprise { get; set; }

        public string LicenseKeyFull => IsEnterprise ? @"SQLsafe_Enterprise," + LicenseKey : InstanceName + @"," + LicenseKey;

        public LicenseItem()
        {
            InstanceName = string.Empty;
            LicenseKey = string.Empty;
        }
    }
}
