using System.IO;
using System.Reflection;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using Xunit;

namespace Melretro.SQLsafe.LicensingIO.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Calls GetLicense by name in Licensing.dll, as the filter service does: with no licence it
        /// reports an expired trial.
        /// </summary>
        [Fact]
        public void GetLicenseWithoutLicenceReportsExpiredTrial()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(LicensingTests).Assembly.Location), "Licensing.dll");
            Assembly licensing = Assembly.Load(AssemblyName.GetAssemblyName(path));
            MethodInfo getLicense = licensing.GetType("Melretro.SQLSafe.Licensing.LicenseHelper").GetMethod("GetLicense", BindingFlags.Static | BindingFlags.Public);

            CombinedLicenseInfo info = getLicense.Invoke(null, null) as CombinedLicenseInfo;

            Assert.NotNull(info);
            Assert.True(info.IsExpired);
            Assert.True(info.IsTrial);
            Assert.False(info.IsPermanent);
            Assert.Equal(0, info.DaysToExpire);
        }
    }
}
