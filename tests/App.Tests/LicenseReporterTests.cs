using LicenseRuntime;
using Xunit;

namespace App.Tests
{
    public class LicenseReporterTests
    {
        [Fact]
        public void TheHardwareIdIsStableAndFollowsTheExcludedParts()
        {
            // Equal flags must give the same id on every call, and clearing three of the six parts
            // must change it.
            string all = LicenseReporter.GetLicenseReport(true, true, true, true, true, true);
            Assert.NotEqual("", all);
            Assert.Equal(all, LicenseReporter.GetLicenseReport(true, true, true, true, true, true));
            string fewer = LicenseReporter.GetLicenseReport(true, false, true, false, true, false);
            Assert.NotEqual(all, fewer);
            Assert.Equal(fewer, LicenseReporter.GetLicenseReport(true, false, true, false, true, false));
        }
    }
}
