/*
 * Gives static shortcuts to the LicenseStatus instance from HostServices and to its effective
 * license state.
 */
namespace LicenseRuntime
{
	internal static class LicenseStatusProvider
	{
		public static LicenseStatus GetLicenseStatus() => HostServices.GetInstance();

		public static LicenseResult GetLicenseState()
		{
			return HostServices.GetInstance().EffectiveLicenseState;
		}
	}
}
