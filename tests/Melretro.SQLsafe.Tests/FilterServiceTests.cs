using Xunit;

namespace Melretro.SQLsafe.Tests
{
    /// <summary>
    /// The filter service started from a console, with SQLvdbCmd as its client.
    /// </summary>
    public class FilterServiceTests
    {
        [Fact]
        public void CleanupVdbReachesTheRunningServiceAndFailsWhenItIsStopped()
        {
            string output;
            using (Programs.StartService())
            {
                Assert.Equal(0, Programs.Run("SQLvdbCmd.exe", out output, "CleanupVDB"));
                Assert.Contains("SUCCESS", output);
            }

            Assert.Equal(1, Programs.Run("SQLvdbCmd.exe", out output, "CleanupVDB"));
            Assert.Contains("FAILED", output);
        }
    }
}
