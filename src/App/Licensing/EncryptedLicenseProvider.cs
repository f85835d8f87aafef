using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using System.Linq;
using System.Timers;
using System.ComponentModel;
using System.ServiceModel.Description;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Permissions;
using System.ServiceModel.Security;

namespace App.Licensing
{
    partial class EncryptedLicenseProvider : LicenseProvider
    {

    //#############################################################

    //#############################################################

    #region Kernel1

    internal void FillRandomBytes(byte[] e)
    {
        // This is xorshift128. The four seeds are copied to locals and written back at the end, so
        // successive calls continue one stream.
        uint x = this.seedA;
        uint y = this.seedB;
        uint z = this.seedC;
        uint w = this.seedD;
        int i = 0;
        uint t;
        // Each step yields one 32-bit word, stored low byte first. The bound Length - 3 guarantees
        // four free bytes. For a 10-byte array the loop fills bytes 0..7, and the tail below uses
        // one more word for bytes 8 and 9.
        for (int n = e.Length - 3; i < n; x = y, y = z, z = w, w = (w ^ w >> 19 ^ (t ^ t >> 8)), e[i++] = (byte)w, e[i++] = (byte)(w >> 8), e[i++] = (byte)(w >> 16), e[i++] = (byte)(w >> 24))
        {
            t = (x ^ x << 11);
        }
        // This handles the remaining 1 to 3 bytes. The unused high bytes of the last word are
        // discarded, but the state still advances.
        if (i < e.Length)
        {
            t = (x ^ x << 11);
            x = y;
            y = z;
            z = w;
            w = (w ^ w >> 19 ^ (t ^ t >> 8));
            e[i++] = (byte)w;
            if (i < e.Length)
            {
                e[i++] = (byte)(w >> 8);
                if (i < e.Length)
                {
                    e[i++] = (byte)(w >> 16);
                    if (i < e.Length)
                    {
                        e[i] = (byte)(w >> 24);
                    }
                }
            }
        }
        this.seedA = x;
        this.seedB = y;
        this.seedC = z;
        this.seedD = w;
    }

    internal uint NextUInt()
    {
        uint t = (this.seedA ^ this.seedA << 11);
        this.seedA = this.seedB;
        this.seedB = this.seedC;
        this.seedC = this.seedD;
        return this.seedD = (this.seedD ^ this.seedD >> 19 ^ (t ^ t >> 8));
    }

    internal int NextInt()
    {
        uint t = (this.seedA ^ this.seedA << 11);
        this.seedA = this.seedB;
        this.seedB = this.seedC;
        this.seedC = this.seedD;
        // Clearing the top bit keeps the result in 0..int.MaxValue.
        return (int)(2147483647U & (this.seedD = (this.seedD ^ this.seedD >> 19 ^ (t ^ t >> 8))));
    }

    internal bool NextBit()
    {
        // Bits are handed out from the most significant down, 32 per word. A mask of 1 means the
        // current word is used up, so a fresh word is drawn. The method returns true when the
        // selected bit is 0.
        if (this.bitMask == 1U)
        {
            uint t = (this.seedA ^ this.seedA << 11);
            this.seedA = this.seedB;
            this.seedB = this.seedC;
            this.seedC = this.seedD;
            this.lastOutput = (this.seedD = (this.seedD ^ this.seedD >> 19 ^ (t ^ t >> 8)));
            this.bitMask = 2147483648U;
            return (this.lastOutput & this.bitMask) == 0U;
        }
        return (this.lastOutput & (this.bitMask = this.bitMask >> 1)) == 0U;
    }

    #endregion


    #region Kernel2

    private static void CheckClockRollback(object sender, ElapsedEventArgs e)
    {
        // File times count 100 ns units, so 10000000 is one second. The process is killed when two
        // ticks are less than one second apart by the wall clock.
        if (
          Math.Abs(
              DateTime.Now.ToFileTimeUtc() -
                  lastElapsedCheck.ToFileTimeUtc())
             < 10000000L)
            TerminateProcess(GetCurrentProcess(), 1);
        lastElapsedCheck = DateTime.Now;
    }

    /// <summary>
    /// Overrunning either array returns false rather than throwing.
    /// </summary>
    private static bool MatchBytesAt(byte[] source, byte[] target, int sourceOffset, int targetOffset, int count)
    {
        if (sourceOffset + count > source.Length)
            return false;
        if (targetOffset + count > target.Length)
            return false;
        for (int i = 0; i < count; i++)
            if (source[sourceOffset + i] != target[targetOffset + i])
                return false;
        return true;
    }


