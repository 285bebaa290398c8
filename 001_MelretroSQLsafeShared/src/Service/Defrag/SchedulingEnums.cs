/*
 * Serializable enums choosing the response to an unsupported online rebuild, and the kind and
 * timing of statistics updates.
 */
namespace Melretro.SQLsafe.Shared.Service.Defrag
{
    using System;

    [Serializable]
    public enum UnsupportedOnlineRebuildResponse
    {
        /// <summary>
        /// Default and Fail share value 1, so Default means failing.
        /// </summary>
        Default = 1,
        Fail = 1,
        OfflineRebuild = 2,
        Reorganize = 3,
        Skip = 4
    }

    [Serializable]
    public enum StatisticsUpdateType
    {
        Default = 0,
        Fullscan = 1,
        Percent = 2,
        Rows = 3,
        Resample = 4
    }

    [Serializable]
    public enum StatisticsUpdateOccuranceType
    {
        /// <summary>
        /// Default equals Never, so statistics are not updated unless chosen.
        /// </summary>
        Default = 1,
        Never = 1,
        BeforeAnalysis = 2,
        BeforeOptimization = 3
    }

}
