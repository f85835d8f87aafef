using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Management;
using System.Collections;
using System.Web;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using App.Resources;

namespace App.Licensing
{
    internal partial class EncryptedLicenseProvider : System.ComponentModel.LicenseProvider 
	{
		uint bitMask=1;
		public EncryptedLicenseProvider()
		{
		}

        #region 某全局变量和函数
        /// <summary>
        /// >>> 全局变量和函数 <<<
        /// </summary>
        internal class MessageTokens
        {
            /// <summary>
            /// Decrypt matches fields by comparing these strings, and Encrypt writes the same ones.
            /// Changing a tag makes fields in records written with the old tag be silently skipped.
            /// </summary>
            static internal string RegistryPath = ResourceStringDecoder.Decode(4192);
            static internal string LicenseField02 = ResourceStringDecoder.Decode(4196);
            static internal string FallbackRegistryPath = ResourceStringDecoder.Decode(4200);
            static internal string CommonDataPath = ResourceStringDecoder.Decode(4204);
            static internal string LicenseField05 = ResourceStringDecoder.Decode(4208);
            static internal string LicenseField06 = ResourceStringDecoder.Decode(4212);
            static internal string LicenseField07 = ResourceStringDecoder.Decode(4216);
            static internal string LicenseField08 = ResourceStringDecoder.Decode(4220);
            static internal string LicenseField09 = ResourceStringDecoder.Decode(4224);
            static internal string LicenseField10 = ResourceStringDecoder.Decode(4228);
            static internal string LicenseField11 = ResourceStringDecoder.Decode(4232);
            static internal string LicenseField12 = ResourceStringDecoder.Decode(4236);
            static internal string LicenseField13 = ResourceStringDecoder.Decode(4240);
            static internal string ProductNameTag = ResourceStringDecoder.Decode(4244);
            static internal string DaysUsedToken = ResourceStringDecoder.Decode(4248);
            static internal string DaysLeftToken = ResourceStringDecoder.Decode(4252);
            static internal string UnitsLeftToken = ResourceStringDecoder.Decode(4256);
            static internal string DaysAllowedToken = ResourceStringDecoder.Decode(4260);
            static internal string TrialEndToken = ResourceStringDecoder.Decode(4264);
            static internal string CurrentDateToken = ResourceStringDecoder.Decode(4268);
            static internal string LicenseField21 = ResourceStringDecoder.Decode(4272);
            static internal string LicenseField22 = ResourceStringDecoder.Decode(4276);
            static internal string LicenseField23 = ResourceStringDecoder.Decode(4280);
            static internal string LicenseField24 = ResourceStringDecoder.Decode(4284);
            static internal string UnitsUsedToken = ResourceStringDecoder.Decode(4288);
            static internal string UnitsAllowedToken = ResourceStringDecoder.Decode(4292);
            static internal string IntValueOneTag = ResourceStringDecoder.Decode(768);
			static internal string IntValueTwoTag=ResourceStringDecoder.Decode(4296);
            static internal string IntValueThreeTag=ResourceStringDecoder.Decode(512);
            static internal string IntValueFourTag=ResourceStringDecoder.Decode(4300);
            static internal string UlongValueTag=ResourceStringDecoder.Decode(1100);
            static internal string IssueDateTag=ResourceStringDecoder.Decode(1032);
            static internal string ExpiryDateTag=ResourceStringDecoder.Decode(4304);
            static internal string CustomerNameTag=ResourceStringDecoder.Decode(4308);
            static internal string EarliestDateTag = ResourceStringDecoder.Decode(1024);

            static internal string IsActiveTag = ResourceStringDecoder.Decode(1012);
            static internal string CustomerEmailTag = ResourceStringDecoder.Decode(776);
            static internal string NotesTag = ResourceStringDecoder.Decode(20);
			static internal string LicenseField39=ResourceStringDecoder.Decode(4312);
			static internal string LicenseField40=ResourceStringDecoder.Decode(888);

