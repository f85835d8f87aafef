using System.ComponentModel;
using App.Licensing;
using LicenseRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>
    /// These tests share static licence state, so parallel runs are disabled for the whole
    /// assembly.
    /// </summary>
    public class StartTests
    {
        [LicenseProvider(typeof(EncryptedLicenseProvider))]
        private class LicensedComponent
        {
        }

        /// <summary>
        /// This class has no signed licence, so LicenseManager throws and the status records the
        /// call as Invalid from an external assembly.
        /// </summary>
        [Fact]
        public void AClassWithoutASignedLicenceIsRefused()
        {
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedComponent)));
            Assert.False(LicenseManager.IsValid(typeof(LicensedComponent)));
            Assert.Equal(LicenseResult.Invalid, LicenseStatusProvider.GetLicenseState());
            Assert.Equal(CallOrigin.ExternalAssembly, LicenseStatusProvider.GetLicenseStatus().LicenseInfo);
        }
    }
}
