/*
 * Reports the product's license state by validating through the licensing library's
 * SecureLicenseManager, or by handing back a fully licensed result when a debug bypass file is
 * present. GetInfo is the entry point: it tries GetBypassLicenseInfo first, otherwise calls
 * Validate and turns the resulting SecureLicense into a CombinedLicenseInfo. The static field
 * _license keeps the last validation result so Deactivate can release it. Two static events let a
 * host replace the help behaviour and be told when the license has been refreshed interactively.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DeployLX.Licensing.v4;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing.VDB;

namespace Melretro.SQLsafe.Service.Filter {
  public class CheckLicense
  {
    /// <summary>
    /// LicenseHelp is raised from HelpRequested; when it has subscribers they replace the default
    /// of opening the support page in a browser.
    /// </summary>
    public delegate void LicenseHelpEventHandler();
    public static event LicenseHelpEventHandler LicenseHelp;

    /// <summary>
    /// LicenseRefresh is raised only when the caller passed fRequireManager, after a successful
    /// validation or a bypass.
    /// </summary>
    public delegate void LicenseRefreshEventHandler();
    public static event LicenseRefreshEventHandler LicenseRefresh;

    /// <summary>
    /// Shared by Validate, which overwrites it on every call, and Deactivate, which hands it to the
    /// license manager.
    /// </summary>
    static SecureLicense _license = null;

    private CheckLicense() { }

    public static bool Deactivate()
    {
      bool fResult = SecureLicenseManager.Deactivate(_license, null, typeof(CheckLicense), null);
      fResult = true;
      return fResult;
    }

    static CombinedLicenseInfo GetBypassLicenseInfo() {

      Logger.Debug("GetBypassLicenseInfo()");

      // The bypass applies only when debug logging is on and the named DLL exists in the install's
      // bin folder; in every other case null is returned and GetInfo validates normally.
      if (!(Logger.IsDebug && File.Exists(Path.Combine(SqlServerHelper.SqlSafeInstallPath, @"bin\lxfoobar.dll")))) {
        return null;
      }

      CombinedLicenseInfo info = new CombinedLicenseInfo();

      Logger.Debug("DeployLX has been bypassed");

      info.IsExpired = false;
      info.IsPermanent = true;
      info.IsUnlimited = true;
      info.IsActivated = true;
      info.IsTrial = false;
      info.IsBeta = false;

      return info;
    }

    public static SecureLicense Validate(bool fRequireManager)
    {
      // Cleared first so that a validation that throws leaves _license null rather than keeping an
      // older license.
      _license = null;
      try
      {
        LicenseValidationRequestInfo oVal = new LicenseValidationRequestInfo();
        oVal.DisableCache = true;
        oVal.ShouldPersistCodes = true;
        // License forms are shown only when the manager is required, so service-side calls with
        // false validate silently.
        oVal.DontShowForms = !fRequireManager; 

        // Help event
        SecureLicenseManager.HelpRequested += new ValidationHelpEventHandler(HelpRequested);

        // Validate
        _license = SecureLicenseManager.Validate(null, typeof(CheckLicense), oVal);

        
        if (fRequireManager && LicenseRefresh != null)
        {
          LicenseRefresh();
        }

        return _license;

      }
      catch(Exception ex)
      {
        // Any exception is logged and null is returned, which GetInfo reports as an expired
        // license.
        Logger.Debug("CheckLicense Exception: ", ex);
      }
      return null;
    }

    public static CombinedLicenseInfo GetInfo(bool fRequireManager) {
      Logger.Debug("CheckLicense.GetInfo");

      CombinedLicenseInfo info = GetBypassLicenseInfo();

      if (info != null) {
        Logger.Debug("A bypass license was found and will be used by the GetInfo method");

        // The refresh event is raised on the bypass path too, so subscribers see the same
        // behaviour either way.
        if (fRequireManager && LicenseRefresh != null) {
          LicenseRefresh();
        }

        return info;
      }

      info = new CombinedLicenseInfo();

      SecureLicense license = Validate(fRequireManager);

      Logger.DebugFormat("License Info: {0}", license);

      // A null license yields only IsExpired = true; the other fields stay at whatever
      // CombinedLicenseInfo's constructor sets.
      if (null == license) {
        info.IsExpired = true;
      } else {
        info.IsExpired = false;
        // Any non-trial license counts as permanent and every valid license is reported as
        // unlimited; Limit is never set here.
        info.IsPermanent = !license.IsTrial;
        info.IsUnlimited = true;
        info.IsActivated = license.IsActivated;
        info.IsTrial = license.IsTrial;
        // Beta is detected by a case-insensitive match of the license type, so "beta edition" also
        // counts.
        info.IsBeta = (0 == string.Compare(license.Type, "Beta Edition", true));

        // A failure reading the time monitor is ignored, leaving DaysToExpire as the constructor
        // set it.
        try {
          TimeMonitor t = license.GetTimeMonitor();
          if (null != t) {
            TimeSpan remaining = t.TimeRemaining;
            // The cast truncates toward zero: 2 days 23 hours remaining gives TotalDays 2.96,
            // stored as 2.
            info.DaysToExpire = (int)t.TimeRemaining.TotalDays;
          }
        } catch (Exception) {
        }
      }

      return info;
    }

    public static string GetAppPath() {

      Assembly currAsm = Assembly.GetExecutingAssembly();

      string sAsmPath = String.Empty;

      // Uses the directory of the executing assembly's file when it can be found.
      if (null != currAsm)
        sAsmPath = Path.GetDirectoryName(currAsm.Location);

      // in the case of unit testing, the executing assembly path will be null
      // because we're executing in library form.

      if (String.IsNullOrEmpty(sAsmPath)) {
        // Falls back to the directory of the first command-line argument, the running program's
        // path; with no arguments the empty string is returned.
        string[] args = Environment.GetCommandLineArgs();
        if (args.Length > 0) {
          sAsmPath = Path.GetDirectoryName(args[0]);
        }
      }

      return sAsmPath;
    }

    static void HelpRequested(object sender, ValidationHelpEventArgs e)
    {
      try
      {
          // The process returned by Process.Start is disposed at once; only the handle is
          // released, not the browser.
          if (LicenseHelp != null)
          {
              LicenseHelp();
          }
          else
          {
              using (System.Diagnostics.Process.Start("http://www.vendor.example/support/faq"))
              { 
              }
          }
      }
      catch(Exception ex)
      {
        Logger.Debug("CheckLicense.HelpRequested Exception: ", ex);
      }
    }
  }
}
