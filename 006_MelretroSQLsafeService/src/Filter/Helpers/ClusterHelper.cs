using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Service.Filter.Helpers {
    /// <summary>
    /// this class is used to find whether the particular machine belongs to a cluster or not
    /// </summary>
    public static class ClusterHelper {
        /// <summary>
        /// This method calls IsClustered method of SQLsafeShared.WmiHelper class
        /// </summary>
        public static bool IsCluster(string machineName) {
            // A new WmiHelper is created per call, so nothing is cached between cluster checks.
            WmiHelper helper = new WmiHelper();
            return helper.IsClustered(machineName);
        }       

    }
}
