using System;
using System.Net;
using System.Text;

using Console.Properties;
using Core.BackupInfo;

namespace Console.Helpers.Html
{
    /// <summary>
    /// Builds the HTML page the wizard's summary step shows, from the HtmlSummary* templates in
    /// the resources: the virtual database's properties, then its backups.
    /// </summary>
    internal static class HtmlSummaryBuilder
    {
        internal static string GetSummary(VirtualDatabase virtualDatabase)
        {
            StringBuilder html = new StringBuilder(Resources.HtmlSummaryHeader);

            html.Append("<table class='ssmodal'>");
            // The templates are format strings: {0} is the section title, and {0} and {1} are the
            // column heads. A literal brace in them must be doubled.
            html.AppendFormat(Resources.HtmlSummarySectionHeader, "Virtual Database");
            html.AppendFormat(Resources.HtmlSummarySubSectionHeader, "Property", "Value");
            AppendProperty(html, "SQL Server Instance", virtualDatabase.SqlInstance);
            AppendProperty(html, "Database Name", virtualDatabase.Name);
            AppendProperty(html, "Description", virtualDatabase.Description);
            AppendProperty(html, "Point in Time", virtualDatabase.GetPITDisplayString());
            html.Append(Resources.HtmlSummarySpace);
            html.Append("</table>");

            html.Append("<table class='ssmodal'>");
            html.AppendFormat(Resources.HtmlSummarySectionHeader, "Backups");
            html.AppendFormat(Resources.HtmlSummarySubSectionHeader, "Backup", "Created");
            // Without file sets, the Backups table holds only its headings.
            if (virtualDatabase.FileSets != null)
            {
                foreach (BackupFileSet fileSet in virtualDatabase.FileSets)
                {
                    // The date uses the current culture's format.
                    AppendProperty(html, GetBackupTypeText(fileSet.BackupType), fileSet.StartDate.ToString());
                }
            }
            html.Append("</table>");

            html.Append(Resources.HtmlSummaryFooter);
            return html.ToString();
        }

        private static void AppendProperty(StringBuilder html, string name, string value)
        {
            // Names and values are HTML-encoded here, so callers pass plain text. A null value
            // gives an empty cell.
            html.AppendFormat(Resources.HtmlSummaryProperty, WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(value ?? string.Empty));
        }

        private static string GetBackupTypeText(BackupType type)
        {
            switch (type)
            {
                case BackupType.Full:
                    return Resources.FullBackupLit;
                case BackupType.Diff:
                    return Resources.DiffBackupLit;
                case BackupType.Log:
                    return Resources.LogBackupLit;
                default:
                    // A backup type with no resource text of its own is shown by its enum name.
                    return type.ToString();
            }
        }
    }
}
