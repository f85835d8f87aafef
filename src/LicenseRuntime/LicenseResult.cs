namespace LicenseRuntime
{
	/// <summary>
	/// Invalid is the zero value, so an unset field reads as Invalid.
	/// </summary>
	internal enum LicenseResult
	{
		Invalid,
		Valid,
		Rejected,
		ServerUnreachable,
		ServerTimeout,
		Expired,
		UpgradeRequired,
		TrialExpired,
		TrialExpiredUpgradable,
		HardwareMismatch,
		Blocked
	}
}
