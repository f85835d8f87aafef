using System;
using App.Licensing;

namespace LicenseRuntime
{
	internal static class HostServices
	{
		private static LicenseStatus instance;

		internal static event Action ShutdownRequested;

		/// <summary>
		/// The first call creates the one status of the process and then has the licence checked
		/// once; a call nested in that check gets the same status.
		/// </summary>
		public static LicenseStatus GetInstance()
		{
			// Only the first call locks, so a monitor that holds its own lock never waits here.
			if (instance == null)
			{
				lock (EncryptedLicenseProvider.SyncRoot)
				{
					if (instance == null)
					{
						instance = new LicenseStatus();
						EncryptedLicenseProvider.ValidateHostLicense();
					}
				}
			}
			return instance;
		}

		public static void Shutdown()
		{
			ShutdownRequested?.Invoke();
		}
	}
}
