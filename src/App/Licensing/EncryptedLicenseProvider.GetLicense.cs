using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using App.Resources;
using LicenseRuntime;

namespace App.Licensing
{
    internal partial class EncryptedLicenseProvider : LicenseProvider
    {
        #region State

        // xorshift128 state; the seeds are fixed and non-zero, since all zero would give only zeros.
        uint seedA = 123456789;
        uint seedB = 362436069;
        uint seedC = 521288629;
        uint seedD = 88675123;
        uint lastOutput;

        internal static string KeyCache = "";
        internal static string LastKey = "";
        internal static string Salt = "";
        static string presetId = "";
        static string cachedKeyPrimary = "";
        static string cachedKeySecondary = "";
        static string cachedKeyTertiary = "";
        static string cachedModulePath;

        // A failed lookup leaves its cache as it was, and the key builders hash it, so each starts as "".
        static string cpuIdCache = "";
        static bool cpuIdLoaded;
        static string boardIdCache = "";
        static bool boardIdLoaded;
        static string macCache = "";
        static bool macLoaded;
        static string cachedMacAddress = "";
        static bool networkMacLoaded;
        static string adapterIdCache = "";
        static bool adapterIdLoaded;
        static string productIdCache = "";
        static bool productIdLoaded;
        static string uuidCache = "";
        static bool uuidLoaded;
        static string serialCache = "";
        static bool serialLoaded;
        static string hardwareId = "";
        static bool hardwareIdLoaded;

        static bool storeLoaded;
        static bool pollingStarted;
        /// <summary>
        /// TimerHolder.TimerTick refreshes the state only after this is set, and only on its first
        /// such tick.
        /// </summary>
        static bool exitHandlerDetached;
        static bool processExitHooked;
        static Hashtable knownIds = new Hashtable();
        static Hashtable blockedIds = new Hashtable();
        static DateTime lastElapsedCheck;
        internal static bool WatchdogEnabled;
        internal static int WatchdogDelay;

        /// <summary>
        /// GetLicense holds this for its whole run, so two checks never race on the shared status
        /// or on starting the worker and timers.
        /// </summary>
        internal static object SyncRoot = new object();
        static object syncLock = new object();
        internal static object MonitorLock = new object();

        /// <summary>
        /// SaveLicense encrypts every stored record with this key and IV. CheckLicense decrypts the
        /// server's reply with them in CBC mode.
        /// </summary>
        internal static byte[] EntropyPrimary = new byte[32]; // placeholder key
        internal static byte[] EntropySecondary = new byte[16]; // placeholder IV

        static BackgroundWorker backgroundWorker;
        static System.Timers.Timer clockTimer;

        #endregion

        #region Start

        /// <summary>
        /// The host's licence check: the saved key of the type must be a signed licence, then the
        /// hardware, activation and floating-licence checks it asks for must pass. A licence that
        /// passes starts the monitors and the background refresh.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            lock (SyncRoot)
            {
                RefreshLicenseState(false);
                LicenseStatus status = HostServices.GetInstance();
                // CheckLicense's timeout path chooses between CachedState and PendingState by this
                // origin.
                status.LicenseInfo = type.Assembly == typeof(EncryptedLicenseProvider).Assembly ? CallOrigin.Local : CallOrigin.ExternalAssembly;

                // A null key or bad Base64 throws inside the try below and counts as a refused
                // licence, not an error.
                string key = context.GetSavedLicenseKey(type, null);
                ResourceDecryptor settings = new ResourceDecryptor();
                LicenseResult result = LicenseResult.Invalid;
                bool passed;
                try
                {
                    byte[] blob = Convert.FromBase64String(key);
                    // The signature is checked first, and && skips parsing when it fails, so
                    // ParseLicenseData only ever sees signed data.
                    passed = ResourceDecryptor.ValidateLicense(blob) && settings.ParseLicenseData(blob);
                }
                catch
                {
                    passed = false;
                }

                if (passed)
                {
                    if (settings.CheckHardware)
                    {
                        bool d0 = false, d1 = false, d2 = false, d3 = false, d4 = false, d5 = false;
                        if (!EvaluateSerialMatch(settings.GraceDays, settings, ref d0, ref d1, ref d2, ref d3, ref d4, ref d5))
                        {
                            result = LicenseResult.HardwareMismatch;
                            passed = false;
                        }
                    }
                    // Each later check runs only while passed is still true, so result keeps the
                    // code of the first check that failed.
                    if (passed && settings.ContactName.Length > 0)
                        passed = ValidateRemoteLicense(EntropyPrimary, EntropySecondary, Encoding.Unicode.GetBytes(status.ProductKey), settings, settings, ref result, !allowExceptions);
                    if (passed && settings.ContactEmail.Length > 0)
                    {
                        string caption;
                        passed = ValidateViaService(EntropyPrimary, EntropySecondary, settings, settings, ref result, !allowExceptions, false, out caption, SecurityMode.None, null);
                        if (passed)
                        {
                            status.FloatingLicense = true;
                            status.LicenseServer = settings.ContactEmail;
                        }
                    }
                    // Only a key that parsed records its failure here. A bad key leaves
                    // currentState as it was, while LicenseState still gets Invalid.
                    if (!passed)
                        status.currentState = result;
                }

                if (!passed)
                {
                    status.LicenseState = result;
                    // The Validate path throws here. The IsValid path gets null.
                    if (allowExceptions)
                        throw new LicenseException(type);
                    return null;
                }

                BuildFormattedKey(true);
                LicenseData data = null;
                LoadRegistryLicense(ref data, null, true);
                LoadAssemblyLicense(ref data, type, null);
                LoadFileLicense(ref data, null, true);
                // Every loader takes data by ref. If none finds a record, a fresh one is used, so
                // StartMonitors never gets null.
                if (data == null)
                    data = new LicenseData();
                StartMonitors(settings, data, type);

                // The worker and clock timer are static, so they start only with the first licence
                // that passes in the process.
                if (backgroundWorker == null)
                {
                    backgroundWorker = new BackgroundWorker();
                    backgroundWorker.DoWork += new DoWorkEventHandler(OnBackgroundWork);
                    backgroundWorker.RunWorkerAsync();
                }
                if (settings.CheckClock && clockTimer == null)
                {
                    lastElapsedCheck = DateTime.Now;
                    // The clock timer fires every 5 s.
                    clockTimer = new System.Timers.Timer(5000);
                    clockTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckClockRollback);
                    clockTimer.Start();
                }