    private static void ShowBlockNotice(ResourceDecryptor info)
    {
        if (info.AllowRemote)
        {
            string msg = info.TermsUrl;
            // With CheckClock, the main window is disabled while the message shows, and the
            // optional 30-second reminder timer runs. The process is terminated once the message
            // returns.
            if (info.CheckClock)
            {
                if (WatchdogEnabled)
                    LicenseTimerHandler.reminderTimer =
                        new System.Threading.Timer(
                         new TimerCallback(new LicenseTimerHandler().OnReminder),
                             null,
                             WatchdogDelay,
                             30000);
                try
                {
                    EnableWindow(Process.GetCurrentProcess().MainWindowHandle,
                            false);
                }
                catch { }
            }
            ShowMessage(msg);
        }
        // The termination does not depend on AllowRemote, so CheckClock alone closes the process
        // without any message.
        if (info.CheckClock)
        {
            try
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }
            catch { }
        }
    }

    /// <summary>
    /// This is the same flow as ShowBlockNotice, keyed on AllowDebug and DownloadUrl. It is used
    /// for Rejected results.
    /// </summary>
    private static void ShowBlockNoticeAlt(ResourceDecryptor info)
    {
        if (info.AllowDebug)
        {
            string msg = info.DownloadUrl;
            if (info.CheckClock)
            {
                if (WatchdogEnabled)
                    LicenseTimerHandler.reminderTimer =
                        new System.Threading.Timer(
                         new TimerCallback(new LicenseTimerHandler().OnReminder),
                             null,
                             WatchdogDelay,
                             30000);
                try
                {
                    EnableWindow(Process.GetCurrentProcess().MainWindowHandle,
                            false);
                }
                catch { }
            }
            ShowMessage(msg);
        }
        if (info.CheckClock)
        {
            try
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }
            catch { }
        }
    }


    internal static bool ValidateRemoteLicense(byte[] key, byte[] iv, byte[] password, ResourceDecryptor boot_info, ResourceDecryptor sgn, ref LicenseRuntime.LicenseResult result, bool silent)
    {
        try
        {
            RandomNumberGenerator rnd = RandomNumberGenerator.Create();
            byte[] r = new byte[8];
            rnd.GetBytes(r);
            ulong new_counter = BitConverter.ToUInt64(r, 0);
            
            byte[] machineKey = Encoding.Unicode.GetBytes(BuildAlternateLicenseKey(true, true, true, true, true, true, true));

            string prefix = GetKeyPrefix();
            if (prefix != null && prefix.Length > 0 && prefix != App.Resources.ResourceStringDecoder.Decode(3976))
                machineKey = Encoding.Unicode.GetBytes(prefix);

            byte[] pwd_len = BitConverter.GetBytes(password.Length);
            // The request layout is: byte 0 = 0, bytes 1-8 = nonce, byte 9 = key length, bytes
            // 10-13 = password length, then the key, then the password. For example, a 58-byte key
            // and a 16-byte password give 14 + 58 + 16 = 88 bytes.
            byte[] full_data = new byte[14 + machineKey.Length + password.Length];
            full_data[0] = 0;
            Array.Copy(r,
                   0,
                   full_data,
                   1,
                   8);
            // Convert.ToByte throws above 255, and the outer catch reports that as Invalid.
            full_data[9] = Convert.ToByte(machineKey.Length);
            Array.Copy(pwd_len,
                       0, 
                       full_data, 
                       10, 
                       4);
            Array.Copy(machineKey, 
                       0, 
                       full_data, 
                       14, 
                       machineKey.Length);
            Array.Copy(password, 
                       0, 
                       full_data, 
                       14 + machineKey.Length, 
                       password.Length);

            ActivationProxy proxy = new ActivationProxy(boot_info.ContactName);

            byte[] data = proxy.Activate(full_data);
            // A first byte of 1 is a rejection and is checked before decryption. An empty or null
            // reply is reported as Invalid instead.
            if (data != null && data.Length > 0 && data[0] == 1)
            {
                result = LicenseRuntime.LicenseResult.Rejected;
                if (!silent)
                    ShowBlockNoticeAlt(sgn);
                return false;
            }

            if (data == null || data.Length == 0)
            {
                result = LicenseRuntime.LicenseResult.Invalid;
                if (!silent)
                    ShowBlockNotice(sgn);
                return false;
            }

            byte[] decrypted_data = new byte[0];
            
            SymmetricAlgorithm rj = App.Resources.ResourceStringDecoder.CreateCipher();
            rj.Mode = CipherMode.CBC;

            ICryptoTransform ct = rj.CreateDecryptor(key, iv);

            MemoryStream stm = new MemoryStream();
            CryptoStream cs = new CryptoStream(stm, ct, CryptoStreamMode.Write);
            cs.Write(data,
                     0,
                     data.Length);
            cs.FlushFinalBlock();
            decrypted_data = stm.ToArray();
            stm.Close();
            cs.Close();

            if (sgn.Verify(
                decrypted_data))
            {
                MemoryStream stm2 = new MemoryStream(
                    decrypted_data);
                BinaryReader br = new BinaryReader(
                    stm2);
                stm2.Position = 0;
                // The plaintext is an Int32 length, that many password bytes, then the counter
                // block, which fills the rest.
                byte[] pwd_b = br.ReadBytes(
                    br.ReadInt32());
                byte[] counter_b = br.ReadBytes(
                    (int)(stm2.Length -
                          4 -
                          pwd_b.Length));
                br.Close();

                // The counter block is: byte 0 = 0, bytes 1-8 echo the request nonce, 9-24 a GUID,
                // 25-28 ss_days, and 29-32 the check interval in seconds. A block shorter than 33
                // bytes throws and ends as Invalid.
                if (counter_b.Length > 0 &&
                    counter_b[0] == 0)
                {
                    // The echoed nonce ties this reply to this request, so a reply recorded
                    // earlier fails here.
                    if (MatchBytesAt(
                            r,
                            counter_b,
                            0, 1, 8))
                    {
                        byte[] sgn_b = new byte[16];
                        Array.Copy(
                            counter_b,
                               9,
                               sgn_b,
                               0,
                               16);
                        Guid v = new Guid(
                            sgn_b);
                        int ss_days = BitConverter.ToInt32(
                            counter_b,
                            25);

                        int ask_check_seconds = BitConverter.ToInt32(
                            counter_b,
                            29);

                        // The old validator's timer is disposed before replacement, so only one
                        // re-check timer is left running.
                        if (LicenseValidator
                                .current != null)
                            LicenseValidator
                                .current
                                .DisposeTimer();
                        #region good data
                        LicenseValidator
                                .current =
                            new LicenseValidator(
                                    new_counter,
                                    machineKey,
                                    v,
                                    ss_days,
                                    boot_info.ContactName,
                                    ask_check_seconds,
                                    sgn);
                        // The interval is seconds times 1000 in unchecked int arithmetic. With 0,
                        // the check runs once immediately and never repeats.
                        LicenseValidator.
                        current.
                        timer = new System.Threading.Timer(
                            new TimerCallback(LicenseValidator.current.CheckLicense),
                               null,
                               ask_check_seconds * 1000,
                               ask_check_seconds * 1000);
                        #endregion
                        return true;
                    }
                    else
                    {
                        result = LicenseRuntime.LicenseResult.Invalid;
                        if (!silent)
                            ShowBlockNotice(sgn);
                        return false;
                    }
                }
                else
                {
                    result = LicenseRuntime.LicenseResult.Rejected;
                    if (!silent)
                        ShowBlockNoticeAlt(sgn);
                    return false;
                }
            }
            else
            {
                result = LicenseRuntime.LicenseResult.Invalid;
                if (!silent)
                    ShowBlockNotice(sgn);
                return false;
            }
        }
        catch (Exception)
        {
            result = LicenseRuntime.LicenseResult.Invalid;
            if (!silent)
                ShowBlockNotice(sgn);
            return false;
        }
    }

    private static void OnProcessExit(object sender, EventArgs e)
    {
        try
        {
            ChannelSession.ValidateAll(true);
        }
        catch { }
    }

    internal static bool ValidateViaService(byte[] key, byte[] iv, ResourceDecryptor boot_info, ResourceDecryptor sgn, ref LicenseRuntime.LicenseResult result, bool silent, 
        bool debug_mode, out string tcp_drv_caption, SecurityMode security_mode, NetworkCredential nc)
    {
        tcp_drv_caption = "";
        try
        {
            // The flag ensures the ProcessExit handler is attached only once, however many
            // validations run.
            if (!processExitHooked)
            {
                processExitHooked = true;
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
            }
            RandomNumberGenerator rnd = RandomNumberGenerator.Create();
            byte[] r = new byte[8];
            rnd.GetBytes(r);
            ulong new_counter = BitConverter.ToUInt64(r, 0);
            
            byte[] machineKey = Encoding.Unicode.GetBytes(BuildAlternateLicenseKey(true, true, true, true, true, true, true));

            string prefix = GetKeyPrefix();
            if (prefix != null && prefix.Length > 0 && prefix != App.Resources.ResourceStringDecoder.Decode(3976))
                machineKey = Encoding.Unicode.GetBytes(prefix);
            
            byte[] machineName = Encoding.Unicode.GetBytes(Environment.MachineName);

            // The request layout is: byte 0 = 0, bytes 1-8 = nonce, byte 9 = key length, the key,
            // one byte for the name length, then the UTF-16 machine name. For example, a 58-byte
            // key and "PC01" (8 bytes) give 11 + 58 + 8 = 77 bytes.
            byte[] full_data = new byte[11 +
                                        machineKey.Length +
                                        machineName.Length];
            full_data[0] = 0;
            Array.Copy(r,
                    0,
                    full_data,
                    1,
                    8);
            full_data[9] = Convert.ToByte(machineKey.Length);
            Array.Copy(machineKey,
                       0,
                       full_data,
                       10,
                       machineKey.Length);
            full_data[10 + machineKey.Length] = Convert.ToByte(machineName.Length);
            Array.Copy(machineName,
                       0,
                       full_data,
                       11 + machineKey.Length,
                       machineName.Length);

            // ContactEmail must parse as a URI, otherwise this throws and the call reports
            // Invalid.
            EndpointAddress address =
                new EndpointAddress(
                    new Uri(
                        boot_info.ContactEmail),
                            new AddressHeader[] { } 
                    );

            NetTcpBinding binding = new NetTcpBinding(
                security_mode);
            binding.MaxConnections = 4500;
            ChannelFactory<ILicenseService> factory = 
                new ChannelFactory<ILicenseService>(
                    binding,
                    address);
            if (nc != null)
                factory.Credentials.Windows.ClientCredential =
                    nc;
            ILicenseService channel =
                factory.CreateChannel();
            
            byte[] data = channel.EIGwTGOrLkVIf0FnPhJw9iR(
                full_data);

            if (data != null && data.Length > 0 && data[0] == 1)
            {
                result = LicenseRuntime.LicenseResult.Rejected;
                if (!silent)
                    ShowBlockNoticeAlt(sgn);
                return false;
            }
            if (data == null || data.Length == 0)
            {
                result = LicenseRuntime.LicenseResult.Invalid;
                if (!silent)
                    ShowBlockNotice(sgn);
                return false;
            }
            #region data
            // This reply is not decrypted here. ResourceDecryptor.ValidateLicense checks the raw
            // bytes, then the same layout as in ValidateRemoteLicense is read.
            if (ResourceDecryptor.ValidateLicense(data))
            {
                MemoryStream stm = new MemoryStream(
                    data);
                BinaryReader br = new BinaryReader(
                    stm);
                stm.Position = 0;
                byte[] pwd_b = br.ReadBytes(
                    br.ReadInt32());
                byte[] counter_b = br.ReadBytes(
                    (int)(stm.Length -
                          4 -
                          pwd_b.Length));
                br.Close();

                if (counter_b.Length > 0 &&
                    counter_b[0] == 0)
                {
                    if (MatchBytesAt(
                            r,
                            counter_b,
                            0, 1, 8))
                    {
                        byte[] sgn_b = new byte[16];
                        Array.Copy(
                            counter_b,
                               9,
                               sgn_b,
                               0,
                               16);
                        Guid v = new Guid(
                            sgn_b);
                        int ss_days = BitConverter.ToInt32(
                            counter_b,
                            25);
                        
                        int ask_check_seconds = BitConverter.ToInt32(
                            counter_b,
                            29);

                        #region good data
                        if (debug_mode)
                            ChannelSession.
                                RefreshAllSessions();

                        // The channel and factory stay open and pass to the session. The session
                        // also gets its own binding with the same security mode and connection
                        // limit.
                        ChannelSession session =
                        new ChannelSession(
                               new_counter,
                               machineKey,
                               v,
                               ss_days,
                               boot_info.ContactEmail,
                               ask_check_seconds,
                               sgn,
                               channel, factory);
                        
                        session.EndpointUrl = boot_info.ContactEmail;
                        session.TcpBinding =
                            new NetTcpBinding(
                                security_mode);
                        session.TcpBinding.MaxConnections = 4500;
                        session.Credential = nc;
                        // Sessions are registered under licenseKey, and the same key is handed
                        // back through tcp_drv_caption.
                        ChannelSession.RegisterSession(session.licenseKey,
                            session);

                        session.timer = new System.Threading.Timer(
                           new TimerCallback(session.Validate),
                           null,
                           ask_check_seconds * 1000,
                           ask_check_seconds * 1000);

                        tcp_drv_caption = session.licenseKey;
                        #endregion
                        return true;
                    }
                    else
                    {
                        result = LicenseRuntime.LicenseResult.Invalid;
                        if (!silent)
                            ShowBlockNotice(sgn);
                        return false;
                    }
                }
                else
                {
                    result = LicenseRuntime.LicenseResult.Rejected;
                    if (!silent)
                        ShowBlockNoticeAlt(sgn);
                    return false;
                }
            }
            else
            {
                result = LicenseRuntime.LicenseResult.Invalid;
                if (!silent)
                    ShowBlockNotice(sgn);
                return false;
            }
            #endregion
        }
        catch (Exception)
        {
            result = LicenseRuntime.LicenseResult.Invalid;
            if (!silent)
                ShowBlockNotice(sgn);
            return false;
        }
    }

    #endregion


    #region Boot

    private static void OnBackgroundWork(object sender, DoWorkEventArgs e) =>
        RefreshLicenseState(
            true);

    internal static void RefreshLicenseState(bool first)
    { 
        // storeLoaded is set before any loading. Later calls with first false return at once, and
        // only an explicit first call reloads.
        if (!storeLoaded || first)
        {
            storeLoaded = true;
            string pid = "";
            bool refresh_checking_result = false;
            LicenseData f_boot_info = null;
            try
            {
                pid = BuildFormattedKey(
                    false);

                LoadRegistryEntry(
                    ref f_boot_info,
                    null,
                    pid);

                LoadAssemblyLicense(
                    ref f_boot_info,
                    typeof(LicensedComponent),
                    pid);

                LoadCommonFileLicense(
                    ref f_boot_info,
                    null,
                    pid);

                if (!first && f_boot_info != null && f_boot_info.CustomerEmail != null && f_boot_info.CustomerEmail.Length > 0)
                {
                    // The stored value must split into at least three parts on backslash. Fewer
                    // parts throw IndexOutOfRange, which is caught below. That leaves
                    // refresh_checking_result false, so the keys are rebuilt from hardware.
                    string[] parts = f_boot_info.CustomerEmail.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    cachedKeyPrimary = parts[0].Trim();
                    cachedKeySecondary = parts[1].Trim();
                    cachedKeyTertiary = parts[2].Trim();
                    presetId = Encoding.Unicode.GetString(
                    Convert.FromBase64String(f_boot_info.Notes));

                    refresh_checking_result = true;
                }
            }
            catch
            {

            }

            // When the session code equals this constant, the stored keys are ignored and rebuilt.
            if (GetSessionCode() == 1718264361)
                refresh_checking_result = false;

            if (!refresh_checking_result)
            {
                cachedKeyPrimary =
                    BuildPrimaryKey(true,
                        true,
                        true,
                        true,
                        true,
                        true,
                        false);
                cachedKeySecondary =
                   BuildCachedLicenseKey(true,
                   true,
                   true,
                   true,
                   true,
                   true,
                   false);
                cachedKeyTertiary =
                   BuildAlternateLicenseKey(true,
                   true,
                   true,
                   true,
                   true,
                   true,
                   false);

                // The preset id takes the first non-empty value among board id, serial and CPU id.
                // If all three are empty, presetId keeps whatever value it already had.
                if (boardIdCache != null && boardIdCache.Length > 0)
                    presetId = boardIdCache;
                else
                    if (serialCache != null && serialCache.Length > 0)
                    presetId = serialCache;
                else
                    if (cpuIdCache != null && cpuIdCache.Length > 0)
                    presetId = cpuIdCache;

                if (f_boot_info == null)
                    f_boot_info = new LicenseData();

                // The three keys are written joined by resource string 524. Notes holds Base64 of
                // UTF-16 text, matching how both fields are read back above.
                f_boot_info.CustomerEmail = cachedKeyPrimary +
                    App.Resources.ResourceStringDecoder.Decode(524) +
                    cachedKeySecondary +
                    App.Resources.ResourceStringDecoder.Decode(524) +
                    cachedKeyTertiary;
                f_boot_info.Notes = Convert.ToBase64String(
                    Encoding.Unicode.GetBytes(presetId));

                SaveAssemblyLicense(
                    ref f_boot_info,
                    typeof(LicensedComponent),
                    false,
                    pid);
            }
            
            #region Startup
            lock(syncLock)
            {
                // Polling starts only on a non-first call that reused stored keys, and only once
                // per process. The background worker always passes true, so it never starts the
                // 500 ms timer.
                if (!first)
                {
                    if (refresh_checking_result && !pollingStarted)
                    {
                        pollingStarted = true;
                        TimerHolder.refreshTimer =
                        new System.Threading.Timer(
                        new TimerCallback(
                        TimerHolder.
                        TimerTick),
                        null,
                        500,
                        500);

                        LicenseRuntime.HostServices.
                            ShutdownRequested += DetachExitHandler;
                    }
                }
            }
                #endregion
        }
    }

    /// <summary>
    /// The handler unsubscribes itself, and the flag keeps that to a single run.
    /// </summary>
    private static void DetachExitHandler()
    {
        if (!exitHandlerDetached)
        {
            #region PROCEDURE
            exitHandlerDetached = true;
            try
            {
                LicenseRuntime.HostServices.
                    ShutdownRequested -= DetachExitHandler;
            }
            catch { }
            #endregion
        }
    }

    internal static bool EvaluateSerialMatch(int abortlvl, ResourceDecryptor boot_data,
        ref bool d0, ref bool d1, ref bool d2, ref bool d3, ref bool d4, ref bool d5)
    {
        d0 = false;
        d1 = false;
        d2 = false;
        d3 = false;
        d4 = false;
        d5 = false;

        string pid;
        pid = BuildAlternateLicenseKey(
                boot_data.EnableLogging,
                boot_data.RequireActivation,
                boot_data.AllowMigration,
                boot_data.AllowReinstall,
                boot_data.AllowCopy,
                boot_data.AllowTrial,
                true);
        // A 29-character key is six 4-character groups at offsets 0, 5, 10, 15, 20 and 25, with
        // one separator character between groups. DefaultProductName must be at least 29
        // characters, or Substring throws out of this method.
        if (pid.Length == 29)
        {
            // diff_cnt counts mismatched groups, but only for groups whose flag is enabled. d0..d5
            // record matches whatever the flags say: group 0 sets d4, 5 sets d0, 10 sets d1, 15
            // sets d2, 20 sets d3, and 25 sets d5.
            int diff_cnt = 0;
            if (boot_data.AllowCopy && boot_data.DefaultProductName.Substring(
                0, 4) != pid.Substring(
                0, 4))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                0, 4) == pid.Substring(
                0, 4))
                d4 = true;

            if (boot_data.EnableLogging && boot_data.DefaultProductName.Substring(
                5, 4) != pid.Substring(
                5, 4))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                5, 4) == pid.Substring(
                5, 4))
                d0 = true;

            if (boot_data.RequireActivation && boot_data.DefaultProductName.Substring(
                10, 4) != pid.Substring(
                10, 4)
                && !IsKnownId(boot_data.DefaultProductName.Substring(
                10, 4)))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                10, 4) == pid.Substring(
                10, 4))
                d1 = true;
            else
            if (IsKnownId(boot_data.DefaultProductName.Substring(
                10, 4)))
                d1 = true;

            if (boot_data.AllowMigration && boot_data.DefaultProductName.Substring(
                15, 4) != pid.Substring(
                15, 4))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                15, 4) == pid.Substring(
                15, 4))
                d2 = true;

            if (boot_data.AllowReinstall && boot_data.DefaultProductName.Substring(
                20, 4) != pid.Substring(
                20, 4)
                && !IsBlocked(boot_data.DefaultProductName.Substring(
                20, 4)))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                20, 4) == pid.Substring(
                20, 4))
                d3 = true;
            else
            if (IsBlocked(boot_data.DefaultProductName.Substring(
                20, 4)))
                d3 = true;

            if (boot_data.AllowTrial && boot_data.DefaultProductName.Substring(
                25, 4) != pid.Substring(
                25, 4))
                diff_cnt++;
            if (boot_data.DefaultProductName.Substring(
                25, 4) == pid.Substring(
                25, 4))
                d5 = true;
            // The next key is tried only when there are more mismatches than GraceDays allows. For
            // example, GraceDays 1 and two mismatches give -1. The fallbacks leave d0..d5
            // untouched and do not apply the IsKnownId or IsBlocked exceptions. If a fallback key
            // is not 29 characters, the previous count stands.
            if (boot_data.GraceDays - diff_cnt < 0)
            {
                pid = BuildCachedLicenseKey(
                    boot_data.EnableLogging,
                    boot_data.RequireActivation,
                    boot_data.AllowMigration,
                    boot_data.AllowReinstall,
                    boot_data.AllowCopy,
                    boot_data.AllowTrial,
                    true);
                if (pid.Length == 29)
                {
                    diff_cnt = 0;
                    if (boot_data.AllowCopy && boot_data.DefaultProductName.Substring(
                        0, 4) != pid.Substring(
                        0, 4))
                        diff_cnt++;

                    if (boot_data.EnableLogging && boot_data.DefaultProductName.Substring(
                        5, 4) != pid.Substring(
                        5, 4))
                        diff_cnt++;

                    if (boot_data.RequireActivation && boot_data.DefaultProductName.Substring(
                        10, 4) != pid.Substring(
                        10, 4))
                        diff_cnt++;

                    if (boot_data.AllowMigration && boot_data.DefaultProductName.Substring(
                        15, 4) != pid.Substring(
                        15, 4))
                        diff_cnt++;

                    if (boot_data.AllowReinstall && boot_data.DefaultProductName.Substring(
                        20, 4) != pid.Substring(
                        20, 4))
                        diff_cnt++;

                    if (boot_data.AllowTrial && boot_data.DefaultProductName.Substring(
                        25, 4) != pid.Substring(
                        25, 4))
                        diff_cnt++;
                }

                if (boot_data.GraceDays - diff_cnt < 0)
                {
                    #region check only pids with sns
                    pid = BuildPrimaryKey(
                        boot_data.EnableLogging,
                        boot_data.RequireActivation,
                        boot_data.AllowMigration,
                        boot_data.AllowReinstall,
                        boot_data.AllowCopy,
                        boot_data.AllowTrial,
                        true);
                    if (pid.Length == 29)
                    {
                        diff_cnt = 0;
                        if (boot_data.AllowCopy && boot_data.DefaultProductName.Substring(
                            0, 4) != pid.Substring(
                            0, 4))
                            diff_cnt++;

                        if (boot_data.EnableLogging && boot_data.DefaultProductName.Substring(
                            5, 4) != pid.Substring(
                            5, 4))
                            diff_cnt++;

                        if (boot_data.RequireActivation && boot_data.DefaultProductName.Substring(
                            10, 4) != pid.Substring(
                            10, 4))
                            diff_cnt++;

                        if (boot_data.AllowMigration && boot_data.DefaultProductName.Substring(
                            15, 4) != pid.Substring(
                            15, 4))
                            diff_cnt++;

                        if (boot_data.AllowReinstall && boot_data.DefaultProductName.Substring(
                            20, 4) != pid.Substring(
                            20, 4))
                            diff_cnt++;

                        if (boot_data.AllowTrial && boot_data.DefaultProductName.Substring(
                            25, 4) != pid.Substring(
                            25, 4))
                            diff_cnt++;
                    }
                    #endregion

                    if (boot_data.GraceDays - diff_cnt < 0)
                    {
                        // As a last resort, the whole DefaultProductName is matched against the
                        // key prefix. This only counts when the prefix differs from resource
                        // string 3976.
                        pid = GetKeyPrefix();
                        if (boot_data.DefaultProductName == pid && pid != App.Resources.ResourceStringDecoder.Decode(3976))
                            diff_cnt = 0;
                    }
                }
            }
            // The check fails when the remaining mismatches exceed abortlvl. For example, abortlvl
            // 1 tolerates one mismatched group.
            if (abortlvl - diff_cnt < 0)
                return false;
        }
        else
            return false;
        return true;
    }

    internal static void LoadRegistryLicense(
        ref LicenseData boot_info, 
        string rp,
        bool milestone_load)
    {
        // With milestone_load, KeyCache is read before LastKey.
        if (milestone_load)
            LoadRegistryEntry(
                ref boot_info, 
                rp, 
                KeyCache);

        LoadRegistryEntry(
            ref boot_info,
            rp,
            LastKey);
    }

    internal static void LoadRegistryEntry(
        ref LicenseData boot_info,
        string rp,
        string loader_name)
    {
        try
        {
            string 
                registryPath =
                MessageTokens.RegistryPath;
            string
                fallbackRegistryPath =
                MessageTokens.FallbackRegistryPath;
            // The subkey is the base path plus the loader name plus resource string 524. It is
            // opened read-only under the current user, and RegistryPath is tried before
            // FallbackRegistryPath.
            string
                sLoaderName = loader_name +
                    App.Resources.ResourceStringDecoder.Decode(524);
            RegistryKey rkey = null;
            rkey = Registry.CurrentUser;
            RegistryKey bhkey = null;
            if (rp == null)
            {
                bhkey = rkey.OpenSubKey(
                    registryPath +
                            sLoaderName,
                   false);
                if (bhkey == null)
                    bhkey = rkey.OpenSubKey(
                    fallbackRegistryPath +
                            sLoaderName,
                     false);
            }
            else
            {
                bhkey = rkey.OpenSubKey(
                    rp +
                        sLoaderName,
                   false);
            }

            if (bhkey != null)
            {
                LicenseData fst = new LicenseData();
                fst.Decrypt(
                    (string)bhkey.GetValue(
                        App.Resources.ResourceStringDecoder.Decode(2800)),
                    EntropyPrimary,
                    EntropySecondary);

                if (boot_info == null)
                    boot_info = fst;

                // Replacement needs a strictly higher SerialNumber, so on a tie the copy loaded
                // first is kept. The call order in RefreshLicenseState (registry, then assembly
                // folder and drives, then common data) therefore decides ties.
                if (fst.SerialNumber > boot_info.SerialNumber)
                    boot_info = fst;
            }
        }
        catch { }
    }

    internal static void LoadAssemblyLicense(
        ref LicenseData boot_info, 
        Type our_asm,
        string       pid)
    {
        // A non-empty pid replaces LastKey as the file name for the assembly folder and the drive
        // scans.
        string lname = LastKey;
        if (pid != null && pid.Length > 0)
            lname = pid;

        try
        {
            if (
                App.Resources.ResourceStringDecoder.GetAssemblyLocation(
                    our_asm.Assembly).ToString().Length > 0 && 
                File.Exists(
                    App.Resources.ResourceStringDecoder.GetAssemblyLocation(
                        our_asm.Assembly).ToString()))
            {
                LicenseData fst = new LicenseData();
                string data = TryReadFromShare(
                    Path.GetDirectoryName(App.Resources.ResourceStringDecoder.GetAssemblyLocation(our_asm.Assembly).ToString()),
                    lname);
                if (data != null && data.Length > 0)
                {
                    fst.Decrypt(
                        data,
                        EntropyPrimary,
                        EntropySecondary);

                    if (boot_info == null)
                        boot_info = fst;

                    if (fst.SerialNumber > boot_info.SerialNumber)
                        boot_info = fst;
                }
            }
        }
        catch { }

        try
        {
            // The first UTF-8 byte of the name picks the first drive letter. Values above 26 keep
            // only their low four bits, then 64 is added, so the result lies in 64..90. For
            // example, 'A' (65) gives 65 & 15 = 1, then 65. An empty name throws here and skips
            // every drive scan.
            int drvcode = Encoding.UTF8.GetBytes(lname)[0];
            drvcode &= 255;
            if (drvcode > 26)
                drvcode &= 15;
            drvcode += 64;
            ScanDriveForLicense(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                lname,
                drvcode,
                ref boot_info);

            DriveInfo[] dr_infos = DriveInfo.GetDrives();
            foreach (DriveInfo drinf in dr_infos)
            {
                try
                {
                    // Only ready drives whose format matches string 3980 are scanned. Their
                    // upper-cased type must also match string 3984.
                    if (drinf.IsReady &&
                        drinf.DriveFormat == App.Resources.ResourceStringDecoder.Decode(3980) &&
                        drinf.DriveType.ToString().ToUpper() == App.Resources.ResourceStringDecoder.Decode(3984))
                        ScanDriveForLicense(drinf.Name, lname, drvcode, ref boot_info);
                }
                catch { }
            }
        }
        catch { }
    }

    private static void ScanDriveForLicense(string rp, string pid, int code, ref LicenseData boot_info)
    {
        try
        {
            // The letter is incremented before use, so a code of 65 starts at 'B' and ends at 'A'.
            // After 90 ('Z') it wraps to 65 ('A'). Twenty-six steps visit each letter once.
            byte dr_letter = (byte)code;
            for (int i = 0; i < 26; i++)
            {
                #region Move loop
                dr_letter++;
                if (dr_letter > 90)
                    dr_letter = 65;
                #endregion
                string[] dirs = Directory.GetDirectories(rp,
                    Encoding.ASCII.GetString(new byte[] { dr_letter }) + 
                    App.Resources.ResourceStringDecoder.Decode(764));
                if (dirs != null && dirs.Length > 0)
                {
                    try
                    {
                        #region load data
                        LicenseData fst = new LicenseData();
                        string data = TryReadFromShare(
                           dirs[0],
                           pid);

                        if (data != null && data.Length > 0)
                        {
                            fst.Decrypt(
                               data,
                               EntropyPrimary,
                               EntropySecondary);

                            if (boot_info == null)
                                boot_info = fst;

                            if (fst.SerialNumber > boot_info.SerialNumber)
                                boot_info = fst;
                        }
                        #endregion
                        // The scan stops at the first letter with any matching directory and uses
                        // only dirs[0]. This happens even when that folder has no data or fails to
                        // decrypt. An exception from GetDirectories leaves the whole scan through
                        // the outer catch.
                        break;
                    }
                    catch { break; }
                }
            }
        }
        catch { }
    }


    internal static void LoadFileLicense(ref LicenseData cur_loader, string rp, bool milestone_load)
    {
        LoadCommonFileLicense(
            ref cur_loader,
            rp,
            LastKey);

        // This order is the reverse of LoadRegistryLicense. Because only a strictly higher
        // SerialNumber replaces the current copy, ties go to LastKey here but to KeyCache in the
        // registry.
        if (milestone_load)
        {
            LoadCommonFileLicense(
                ref cur_loader,
                rp,
                KeyCache);
        }

    }

    internal static void LoadCommonFileLicense(ref LicenseData cur_loader, string rp, string loader_name)
    {
        try
        {
            string dataPath = MessageTokens.CommonDataPath;
            if (rp != null)
                dataPath = rp;

            // GetFolderPath returns no trailing separator and nothing is inserted here. The path
            // parts are joined directly, so dataPath must supply the separators around it.
            if (File.Exists(
                Environment.GetFolderPath(
                       Environment.SpecialFolder.CommonApplicationData) +
                       dataPath +
                       loader_name))
            {
                LicenseData fst = new LicenseData();
                fst.Decrypt(
                    Encoding.Unicode.GetString(
                        ReadFileBytes(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.CommonApplicationData) +
                                   dataPath +
                                   loader_name)),
                    EntropyPrimary,
                    EntropySecondary);
                if (cur_loader == null)
                    cur_loader = fst;

                if (fst.SerialNumber > cur_loader.SerialNumber)
                    cur_loader = fst;
            }

        }
        catch { }
    }
    #endregion
    }
}
