// Stand-in for the outside licensing library DeployLX.Licensing.v4 (it can't be had).
// It never finds a valid licence: Validate always returns null, whatever key, file, date or setting is present.
using System;

namespace DeployLX.Licensing.v4
{
    public delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);

    public class ValidationHelpEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Options for a validation request.
    /// </summary>
    public class LicenseValidationRequestInfo
    {
        public bool DisableCache { get; set; }
        public bool ShouldPersistCodes { get; set; }
        public bool DontShowForms { get; set; }
    }

    public static class SecureLicenseManager
    {
        /// <summary>
        /// Raised when the user asks for help on a licence form; the stand-in shows no form, so it is never raised.
        /// </summary>
        public static event ValidationHelpEventHandler HelpRequested;

        /// <summary>
        /// Never finds a valid licence: returns null.
        /// </summary>
        public static SecureLicense Validate(object instance, Type type, LicenseValidationRequestInfo info)
        {
            return null;
        }

        /// <summary>
        /// There is never a licence to deactivate: returns false.
        /// </summary>
        public static bool Deactivate(SecureLicense license, object serverUrl, Type type, LicenseValidationRequestInfo info)
        {
            return false;
        }
    }
}
