/*
 * Runs the periodic licence enforcement: a trial check turns elapsed days into a days-used count,
 * and a usage check adds one to a count on each call. Once its count passes the allowed limit and
 * the attempt counters agree, each check does the same things: it marks the licence expired or
 * upgrade-required in the host services, stops its timer, may show a message built from a token
 * template, and may disable the main window and end the process. Both checks run under
 * EncryptedLicenseProvider.MonitorLock and save the changed state through SaveLicense before they
 * test the limit. The file also holds a component class that starts LicenseManager validation
 * through this provider, the License object the provider returns, and an RSA key container that
 * loads its parts from XML or RSAParameters.
 */
using System;
using System.Xml;
using System.IO;

using System.Windows.Forms;
using System.ServiceModel;
using System.Management;

namespace App.Licensing
{

    internal partial class EncryptedLicenseProvider : System.ComponentModel.LicenseProvider
    {

        private partial class ScheduledCheck
        {
            /// <summary>
            /// Timer callback that turns the whole days since the stored date into the days-used
            /// count held in LicenseVersion, then enforces the trial limit. Exceptions inside the
            /// enforcement block are caught and ignored, so a failure there ends the callback
            /// without any report.
            /// </summary>
            internal void CheckTrialExpiry(object state)
            {


                int previousCount;
                DateTime today;
                int remaining;
                string message;








                // lockTaken lets the finally block release the monitor only when Enter actually
                // succeeded.
                bool lockTaken = false;
                object lockObject = default;
                try
                {



                    // Both timer checks take the shared MonitorLock, so trial and usage updates to
                    // the licence state never interleave.
                    System.Threading.Monitor.Enter(lockObject = EncryptedLicenseProvider.MonitorLock, ref lockTaken);


                    previousCount = licenseState.LicenseVersion;


                    // previousCount equals LicenseVersion here, so this is true exactly when the
                    // gap to ExpiryDate is at least one whole day in either direction;
                    // TimeSpan.Days truncates, so a 23-hour gap counts as zero and nothing
                    // changes.
                    if (previousCount != licenseState.LicenseVersion + Math.Abs(DateTime.Now.Subtract(licenseState.ExpiryDate).Days))
                    {
                        // Only a forward gap is added: with ExpiryDate at midnight of day D and
                        // now at 10:00 on D+3, Days is 3 and the count grows by 3. A clock set
                        // earlier than ExpiryDate adds nothing.
                        if (DateTime.Now.CompareTo(licenseState.ExpiryDate) > 0)
                            licenseState.LicenseVersion += Math.Abs(DateTime.Now.Subtract(licenseState.ExpiryDate).Days);


                        // The stored date moves to today's midnight in both directions, so the
                        // hours already passed today still count toward the next whole day.
                        today = new System.DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                        licenseState.ExpiryDate = today;



                        // The host is told the new count before SaveLicense is handed the updated state.
                        LicenseRuntime.HostServices.GetInstance().ExpirationDays = licenseState.LicenseVersion;


                        // Saves the new count and date before the limit test, so a process exit
                        // further down does not lose them.
                        EncryptedLicenseProvider.SaveLicense(ref licenseState, checkType, true, null);



                    }

                    // Strictly greater: with TrialPeriodDays 30, day 30 is still allowed and day
                    // 31 starts enforcement.
                    if (licenseState.LicenseVersion > license.TrialPeriodDays)
                    {

                        // counted lets each ScheduledCheck instance add at most one attempt,
                        // however many ticks pass after the limit.
                        if (counted == false)
                        {

                            Counters.attempts++;
                            counted = true;

                        }


                        // With live checking, enforcement waits until attempts reach maxAttempts;
                        // without it, the single attempt just recorded is enough.
                        if (
                            ((license.AllowLiveCheck == true) && (Counters.maxAttempts <= Counters.attempts))
                            ||
                            ((license.AllowLiveCheck == false) && (Counters.attempts > 0))
                            )
                        {

                            try
                            {

                                // AllowUpgrade picks UpgradeRequired over Expired as the result
                                // reported to the host.
                                if (license != null && license.AllowUpgrade)
                                    LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.UpgradeRequired;
                                else LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.Expired;

                                // The effective state is copied to CachedState for a local caller
                                // and to PendingState for a call from an external assembly; any
                                // other origin gets neither.
                                if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.Local)
                                    LicenseRuntime.HostServices.GetInstance().CachedState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;

                                if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.ExternalAssembly)
                                    LicenseRuntime.HostServices.GetInstance().PendingState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;

                                // The reminder timer is stopped before any message appears, so no
                                // further ticks run this check.
                                ReminderTimer.Dispose();

                                if (license.LogFailures)
                                {


                                    {

                                        // Inside this branch the count already exceeds the trial
                                        // period, so remaining is clamped to 0; for example, 31
                                        // days used of 30 gives -1, then 0.
                                        remaining = license.TrialPeriodDays - licenseState.LicenseVersion;
                                        if (remaining < 0) remaining = 0;

                                    }
                                    // The message template is read from the SupportUrl setting;
                                    // the days-used, days-allowed and days-left tokens are
                                    // replaced in turn.
                                    message = license.SupportUrl;
                                    message = message.Replace(EncryptedLicenseProvider.MessageTokens.DaysUsedToken, licenseState.LicenseVersion.ToString());
                                    message = message.Replace(EncryptedLicenseProvider.MessageTokens.DaysAllowedToken, license.TrialPeriodDays.ToString());
                                    message = message.Replace(EncryptedLicenseProvider.MessageTokens.DaysLeftToken, remaining.ToString());

                                    if (license.CheckClock)
                                    {

                                        // When the watchdog is enabled, a new reminder timer
                                        // starts after WatchdogDelay, repeats every 30000 ms and
                                        // replaces LicenseTimerHandler.reminderTimer.
                                        if (EncryptedLicenseProvider.WatchdogEnabled)
                                            EncryptedLicenseProvider.LicenseTimerHandler.reminderTimer =
                                                new System.Threading.Timer(
                                                    new System.Threading.TimerCallback(new EncryptedLicenseProvider.LicenseTimerHandler().OnReminder),
                                                    null, EncryptedLicenseProvider.WatchdogDelay, 30000);

                                        try
                                        {
                                            // Any exception from disabling the main window is
                                            // ignored, so the message is still shown.
                                            EncryptedLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch { }

                                    }

                                    ShowMessage(message);


                                }


                                // With CheckClock set, the current process is terminated with exit
                                // code 1; an exception from that call is ignored and the callback
                                // returns.
                                if (license.CheckClock)
                                {
                                    try
                                    {
                                        EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                    }
                                    catch { }
                                    return;
                                }



                            }
                            catch { }


                        }



                    }


                }
                finally
                {
                    // Released in finally, so an exception, including one from SaveLicense, cannot
                    // leave MonitorLock held against the other timer check.
                    if (lockTaken) System.Threading.Monitor.Exit(lockObject);
                }

            }


        }

