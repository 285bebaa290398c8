/*
 * Holds license flags and counts by value; LicenseInfo.Init copies one instance into a static
 * field that LicenseInfo's static properties read.
 */
namespace Melretro.SQLSafe.Licensing
{
    /// <summary>
    /// Structure: LicenseInfo_s
    /// 
    /// Stores various license attributes/properties
    /// </summary>
    public struct LicenseInfo_s
    {
        public bool fIsExpired;
        public bool fIsUnlimited;
        public bool fIsPermanent;
        public bool fIsActivated;
        public bool fIsTrial;
        public bool fIsBeta;
        public int nLimit;
        public int nDaysToExpire;
    }
}
