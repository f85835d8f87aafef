/*
 * Offers two static entry points into the license provider. One refreshes license state under the
 * provider's shared lock and returns a built key string. The other fills six output flags from a
 * serial-match evaluation.
 */
using System.Threading;
using App.Licensing;
using App.Resources;

namespace LicenseRuntime
{
	internal class LicenseReporter
	{
		public static string GetLicenseReport(bool option1, bool option2, bool option3, bool option4, bool option5, bool option6)
		{
			bool lockTaken = false;
			object syncObject = default;

			try
			{
				// Passing lockTaken by ref lets the finally block release the monitor only when
				// Enter actually acquired it.
				Monitor.Enter(syncObject = EncryptedLicenseProvider.SyncRoot, ref lockTaken);
				EncryptedLicenseProvider.RefreshLicenseState(false);
				// The options are passed in a different order: option3 and option4 go second and
				// third, and option2 goes fourth.
				return EncryptedLicenseProvider.BuildLicenseKey(option1, option3, option4, option2, option5, option6);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(syncObject);
			}
		}

		public static void QueryLicenseFlags(string productName, out bool flag1, out bool flag2, out bool flag3, out bool flag4, out bool flag5, out bool flag6)
		{
			flag1 = flag2 = flag3 = flag4 = flag5 = flag6 = false;

			// When this check is true, the method returns with all six flags still false.
			if (ResourceStringDecoder.DecodeFlag(1032)) return;

			var decryptor = new EncryptedLicenseProvider.ResourceDecryptor
			{
				AllowCopy = true,
				EnableLogging = true,
				RequireActivation = true,
				AllowMigration = true,
				AllowReinstall = true,
				AllowTrial = true,
				DefaultProductName = productName
			};

			var result1 = false;
			var result2 = false;
			var result3 = false;
			var result4 = false;
			var result5 = false;
			var result6 = false;

			EncryptedLicenseProvider.EvaluateSerialMatch(0, decryptor, ref result1, ref result2, ref result3, ref result4, ref result5, ref result6);

			flag1 = result1;
			// The results are remapped: flag2 takes result4, flag3 takes result2, and flag4 takes
			// result3.
			flag2 = result4;
			flag3 = result2;
			flag4 = result3;
			flag5 = result5;
			flag6 = result6;
		}
	}
}
