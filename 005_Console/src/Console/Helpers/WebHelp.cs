/*
 * Opens help for the console by topic name. Show first builds a local wrapper page path from the
 * topic and asks WebHelpLauncher to display it, bringing that window forward on success. If the
 * launcher fails or throws, it falls back to one WebHelpDialog kept for the life of the process.
 * That dialog is navigated to an online URL built from the topic and the executing assembly's file
 * version, then restored and brought forward. The License topic, matched case-insensitively, uses
 * a fixed licensing URL in both paths.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Melretro.SQLsafe.Shared;
using Melretro.WebHelp;
using Core.Win32;
using NativeMethods = Core.Win32.NativeMethods;

namespace Console.Helpers
{
  /// <summary>
  /// Provides the mechanism for showing webHelp for the Virtual Database Console
  /// </summary>
  internal class WebHelp
  {
    /// <summary>
    /// Topic names passed to Show. QueryDatabase and RunQuery hold the same value, so both open the
    /// same topic.
    /// </summary>
    public static readonly string GetStarted         = "Get Started";
    public static readonly string StartHelp          = "Start Help";
    public static readonly string BasicCreate        = "Basic Restore";
    public static readonly string CreateVirtualDatabase = "Create VDB";
    public static readonly string SelectBackupFiles  = "CVDB Select Backup Files";
    public static readonly string SelectPointInTime  = "CVDB Point in Time";
    public static readonly string SelectCreateAs     = "CVDB Create As";
    public static readonly string CreateSummary      = "CVDB Summary";
    public static readonly string ChangeFiles        = "EVDB Change Files";
    public static readonly string EditPointInTime    = "EVDB Point in Time";
    public static readonly string EditGeneral        = "EVDB Change Display";
    public static readonly string EditCredentials    = "Edit Credentials";
    public static readonly string RunQuery           = "Run Query";
    public static readonly string ConfigBasic        = "Configure Cache";
    public static readonly string ConfigAdvanced     = "Configure Drive";

    public static readonly string ManageLicenses     = "Manage License";
    public static readonly string Requirements        = "Requirements";
    public static readonly string TipsAndTricks = "Tips";
    public static readonly string QueryDatabase = "Run Query";

    /// <summary>
    /// {0} and {1} take the assembly file major and minor version, and {2} takes the topic with
    /// spaces escaped.
    /// </summary>
    private static readonly string webHelpUrl = @"http://www.help.example/Help/SQLvdb/{0}-{1}-1/Default_CSH.htm#/{2}|WebHelpSkin";
    private static readonly string LicenseHelpUrl =
      @"http://www.help.example/Help/SQLtoolslic/1-0/Default_CSH.htm#/Help/How%20to%20Use.htm|WebHelpSkin";
    public static readonly string License = "License";
    /// <summary>
    /// For example, "Get Started" becomes "Help\Get Started.htm".
    /// </summary>
    private static readonly string wrapPage = @"Help\{0}.htm";

    /// <summary>
    /// Created on first fallback and reused afterwards, so repeated help requests share one dialog.
    /// </summary>
    static Console.Dialogs.WebHelpDialog dlg = null;

    /// <summary>
    /// Private constructor; the class is used only through its static members.
    /// </summary>
    WebHelp()
    {
    }
    public static void Show( string page )
    {
      try
      {
        IntPtr hwnd = IntPtr.Zero;
        string wp = String.Format( wrapPage, page );
        if (String.Compare( page, License, true ) == 0)
        {
          // special case for licensing
          wp = GetLicenseUrl();
        }
        if (WebHelpLauncher.TryShowWebHelp( wp, out hwnd ))
        {
          NativeMethods.SetForegroundWindow( hwnd );
          // leave function, sucessfully
          return;
        }
      }
      catch(Exception e)
      {
        // Launcher errors are logged and control falls through to the dialog.
        Logger.Debug( "WebHelp.Show Exception: ", e );
      }

      if (dlg == null)
      {
        dlg = new Console.Dialogs.WebHelpDialog();
        dlg.Show();
      }
      // Re-shows the dialog if the user hid it after an earlier call.
      dlg.Visible = true;

      if (String.Compare( page, License, true ) == 0)
      {
        // special case for licensing
        dlg.GoTo( GetLicenseUrl() );
      }
      else
      {
        dlg.GoTo( GetWebHelpUrl( page ) );
      }
      NativeMethods.ShowWindow( dlg.Handle, 9 );
      NativeMethods.SetForegroundWindow( dlg.Handle );
    }
    /// <summary>
    /// With file version 2.5, "Run Query" fills the pattern as 2, 5 and "Run%20Query". Only spaces
    /// are escaped; other characters pass through unchanged.
    /// </summary>
    public static string GetWebHelpUrl( string page )
    {
      FileVersionInfo fi = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location);
      return String.Format( webHelpUrl, fi.FileMajorPart, fi.FileMinorPart, page.Replace( " ", "%20" ));
    }
    public static string GetLicenseUrl()
    {
      return WebHelp.LicenseHelpUrl;
    }
  }
}
