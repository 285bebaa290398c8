namespace Melretro.SQLSafe.Licensing
{
    /// <summary>
    /// Class: LicenseInfo
    /// 
    /// Provides static properties for various license properties.
    /// </summary>
    public class LicenseInfo
    {
        #region Private_Members

        /// <summary>
        /// Struct: LicenseInfo_s stored as a LicenseInfo class member that will be referenced by the exposed properties.
        /// </summary>
        static LicenseInfo_s m_stLicenseInfo;

        #endregion // Private_Members

        /// <summary>
        /// Constructor: Private
        /// 
        /// Initializes a new instance of the <see cref="LicenseInfo"/> class.
        /// </summary>
        ///
        private LicenseInfo()
        {
        }

        /// <summary>
        /// Until Init runs, every property reads the default struct, so IsExpired is false and the
        /// limit and days are zero.
        /// </summary>
        public static bool IsExpired => m_stLicenseInfo.fIsExpired;

        public static bool IsUnlimited => m_stLicenseInfo.fIsUnlimited;

        public static bool IsPermanent => m_stLicenseInfo.fIsPermanent;

        public static bool IsActivated => m_stLicenseInfo.fIsActivated;

        public static bool IsTrial => m_stLicenseInfo.fIsTrial;

        public static bool IsBeta => m_stLicenseInfo.fIsBeta;
        
        /// <summary>
        /// Limit and days come from the same snapshot as the flags, so they stay consistent with
        /// each other until the next Init.
        /// </summary>
        public static int GetLimit => m_stLicenseInfo.nLimit;

        public static int GetDaysToExpire => m_stLicenseInfo.nDaysToExpire;

        /// <summary>
        /// Function: Init()
        /// 
        /// Initialization routine for the LicenseInfo_s struct membmer
        /// </summary>
        public static void Init(LicenseInfo_s stLicenseInfo)
        {
            // The struct is copied in whole, so later changes to the caller's value do not show
            // here; call Init again to publish new state.
            m_stLicenseInfo = stLicenseInfo;
        }
    }
}
