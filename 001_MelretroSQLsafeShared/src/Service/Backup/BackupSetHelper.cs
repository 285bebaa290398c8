/*
 * Reads backup-set header metadata from local or network archive files, from S3 or Azure cloud
 * configurations, or from tape, handing each read to BackupSetHeader. The file-based read can run
 * under an impersonated Windows identity, which is reverted and disposed in a finally block before
 * the result or exception reaches the caller. The single-file overload reuses the list overload in
 * strict mode and keeps only the headers. The list and cloud overloads log any exception at debug
 * level and rethrow it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    public static class BackupSetHelper
    {
        public static IList<BackupSetHeader> GetMetadata(string backupArchiveFilename, bool impersonateUser, 
                                                        string windowsUsername, string windowsPassword)
        {
            List<BackupSetHeader> headers = new List<BackupSetHeader>();

            // Wraps the one filename in a single-element array and always uses strict mode, so
            // this overload behaves like the list overload called with strict set to true.
            foreach (BackupSetHeaderWithArchive headerWithSource
                in GetMetadata(new string[] { backupArchiveFilename }, true, impersonateUser, windowsUsername, windowsPassword))
            {
                // Each result is cast to BackupSetHeader so the returned list holds plain headers
                // only.
                BackupSetHeader header = (BackupSetHeader)headerWithSource;
                headers.Add(header);
            }

            // Returned as a read-only wrapper, so callers cannot add or remove entries.
            return headers.AsReadOnly();
        }

        /// <param name="backupArchiveFilenames">can be in any order (i.e. .001, .002 does not need to be before .004)</param>
        /// <param name="strict"></param>
        /// <param name="impersonateUser"></param>
        /// <param name="windowsUsername"></param>
        /// <param name="windowsPassword"></param>
        /// <returns></returns>
        public static IList<BackupSetHeaderWithArchive> GetMetadata(IList<string> backupArchiveFilenames, bool strict, 
                                                        bool impersonateUser, 
                                                        string windowsUsername, string windowsPassword)
        {
            WindowsImpersonationContext impersonationContext = null;
            try
            {
                try
                {
                    // Impersonation happens only when requested; otherwise the metadata read runs
                    // under the process's current identity.
                    if (impersonateUser)
                    {
                        WindowsIdentity wi = AuthenticationHelper.GetCurrentIdentity(windowsUsername, windowsPassword);
                        try
                        {
                            impersonationContext = wi.Impersonate();
                        }
                        catch (Exception e)
                        {
                            // The original exception is kept as the inner exception, and the
                            // message names the Windows privileges the service account needs for
                            // impersonation.
                            throw new SQLsafeException("Could not impersonate user {0}; confirm that the service user account has" +
                                                       " the 'Impersonate a client after authentication' privilege and" +
                                                       " the 'Act as part of the operating system' privilege (if on" +
                                                       " Windows 2000 or earlier).",
                                                       e);
                        }
                    }
                    // The credentials are passed on here too, whether or not impersonation took
                    // place.
                    return BackupSetHeader.GetBackupSetMetadata(backupArchiveFilenames, strict, windowsUsername, windowsPassword);
                }
                finally
                {
                    // If Impersonate threw, the context is still null and nothing is undone; Undo
                    // must run before Dispose so the original token is restored first.
                    if (impersonateUser)
                    {
                        // To revert to the original auth token
                        if (impersonationContext != null)
                        {
                            impersonationContext.Undo();
                            impersonationContext.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e);
                // A bare throw keeps the original stack trace after the debug log entry.
                throw;
            }
        }

        /// <summary>
        /// Gets the metadata from one or more S3 files, using the cloud configuration provided.
        /// </summary>
        /// <param name="backupArchiveFilenames"></param>
        /// <param name="strict"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static IList<BackupSetHeaderWithArchive> GetMetadata(IList<string> backupArchiveFilenames, bool strict, CloudConfig config)
        {
            try
            {
                // Same log-and-rethrow pattern as the file overload, but no impersonation is done
                // because access goes through the cloud configuration.
                return BackupSetHeader.GetBackupSetMetadata(backupArchiveFilenames, strict, config);
            }
            catch (Exception e)
            {
                Logger.Debug(e);
                throw;
            }
        }

        /// <summary>
        /// Gets the metadata from one or more Azure files, using the cloud configuration provided.
        /// </summary>
        /// <param name="backupArchiveFilenames"></param>
        /// <param name="strict"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static IList<BackupSetHeaderWithArchive> GetMetadata(IList<string> backupArchiveFilenames, bool strict, AzureConfig config)
        {
            try
            {
                return BackupSetHeader.GetBackupSetMetadata(backupArchiveFilenames, strict, config);
            }
            catch (Exception e)
            {
                Logger.Debug(e);
                throw;
            }
        }
        
        public static BackupSetHeader GetMetadataFromTape(OperationConfig operationConfig)
        {
            BackupArchiveHeader archiveHeader;
            // The archive header returned through the out parameter is discarded, and device
            // number 0 is used.
            return BackupSetHeader.GetBackupSetMetadataFromTape(operationConfig, out archiveHeader, 0);
        }

        /// <summary>
        /// vdNumber defaults to 0, matching the shorter overload above, and the archive header is
        /// handed back to the caller.
        /// </summary>
        public static BackupSetHeader GetMetadataFromTape(OperationConfig operationConfig, out BackupArchiveHeader archiveHeader, int vdNumber = 0)
        {
            return BackupSetHeader.GetBackupSetMetadataFromTape(operationConfig, out archiveHeader, vdNumber);
        }

        public static Version GetArchiveVersion(string archiveFilename)
        {
            return BackupSetHeader.GetBackupArchiveVersion(archiveFilename);
        }
    }
}