            public MessageTokens()
            {
            }
        }
        #endregion

        #region 类库用到的Windows API
        /// <summary>
        /// 获取所有的网卡的mac地址
        /// </summary>
        /// <returns>Mac地址</returns>
        private static string GetNetworkMacAddress()
        {
            // The scan runs once per process. The flag is set before the work, so a failed scan is
            // not retried and later calls return the empty cache.
            if (networkMacLoaded)
                return cachedMacAddress;
            networkMacLoaded = true;
            cachedMacAddress = "";

            bool bFind = false;
            try
            {
                ArrayList als = new ArrayList();
                Dictionary<string, string> dicDesc = new Dictionary<string, string>();

                ManagementObjectSearcher mcSearcher = new ManagementObjectSearcher(ResourceStringDecoder.Decode(4136));
                Hashtable htSouse = new Hashtable();
                foreach (ManagementObject mnObj in mcSearcher.Get())
                {
                    // An adapter is considered only if both properties exist and the second is not
                    // one of the two excluded values.
                    if (mnObj[ResourceStringDecoder.Decode(4140)] != null && mnObj[ResourceStringDecoder.Decode(4144)] != null && mnObj[ResourceStringDecoder.Decode(4144)].ToString() != ResourceStringDecoder.Decode(4148) && mnObj[ResourceStringDecoder.Decode(4144)].ToString() != ResourceStringDecoder.Decode(4152))
                    {
                        // Adapters rejected by the caption checks are not dropped. They still
                        // enter als and blockedIds but are listed in htSouse, so they can never be
                        // chosen.
                        bool bUse = true;
                        if (mnObj[ResourceStringDecoder.Decode(4164)] != null && mnObj[ResourceStringDecoder.Decode(4164)].ToString() == ResourceStringDecoder.Decode(4168))
                            bUse = false;
                        if (bUse )
                        {
                            if (mnObj[ResourceStringDecoder.Decode(4164)] != null)
                            {
                                string sCaption = mnObj[ResourceStringDecoder.Decode(4164)].ToString().ToUpper();
                                if (sCaption.IndexOf(ResourceStringDecoder.Decode(4172)) >= 0 || sCaption.IndexOf(ResourceStringDecoder.Decode(4176)) >= 0)
                                    bUse = false;
                            }
                        }
                        als.Add(mnObj[ResourceStringDecoder.Decode(4140)].ToString());
                        // Without a non-empty description an adapter has no dicDesc entry, so the
                        // matching below skips it.
                        if (mnObj[ResourceStringDecoder.Decode(4088)] != null && mnObj[ResourceStringDecoder.Decode(4088)].ToString().Trim().Length > 0)
                        {
                            dicDesc[mnObj[ResourceStringDecoder.Decode(4140)].ToString()] = mnObj[ResourceStringDecoder.Decode(4088)].ToString().Trim();
                            if (!bUse)
                                htSouse.Add(mnObj[ResourceStringDecoder.Decode(4140)].ToString(), mnObj[ResourceStringDecoder.Decode(4140)].ToString());
                        }
                    }
                }

                mcSearcher = new ManagementObjectSearcher(ResourceStringDecoder.Decode(4156));
                ManagementObjectCollection mnObjPnPEntity= mcSearcher.Get();
                // The outer loop follows the order adapters were found in the first query, so the
                // first eligible adapter in that order wins. The second collection is enumerated
                // again for each id.
                foreach (string sID in als)
                {
                    foreach (ManagementObject mnPEntity in mnObjPnPEntity)
                    {
                        if (mnPEntity[ResourceStringDecoder.Decode(4160)] != null)
                        {
                            string sTempID = mnPEntity[ResourceStringDecoder.Decode(4160)].ToString();
                            if (sTempID == sID && dicDesc.ContainsKey(sTempID))
                            {
                                // Indexes 3 and 11 must exist in the result. A shorter array
                                // throws, and the outer catch ends the whole scan.
                                byte[] brs = ResourceStringDecoder.TransformBytes(Encoding.Unicode.GetBytes(dicDesc[sTempID]));
                                string sDeviceID = brs[3].ToString(ResourceStringDecoder.Decode(4044)); 
                                sDeviceID += brs[11].ToString(ResourceStringDecoder.Decode(4044));
                                blockedIds.Add(sDeviceID, sDeviceID);
                                // Only the first matching adapter not flagged in htSouse is kept.
                                // Later matches are still added to blockedIds.
                                if (!bFind && !htSouse.ContainsKey(sTempID))
                                {
                                    bFind = true;
                                    cachedMacAddress = dicDesc[sTempID];
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // On failure, or when no adapter qualifies, the result is empty rather than a partial
            // value.
            if (bFind)
                return cachedMacAddress;
            return "";
        }
        private static string GetHardwareId()
        {
            // This is computed once. Any failure caches an empty id, which later calls return
            // without retrying.
            if (!hardwareIdLoaded)
            {
                hardwareIdLoaded = true;
                try
                {
                    string sOSPhysicalDriveName = string.Empty;
                    ManagementClass deviceClass = new ManagementClass(ResourceStringDecoder.Decode(4180));
                    ManagementObjectCollection collection = deviceClass.GetInstances();
                    foreach (ManagementObject device in collection)
                    {
                        // Errors on one device are swallowed so the remaining devices are still
                        // tried.
                        try
                        {
                            // The empty-name check makes the scan stop at the first device whose
                            // name survives the filters below. A rejected candidate is reset to
                            // empty so the next device is tried.
                            if (sOSPhysicalDriveName == string.Empty && device.Properties[ResourceStringDecoder.Decode(4184)] != null && device.Properties[ResourceStringDecoder.Decode(4184)].Value != null)
                            {
                                sOSPhysicalDriveName = device.Properties[ResourceStringDecoder.Decode(4184)].Value.ToString();
                                if (sOSPhysicalDriveName.Length > 0 && sOSPhysicalDriveName.IndexOf(ResourceStringDecoder.Decode(4188)) >= 0)
                                    sOSPhysicalDriveName = "";
                                if (device.Properties[ResourceStringDecoder.Decode(4144)] != null && device.Properties[ResourceStringDecoder.Decode(4144)].Value != null)
                                {
                                    if (device.Properties[ResourceStringDecoder.Decode(4144)].Value.ToString() == ResourceStringDecoder.Decode(4148))
                                        sOSPhysicalDriveName = "";
                                    if (device.Properties[ResourceStringDecoder.Decode(4144)].Value.ToString() == ResourceStringDecoder.Decode(4152))
                                        sOSPhysicalDriveName = "";
                                }
                                if (sOSPhysicalDriveName.Length == 0)
                                    sOSPhysicalDriveName = string.Empty;
                                else
                                    break;
                            }
                        }
                        catch { }
                    }
                    if (sOSPhysicalDriveName == string.Empty)
                        sOSPhysicalDriveName = "";
                    hardwareId = sOSPhysicalDriveName;
                    if (hardwareId.Length > 0)
                    {
                        // Only the text after the last backslash is kept. For example, "A\B\C"
                        // becomes "C", and a name without a backslash is kept whole.
                        string[] sr = hardwareId.Split(new char[]{'\\'});
                        hardwareId = sr[sr.Length - 1];
                    }
                    
                }catch
                {
                    hardwareId = "";
                }
            }
            return hardwareId;
		}
        internal static string GetAdapterMacAddress()
        {
            string macAddress = string.Empty;
            try
            {
                // The first call uses a buffer sized for one record. On error 111 the API has
                // written the needed size into bufferIn, and the call is retried once with that
                // size.
                long bufferIn = System.Runtime.InteropServices.Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
                IntPtr ptrAdaptersInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(new System.IntPtr(bufferIn));
                int result = GetAdaptersInfo(ptrAdaptersInfo, ref bufferIn);
                if (result == 111)//ERROR_BUFFER_OVERFLOW
                {
                    ptrAdaptersInfo = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(ptrAdaptersInfo, new System.IntPtr(bufferIn));
                    result = GetAdaptersInfo(ptrAdaptersInfo, ref bufferIn); //call again with larger buffer
                }
                if (result == 0)//ERROR_SUCCESS
                {
                    // Only the first record in the returned list is read, so only one adapter
                    // contributes.
                    IP_ADAPTER_INFO adapterInfo = (IP_ADAPTER_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrAdaptersInfo, typeof(IP_ADAPTER_INFO));
                    for (int i = 0; i < adapterInfo.AddressLength; i++)//Format MAC Hardware Address
                        macAddress += adapterInfo.Address[i].ToString(ResourceStringDecoder.Decode(4044));
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrAdaptersInfo);
                }
                else
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrAdaptersInfo);
            }
            catch { }
            // Any failure leaves an empty string, so callers get an empty result rather than an
            // exception.
            if (macAddress == string.Empty)
                macAddress = "";
            return macAddress;
        }
        #endregion

        #region 保护
        static internal bool IsGenuine()
        {
            return true;
        }
        static internal bool IsTampered()
        {
            return false;
        }
        static internal bool IsEnabled()
        {
            return true;
        }
        static internal bool IsDisabled()
        {
            return false;
        }
        static internal bool CanRun()
        {
            return true;
        }
        static internal bool RequiresActivation()
        {
            return false;
        }
        #endregion
        /// <summary>
        /// 单条授权证书
        /// </summary>
        internal class LicenseData
		{
			internal int ProductCode;
			internal int LicenseType;
			/// <summary>
			/// Both dates default to today with no time part, taken when the object is created.
			/// </summary>
			internal DateTime IssueDate=new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day);
			internal DateTime ExpiryDate=new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day);
			/// <summary>
			/// The earliest date defaults far in the past, so it sets no lower limit unless a
			/// record supplies one.
			/// </summary>
			internal DateTime EarliestDate=new DateTime(1700,1,1);
			internal int LicenseVersion=1;
			internal ulong SerialNumber;
			internal int TrialDays;
			internal string CustomerName="";
			internal bool IsActive=true;
            internal string CustomerEmail = "";
            internal string Notes = "";
            private string serializedPayload = "";
			public LicenseData()
			{}
			/// <summary>
			/// 解码
			/// </summary>
			/// <param name="s">明文授权</param>
			/// <param name="key">密钥</param>
			/// <param name="iv">密初始值</param>
			/// <returns>是否成功</returns>
			internal bool Decrypt(string s,byte[] key,byte[] iv)
			{
				// Errors in this block (bad Base64, wrong key or iv, bad final block) are not
				// caught here and reach the caller. Only the field parsing below turns errors into
				// false.
				byte[] cipherBytes=Convert.FromBase64String(s);
				SymmetricAlgorithm algorithm = ResourceStringDecoder.CreateCipher();
				algorithm.Mode=CipherMode.CBC;
				ICryptoTransform transform=algorithm.CreateDecryptor(key,iv);
				MemoryStream memoryStream=new MemoryStream();
				CryptoStream cryptoStream=new CryptoStream(memoryStream,transform,CryptoStreamMode.Write);
				cryptoStream.Write(cipherBytes,0,cipherBytes.Length);
				// FlushFinalBlock must run before ToArray, or the last block is missing. When
				// decrypting, this is where a wrong key or corrupt data usually throws.
				cryptoStream.FlushFinalBlock();
				
				byte[] plainBytes=memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				// The plaintext is read as UTF-16 because Encrypt writes it with Encoding.Unicode.
				// The two must stay in step.
				s=Encoding.Unicode.GetString(plainBytes, 0, plainBytes.Length);
				try
				{
					string[] parts=s.Split(new char[]{'|'});
					// Parts are read as tag/value pairs. With an odd number of parts the last one
					// is ignored. Unknown tags are skipped, and a repeated tag keeps its last
					// value.
					for (int i=0;i<parts.Length/2;i++)
					{
						if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IntValueOneTag)
							ProductCode=ParseInt(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IntValueTwoTag)
							LicenseType=ParseInt(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IntValueThreeTag)
							LicenseVersion=ParseInt(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IntValueFourTag)
							TrialDays=ParseInt(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.UlongValueTag)
							SerialNumber=ParseULong(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IssueDateTag)
							IssueDate=ParseDate(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.ExpiryDateTag)
							ExpiryDate=ParseDate(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.EarliestDateTag)
							EarliestDate=ParseDate(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.IsActiveTag)
							IsActive=ParseBool(parts[i*2+1]);
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.CustomerNameTag)
							CustomerName=parts[i*2+1];
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.CustomerEmailTag)
							CustomerEmail=parts[i*2+1];
						else if (parts[i*2]==EncryptedLicenseProvider.MessageTokens.NotesTag)
							Notes=parts[i*2+1];
					}
				}
				catch 
				{
					return false;
				}
				return true;
			}
            /// <summary>
            /// 字符串转换为boolean
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
			internal bool ParseBool(string s)
			{
				// Only the exact text AppendValue writes for true gives true. Anything else,
				// including an empty or garbled value, is false.
				if (s==ResourceStringDecoder.Decode(2800))
					return true;
				return false;
			}
            /// <summary>
            /// 字符串转换为int
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
			internal int ParseInt(string s)
			{
				return Convert.ToInt32(s);
			}
            /// <summary>
            /// 字符串转换为ulong
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
			internal ulong ParseULong(string s)
			{
				return Convert.ToUInt64(s);
			}
            /// <summary>
            /// 字符串转换为DateTime
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
			internal DateTime ParseDate(string s)
			{
				// Only the first eight characters are read, as a four-digit year and two-digit
				// month and day. Shorter input, non-digits or an impossible date throw, and
				// Decrypt turns that into false.
				string yyyy=s.Substring(0,4);
				string MM=s.Substring(4,2);
				string dd=s.Substring(6,2);
				DateTime dt;
				dt=new DateTime(Convert.ToInt32(yyyy),Convert.ToInt32(MM),Convert.ToInt32(dd));
				return dt;
			}
            /// <summary>
            /// 授权编码为密文
            /// </summary>
            /// <param name="key"></param>
            /// <param name="iv"></param>
            /// <returns></returns>
			internal string Encrypt(byte[] key,byte[] iv)
			{
				// Resetting first matters because AppendField adds a separator only when the
				// payload is non-empty. Without it, a second call would append to the previous
				// Base64 output.
				serializedPayload="";
				AppendField(EncryptedLicenseProvider.MessageTokens.IntValueOneTag);    AppendValue(ProductCode);
				AppendField(EncryptedLicenseProvider.MessageTokens.IntValueTwoTag);    AppendValue(LicenseType);
				AppendField(EncryptedLicenseProvider.MessageTokens.IntValueThreeTag);    AppendValue(LicenseVersion);
				AppendField(EncryptedLicenseProvider.MessageTokens.IntValueFourTag);    AppendValue(TrialDays);
				AppendField(EncryptedLicenseProvider.MessageTokens.UlongValueTag);    AppendValue(SerialNumber);
				AppendField(EncryptedLicenseProvider.MessageTokens.IssueDateTag);    AppendValue(IssueDate);
				AppendField(EncryptedLicenseProvider.MessageTokens.ExpiryDateTag);    AppendValue(ExpiryDate);
				AppendField(EncryptedLicenseProvider.MessageTokens.EarliestDateTag);    AppendValue(EarliestDate);
				AppendField(EncryptedLicenseProvider.MessageTokens.IsActiveTag);    AppendValue(IsActive);
                AppendField(EncryptedLicenseProvider.MessageTokens.CustomerNameTag); AppendValue(CustomerName);
                AppendField(EncryptedLicenseProvider.MessageTokens.CustomerEmailTag); AppendValue(CustomerEmail);
                AppendField(EncryptedLicenseProvider.MessageTokens.NotesTag); AppendValue(Notes);

				byte[] plainBytes=Encoding.Unicode.GetBytes(serializedPayload);
				SymmetricAlgorithm algorithm = ResourceStringDecoder.CreateCipher();
				algorithm.Mode=CipherMode.CBC;
				ICryptoTransform transform=algorithm.CreateEncryptor(key,iv);
				MemoryStream memoryStream=new MemoryStream();
				CryptoStream cryptoStream=new CryptoStream(memoryStream,transform,CryptoStreamMode.Write);
				cryptoStream.Write(plainBytes,0,plainBytes.Length);
				cryptoStream.FlushFinalBlock();
				byte[] cipherBytes = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				// After this, serializedPayload holds the Base64 ciphertext rather than the plain
				// field list.
				serializedPayload = Convert.ToBase64String(cipherBytes);
				return serializedPayload;
			}
            internal void AppendField(string s)
            {
                // The separator goes only between entries, so the payload starts with a tag and
                // the tag/value pairs line up for Decrypt.
                if (this.serializedPayload.Length>0)
                    this.serializedPayload += ResourceStringDecoder.Decode(1292);
                this.serializedPayload += s;
            }
            internal void AppendValue(object o)
            {
                serializedPayload += ResourceStringDecoder.Decode(1292);
                // Only int, DateTime, ulong, string and bool are accepted. Any other type, or
                // null, throws.
                if (o is int)
                {
                    serializedPayload += ((int)o).ToString();
                }else if (o is DateTime)
                {
                    // For a record to read back, this must give the fixed-width year-month-day
                    // text that ParseDate slices by position.
                    serializedPayload += ((DateTime)o).Year.ToString(ResourceStringDecoder.Decode(4316)) + ((DateTime)o).Month.ToString(ResourceStringDecoder.Decode(4320)) + ((DateTime)o).Day.ToString(ResourceStringDecoder.Decode(4320));
                }else if (o is ulong)
                {
                    serializedPayload += ((ulong)o).ToString();
                }else if (o is string)
                {
                    // Strings are written as they are. A value containing '|' is split on read and
                    // shifts every following pair.
                    serializedPayload += o.ToString();
                }else if (o is bool)
                {
                    if ((bool)o==true)
                        serializedPayload += ResourceStringDecoder.Decode(2800);
                    else
                        serializedPayload += ResourceStringDecoder.Decode(596);
                }
                else
                    throw new Exception(ResourceStringDecoder.Decode(4324));
            }
		}

