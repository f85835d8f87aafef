using System;
using System.IO;
using App.Licensing;
using Xunit;

namespace App.Tests
{
    public class ShareStreamTests
    {
        [Fact]
        public void ARecordSavedBesideTheAssemblyIsLoadedBack()
        {
            // A GUID-based id keeps the record file unique to this run; the file is deleted after
            // loading.
            string pid = "T" + Guid.NewGuid().ToString("N");
            string folder = Path.GetDirectoryName(GetType().Assembly.Location);
            EncryptedLicenseProvider.LicenseData saved = new EncryptedLicenseProvider.LicenseData();
            saved.SerialNumber = 7;
            EncryptedLicenseProvider.SaveAssemblyLicense(ref saved, GetType(), false, pid);
            string stored = EncryptedLicenseProvider.TryReadFromShare(folder, pid);

            EncryptedLicenseProvider.LicenseData loaded = null;
            EncryptedLicenseProvider.LoadAssemblyLicense(ref loaded, GetType(), pid);
            File.Delete(folder + pid);

            // The stored text must equal a fresh encryption of the same record, so the encryption
            // gives the same output for the same data.
            Assert.Equal(saved.Encrypt(EncryptedLicenseProvider.EntropyPrimary, EncryptedLicenseProvider.EntropySecondary), stored);
            Assert.NotNull(loaded);
        }
    }
}
