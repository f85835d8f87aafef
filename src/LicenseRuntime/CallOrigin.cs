namespace LicenseRuntime
{
	/// <summary>
	/// Origin of a licence check; a class refused by LicenseManager is recorded as
	/// ExternalAssembly.
	/// </summary>
	internal enum CallOrigin
	{
		Local,
		ExternalAssembly
	}
}
