using System.IO;

namespace SQLSafeCloud.Cloud
{
    /// <summary>
    /// A stream over a backup archive kept in Amazon S3, which remembers the archive's name.
    /// </summary>
    public abstract class AmazonAbstractStream : Stream
    {
        /// <summary>
        /// The name of the archive in the bucket.
        /// </summary>
        public string FileName { get; protected set; }
    }
}
