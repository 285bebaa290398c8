using System;
using DeployLX.Licensing.v4;

namespace Melretro.SQLSafe.Licensing
{
    /// <summary>
    /// Validates the licence through the licensing library for LicenseHelper; one instance serves one request.
    /// </summary>
    internal class CheckLicense : IDisposable
    {
        /// <summary>
        /// Returns the valid licence, or null when there is none. Forms are shown only when showForms is true.
        /// </summary>
        public SecureLicense ValidateLicense(bool showForms)
        {
            LicenseValidationRequestInfo info = new LicenseValidationRequestInfo();
            info.DisableCache = true;
            info.ShouldPersistCodes = true;
            info.DontShowForms = !showForms;
            return SecureLicenseManager.Validate(null, typeof(CheckLicense), info);
        }

        /// <summary>
        /// Validates with the licence forms shown, so the user can manage the licence.
        /// </summary>
        public SecureLicense ShowManageLicenseForm()
        {
            return ValidateLicense(true);
        }

        public void Dispose()
        {
        }
    }
}