        /// <summary>
        /// Usage-count counterpart of the trial check: each CheckUsage call adds one to the count
        /// and enforces the limit held in settings.CacheMinutes. Instance is a static reference
        /// that ReleaseInstance clears.
        /// </summary>
        private class UsageReminder
        {
            internal static UsageReminder Instance;
            internal System.Threading.Timer UsageTimer;
            private EncryptedLicenseProvider.ResourceDecryptor settings;
            private EncryptedLicenseProvider.LicenseData state;
            internal EncryptedLicenseProvider.ReminderCounters Counters;
            private bool counted;
            private System.Type targetType;

            /// <summary>
            /// Stops the usage timer if one exists and drops the static reference, so a later setup
            /// can create a new reminder.
            /// </summary>
            public void ReleaseInstance()
            {
                if (UsageTimer != null) UsageTimer.Dispose();
                Instance = null;
            }

            byte[] keyData = new byte[0];
            byte[] keyExtra = new byte[0];


            /// <summary>
            /// Stores the settings, state and target type that CheckUsage and SaveLicense use; the
            /// two key arrays replace the empty defaults.
            /// </summary>
            public UsageReminder(
                EncryptedLicenseProvider.ResourceDecryptor licenseSettings,
                EncryptedLicenseProvider.LicenseData licenseState,
                System.Type type,
                byte[] data,
                byte[] extra)
            {
                settings = licenseSettings;
                state = licenseState;
                targetType = type;
                keyData = data;
                keyExtra = extra;
            }

