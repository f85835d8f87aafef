namespace LicenseRuntime
{
	internal static class LicenseStatusProvider
	{
		public static LicenseStatus GetLicenseStatus() => HostServices.FMKIKIGMHBFPKCOHEPLEABAPDLBMDIBNIAII();

		/// <summary>
		/// Returns the state after the overrides from EffectiveLicenseState.
		/// </summary>
		public static LicenseResult GetLicenseState()
		{
			return HostServices.FMKIKIGMHBFPKCOHEPLEABAPDLBMDIBNIAII().EffectiveLicenseState;
		}
	}
}
