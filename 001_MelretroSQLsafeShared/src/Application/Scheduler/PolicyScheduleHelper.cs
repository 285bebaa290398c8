/*
 * Keeps the agent's policy definitions as XML files in one policy folder and coordinates each
 * change with the scheduler. The folder always comes from GetPolicyDataFolderPath, and the write
 * and delete methods replace their folder argument with it. Write, delete and file-removal calls
 * first stop ScheduleManager, which clears the policies it has loaded. They then change the files
 * and start it again so that its folder scan reloads them. An enabled policy is stored as name.xml
 * and a disabled one as name.dxml, and GetPolicyFiles lists only *.xml, so the scan picks up only
 * enabled policies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public static class PolicyScheduleHelper
    {
        /// <summary>
        /// Process-wide lock taken by WriteDataToDisk, DeleteDataFromDisk and ReadDataFromDisk so
        /// that they do not interleave on a policy file; as a re-entrant Monitor lock it lets
        /// DeleteDataFromDisk call WriteDataToDisk while holding it.
        /// </summary>
        public static object threadSync = new object();

        /// <summary>
        /// Serializes the policy into the policy folder and returns whether the written file exists
        /// afterwards; a null model writes nothing and returns false, and on every path the finally
        /// block restarts the scheduler.
        /// </summary>
        public static bool WriteDataToDisk(ISqlSafeAgentPolicyInfo model, string policyDataFileLocation)
        {
            Logger.Debug("ManagementConsoleBackupServiceHelper.AddCustomPolicy Call : " + DateTime.Now.ToString());

            // Reading Instance builds the ScheduleManager singleton on first use; Stop halts its
            // timers and clears its loaded policies until the folder is scanned again.
            if (ScheduleManager.Instance != null)
            {
                ScheduleManager.Instance.Stop();
            }

            try
            {
            // The folder argument is replaced by the configured folder, which is created here if
            // it does not exist yet.
            policyDataFileLocation = GetPolicyDataFolderPath();

            if (!Directory.Exists(policyDataFileLocation))
            {
                Directory.CreateDirectory(policyDataFileLocation);
            }

            if (model != null)
            {
                var policyInfo = model as SqlSafeAgentPolicyInfo;
                string fileName = null;
                string oldFile = null;
                bool oldFileExists = false;
                string policyName = string.Empty;

                Logger.Debug("PolicyScheduleHelper.WriteDataToDisk Location : " + policyDataFileLocation);

                // IsPolicyModified only changes the log text; the write below is the same for a
                // create and an update.
                if (policyInfo.IsPolicyModified)
                {
                    Logger.Debug(string.Format("Policy Update Request for : {0}", policyInfo.PolicyName));
                }
                else
                {
                    Logger.Debug(string.Format("Policy Create Request for : {0}", policyInfo.PolicyName));
                }

                lock (threadSync)
                {
                    policyName = policyInfo.PolicyFileName;
                    var xmlserializer = new XmlSerializer(typeof(SqlSafeAgentPolicyInfo));
                    var sw = new StringWriter();
                    var ns = new System.Xml.XmlWriterSettings();
                    // The XML declaration is left out, so the file starts directly with the root
                    // element.
                    ns.OmitXmlDeclaration = true;
                    using (var writer = System.Xml.XmlWriter.Create(sw, ns))
                    {
                        xmlserializer.Serialize(writer, policyInfo);
                    }

                    // fileName takes oldfileext, so an enabled policy is written to name.xml and a
                    // disabled one to name.dxml; oldFile names the copy under the other extension,
                    // which is deleted so that toggling Enabled leaves one file.
                    var fileext = policyInfo.Enabled ? "dxml" : "xml";
                    var oldfileext = policyInfo.Enabled ? "xml" : "dxml";
                    
                    fileName = Path.Combine(policyDataFileLocation, string.Format("{0}.{1}", policyName, oldfileext));

                    // Passing false overwrites an existing file of the same name instead of
                    // appending to it.
                    using (var dataStream = new StreamWriter(fileName, false))
                    {
                        dataStream.WriteLine(sw.ToString());
                        dataStream.Close();
                    }
                    oldFile = Path.Combine(policyDataFileLocation, string.Format("{0}.{1}", policyName, fileext));
                    oldFileExists = File.Exists(oldFile);
                    if (oldFileExists)
                    {
                        File.Delete(oldFile);
                    }

                    Logger.Debug(string.Format("Policy Written to : {0} : " + DateTime.Now.ToString(), fileName));

                    // Returning inside the lock still runs the finally block, so the scheduler is
                    // restarted before the caller sees the result.
                    return File.Exists(fileName);
                }
            }

            return false;
            }
            finally
            {
                // The scheduler stopped above starts again on every way out, a failed write too.
                if (ScheduleManager.Instance != null)
                {
                    ScheduleManager.Instance.Start();
                }
            }
        }

        /// <summary>
        /// Deletes a policy's file, or rewrites it when the policy still has job steps, and returns
        /// whether that worked; a missing folder or a null model touches nothing and returns true.
        /// </summary>
        public static bool DeleteDataFromDisk(ISqlSafeAgentPolicyInfo model, string policyDataFileLocation)
        {
            bool success = false;

            if (ScheduleManager.Instance != null)
            {
                ScheduleManager.Instance.Stop();
            }

            policyDataFileLocation = GetPolicyDataFolderPath();
                        
            if (Directory.Exists(policyDataFileLocation) && model != null)
            {
                var policyInfo = model as SqlSafeAgentPolicyInfo;
                string fileName = null;
                string policyName = string.Empty;
                
                // A policy that still has job steps is treated as an update and rewritten; only
                // one with no steps has its file deleted.
                if (policyInfo.JobSteps.Count>0)
                {
                    Logger.Debug(string.Format("Policy Update Request for : {0}", policyInfo.PolicyName));
                }
                else
                {
                    Logger.Debug(string.Format("Policy Delete Request for : {0}", policyInfo.PolicyName));
                }

                lock (threadSync)
                {
                    policyName = policyInfo.PolicyFileName;

                    //remove old file
                    if (policyInfo.Enabled)
                    {
                        // The extension matches what WriteDataToDisk writes for the current
                        // Enabled value: .xml when enabled, .dxml when disabled.
                        fileName = Path.Combine(policyDataFileLocation, string.Format("{0}.{1}", policyName, "xml"));
                    }
                    else
                    {
                        fileName = Path.Combine(policyDataFileLocation, string.Format("{0}.{1}", policyName, "dxml"));
                    }

                    if (File.Exists(fileName))
                    {
                        if (policyInfo.JobSteps.Count>0)
                        {
                            // WriteDataToDisk takes threadSync again on this thread, which the
                            // Monitor lock allows, and stops and restarts the scheduler itself
                            // before the restart below.
                            success=WriteDataToDisk(model, policyDataFileLocation);
                            Logger.Debug(string.Format("Policy File Updated : {0}", fileName));
                        }
                        else
                        {
                            File.Delete(fileName);
                            Logger.Debug(string.Format("Policy File Deleted : {0}", fileName));
                            success = !File.Exists(fileName);
                        }
                    }
                    else
                    {
                        // A file that is already gone counts as deleted.
                        success = true;
                        Logger.Debug(string.Format("Policy File Deleted : {0}", fileName));
                    }

                    if (ScheduleManager.Instance != null)
                    {
                        ScheduleManager.Instance.Start();
                    }
                    return success;
                }
            }
            // Reached only when the folder is missing or the model is null.
            if (ScheduleManager.Instance != null)
            {
                ScheduleManager.Instance.Start();
            }
            return true;
        }

        /// <summary>
        /// The result comes from the last name processed: true if that file is gone, false if it
        /// lay outside the folder or still exists; an empty list returns false.
        /// </summary>
        public static bool DeleteFileFromAgent(List<string> fileNames)
        {
            bool success = false;

            if (ScheduleManager.Instance != null)
            {
                ScheduleManager.Instance.Stop();
            }
            string policyDataFileLocation = GetPolicyDataFolderPath();
           
            foreach (string file in fileNames)
            {
                // In Path.Combine a rooted name replaces the folder entirely, and ..\ parts are
                // resolved only by the check below.
                var fileName = Path.Combine(policyDataFileLocation, file);
                if (!IsPathInsideFolder(policyDataFileLocation, fileName))
                {
                    success = false;
                    Logger.Debug(string.Format("Policy File Not Deleted, outside policy folder : {0}", fileName));
                    continue;
                }
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    Logger.Debug(string.Format("Policy File Deleted : {0}", fileName));
                    success = !File.Exists(fileName);
                }
                else
                {
                    success = true;
                    Logger.Debug(string.Format("Policy File Deleted : {0}", fileName));
                }
            }
            if (ScheduleManager.Instance != null)
            {
                ScheduleManager.Instance.Start();
            }
            return success;
        }
        
        /// <summary>
        /// Returns the full paths of the *.xml files directly in the folder; a missing folder gives
        /// an empty list rather than null.
        /// </summary>
        public static List<string> GetPolicyFiles(string folderPath)
        {
            List<string> filesInFolder = new List<string>();

            if (Directory.Exists(folderPath))
            {
                var filesInFolderTemp = Directory.GetFiles(folderPath, "*.xml");

                if (filesInFolderTemp.Length > 0)
                {
                    filesInFolder.AddRange(filesInFolderTemp);
                }
            }

            return filesInFolder;
        }
               
        /// <summary>
        /// Loads a policy from a full path under threadSync and returns null when the file is
        /// missing; each job step's ActiveStartDate is passed through ToLocalTime after loading.
        /// </summary>
        public static SqlSafeAgentPolicyInfo ReadDataFromDisk(string fileName)
        {
            lock (threadSync)
            {
                SqlSafeAgentPolicyInfo agentInfo = null;

                if (File.Exists(fileName))
                {
                    var serializer = new XmlSerializer(typeof(SqlSafeAgentPolicyInfo));
                    // FileMode.Open alone opens for read and write with read-only sharing, so
                    // other writers are shut out while the file is parsed.
                    using (var reader = new FileStream(fileName, FileMode.Open))
                    {
                        agentInfo = (SqlSafeAgentPolicyInfo)serializer.Deserialize(reader);
                        foreach (JobStepInfo item in agentInfo.JobSteps)
                        {
                            item.Schedule.ActiveStartDate = item.Schedule.ActiveStartDate.ToLocalTime();
                        }
                        reader.Close();
                        return agentInfo;
                    }
                }
                return agentInfo;
            }
        }

        /// <summary>
        /// Loads a policy by a name relative to the policy folder, without threadSync and with
        /// ReadWrite sharing, and returns null when the file is missing; unlike ReadDataFromDisk,
        /// it leaves ActiveStartDate as it was deserialized.
        /// </summary>
        public static SqlSafeAgentPolicyInfo ReadPolicyInfoFromDisk(string fileName)
        {
            SqlSafeAgentPolicyInfo policyInfo = null;
            string agentFileName = Path.Combine(GetPolicyDataFolderPath(), fileName);
            if (File.Exists(agentFileName))
            {
                var serializer = new XmlSerializer(typeof(SqlSafeAgentPolicyInfo));
                using (var reader = new FileStream(agentFileName, FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
                {
                    using (var streamReader = new StreamReader(reader))
                    {
                        policyInfo = new SqlSafeAgentPolicyInfo();
                        policyInfo = (SqlSafeAgentPolicyInfo)serializer.Deserialize(streamReader);
                        streamReader.Close();
                    }
                }
            }

            return policyInfo;
        }

        /// <summary>
        /// Runs a policy at once through the scheduler's PolicyManager; a disabled policy is not
        /// run and counts as success, and false comes back when there is no PolicyManager or when
        /// it reports failure.
        /// </summary>
        public static bool ExecuteInstantCustomPolicy(ISqlSafeAgentPolicyInfo model)
        {
            var result = false;
            var ModelInfo = model as SqlSafeAgentPolicyInfo;
            Logger.Debug(string.Format("Policy Execution Request : {0}", ModelInfo.PolicyName));
            if (!ModelInfo.Enabled)
            {
                return true;
            }
            if (ScheduleManager.Instance != null)
            {
                var policyMgr = ScheduleManager.Instance.PolicyManager;
                if (policyMgr != null)
                    result = policyMgr.ExecuteInstantPolicy(ModelInfo);
            }

            return result;
        }

        /// <summary>
        /// Resolves the path against the current directory when it is relative, creates the folder
        /// and stores it as the policy location that GetPolicyDataFolderPath reads; the scheduler
        /// is stopped while this happens.
        /// </summary>
        public static bool CreateDirectory(string policyDataFileLocation)
        {
            Logger.Debug("ManagementConsoleBackupServiceHelper.CreateDirectory Call : " + DateTime.Now.ToString());

            try
            {
                if (ScheduleManager.Instance != null)
                {
                    ScheduleManager.Instance.Stop();
                }

                var dirPath = System.IO.Path.GetFullPath(policyDataFileLocation);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                RegistrySettings.ManagementConsole.PolicyDataFileLocation = dirPath;

                Logger.Debug("PolicyScheduleHelper.CreateDirectory New Location : " + dirPath);

                if (ScheduleManager.Instance != null)
                {
                    ScheduleManager.Instance.Start();
                }

                return Directory.Exists(dirPath);
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyScheduleHelper.CreateDirectory Error : " + error.Message);
                // On any failure the stored location is cleared, the folder that
                // GetPolicyDataFolderPath then reports is created, the scheduler is restarted and
                // the exception goes back to the caller.
                RegistrySettings.ManagementConsole.CleanPolicyDataFromRegistry();

                var defaultpath = GetPolicyDataFolderPath();

                if (!Directory.Exists(defaultpath))
                {
                    Directory.CreateDirectory(defaultpath);
                }
                if (ScheduleManager.Instance != null)
                {
                    ScheduleManager.Instance.Start();
                }
                throw error;
            }
        }

        /// <summary>
        /// Adopts the folder as the policy location only if it already exists; it creates nothing
        /// and leaves the scheduler running.
        /// </summary>
        public static bool CheckDirectoryExists(string policyDataFileLocation)
        {
            Logger.Debug("ManagementConsoleBackupServiceHelper.CheckDirectoryExists Call : " + DateTime.Now.ToString());

            var dirPath = System.IO.Path.GetFullPath(policyDataFileLocation);
            var direxists = Directory.Exists(dirPath);

            if (direxists)
            {
                RegistrySettings.ManagementConsole.PolicyDataFileLocation = dirPath;
            }

            Logger.Debug("PolicyScheduleHelper.CheckDirectoryExists New Location : " + dirPath + " exists : " + direxists);
            return direxists;
        }
        /// <summary>
        /// Uses the configured folder, or PolicyData under the install path when that setting is
        /// null or empty.
        /// </summary>
        public static string GetPolicyDataFolderPath()
        {
            var policyDataFolderPath = RegistrySettings.ManagementConsole.PolicyDataFileLocation;

            if (string.IsNullOrEmpty(policyDataFolderPath))
            {
                policyDataFolderPath = System.IO.Path.Combine(RegistrySettings.InstallPath, "PolicyData");
            }

            return policyDataFolderPath;
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets exactly one trailing separator before
        /// the prefix test. With folder C:\PolicyData, C:\PolicyData\a.xml passes, while
        /// C:\PolicyData2\a.xml and C:\PolicyData\..\a.xml (which resolves to C:\a.xml) fail. Case
        /// is ignored, and an empty folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string folderPath, string filePath)
        {
            var baseFolder = string.IsNullOrEmpty(folderPath) ? Directory.GetCurrentDirectory() : folderPath;
            var fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
