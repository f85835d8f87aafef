using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using App.Licensing;
using LicenseRuntime;
using LicenseServer;
using Xunit;

namespace App.Tests
{
    public class LicenseServerTests : IDisposable
    {
        private readonly string address;
        private readonly ServiceHost host;

        public LicenseServerTests()
        {
            // Port 0 makes the OS pick a free port, and the listener is stopped so the service
            // host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            address = "net.tcp://127.0.0.1:" + port + "/License";
            host = RefusingLicenseService.Start(address);
        }

        public void Dispose()
        {
            host.Close();
        }

        private static bool AskService(EncryptedLicenseProvider.ResourceDecryptor settings, out LicenseResult result)
        {
            // Seeded with Valid so the assertions show that ValidateViaService overwrote it.
            result = LicenseResult.Valid;
            string caption;
            return EncryptedLicenseProvider.ValidateViaService(EncryptedLicenseProvider.EntropyPrimary, EncryptedLicenseProvider.EntropySecondary,
                settings, settings, ref result, true, false, out caption, SecurityMode.None, null);
        }

        [Fact]
        public void TheFloatingLicenceServerRefusesAndNoSessionIsKept()
        {
            int sessions = EncryptedLicenseProvider.ChannelSession.GetSessionCount();
            LicenseResult result;
            // ContactEmail carries the service address. The refusing host answers Rejected, and no
            // session may be left registered afterwards.
            Assert.False(AskService(new EncryptedLicenseProvider.ResourceDecryptor { ContactEmail = address }, out result));
            Assert.Equal(LicenseResult.Rejected, result);
            Assert.Equal(sessions, EncryptedLicenseProvider.ChannelSession.GetSessionCount());

            // An address that is not a URI gives Invalid, not an unreachable or timeout result.
            Assert.False(AskService(new EncryptedLicenseProvider.ResourceDecryptor { ContactEmail = "not a uri" }, out result));
            Assert.Equal(LicenseResult.Invalid, result);
        }

        [Fact]
        public void TheActivationServiceCannotBeAskedHere()
        {
            LicenseResult result = LicenseResult.Valid;
            // ContactName holds the activation address. With an empty request the call returns
            // false and reports Invalid.
            EncryptedLicenseProvider.ResourceDecryptor settings = new EncryptedLicenseProvider.ResourceDecryptor { ContactName = "http://127.0.0.1:9/Activation.asmx" };
            Assert.False(EncryptedLicenseProvider.ValidateRemoteLicense(EncryptedLicenseProvider.EntropyPrimary, EncryptedLicenseProvider.EntropySecondary,
                new byte[0], settings, settings, ref result, true));
            Assert.Equal(LicenseResult.Invalid, result);
        }

        [Fact]
        public void ASessionPastItsIntervalClosesItselfAndShutsDown()
        {
            LicenseStatus status = HostServices.GetInstance();
            status.LicenseInfo = CallOrigin.Local;
            EncryptedLicenseProvider.ResourceDecryptor settings = new EncryptedLicenseProvider.ResourceDecryptor { ContactEmail = address, CheckClock = false };
            ChannelFactory<EncryptedLicenseProvider.ILicenseService> factory = new ChannelFactory<EncryptedLicenseProvider.ILicenseService>(
                new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            // The session is built already past its interval, so one Validate call performs a
            // check that fails against the refusing host.
            EncryptedLicenseProvider.ChannelSession session = new EncryptedLicenseProvider.ChannelSession(
                1, new byte[4], Guid.NewGuid(), 0, address, 0, settings, factory.CreateChannel(), factory);
            int sessions = EncryptedLicenseProvider.ChannelSession.GetSessionCount();
            EncryptedLicenseProvider.ChannelSession.RegisterSession(session.licenseKey, session);
            // lastCheck is private, so it is read by reflection to prove a failed check does not
            // advance it.
            FieldInfo lastCheck = typeof(EncryptedLicenseProvider.ChannelSession).GetField("lastCheck", BindingFlags.Instance | BindingFlags.NonPublic);
            object before = lastCheck.GetValue(session);
            bool shutdown = false;
            Action onShutdown = () => shutdown = true;
            // ShutdownRequested is static, so the handler is removed in finally to keep it from
            // firing in later tests.
            HostServices.ShutdownRequested += onShutdown;
            try
            {
                session.Validate(null);
            }
            finally
            {
                HostServices.ShutdownRequested -= onShutdown;
            }

            // A failed overdue check caches ServerUnreachable, unregisters the session and
            // requests shutdown.
            Assert.Equal(before, lastCheck.GetValue(session));
            Assert.Equal(LicenseResult.ServerUnreachable, status.CachedState);
            Assert.Equal(sessions, EncryptedLicenseProvider.ChannelSession.GetSessionCount());
            Assert.True(shutdown);
        }

        [Fact]
        public void TheExitCheckReachesEverySessionWhenOneClosesItself()
        {
            // The status instance is shared across tests, so the origin is set explicitly before
            // any session runs.
            HostServices.GetInstance().LicenseInfo = CallOrigin.Local;
            EncryptedLicenseProvider.ResourceDecryptor settings = new EncryptedLicenseProvider.ResourceDecryptor { ContactEmail = address, CheckClock = false };
            ChannelFactory<EncryptedLicenseProvider.ILicenseService> factory = new ChannelFactory<EncryptedLicenseProvider.ILicenseService>(
                new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            int sessions = EncryptedLicenseProvider.ChannelSession.GetSessionCount();
            for (int i = 0; i < 2; i++)
            {
                EncryptedLicenseProvider.ChannelSession session = new EncryptedLicenseProvider.ChannelSession(
                    1, new byte[4], Guid.NewGuid(), 0, address, 0, settings, factory.CreateChannel(), factory);
                EncryptedLicenseProvider.ChannelSession.RegisterSession(session.licenseKey, session);
            }

            // Both sessions close themselves during ValidateAll. The count only returns to its
            // start if iteration carries on past each removal.
            EncryptedLicenseProvider.ChannelSession.ValidateAll(true);

            Assert.Equal(sessions, EncryptedLicenseProvider.ChannelSession.GetSessionCount());
        }
    }
}
