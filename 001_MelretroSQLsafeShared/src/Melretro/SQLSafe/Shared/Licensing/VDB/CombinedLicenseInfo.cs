/*
 * Carries license state as a serializable object with settable properties, kept apart from the
 * static LicenseInfo holder. A new instance starts expired, with every other flag false, both
 * counts zero and the three strings null, until callers set values.
 */
using System;

namespace Melretro.SQLsafe.Shared.Licensing.VDB
{
    /// <summary>
    /// Lets runtime serializers copy every field, including the hidden backing fields of the
    /// auto-properties.
    /// </summary>
    [Serializable]
    public class CombinedLicenseInfo
    {
        #region  Private_Fields

        private bool _isUnlimited;
        private bool _isPermanent;
        private bool _isActivated;
        private bool _isTrial;
        private bool _isBeta;
        private int _limit;
        private int _daysToExpire;
        /// <summary>
        /// Starts true, so an instance whose values are never set reads as expired rather than
        /// valid.
        /// </summary>
        private bool _isExpired = true;

        #endregion // Private_Fields

        #region Public_Properties

        public bool IsExpired
        {
            set { _isExpired = value; }
            get { return _isExpired; }
        }
        public bool IsTrial
        {
            set { _isTrial = value; }
            get { return _isTrial; }
        }
        public bool IsBeta
        {
            set { _isBeta = value; }
            get { return _isBeta; }
        }
        public bool IsActivated
        {
            set { _isActivated = value; }
            get { return _isActivated; }
        }
        public bool IsUnlimited
        {
            set { _isUnlimited = value; }
            get { return _isUnlimited; }
        }
        public bool IsPermanent
        {
            set { _isPermanent = value; }
            get { return _isPermanent; }
        }
        public int Limit
        {
            set { _limit = value; }
            get { return _limit; }
        }
        public int DaysToExpire
        {
            set { _daysToExpire = value; }
            get { return _daysToExpire; }
        }
        /// <summary>
        /// Held as text apart from Limit; nothing here keeps the two in step.
        /// </summary>
        public string LimitCode
        {
            get;
            set;
        }
        public string SerialNumber
        {
            get;
            set;
        }
        public string LicenseType
        {
            get;
            set;
        }

        #endregion // Public_Properties
    }
}
