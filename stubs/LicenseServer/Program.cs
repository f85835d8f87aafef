// Stand-in for the floating-licence server that the runtime asks over WCF: it hosts
// ILicenseService on NetTcpBinding(SecurityMode.None) at the net.tcp URI given as its argument.
// A licence-server stand-in always refuses: every reply is the single byte 1, which the client
// reads as a rejection. Each request's length and first byte (0 activation, 1 re-check, 2 exit)
// are printed.
using System;
using System.ServiceModel;
using System.Threading;
using App.Licensing;

namespace LicenseServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class RefusingLicenseService : EncryptedLicenseProvider.ILicenseService
    {
        public byte[] EIGwTGOrLkVIf0FnPhJw9iR(byte[] request)
        {
            Console.WriteLine("request of {0} bytes, first byte {1}", request.Length, request.Length > 0 ? request[0] : -1);
            return new byte[] { 1 };
        }

        internal static ServiceHost Start(string uri)
        {
            ServiceHost host = new ServiceHost(new RefusingLicenseService(), new Uri(uri));
            host.AddServiceEndpoint(typeof(EncryptedLicenseProvider.ILicenseService), new NetTcpBinding(SecurityMode.None), "");
            host.Open();
            return host;
        }
    }

    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe net.tcp://127.0.0.1:PORT/License");
                return 2;
            }
            RefusingLicenseService.Start(args[0]);
            Console.WriteLine("listening on " + args[0]);
            // Serves until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
