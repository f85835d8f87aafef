using LicenseRuntime;
using Xunit;

namespace App.Tests
{
    public class LicenseStatusTests
    {
        /// <summary>
        /// A non-Valid currentState replaces the stored state only while licensed; an unlicensed
        /// status reports its stored Valid.
        /// </summary>
        [Theory]
        [InlineData(true, (int)LicenseResult.HardwareMismatch, (int)LicenseResult.HardwareMismatch)]
        [InlineData(true, (int)LicenseResult.Rejected, (int)LicenseResult.Valid)]
        [InlineData(false, (int)LicenseResult.Expired, (int)LicenseResult.Valid)]
        public void ACurrentFailureOverridesOnlyALicensedState(bool licensed, int current, int effective)
        {
            LicenseStatus status = new LicenseStatus();
            status.isLicensed = licensed;
            status.currentState = (LicenseResult)current;
            status.LicenseState = LicenseResult.Valid;
            Assert.Equal((LicenseResult)effective, status.EffectiveLicenseState);
        }
    }
}
