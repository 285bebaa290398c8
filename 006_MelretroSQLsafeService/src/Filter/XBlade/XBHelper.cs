using System;
using System.IO;
using System.Text;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Service.Filter.XBlade {
    /// <remarks>
    /// Static helper class for XBlade Wrapper
    /// </remarks>
    static class XBHelper {
        /// <summary>
        /// The order matters: XBlade is started first, then tuned from config, then the IO layer is
        /// started, and the saved mount operations are loaded last.
        /// </summary>
        public static void Initialize(FilterServiceConfig config) {
            // setup the configuration info                       
            FilterServiceConfig svcCfg = FilterServer.Instance.ServiceConfig;
            string comFolder = RegistrySettings.SharedPath;

            string xbtrcFile = Path.Combine(Path.Combine(comFolder, "Log"), SharedConstants.FilterXBladeTraceFile);

            XBWrapper.SetServiceTracePath(xbtrcFile);
            XBWrapper.SetNumCPUs(System.Environment.ProcessorCount);

            // Initialize XBlade
            if(!XBWrapper.InitializeXB(0)) {

                Exception exp = new Exception("Failed to initialize XBlade");
                Logger.Error(exp.Message);
                throw exp;
            }

            XBWrapper.SetMaxActiveHydrations(config.MaxActiveHydrations);

            XBWrapper.SetNumAsyncDriverThreads(config.NumAsyncDriverThreads);

            XBWrapper.SetDecompressedCacheSize(config.DecompressedCacheSize);

            XBWrapper.SetDriverNumActiveIOTracking(config.ActiveIOTrackedByDriver);

            XBWrapper.SetNumLiveIOThreads(config.NumLiveIOThreads);

            XBWrapper.SetNonSparseLogFile(config.NonSparseLogFile);

            XBWrapper.EnableServiceTrace(config.XBladeTraceMode);

            if(svcCfg.DriverTraceEnabled) {
                XBWrapper.EnableDriverTrace();
            } else {
                XBWrapper.DisableDriverTrace();
            }

            string filterMetadataFolder = Path.Combine(comFolder, "FilterMetaData");
            if(!IOOperationsWrapper.InitializeIOOperations()) {

                Exception exp = new Exception("Failed to initialize XBlade IO Operations");
                Logger.Error(exp.Message);
                throw exp;
            }

            OperationManager.Initialize(filterMetadataFolder);
            OperationManager.LoadOperations<MountOperation>();

            // Filter names are removed only when no mount operations were loaded, so names in use
            // by restored mounts are kept.
            if(OperationManager.GetOperations()==null ||OperationManager.GetOperations().Count==0) {
                IOOperationsWrapper.CleanupFilterNames();
            }
        }

        public static void Shutdown() {
            XBWrapper.UninitializeForExit();
        }

        /// <summary>
        /// Create and format the error string.
        /// </summary>
        /// <returns>String that contains the error value</returns>
        public static string GetError(string xbKeyStr) {
            // The buffer size passed to the native call matches this capacity, 1024 characters.
            StringBuilder sb = new StringBuilder(1024);

            XBWrapper.XBGetXBError(xbKeyStr, sb, 1024);

            return sb.ToString();
        }

        public static string GetFirstFixedDrive() {
            // An empty string is returned when no fixed drive is ready.
            string firstFixedDrive = string.Empty;
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach(DriveInfo drive in drives) {
                if(drive.DriveType == DriveType.Fixed && drive.IsReady) {
                    firstFixedDrive = drive.Name;
                    break;
                }
            }
            return firstFixedDrive;
        }

        /// <summary>
        /// this function is used to get any database drive in a cluster. if all active drives of the instances are enumerated
        /// we may have some problems as the drive may not be owned by the machine. if we find a database that is mounted then 
        /// we get the datbase drive and return, otherwise this function returns the 1st active fixed drive from the ones enumerated.
        /// </summary>
        public static string GetFirstDatabaseDrive(MountOperationConfig operationConfig) {

            // On a cluster, a drive holding a mounted database file is preferred, because other
            // enumerated drives may be owned by another node. Off a cluster, the first ready fixed
            // drive is used.
            if(Helpers.ClusterHelper.IsCluster(System.Environment.MachineName)) {
                if(operationConfig.MediaSets != null) {
                    foreach(IMediaSetInfo mediaSetInfo in operationConfig.MediaSets) {
                        if(mediaSetInfo != null) {
                            if(mediaSetInfo.DatabaseFiles != null) {
                                foreach(DatabaseFile dbFile in mediaSetInfo.DatabaseFiles) {
                                    if(dbFile != null) {
                                        if(!string.IsNullOrEmpty(dbFile.PhysicalFilename)) {
                                            string root = Path.GetPathRoot(dbFile.PhysicalFilename);
                                            DriveInfo di = new DriveInfo(root);
                                            if(di.DriveType == DriveType.Fixed && di.IsReady) {
                                                return root;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return GetFirstFixedDrive();
        }


    }
}
