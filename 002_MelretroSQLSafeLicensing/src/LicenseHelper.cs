/*
 * Reads the current license through CheckLicense and flattens it into a CombinedLicenseInfo.
 * GetLicense validates silently, while ShowManageLicenseForm logs an event and opens the
 * management form. Both routes end in MapToCombinedLicense, which treats a null license as an
 * expired trial and calls GetLimitCode to build an extension code for extendable trial limits.
 */
using System;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using DeployLX.Licensing.v4;

namespace Melretro.SQLSafe.Licensing
{
    public class LicenseHelper
    {
        internal static string GetLimitCode(DeployLX.Licensing.v4.SecureLicense license)
        {
            if (license == null)
            {
                return string.Empty;
            }
            // The context is created before the limit checks but is only used to build the
            // extension code below.
            SecureLicenseContext cont = SecureLicenseContext.CreateResolveContext(license);
            if (license.Limits.Count == 0)
            {
                return string.Empty;
            }

            // Takes the limit found as IExtendableLimit; if none is found or the cast fails, the
            // method returns an empty code.
            ILimit lim = license.Limits.FindLimitByType(typeof(IExtendableLimit), true);
            IExtendableLimit ext = lim as IExtendableLimit;
            if (ext == null)
            {
                return string.Empty;
            }
            string extCode = string.Empty;
                
            // A non-trial license, or a limit that cannot be extended, leaves the code empty.
            if (license.IsTrial && ext.CanExtend)
            {
                extCode = cont.MakeExtensionLimitCode(ext);
            }
            return extCode;
        }

        public static CombinedLicenseInfo GetLicense()
        {
            using (CheckLicense chk = new CheckLicense())
            {
                DeployLX.Licensing.v4.SecureLicense license = chk.ValidateLicense(false);
                return MapToCombinedLicense(license);
            }
        }

        public static CombinedLicenseInfo MapToCombinedLicense(DeployLX.Licensing.v4.SecureLicense license)
        {
            CombinedLicenseInfo combinedLicense = new CombinedLicenseInfo();
            // A null license is reported as an expired trial with zero days left.
            if (license == null)
            {
                combinedLicense.IsTrial = true;
                combinedLicense.LicenseType = "Trial";
                combinedLicense.IsExpired = true;
                combinedLicense.DaysToExpire = 0;
                combinedLicense.LimitCode = string.Empty;
            }
            else
            {
                combinedLicense.IsExpired = false;
                combinedLicense.IsPermanent = !license.IsTrial;
                // Any non-null license is marked unlimited, and IsPermanent is simply the opposite
                // of IsTrial.
                combinedLicense.IsUnlimited = true;
                combinedLicense.IsActivated = license.IsActivated;
                combinedLicense.IsTrial = license.IsTrial;
                combinedLicense.SerialNumber = license.SerialNumber;
                combinedLicense.LicenseType = license.Type;
                combinedLicense.LimitCode = GetLimitCode(license);
                // The comparison ignores case, so "beta edition" also sets IsBeta.
                combinedLicense.IsBeta = 0 == string.Compare(license.Type, "Beta Edition", true);
                if (combinedLicense.IsTrial)
                {
                    // If the time monitor throws, the error is swallowed and DaysToExpire keeps
                    // its default.
                    try
                    {
                        TimeMonitor monitor = license.GetTimeMonitor();
                        if (monitor != null)
                        {
                            // Partial days round up: 2.1 days remaining gives 3, and 0.2 gives 1.
                            combinedLicense.DaysToExpire = (int)(Decimal.Ceiling((Decimal)monitor.TimeRemaining.TotalDays));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return combinedLicense;
        }

        public static CombinedLicenseInfo ShowManageLicenseForm()
        {
            // An information entry is written to the event log under the product name before the
            // form opens.
            System.Diagnostics.EventLog.WriteEntry(System.Windows.Forms.Application.ProductName, string.Format("ShowManageLicenseForm"), System.Diagnostics.EventLogEntryType.Information);
            using (CheckLicense chk = new CheckLicense())
            {
                var license = chk.ShowManageLicenseForm();
                return MapToCombinedLicense(license);
            }
        }
    }
}