		internal partial class ResourceDecryptor
		{
			internal string Comment = "";
			internal ArrayList Errors=new ArrayList();
			internal bool IsEnabledSetting=true;
			internal bool IsLocked=true;
			internal bool AllowOffline;
			internal bool AllowNetwork;
			internal bool CheckHardware;
			internal string ContactName="";
			internal string ContactEmail="";
			internal bool ShowWarning;
			internal bool AllowExtension;
			internal bool AllowReinstall=true;
			internal bool EnableLogging;
			internal bool RequireActivation;
			internal bool AllowCopy=true;
			internal bool AllowTrial;
			internal bool ShowExpiry;
			internal bool AllowUpgrade;
			internal string CompanyName="";
			internal bool AllowMigration=true;
			internal bool StrictMode;
			internal bool AllowDowngrade;
			internal string ProductName = ResourceStringDecoder.Decode(4328);
			internal bool RequireSignature;
			internal int ReminderDays = 28;
			internal string DefaultProductName = EncryptedLicenseProvider.MessageTokens.ProductNameTag;
			internal int MaxDevices = 5;
			internal int GraceDays;
			internal bool AllowRenewal;
			internal bool AutoRenew;
			internal int TrialPeriodDays = 31;
			internal bool NotifyByEmail;
			/// <summary>
			/// This is computed when the settings object is created, one day after that moment.
			/// </summary>
			internal DateTime TrialEndDate = DateTime.Now.AddDays(1);
			internal bool NotifyOnExpiry;
			internal int MaxRetries=20;
			internal bool AllowTransfer;
			internal int RetryDelay=10;
			internal bool AllowBackup;
			internal int CacheMinutes=60;
			internal bool AllowRepair;
			internal int MinimumBuild=1;
			internal bool AllowReset;
			internal bool AllowLiveCheck=true;
			internal bool AllowFallback=true;
			internal bool UseLocalCache=true;
			internal bool CheckClock=true;
			internal bool AllowTimeSkew=true;
			internal bool LogFailures=true;
			internal bool ShowBanner=true;
			internal bool AllowSilent=true;
			internal bool AllowUnattended=true;
			internal bool ResetOnBoot=true;
			internal bool AllowMultiSession=true;
			internal bool AllowVirtual=true;
			internal bool AllowPreview;
			internal bool AllowRemote=true;
			internal bool AllowEmulation=true;
			internal bool AllowDebug=true;
			internal string SupportUrl = ResourceStringDecoder.Decode(4332);
			internal string PurchaseUrl = ResourceStringDecoder.Decode(4336);
			internal string ActivationUrl = ResourceStringDecoder.Decode(4340);
			internal string RenewalUrl = ResourceStringDecoder.Decode(4344);
			internal string ValidationUrl = ResourceStringDecoder.Decode(4348);
			internal string ContactPhone = ResourceStringDecoder.Decode(4352);
			internal string BillingUrl = ResourceStringDecoder.Decode(4356);
			internal string PrivacyUrl = ResourceStringDecoder.Decode(4360);
			internal string TermsUrl = ResourceStringDecoder.Decode(4364);
			internal string HelpUrl = ResourceStringDecoder.Decode(4368);
			internal string DownloadUrl = ResourceStringDecoder.Decode(4372);
			internal bool AllowUpdates=true;
			internal int UpdateIntervalDays=90;
			internal string LastError = "";
			internal static KeyHolder Validator;
			internal string Signature = ResourceStringDecoder.Decode(4376);
			internal Hashtable Properties = new Hashtable();
			public ResourceDecryptor()
			{
			}
            /// <summary>
            /// The input layout is a 4-byte little-endian signature length, then the signature,
            /// then the signed data, which is all the remaining bytes. For example, 300 bytes with
            /// a prefix of 256 give a 256-byte signature and 300 - 4 - 256 = 40 data bytes. A short
            /// buffer or a negative length throws, and the catch turns that into false.
            /// </summary>
            internal bool Verify(byte[] s)
            {
                try
                {
                    MemoryStream ms = new MemoryStream(s);
                    BinaryReader br = new BinaryReader(ms);
                    ms.Position = 0;
                    byte[] signature = br.ReadBytes(br.ReadInt32());
                    byte[] data = br.ReadBytes((int)(ms.Length - 4 - signature.Length));
                    br.Close();
                    if (EncryptedLicenseProvider.VerifySignature(EncryptedLicenseProvider.LoadRsaKey(ResourceStringDecoder.Decode(4028), 2048), data, signature) == true)                    
                        return true;                    
                    return false;
                }catch{
                    return false;
                }
            }
            /// <summary>
            /// The length prefix is one byte, so each block holds 0 to 255 bytes. For example,
            /// offset 0 with buffer[0] = 3 copies bytes 1 to 3 and leaves offset at 4. A buffer
            /// shorter than the prefix claims throws.
            /// </summary>
            private static byte[] ReadPrefixedBytes(ref int offset, byte[] buffer)
            {
                byte[] r = new byte[buffer[offset]];
                Array.Copy(buffer, offset + 1, r, 0, r.Length);
                offset = offset + 1 + r.Length;
                return r;
            }
        }
    }
}
