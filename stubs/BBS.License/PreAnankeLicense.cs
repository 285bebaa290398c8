// Stand-in for the legacy (pre-Ananke, Bamboo-based) licence record that 001's
// LicenseHelper.ConvertPreAnankeLicense takes: only the members it reads. It holds no licence: it
// has no way to be read from a key, and reads as an expired trial for no server.
using System;

namespace Melretro.SQLsafe.Shared.Compatibility
{
    public sealed class PreAnankeLicense
    {
        private readonly LicensedProduct product = new LicensedProduct();

        private PreAnankeLicense()
        {
        }

        public string Server
        {
            get { return string.Empty; }
        }

        public bool IsEnterprise
        {
            get { return false; }
        }

        public LicensedProduct Product
        {
            get { return product; }
        }

        public bool IsTrialLicense()
        {
            return true;
        }

        public bool IsPermanentLicense()
        {
            return false;
        }

        /// <summary>
        /// The licensed product entry of a legacy licence.
        /// </summary>
        public sealed class LicensedProduct
        {
            public DateTime ExpirationDate
            {
                get { return DateTime.MinValue; }
            }
        }
    }
}
