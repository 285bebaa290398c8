/*
 * An immutable pair of Azure retry values, a backoff period and a maximum retry count, with a
 * shared Disabled instance in which both are zero.
 */
using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    [Serializable]
    public class AzureRetrySettings
    {
        private readonly uint backoffPeriod;
        private readonly uint maxRetries;

        public AzureRetrySettings(int backoffPeriod, int maxRetries)
            : this((uint) backoffPeriod, (uint) maxRetries)
        {
            // These checks run after the chained uint constructor has stored the values; if either
            // range check fails, the constructor throws. The backoff must be in 0..65536, and
            // backoff times retries in 0..16777216.
            ArgumentHelper.AssertNotOutOfRange(backoffPeriod, 0, 65536, "Network Resiliency Config- Backoff Period");
            ArgumentHelper.AssertNotOutOfRange(backoffPeriod * maxRetries, 0, 16777216, "Network Resiliency Config- MaxRetries");
        }

        public AzureRetrySettings(uint backoffPeriod, uint maxRetries)
        {
            this.backoffPeriod = backoffPeriod;
            this.maxRetries = maxRetries;
        }

        public uint BackoffPeriod
        {
            get { return backoffPeriod; }
        }

        public uint MaxRetries
        {
            get { return maxRetries; }
        }

        public static AzureRetrySettings Disabled = new AzureRetrySettings(0, 0);
    }
}