                // These are set only after every check has passed and everything has started.
                status.isLicensed = true;
                status.currentState = LicenseResult.Valid;
                status.LicenseState = LicenseResult.Valid;
                return new ProviderLicense(instance, key);
            }
        }

        /// <summary>
        /// Starts, once per process, the monitor of each evaluation switch that is on. They share
        /// one counter, and MonitorLock keeps their first ticks waiting until all are counted.
        /// </summary>
        internal static void StartMonitors(ResourceDecryptor settings, LicenseData data, Type type)
        {
            lock (MonitorLock)
            {
                // One counter is shared by every monitor started here. maxAttempts ends as the
                // number started in this call, from 0 to 4. With AutoRenew and AllowBackup on, it
                // is 2.
                ReminderCounters counters = new ReminderCounters();
                if (settings.AutoRenew && ScheduledCheck.instance == null)
                {
                    counters.maxAttempts++;
                    ScheduledCheck.instance = new ScheduledCheck(settings, data, type, EntropyPrimary, EntropySecondary);
                    ScheduledCheck.instance.Counters = counters;
                    // Due time 0 and period 60000 give a first check at once, then one every
                    // minute.
                    ScheduledCheck.instance.ReminderTimer = new System.Threading.Timer(new TimerCallback(ScheduledCheck.instance.CheckTrialExpiry), null, 0, 60000);
                }
                if (settings.NotifyByEmail && RecurringValidator.instance == null)
                {
                    counters.maxAttempts++;
                    RecurringValidator.instance = new RecurringValidator(settings, data, type, EntropyPrimary, EntropySecondary);
                    RecurringValidator.instance.state = counters;
                    RecurringValidator.instance.timer = new System.Threading.Timer(new TimerCallback(RecurringValidator.instance.Check), null, 0, 60000);
                }
                if (settings.AllowTransfer && ExpiryMonitor.instance == null)
                {
                    counters.maxAttempts++;
                    ExpiryMonitor.instance = new ExpiryMonitor(settings, type.Assembly);
                    ExpiryMonitor.instance.state = counters;
                    // This timer fires once, after RetryDelay minutes. RetryDelay 5 gives 300000
                    // ms. The product is an int, so RetryDelay must stay at or below 35791.
                    ExpiryMonitor.instance.timer = new System.Threading.Timer(new TimerCallback(ExpiryMonitor.instance.OnTick), null, settings.RetryDelay * 60000, Timeout.Infinite);
                }
                if (settings.AllowBackup && UsageReminder.Instance == null)
                {
                    counters.maxAttempts++;
                    UsageReminder.Instance = new UsageReminder(settings, data, type, EntropyPrimary, EntropySecondary);
                    UsageReminder.Instance.Counters = counters;
                    // Unlike the others, the first check comes after one minute.
                    UsageReminder.Instance.UsageTimer = new System.Threading.Timer(new TimerCallback(UsageReminder.Instance.CheckUsage), null, 60000, 60000);
                }
            }
        }

        /// <summary>
        /// The host's first status is checked once through LicenseManager; a refusal is already
        /// recorded in the status.
        /// </summary>
        internal static void ValidateHostLicense()
        {
            try
            {
                new LicensedComponent();
            }
            catch (LicenseException)
            {
            }
        }

        #endregion

        #region Store

        /// <summary>
        /// Saves the record where the loaders read it: the registry, the stream beside the type's
        /// assembly and the common-data file. A milestone save also writes under KeyCache.
        /// </summary>
        internal static void SaveLicense(ref LicenseData boot_info, Type our_asm, bool milestone, string rp)
        {
            // The record is encrypted once, and the same text goes to every store.
            string data = boot_info.Encrypt(EntropyPrimary, EntropySecondary);
            List<string> names = new List<string>();
            // A milestone save writes KeyCache before LastKey.
            if (milestone)
                names.Add(KeyCache);
            names.Add(LastKey);
            foreach (string name in names)
            {
                // Each store has its own try, so a failed registry write still lets the file write
                // and the other names go ahead.
                try
                {
                    RegistryKey bhkey = Registry.CurrentUser.CreateSubKey(
                        (rp ?? MessageTokens.RegistryPath) + name + ResourceStringDecoder.Decode(524));
                    bhkey.SetValue(ResourceStringDecoder.Decode(2800), data);
                    bhkey.Close();
                }
                catch { }
                try
                {
                    // GetFolderPath returns no trailing separator, so the path that follows must
                    // start with one.
                    WriteFileBytes(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                        (rp ?? MessageTokens.CommonDataPath) + name,
                        Encoding.Unicode.GetBytes(data));
                }
                catch { }
            }
            // The assembly copy is always written, once, under LastKey.
            SaveAssemblyLicense(ref boot_info, our_asm, milestone, null);
        }

        /// <summary>
        /// The mirror of the first part of LoadAssemblyLicense. The stream has one name, so the
        /// milestone flag changes nothing here.
        /// </summary>
        internal static void SaveAssemblyLicense(ref LicenseData boot_info, Type our_asm, bool milestone, string pid)
        {
            string lname = LastKey;
            // A null or empty pid keeps LastKey.
            if (pid != null && pid.Length > 0)
                lname = pid;
            try
            {
                string location = ResourceStringDecoder.GetAssemblyLocation(our_asm.Assembly);
                // An empty location, or a file that no longer exists, skips the write.
                if (location.Length > 0 && File.Exists(location))
                    TryWriteToShare(Path.GetDirectoryName(location), lname, boot_info.Encrypt(EntropyPrimary, EntropySecondary));
            }
            catch { }
        }

        internal static int GetSessionCode()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        #endregion

        #region Win32

        [DllImport("kernel32")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32")]
        internal static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32")]
        static extern uint CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32")]
        static extern bool ReadFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32")]
        static extern bool WriteFile(uint hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, ref uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32")]
        static extern uint GetFileSize(uint hFile, IntPtr lpFileSizeHigh);

        [DllImport("kernel32")]
        static extern bool CloseHandle(uint hObject);

        [DllImport("kernel32")]
        static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        [DllImport("user32")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("iphlpapi")]
        static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pOutBufLen);

        internal struct IP_ADDR_STRING
        {
            public IntPtr Next;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string IpAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string IpMask;
            public int Context;
        }

        #endregion

        #region Services

        [ServiceContract]
        internal interface ILicenseService
        {
            /// <summary>
            /// The method name is the WCF operation name, so the server must use the same one.
            /// Renaming it breaks the call.
            /// </summary>
            [OperationContract]
            byte[] EIGwTGOrLkVIf0FnPhJw9iR(byte[] request);
        }

        internal delegate void ActivateCompletedHandler(object sender, ActivateCompletedEventArgs e);

        #endregion

        #region Keys

        /// <summary>
        /// A big-endian unsigned number.
        /// </summary>
        internal class BigNumber
        {
            private byte[] bytes;

            public BigNumber(byte[] bytes)
            {
                // The array is kept as given, and GetBytes returns that same array.
                this.bytes = bytes;
            }

            internal byte[] GetBytes()
            {
                return bytes;
            }
        }

        internal partial class KeyHolder
        {
            /// <summary>
            /// True when signature is the PKCS#1 v1.5 SHA-1 signature of data under the public
            /// key; false on any other signature.
            /// </summary>
            internal bool VerifySignature(byte[] data, byte[] signature)
            {
                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    using (SHA1 sha1 = SHA1.Create())
                    {
                        // Only the public part is imported. Passing a SHA1 instance makes
                        // VerifyData hash with SHA-1.
                        rsa.ImportParameters(ExportParameters(false));
                        return rsa.VerifyData(data, sha1, signature);
                    }
                }
                catch
                {
                    // A bad key, a wrong length or a malformed signature counts as not verified,
                    // not as an error.
                    return false;
                }
            }

            private bool TryReadElement(XmlTextReader reader, string elementName, string name, ref BigNumber field)
            {
                // This returns without reading, so the caller can try the next name on the same
                // element.
                if (elementName != name)
                    return false;
                // ReadString consumes the element's text. Empty text gives an empty array.
                field = new BigNumber(Convert.FromBase64String(reader.ReadString()));
                return true;
            }
        }

        internal partial class ResourceDecryptor
        {
            private static class KeyIndexTable
            {
                internal static Dictionary<string, int> Indexes;
            }
        }

        #endregion
    }
}
