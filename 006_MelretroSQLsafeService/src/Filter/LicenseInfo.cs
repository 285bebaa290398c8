/*
 * Holds the last loaded license state as one static struct that LicenseHelper.LoadKeys replaces
 * through Init, with read-only static getters over its fields. Before the first Init every getter
 * returns false or zero, so IsExpired reads false until keys have been loaded.
 */
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Service.Filter
{
    /// <summary>
    /// Plain value copy of CombinedLicenseInfo's fields, filled by LoadKeys and passed by value to
    /// Init.
    /// </summary>
    struct LicenseInfo_s
    {
        internal bool fIsExpired;
        internal bool fIsUnlimited;
        internal bool fIsPermanent;
        internal bool fIsActivated;
        internal bool fIsTrial;
        internal bool fIsBeta;
        internal int nLimit;
        internal int nDaysToExpire; // If trial, number of days left, 0 if unknown (will still expire).
    }

    class LicenseInfo
    {
        private static LicenseInfo_s m_stLicenseInfo;

        private LicenseInfo()
        {
        }

        public static bool IsExpired
        { get { return m_stLicenseInfo.fIsExpired; }}

        public static bool IsUnlimited
        { get { return m_stLicenseInfo.fIsUnlimited; }}

        public static bool IsPermanent
        { get { return m_stLicenseInfo.fIsPermanent; }}

        public static bool IsActivated
        { get { return m_stLicenseInfo.fIsActivated; }}

        public static bool IsTrial
        { get { return m_stLicenseInfo.fIsTrial; }}

        public static bool IsBeta
        { get { return m_stLicenseInfo.fIsBeta; }}

        public static int GetLimit
        { get { return m_stLicenseInfo.nLimit; }}

        public static int GetDaysToExpire
        { get { return m_stLicenseInfo.nDaysToExpire; }}

        /// <summary>
        /// Replaces the whole snapshot with one assignment; the caller's struct is copied, so later
        /// changes to it do not show through.
        /// </summary>
        internal static void Init(LicenseInfo_s stLicenseInfo)
        {
            m_stLicenseInfo = stLicenseInfo;
        }
    }
}
