/*
 * Shared string constants: relative paths for cluster groups, resources and dependencies, plus a
 * script file name and a metadata subfolder.
 */
using System;

namespace Melretro.SQLsafe.Application.CommandLine.Workers
{
    public static class Constants
    {
        /// <summary>
        /// Verbatim strings keep each single backslash as a path separator.
        /// </summary>
        public const String REG_CLUSTER_GROUPS = @"Cluster\Groups";
        public const String REG_CLUSTER_RESOURCES = @"Cluster\Resources";
        public const String REG_CLUSTER_DEPENDENCIES = @"Cluster\Dependencies";

        public const String CLUSTER_SCRIPT_FILENAME = @"SQLvdbFilterServiceResource.vbs";
        public const String CLUSTER_METADATA_SUBFOLDER = @"SQLvdb\FilterMetadata";
    }
}
