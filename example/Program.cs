// The host's part: a program that carries the licence runtime marks a class for it, asks
// LicenseManager, and reads its state, hardware id and licence text. Arguments: an id for
// QueryLicenseFlags, a licence text to store, and a licence server's net.tcp URI.
using System;
using System.ComponentModel;
using System.ServiceModel;
using App.Licensing;
using LicenseRuntime;

namespace Example
{
    /// <summary>
    /// LicenseManager reads this attribute to choose the provider, so the IsValid and Validate
    /// calls below both run EncryptedLicenseProvider.GetLicense.
    /// </summary>
    [LicenseProvider(typeof(EncryptedLicenseProvider))]
    internal class LicensedFeature
    {
    }

    internal static class Program
    {
        static int Main(string[] args)
        {
            // IsValid asks with exceptions off and returns false on refusal. Validate asks with
            // them on and throws LicenseException.
            Console.WriteLine("1. IsValid: " + LicenseManager.IsValid(typeof(LicensedFeature)));
            try
            {
                LicenseManager.Validate(typeof(LicensedFeature));
                Console.WriteLine("1. Validate: granted");
            }
            catch (LicenseException e)
            {
                Console.WriteLine("1. Validate: refused: " + e.Message);
            }

            LicenseStatus status = LicenseStatusProvider.GetLicenseStatus();
            Console.WriteLine("2. state {0}; LicenseInfo {1}, isLicensed {2}, CachedState {3}, PendingState {4}",
                LicenseStatusProvider.GetLicenseState(), status.LicenseInfo, status.isLicensed, status.CachedState, status.PendingState);

            string report = LicenseReporter.GetLicenseReport(true, true, true, true, true, true);
            Console.WriteLine("3. hardware id: " + report);
            // Each of the six switches adds one part of the id, so this call gives a shorter id
            // than the full report.
            Console.WriteLine("3. hardware id without parts 2, 4 and 6: " + LicenseReporter.GetLicenseReport(true, false, true, false, true, false));

            // A missing or empty first argument falls back to this machine's own id.
            string id = args.Length > 0 && args[0].Length > 0 ? args[0] : report;
            bool flag1, flag2, flag3, flag4, flag5, flag6;
            LicenseReporter.QueryLicenseFlags(id, out flag1, out flag2, out flag3, out flag4, out flag5, out flag6);
            Console.WriteLine("4. flags of {0}: {1} {2} {3} {4} {5} {6}", id, flag1, flag2, flag3, flag4, flag5, flag6);

            // Only a non-empty second argument replaces the stored text, so an empty one just
            // prints what is stored.
            if (args.Length > 1 && args[1].Length > 0)
                status.SetLicenseText(args[1]);
            Console.WriteLine("5. licence text: \"" + status.GetLicenseText() + "\"");

            if (args.Length > 2)
            {
                // The server URI goes in ContactEmail because GetLicense's floating check reads
                // the server from there too.
                EncryptedLicenseProvider.ResourceDecryptor settings = new EncryptedLicenseProvider.ResourceDecryptor { ContactEmail = args[2] };
                LicenseResult result = LicenseResult.Valid;
                string caption;
                bool granted = EncryptedLicenseProvider.ValidateViaService(EncryptedLicenseProvider.EntropyPrimary, EncryptedLicenseProvider.EntropySecondary,
                    settings, settings, ref result, true, false, out caption, SecurityMode.None, null);
                Console.WriteLine("6. floating licence from {0}: {1}, {2}; sessions {3}", args[2], granted, result, EncryptedLicenseProvider.ChannelSession.GetSessionCount());
            }
            return 0;
        }
    }
}
