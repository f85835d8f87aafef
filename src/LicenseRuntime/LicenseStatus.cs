/*
 * Holds a snapshot of license properties and reads or writes the customer name stored with the
 * license. Both GetLicenseText and SetLicenseText take the provider's shared lock and build the
 * formatted key. They then load license data from the registry, assembly and file sources, in that
 * order, into one reference before touching CustomerName. EffectiveLicenseState combines the
 * internal isLicensed and currentState fields with the value set through the write-only
 * LicenseState property.
 */
using System;
using System.Collections;
using App.Licensing;
using App.Resources;

namespace LicenseRuntime
{
	internal class LicenseStatus
	{
		internal bool isLicensed;
		internal LicenseResult currentState;

		internal LicenseStatus() { }

		public bool FloatingLicense { get; set; }
		public string LicenseServer { get; set; } = ResourceStringDecoder.Decode(3992);
		public string ProductKey { get; set; } = ResourceStringDecoder.Decode(3992);
		public DateTime ExpirationDate { get; set; } = DateTime.Now;

		public bool IsRegistered { get; set; }

		public bool IsEvaluation { get; set; }

		public int ExpirationDays { get; set; }

		public int GraceDays { get; set; }

		public int Executions { get; set; }

		public int ExecutionLimit { get; set; }

		public bool IsDemo { get; set; }

		public bool IsLocked { get; set; }

		public int Runtime { get; set; }

		public bool IsLoaded { get; set; }

		public int GlobalTime { get; set; }

		public int TimeOffset { get; set; }

		public int Instances { get; set; }

		public bool IsRemote { get; set; }

		public bool IsActivated { get; set; }

		public string GetLicenseText()
		{
			try
			{
				// This is the same lock LicenseReporter takes, so these loads do not interleave
				// with report building.
				lock (EncryptedLicenseProvider.SyncRoot)
				{
					EncryptedLicenseProvider.BuildFormattedKey(true);
					EncryptedLicenseProvider.LicenseData data = null;
					EncryptedLicenseProvider.LoadRegistryLicense(ref data, null, true);
					EncryptedLicenseProvider.LoadAssemblyLicense(ref data, this.GetType(), null);
					EncryptedLicenseProvider.LoadFileLicense(ref data, null, true);
					// When no source yields data, a new LicenseData is used instead. The decoded
					// tokens are replaced in the opposite direction to SetLicenseText.
					return (data ?? new EncryptedLicenseProvider.LicenseData()).CustomerName.Replace(ResourceStringDecoder.Decode(4672), ResourceStringDecoder.Decode(1292));
				}
			}
			catch { }

			// Any exception raised inside the lock ends here and yields an empty string.
			return "";
		}

		public void SetLicenseText(string text)
		{
			// Writes only when DecodeFlag(1036) is true, and failures are swallowed without notice.
			if (ResourceStringDecoder.DecodeFlag(1036))
			{
				try
				{
					lock (EncryptedLicenseProvider.SyncRoot)
					{
						EncryptedLicenseProvider.BuildFormattedKey(true);
						EncryptedLicenseProvider.LicenseData data = null;
						EncryptedLicenseProvider.LoadRegistryLicense(ref data, null, true);
						EncryptedLicenseProvider.LoadAssemblyLicense(ref data, this.GetType(), null);
						EncryptedLicenseProvider.LoadFileLicense(ref data, null, true);
						if (data == null) data = new EncryptedLicenseProvider.LicenseData();
						// A null text throws here, and the empty catch below swallows the
						// exception, so nothing is saved.
						data.CustomerName = text.Replace(ResourceStringDecoder.Decode(1292), ResourceStringDecoder.Decode(4672));
						EncryptedLicenseProvider.SaveLicense(ref data, this.GetType(), true, null);
					}
				}
				catch { }
			}
		}

		public bool IsSynced { get; set; }

		public string HardwareID { get; set; } = EncryptedLicenseProvider.MessageTokens.ProductNameTag;

		public SortedList Registry { get; set; } = new SortedList();

		private LicenseResult licenseState;

		public LicenseResult EffectiveLicenseState
		{
			get
			{
				// currentState overrides the stored state only when isLicensed is set and
				// currentState is one of four failure results. For example, isLicensed true with
				// Expired returns Expired. If isLicensed is false, or currentState is any other
				// value, the result falls back to licenseState.
				if (this.isLicensed) {
					if (this.currentState == LicenseResult.HardwareMismatch ||
						this.currentState == LicenseResult.Expired ||
						this.currentState == LicenseResult.Blocked ||
						this.currentState == LicenseResult.Invalid)
						return this.currentState;
				}
				return this.licenseState;
			}
		}

		/// <summary>
		/// This property is write-only. Reads go through EffectiveLicenseState, which may return
		/// currentState instead.
		/// </summary>
		public LicenseResult LicenseState
		{
			set => licenseState = value;
		}

		public LicenseResult CachedState { get; set; }

		public LicenseResult PendingState { get; set; }

		public CallOrigin LicenseInfo { get; set; }

		public bool IsOnline { get; set; }

		public bool IsVerified { get; set; }

		public bool IsStrict { get; set; }

		public bool IsNetworkChecked { get; set; }

		public bool IsTimeChecked { get; set; }

		public bool IsFingerprinted { get; set; }

		public bool IsReported { get; set; }

		public bool IsBackedUp { get; set; }

		public int RetryCount { get; set; }
	}
}