            /// <summary>
            /// Unlike the trial check, the enforcement here is not wrapped in a catch, so an
            /// exception leaves the callback once the finally block has released the lock.
            /// </summary>
            internal void CheckUsage(object timerState)
            {


                int remaining;
                string message;






                bool lockTaken = false;
                object lockObject = default;
                try
                {


                    System.Threading.Monitor.Enter(lockObject = EncryptedLicenseProvider.MonitorLock, ref lockTaken);

                    // The count is raised before the host report and SaveLicense, so both see the new
                    // value.
                    state.LicenseType++;

                    // Reports the new count to the host as GlobalTime.
                    LicenseRuntime.HostServices.GetInstance().GlobalTime = state.LicenseType;

                    EncryptedLicenseProvider.SaveLicense(ref state, targetType, true, null);


                    // Inclusive limit, unlike the trial check: with CacheMinutes 5, the tick that
                    // raises the count from 4 to 5 already starts enforcement.
                    if (state.LicenseType >= settings.CacheMinutes)
                    {

                        // Records at most one attempt per reminder instance.
                        if (counted == false)
                        {

                            Counters.attempts++;
                            counted = true;

                        }


                        // Same attempt rule as the trial check: reach maxAttempts with live
                        // checking, or any attempt without it.
                        if (
                            ((settings.AllowLiveCheck == true) && (Counters.maxAttempts <= Counters.attempts))
                            ||
                            ((settings.AllowLiveCheck == false) && (Counters.attempts > 0))
                            )
                        {




                            if (settings != null && settings.AllowUpgrade)
                                LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.UpgradeRequired;
                            else LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.Expired;

                            if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.Local)
                                LicenseRuntime.HostServices.GetInstance().CachedState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;

                            if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.ExternalAssembly)
                                LicenseRuntime.HostServices.GetInstance().PendingState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;

                            // UsageTimer must be assigned before the first tick reaches this
                            // point.
                            UsageTimer.Dispose();

                            // The message is shown only when AllowVirtual is set; the termination
                            // below depends on CheckClock alone.
                            if (settings.AllowVirtual)
                            {

                                {
                                    // The count is at least CacheMinutes here, so remaining always
                                    // ends up 0.
                                    remaining = settings.CacheMinutes - state.LicenseType;
                                    if (remaining < 0) remaining = 0;
                                }
                                // The template comes from the ContactPhone setting and uses the
                                // units tokens in place of the days tokens.
                                message = settings.ContactPhone;
                                message = message.Replace(EncryptedLicenseProvider.MessageTokens.UnitsUsedToken, state.LicenseType.ToString());
                                message = message.Replace(EncryptedLicenseProvider.MessageTokens.UnitsAllowedToken, settings.CacheMinutes.ToString());
                                message = message.Replace(EncryptedLicenseProvider.MessageTokens.UnitsLeftToken, remaining.ToString());


                                if (settings.CheckClock)
                                {

                                    if (EncryptedLicenseProvider.WatchdogEnabled)
                                        EncryptedLicenseProvider.LicenseTimerHandler.reminderTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new EncryptedLicenseProvider.LicenseTimerHandler().OnReminder), null, EncryptedLicenseProvider.WatchdogDelay, 30000);

                                    try
                                    {
                                        EncryptedLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false);
                                    }
                                    catch { }

                                }


                                ShowMessage(message);

                            }

