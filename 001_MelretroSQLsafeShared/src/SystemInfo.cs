/*
 * Holds facts about the local hardware: maker, model, CPU name, and core and logical processor
 * counts. Its setters are internal, so values are filled in inside this assembly, for example by
 * WmiHelper.GetSystemInfo.
 */
namespace Melretro.SQLsafe.Shared
{
    public struct SystemInfo
    {
        private string manufacturer;
        private string model;
        private string cpu;
        private int numberOfLogicalProcessors;
        private int numberOfCores;

        public string Manufacturer
        {
            // A null from WMI or a field never set reads as "Unknown", and Model and CPU work the
            // same way.
            get { return manufacturer ?? "Unknown"; }
            internal set { manufacturer = value; }
        }

        public string Model
        {
            get { return model ?? "Unknown"; }
            internal set { model = value; }
        }

        public string CPU
        {
            get { return cpu ?? "Unknown"; }
            internal set { cpu = value; }
        }

        public int NumberOfLogicalProcessors
        {
            // The counts have no fallback and read as 0 when never set.
            get { return numberOfLogicalProcessors; }
            internal set { numberOfLogicalProcessors = value; }
        }

        public int NumberOfCores
        {
            get { return numberOfCores; }
            internal set { numberOfCores = value; }
        }
    }
}
