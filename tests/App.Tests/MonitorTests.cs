using System;
using System.Diagnostics;
using System.Threading;
using App.Licensing;
using LicenseRuntime;
using Xunit;

namespace App.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void TheTrialCheckMarksALicensedProcessExpiredOnItsFirstTick()
        {
            LicenseStatus status = HostServices.GetInstance();
            // The status is a process-wide instance, so every field this test changes is saved
            // here and restored in finally.
            bool licensed = status.isLicensed;
            LicenseResult current = status.currentState, state = status.EffectiveLicenseState, cached = status.CachedState;
            CallOrigin origin = status.LicenseInfo;
            int days = status.ExpirationDays;
            try
            {
                status.isLicensed = true;
                status.currentState = LicenseResult.Valid;
                status.LicenseState = LicenseResult.Valid;
                status.LicenseInfo = CallOrigin.Local;
                EncryptedLicenseProvider.ResourceDecryptor settings = new EncryptedLicenseProvider.ResourceDecryptor();
                settings.AutoRenew = true;
                settings.TrialPeriodDays = 1;
                settings.CheckClock = false;
                settings.LogFailures = false;
                EncryptedLicenseProvider.LicenseData data = new EncryptedLicenseProvider.LicenseData();
                // With TrialPeriodDays 1 and an expiry three days back, the first tick must set
                // ExpirationDays to 4 and the state to Expired.
                data.ExpiryDate = DateTime.Today.AddDays(-3);

                EncryptedLicenseProvider.StartMonitors(settings, data, GetType());
                Stopwatch watch = Stopwatch.StartNew();
                // The monitors tick on another thread, so this polls for up to ten seconds instead
                // of sleeping for a fixed time.
                while (status.CachedState != LicenseResult.Expired && watch.Elapsed < TimeSpan.FromSeconds(10))
                    Thread.Sleep(50);

                Assert.Equal(4, status.ExpirationDays);
                Assert.Equal(LicenseResult.Expired, LicenseStatusProvider.GetLicenseState());
                Assert.Equal(LicenseResult.Expired, status.CachedState);
            }
            finally
            {
                status.isLicensed = licensed;
                status.currentState = current;
                status.LicenseState = state;
                status.CachedState = cached;
                status.LicenseInfo = origin;
                status.ExpirationDays = days;
            }
        }
    }
}
