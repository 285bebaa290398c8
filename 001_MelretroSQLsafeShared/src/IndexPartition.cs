using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A collection of IndexPartitions. This class has no other logic associated with it and simply exists to provide
    /// a strongly typed collection.
    /// </summary>
    public class IndexPartitionCollection : List<IndexPartition>
    {
    }

    /// <summary>
    /// Specifies metadata about a partition returned from sys.partitions or sys.dm_db_partition_stats.
    /// </summary>
    public class IndexPartition
    {
        /// <summary>
        /// Gets the partition ID.
        /// </summary>
        public readonly int PartitionId;
        /// <summary>
        /// Gets the number of pages reserved by the partition.
        /// </summary>
        public readonly long Pages;

        /// <summary>
        /// Constructor for creating an instance of this class.
        /// </summary>
        /// <param name="partitionId">The partitionid of the partition.</param>
        /// <param name="pages">The number of pages reserved by the partition.</param>
        public IndexPartition(int partitionId, long pages)
        {
            // Both fields are readonly and set only here, so an instance never changes after
            // construction. No range check is made, so zero or negative values are kept as given.
            this.PartitionId = partitionId;
            this.Pages = pages;
        }
    }
}
