namespace Melretro.SQLsafe.Shared.Service.Backup
{
    using System;

    /// <summary>
    /// Settings struct for configuring error retries in the SQL Engine.
    /// </summary>
    [Serializable]
    public sealed class IoErrorRetrySettings : IEquatable<IoErrorRetrySettings>
    {
        /// <summary>
        /// All-zero settings are the disabled state. IsDisabled compares by value against this
        /// instance.
        /// </summary>
        public static IoErrorRetrySettings Disabled = new IoErrorRetrySettings(0, 0, 0);
        /// <summary>
        /// Refers to the same object as Disabled, so retries are off unless they are configured.
        /// </summary>
        public static IoErrorRetrySettings Default = IoErrorRetrySettings.Disabled;
        /// <summary>
        /// Retries every 10 seconds, for up to 300 seconds per error, with a total of 3600 seconds
        /// (60 minutes).
        /// </summary>
        public static IoErrorRetrySettings DefaultOn = new IoErrorRetrySettings(10, 5 * 60, 60 * 60);
        private readonly uint retryInterval;
        private readonly uint retrySeconds;
        private readonly uint totalRetrySeconds;

        /// <summary>
        /// Initializes a new instance of the <see cref="IoErrorRetrySettings"/> struct.
        /// </summary>
        /// <param name="retryInterval">The retry interval (in seconds).  Valid range = [0, 65536].</param>
        /// <param name="retrySeconds">The retry seconds.  Valid range = [0, 16777216].</param>
        /// <param name="totalRetrySeconds">The total retry seconds.  Valid range = [0, 16777216].</param>
        public IoErrorRetrySettings(int retryInterval, int retrySeconds, int totalRetrySeconds)
            : this((uint)retryInterval, (uint)retrySeconds, (uint)totalRetrySeconds)
        {
            ArgumentHelper.AssertNotOutOfRange(retryInterval, 0, 1 << 16, "retryInterval");
            ArgumentHelper.AssertNotOutOfRange(retrySeconds, 0, 1 << 24, "retrySeconds");
            ArgumentHelper.AssertNotOutOfRange(retrySeconds, 0, 1 << 24, "totalRetrySeconds");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IoErrorRetrySettings"/> struct.
        /// </summary>
        /// <param name="retryInterval">The retry interval (in seconds).</param>
        /// <param name="retrySeconds">The retry seconds.</param>
        /// <param name="totalRetrySeconds">The total retry seconds.</param>
        public IoErrorRetrySettings(uint retryInterval, uint retrySeconds, uint totalRetrySeconds)
        {
            this.retryInterval = retryInterval;
            this.retrySeconds = retrySeconds;
            this.totalRetrySeconds = totalRetrySeconds;
        }

        /// <summary>
        /// Gets the retry interval (in seconds).
        /// </summary>
        public uint RetryInterval
        {
            get { return retryInterval; }
        }

        /// <summary>
        /// Gets the retry seconds.
        /// </summary>
        public uint RetrySeconds
        {
            get { return retrySeconds; }
        }

        /// <summary>
        /// Gets the total retry seconds.
        /// </summary>
        public uint TotalRetrySeconds
        {
            get { return totalRetrySeconds; }
        }

        /// <summary>
        /// Gets a <see cref="bool"/> value indicating whether this instance is disabled.
        /// </summary>
        public bool IsDisabled
        {
            // Value comparison, so any instance with all three values at zero counts as disabled.
            get { return this.Equals(Disabled); }
        }

        public override bool Equals(object obj)
        {
            var result = obj as IoErrorRetrySettings;
            if (result == null) return false;
            return Equals(result);
        }

        public override int GetHashCode()
        {
            return ArgumentHelper.GetHashCode(retryInterval, retrySeconds, totalRetrySeconds);
        }

        public override string ToString()
        {
            // Reports "Disabled" if either the per-error time or the total time is zero, even when
            // IsDisabled is false.
            if ((totalRetrySeconds == 0) || (retrySeconds == 0))
            {
                return "Disabled";
            }
            else
            {
                // The placeholders are out of argument order: {1} is the interval and {0} is the
                // per-error seconds. Minutes are truncated by integer division, so 3599 seconds
                // shows as 59.
                return string.Format("On each error retry every {1} seconds for up to {0} seconds.  Total retry time allowed is {2} minutes.",
                                     retrySeconds, retryInterval, totalRetrySeconds / 60);
            }
        }

        #region IEquatable<IoErrorRetrySettings> Members

        /// <summary>
        /// Compares field by field, which keeps it consistent with GetHashCode. A null argument
        /// gives false.
        /// </summary>
        public bool Equals(IoErrorRetrySettings other)
        {
            return ((other != null)
                    && (retryInterval == other.retryInterval)
                    && (retrySeconds == other.retrySeconds)
                    && (totalRetrySeconds == other.totalRetrySeconds));
        }

        #endregion

        /// <summary>
        /// Packs the values as follows: interval in bits 48 and up, per-error seconds in bits 24 to
        /// 47, total seconds in bits 0 to 23. For DefaultOn this is 10&lt;&lt;48 | 300&lt;&lt;24 |
        /// 3600 = 2814754100809232.
        /// </summary>
        public long ToInt64()
        {
            // Each value is widened to long before shifting, so the shift never wraps at 32 bits.
            long value = (long)retryInterval << (24+24)
                         | (long)retrySeconds << 24
                         | totalRetrySeconds;
            return value;
        }

        /// <summary>
        /// Reverses ToInt64 by masking each 24-bit field with 0xFFFFFF. The top field is taken from
        /// the arithmetic shift, so a negative input gives a sign-extended interval that is
        /// truncated by the uint cast.
        /// </summary>
        public static IoErrorRetrySettings FromInt64(long value)
        {
            return new IoErrorRetrySettings((uint)(value >> (24 + 24)),
                                            (uint)((value >> 24) & ((1 << 24) - 1)),
                                            (uint)(value & ((1 << 24) - 1)));
        }
    }
}