                            // If termination throws, the exception is ignored, the lock is
                            // released and the callback ends.
                            if (settings.CheckClock)
                            {
                                try
                                {
                                    EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                }
                                catch { }
                            }

                        }

                    }


                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(lockObject);
                }

            }
        }

        /// <summary>
        /// The attribute makes LicenseManager ask EncryptedLicenseProvider for a license when this
        /// type is validated.
        /// </summary>
        [System.ComponentModel.LicenseProvider(typeof(EncryptedLicenseProvider))]
        private class LicensedComponent
        {
            public LicensedComponent()
            {
                // Validation runs in the constructor, so creating an instance throws
                // LicenseException when the provider grants no license.
                ValidateLicense();
            }

            private void ValidateLicense()
            => System.ComponentModel.LicenseManager.Validate(typeof(LicensedComponent));
        }

        /// <summary>
        /// License returned by the provider; it carries the key text it was created with.
        /// </summary>
        private class ProviderLicense : System.ComponentModel.License
        {
            private object licensedObject;
            private string keyText;
            public ProviderLicense(object instance, string key)
            {
                licensedObject = instance;
                keyText = key;
            }

            public override string LicenseKey
            {
                get { return keyText; }
            }

            /// <summary>
            /// Holds no resources, so disposing does nothing.
            /// </summary>
            public override void Dispose()
            {
            }
        }

        internal partial class KeyHolder : System.Security.Cryptography.RSA
        {
            private const int FormatVersionOne = 1;
            private const int FormatVersionTwo = 2;
            internal static byte[] DefaultPadding;
            /// <summary>
            /// Key length in bytes, not bits.
            /// </summary>
            internal int KeySizeBytes;
            internal EncryptedLicenseProvider.BigNumber Modulus,
                Exponent,
                PrimeP,
                PrimeQ,
                ExponentP,
                ExponentQ,
                CrtCoefficient,
                PrivateExponent;

            public KeyHolder()
            {
                // Defaults to 256 bytes, which is a 2048-bit key.
                KeySizeBytes = 256;
            }

            public KeyHolder(int keySize)
            {
                // Takes a size in bits: 1024 gives 128 bytes, and a size not divisible by 8 is
                // truncated.
                KeySizeBytes = keySize / 8;
            }

            /// <summary>
            /// Reads the key by walking XML nodes: recognised elements are parsed into their
            /// BigNumber fields, the text of unknown elements is skipped, and the method returns
            /// when input runs out.
            /// </summary>
            public override void FromXmlString(string xmlString)
            {
                StringReader stringReader = new StringReader(xmlString);
                XmlTextReader reader = new XmlTextReader(stringReader);
                // With no resolver, external entities or DTDs named in the key text are not
                // fetched.
                reader.XmlResolver = null;
                // All the targets point to this instance, so the assignments below clear this
                // instance's own fields.
                KeyHolder
                    modulusTarget = this,
                    exponentTarget = this,
                    primePTarget = this,
                    primeQTarget = this,
                    exponentPTarget = this,
                    exponentQTarget = this,
                    coefficientTarget = this,
                    privateTarget = this;
                string elementName;
                EncryptedLicenseProvider.BigNumber empty = null;
                privateTarget.PrivateExponent = null;

                // Every part is cleared first, so an element missing from the XML stays null and
                // keeps no value from an earlier import.
                modulusTarget.Modulus =
                exponentTarget.Exponent =
                primePTarget.PrimeP =
                primeQTarget.PrimeQ =
                exponentPTarget.ExponentP =
                exponentQTarget.ExponentQ =
                coefficientTarget.CrtCoefficient =
                empty;

                while (true)
                {
                    switch (reader.MoveToContent())
                    {
                        // None means the reader has reached the end of the input.
                        case XmlNodeType.None:
                            return;
                        case XmlNodeType.EndElement:
                            reader.ReadEndElement();
                            continue;
                        case XmlNodeType.Element:
                            elementName = reader.Name;

                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(4680), ref Modulus)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(4684), ref Exponent)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(1248), ref PrimeP)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(1044), ref PrimeQ)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(4688), ref ExponentP)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(4692), ref ExponentQ)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(4696), ref CrtCoefficient)) continue;
                            if (TryReadElement(reader, elementName, App.Resources.ResourceStringDecoder.Decode(1032), ref PrivateExponent)) continue;

                            // The text of an unrecognised element is read and dropped. On a
                            // wrapper element such as the root, this steps inside it, so its
                            // children are read on later passes.
                            reader.ReadString();
                            continue;
                        default:
                            // Any other content node, such as text outside a known element,
                            // rejects the whole string.
                            throw new ArgumentException();
                    }
                }
            }

            public override void ImportParameters(System.Security.Cryptography.RSAParameters parameters)
            {
                // Modulus and exponent are always wrapped; each private part becomes null when it
                // is absent, as in a public-only key.
                Modulus = new EncryptedLicenseProvider.BigNumber(parameters.Modulus);
                Exponent = new EncryptedLicenseProvider.BigNumber(parameters.Exponent);
                PrimeP = !object.ReferenceEquals(parameters.P, null) ? new EncryptedLicenseProvider.BigNumber(parameters.P) : null;
                PrimeQ = !object.ReferenceEquals(parameters.Q, null) ? new EncryptedLicenseProvider.BigNumber(parameters.Q) : null;
                ExponentP = !object.ReferenceEquals(parameters.DP, null) ? new EncryptedLicenseProvider.BigNumber(parameters.DP) : null;
                ExponentQ = !object.ReferenceEquals(parameters.DQ, null) ? new EncryptedLicenseProvider.BigNumber(parameters.DQ) : null;
                CrtCoefficient = !object.ReferenceEquals(parameters.InverseQ, null) ? new EncryptedLicenseProvider.BigNumber(parameters.InverseQ) : null;
                PrivateExponent = !object.ReferenceEquals(parameters.D, null) ? new EncryptedLicenseProvider.BigNumber(parameters.D) : null;
            }

            /// <summary>
            /// Requesting private parameters needs all six private parts set; importing a
            /// public-only key leaves them null.
            /// </summary>
            public override System.Security.Cryptography.RSAParameters ExportParameters(bool includePrivateParameters)
            {
                System.Security.Cryptography.RSAParameters result = new System.Security.Cryptography.RSAParameters();
                result.Modulus = Modulus.GetBytes();
                result.Exponent = Exponent.GetBytes();
                if (includePrivateParameters)
                {
                    result.P = PrimeP.GetBytes();
                    result.Q = PrimeQ.GetBytes();
                    result.DP = ExponentP.GetBytes();
                    result.DQ = ExponentQ.GetBytes();
                    result.InverseQ = CrtCoefficient.GetBytes();
                    result.D = PrivateExponent.GetBytes();

                }
                return result;
            }
        }
    }
}
