// Stand-in for the outside licensing library DeployLX.Licensing.v4 (it can't be had).
// It never finds a valid licence: no SecureLicense is ever created outside this assembly, and none is created inside it.
using System;

namespace DeployLX.Licensing.v4
{
    public interface ILimit
    {
    }

    public interface IExtendableLimit : ILimit
    {
        bool CanExtend { get; }
    }

    public class LimitCollection
    {
        internal LimitCollection()
        {
        }

        public int Count
        {
            get { return 0; }
        }

        public ILimit FindLimitByType(Type type, bool searchChildren)
        {
            return null;
        }
    }

    public class TimeMonitor
    {
        internal TimeMonitor()
        {
        }

        public TimeSpan TimeRemaining
        {
            get { return TimeSpan.Zero; }
        }
    }

    public class SecureLicense
    {
        private readonly LimitCollection limits = new LimitCollection();

        internal SecureLicense()
        {
        }

        public LimitCollection Limits
        {
            get { return limits; }
        }

        public bool IsTrial
        {
            get { return true; }
        }

        public bool IsActivated
        {
            get { return false; }
        }

        public string SerialNumber
        {
            get { return string.Empty; }
        }

        public string Type
        {
            get { return string.Empty; }
        }

        public TimeMonitor GetTimeMonitor()
        {
            return null;
        }
    }

    public class SecureLicenseContext
    {
        private SecureLicenseContext()
        {
        }

        public static SecureLicenseContext CreateResolveContext(SecureLicense license)
        {
            return new SecureLicenseContext();
        }

        /// <summary>
        /// Makes no extension code.
        /// </summary>
        public string MakeExtensionLimitCode(IExtendableLimit limit)
        {
            return string.Empty;
        }
    }
}
