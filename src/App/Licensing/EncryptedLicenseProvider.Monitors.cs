/*
 * Runs periodic license enforcement. Each ChannelSession sends a request over its channel that
 * carries the license id, a fresh random nonce, the product id and the license data. It accepts a
 * reply only if ResourceDecryptor.ValidateLicense passes and the payload echoes the nonce and
 * product id, and then records the time. If no reply is accepted within checkIntervalSeconds, it
 * records ServerUnreachable and shuts the session down. ExpiryMonitor and RecurringValidator are
 * timer callbacks that count attempts in a ReminderCounters. Once the limit is reached they set a
 * trial-expired state in HostServices and may show a message, disable the main window and end the
 * process, with LicenseTimerHandler as a delayed backstop that also ends it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace App.Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        internal partial class ChannelSession
        {
            /// <summary>
            /// Holds the dictionary lock for the whole loop, network calls included, so
            /// ValidateInstance and other callers wait until every session has been checked.
            /// The loop runs over a copy, so a session that closes itself on this thread, which
            /// Monitor lets re-enter, does not end the loop for the others.
            /// </summary>
            internal static void ValidateAll(object state)
            {
                // The lock is taken with the ref overload, so the finally block releases it only
                // if it was actually acquired.
                bool lockTaken = false;
                Dictionary<string, ChannelSession> lockObject = null;
                try
                {
                    // The dictionary is captured in lockObject so that the same object that was
                    // entered is the one exited.
                    Monitor.Enter(lockObject = instances, ref lockTaken);
                    foreach (KeyValuePair<string, ChannelSession> entry in new List<KeyValuePair<string, ChannelSession>>(instances))
                        entry.Value.Validate(state);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
            }

            /// <summary>
            /// Checks only the session stored under key, and an unknown key does nothing. It uses
            /// the same dictionary lock as ValidateAll, so the two never validate at the same time.
            /// </summary>
            internal static void ValidateInstance(object state, string key)
            {
                bool lockTaken = false;
                Dictionary<string, ChannelSession> lockObject = null;
                try
                {
                    Monitor.Enter(lockObject = instances, ref lockTaken);
                    if (instances.ContainsKey(key))
                        instances[key].Validate(state);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
            }

            internal void Validate(object state)
            {
                // While a channel is being created, nothing is sent and the timeout check at the
                // end is also skipped.
                if (isCreatingChannel)
                    return;
                // The channel is created lazily. If creation leaves it null, no request is sent
                // and only the timeout check below runs.
                if (channel == null)
                    CreateChannelWithFallback();
                if (channel != null)
                {
                    try
                    {
                        // The request copies exactly 8 bytes from idBytes, so the license id must
                        // convert to at least 8 bytes.
                        byte[] idBytes = BitConverter.GetBytes(licenseId);
                        RandomNumberGenerator random = RandomNumberGenerator.Create();
                        byte[] nonce = new byte[8];
                        random.GetBytes(nonce);
                        // The request layout is byte 0 for the kind, bytes 1–8 for the license id,
                        // 9–16 for the nonce, 17–32 for the 16-byte product id, and the license
                        // data from 33 on. For example, 100 bytes of license data give a 133-byte
                        // request.
                        byte[] request = new byte[33 + licenseData.Length];
                        // Kind 2 is sent only when state is the boxed value true. Null, false or
                        // any other object sends kind 1.
                        if (state is bool && (bool)state)
                            request[0] = 2;
                        else
                            request[0] = 1;
                        Array.Copy(idBytes, 0, request, 1, 8);
                        Array.Copy(nonce, 0, request, 9, 8);
                        Array.Copy(productId.ToByteArray(), 0, request, 17, 16);
                        Array.Copy(licenseData, 0, request, 33, licenseData.Length);
                        byte[] response = channel.EIGwTGOrLkVIf0FnPhJw9iR(request);
                        // A null reply or one shorter than 8 bytes is ignored. lastCheck then
                        // stays as it was, so such replies count toward the timeout.
                        if (response != null && response.Length >= 8)
                        {
                            if (ResourceDecryptor.ValidateLicense(response))
                            {
                                MemoryStream stream = new MemoryStream(response);
                                BinaryReader reader = new BinaryReader(stream);
                                stream.Position = 0L;
                                // The reply is a 4-byte length prefix, then a signature of that
                                // length, then the payload as the rest. For example, a 100-byte
                                // reply with prefix 32 gives a 32-byte signature and a 64-byte
                                // payload.
                                byte[] signature = reader.ReadBytes(reader.ReadInt32());
                                byte[] payload = reader.ReadBytes((int)(stream.Length - 4L - signature.Length));
                                reader.Close();
                                // lastCheck is refreshed only when the payload begins with this
                                // request's 8-byte nonce followed by the 16-byte product id. A
                                // replayed reply to an older nonce therefore does not count.
                                if (MatchBytesAt(nonce, payload, 0, 0, 8) && MatchBytesAt(productId.ToByteArray(), payload, 0, 8, 16))
                                    lastCheck =DateTime.Now;
                            }
                        }
                    }
                    catch
                    {
                        // On any failure the channel is closed and rebuilt, and errors from either
                        // step are swallowed. lastCheck is not touched, so repeated failures lead
                        // to the timeout below.
                        try
                        {
                            CloseChannel();
                        }
                        catch
                        {
                        }
                        try
                        {
                            CreateChannelWithFallback();
                        }
                        catch
                        {
                        }
                    }
                }
                // The interval is measured from the last accepted reply. With checkIntervalSeconds
                // 300 and a last success 301 seconds ago, the session is shut down.
                if ((DateTime.Now - lastCheck).TotalSeconds > checkIntervalSeconds)
                {
                    // A licensed host gets ServerUnreachable in LicenseState. Otherwise the result
                    // goes to CachedState or PendingState, depending on whether LicenseInfo says
                    // the call came from Local or ExternalAssembly.
                    if (LicenseRuntime.HostServices.GetInstance().isLicensed)
                        LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.ServerUnreachable;
                    else
                    {
                        if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.Local)
                            LicenseRuntime.HostServices.GetInstance().CachedState = LicenseRuntime.LicenseResult.ServerUnreachable;
                        if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.ExternalAssembly)
                            LicenseRuntime.HostServices.GetInstance().PendingState = LicenseRuntime.LicenseResult.ServerUnreachable;
                    }
                    // The refresh timer is stopped first so it does not fire again while the
                    // session is removed from instances and the host is shut down. Only then is
                    // HandleLicenseState called. Removal is allowed here because ValidateAll
                    // iterates a copy.
                    StopRefreshTimer();
                    CloseSession(licenseKey);
                    LicenseRuntime.HostServices.Shutdown();
                    HandleLicenseState(license);
                }
            }

            /// <summary>
            /// The shared dictionary is created before any static member of ChannelSession is used,
            /// so the lock object is never null.
            /// </summary>
            static ChannelSession()
            {
                instances = new Dictionary<string, ChannelSession>();
            }
        }






        /// <summary>
        /// Counts reminder attempts: attempts is compared against maxAttempts by the expiry checks,
        /// and each monitor instance adds to attempts at most once.
        /// </summary>
        private class ReminderCounters
        {
            internal int maxAttempts;

            internal int attempts;

            public ReminderCounters()
            {
            }
        }






        /// <summary>
        /// Handles a one-shot expiry tick. instance holds the current monitor, and timer and state
        /// are assigned from outside before the tick fires.
        /// </summary>
        private class ExpiryMonitor
        {
            internal static ExpiryMonitor instance;

            internal Timer timer;

            internal ReminderCounters state;

            /// <summary>
            /// Ensures this monitor increments the shared attempts count only once, even if OnTick
            /// runs again.
            /// </summary>
            private bool counted;

            private ResourceDecryptor license;

            private Assembly assembly;

            public ExpiryMonitor(ResourceDecryptor license, Assembly assembly)
            {
                this.assembly = assembly;
                this.license = license;
            }

            /// <summary>
            /// Disposes the timer if one was started and clears the static instance reference.
            /// </summary>
            public void Stop()
            {
                if (timer != null)
                    timer.Dispose();
                instance = null;
            }



            /// <summary>
            /// The timer is disposed first so the callback does not repeat. A failure to dispose is
            /// ignored.
            /// </summary>
            internal void OnTick(object tickState)
            {
                try
                {
                    timer.Dispose();
                }
                catch
                {
                }
                if (!counted)
                {
                    state.attempts++;
                    counted = true;
                }
                try
                {
                    // With live checks allowed, expiry needs attempts to reach maxAttempts: with
                    // maxAttempts 3, the third counted attempt triggers it. Without live checks,
                    // any counted attempt is enough.
                    if (license.AllowLiveCheck && state.maxAttempts <= state.attempts || !license.AllowLiveCheck && state.attempts > 0)
                    {
                        if (license != null && license.AllowUpgrade)
                            LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.TrialExpiredUpgradable;
                        else
                            LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.TrialExpired;
                        // The effective state is mirrored into CachedState or PendingState
                        // according to the call origin, as in Validate.
                        if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.Local)
                            LicenseRuntime.HostServices.GetInstance().CachedState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;
                        if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.ExternalAssembly)
                            LicenseRuntime.HostServices.GetInstance().PendingState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;
                        // The message text shown is the license's BillingUrl.
                        if (license.AllowUnattended)
                        {
                            if (license.CheckClock)
                            {
                                // When watchdog is enabled, the reminder timer is armed before the
                                // window is disabled and the message is shown. OnReminder can then
                                // end the process after WatchdogDelay milliseconds whatever the
                                // message does. The 30000 ms period matters little because
                                // OnReminder disposes the timer on its first run.
                                if (EncryptedLicenseProvider.WatchdogEnabled) EncryptedLicenseProvider.LicenseTimerHandler.reminderTimer = new Timer(new TimerCallback(new EncryptedLicenseProvider.LicenseTimerHandler().OnReminder), null,EncryptedLicenseProvider.WatchdogDelay, 30000);
                                try
                                {
                                    EncryptedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                }
                                catch
                                {
                                }
                            }
                            string message = license.BillingUrl;
                            EncryptedLicenseProvider.ShowMessage(message);
                        }
                        // With CheckClock set, the process is ended with exit code 1 after the
                        // message. Failures are swallowed, as is any exception from the whole
                        // branch.
                        if (license.CheckClock)
                        {
                            try
                            {
                                EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(),1);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }





        /// <summary>
        /// Acts as a backstop timer callback. reminderTimer is a static field that ExpiryMonitor
        /// and RecurringValidator set before showing their message.
        /// </summary>
        private class LicenseTimerHandler
        {
            internal static Timer reminderTimer;

            public LicenseTimerHandler()
            {
            }

            /// <summary>
            /// The shared timer is disposed so later periods do nothing, then the current process
            /// is ended with exit code 1.
            /// </summary>
            internal void OnReminder(object state)
            {
                reminderTimer.Dispose();
                try
                {
                    EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch
                {
                }
            }
        }






        /// <summary>
        /// Runs a repeating trial-date check. Its counters and flags work like ExpiryMonitor's, but
        /// it also advances and saves the stored date under MonitorLock.
        /// </summary>
        private class RecurringValidator
        {
            internal static RecurringValidator instance;

            internal Timer timer;

            internal ReminderCounters state;

            private bool counted;

            private ResourceDecryptor license;

            private LicenseData licenseState;

            private Type checkType;

            private byte[] key = new byte[0];

            private byte[] hash = new byte[0];

            public RecurringValidator(ResourceDecryptor license, LicenseData licenseState, Type checkType, byte[] key, byte[] hash)
            {
                this.license = license;
                this.licenseState = licenseState;
                this.checkType = checkType;
                this.key = key;
                this.hash = hash;
            }

            /// <summary>
            /// Disposes the timer if one was started and clears the static instance reference.
            /// </summary>
            public void Stop()
            {
                if (timer != null)
                    timer.Dispose();
                instance = null;
            }


            internal void Check(object checkState)
            {
                string message;
                bool lockTaken = false;
                object lockObject = null;
                try
                {
                    // MonitorLock keeps this check from running alongside other code that holds
                    // the same lock, including overlapping timer callbacks.
                    Monitor.Enter(lockObject = EncryptedLicenseProvider.MonitorLock, ref lockTaken);
                    // The stored date only moves forward. If now is at or after IssueDate, it is
                    // set to now and saved. If the clock reads earlier, for example stored 10:00
                    // and now 09:00, the stored 10:00 is kept and is what gets compared with
                    // TrialEndDate.
                    if (DateTime.Compare(DateTime.Now, licenseState.IssueDate) >= 0)
                    {
                        licenseState.IssueDate = DateTime.Now;
                        EncryptedLicenseProvider.SaveLicense(ref licenseState, checkType, true, null);
                    }
                    // The trial counts as ended once the stored date has reached TrialEndDate.
                    // Before that, no attempt is counted.
                    if (licenseState.IssueDate >= license.TrialEndDate)
                    {
                        if (!counted)
                        {
                            state.attempts++;
                            counted = true;
                        }
                        if (license.AllowLiveCheck && state.maxAttempts <= state.attempts || !license.AllowLiveCheck && state.attempts > 0)
                        {
                            try
                            {
                                if (license != null && license.AllowUpgrade)
                                    LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.TrialExpiredUpgradable;
                                else
                                    LicenseRuntime.HostServices.GetInstance().LicenseState = LicenseRuntime.LicenseResult.TrialExpired;
                                if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.Local)
                                    LicenseRuntime.HostServices.GetInstance().CachedState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;
                                if (LicenseRuntime.HostServices.GetInstance().LicenseInfo == LicenseRuntime.CallOrigin.ExternalAssembly)
                                    LicenseRuntime.HostServices.GetInstance().PendingState = LicenseRuntime.HostServices.GetInstance().EffectiveLicenseState;
                                // The timer is disposed so no further checks run once expiry has
                                // been handled.
                                timer.Dispose();
                                if (license.ShowBanner)
                                {
                                    // The message starts from PurchaseUrl, with the trial-end and
                                    // current-date tokens replaced by DateTime.ToString() output
                                    // in the current culture's format.
                                    message = license.PurchaseUrl;
                                    message = message.Replace(MessageTokens.TrialEndToken, license.TrialEndDate.ToString());
                                    message = message.Replace(MessageTokens.CurrentDateToken, DateTime.Now.ToString());
                                    if (license.CheckClock)
                                    {
                                        if (EncryptedLicenseProvider.WatchdogEnabled) EncryptedLicenseProvider.LicenseTimerHandler.reminderTimer = new Timer(new TimerCallback(new EncryptedLicenseProvider.LicenseTimerHandler().OnReminder), null,EncryptedLicenseProvider.WatchdogDelay, 30000);
                                        try
                                        {
                                            EncryptedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    EncryptedLicenseProvider.ShowMessage(message);
                                }
                                if (license.CheckClock)
                                {
                                    try
                                    {
                                        EncryptedLicenseProvider.TerminateProcess(EncryptedLicenseProvider.GetCurrentProcess(), 1);
                                    }
                                    catch
                                    {
                                    }
                                    // Returns after the termination attempt. The finally block
                                    // still releases MonitorLock, and exceptions in this branch
                                    // are swallowed without releasing it twice.
                                    return;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
            }
        }




        private partial class ScheduledCheck
        {
            /// <summary>
            /// Holds the current ScheduledCheck. Stop clears it.
            /// </summary>
            internal static ScheduledCheck instance;

            internal Timer ReminderTimer;

            private ResourceDecryptor license;

            private LicenseData licenseState;

            /// <summary>
            /// Counters is the attempt tally, the same ReminderCounters type the other monitors
            /// use.
            /// </summary>
            internal ReminderCounters Counters;

            private bool counted;

            private Type checkType;

            private byte[] key = new byte[0];

            private byte[] hash = new byte[0];

            public ScheduledCheck(ResourceDecryptor license, LicenseData licenseState, Type checkType, byte[] key, byte[] hash)
            {
                this.license = license;
                this.licenseState = licenseState;
                this.checkType = checkType;
                this.key = key;
                this.hash = hash;
            }

            /// <summary>
            /// Disposes ReminderTimer if one was started and clears the static instance reference.
            /// </summary>
            public void Stop()
            {
                if (ReminderTimer != null)
                    ReminderTimer.Dispose();
                instance = null;
            }
        }
    }
}
