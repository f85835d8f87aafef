/*
 * Builds machine-bound key strings from product and hardware identifiers, and also reads assembly
 * metadata and the path of the running program for the license provider. Three builders walk six
 * components in a fixed order. Each included identifier is encoded as UTF-16, passed through
 * ResourceStringDecoder.TransformBytes, and two of the resulting bytes are formatted into a
 * segment; an excluded component is replaced by bytes derived from the key built so far. Each
 * builder first checks its own static cached key and, if that key is long enough, reformats it
 * through FormatKeySegments instead of rebuilding. BuildLicenseKey picks one of two builders by
 * comparing the edition tag with a decoded string, and all builders serialize on the shared
 * SyncRoot lock.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;
using System.ComponentModel;
using App.Resources;

namespace App.Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Returns the text of one known assembly-level attribute, chosen by comparing
		/// attributeType against a fixed set of types; any type outside that set falls through to
		/// an empty string. Only attributes declared directly on the assembly are read (inherit is
		/// false), and only the first match is used.
		/// </summary>
		string GetAssemblyAttribute(
            Assembly assembly, 
            Type attributeType)
		{
			// When the attribute is absent, GetCustomAttributes returns an empty array and the [0]
			// index throws. The catch below turns that, and any other failure, into an empty
			// string rather than an exception.
			try
			{
				if (attributeType == typeof(AssemblyCompanyAttribute))
				{
					AssemblyCompanyAttribute companyAttribute = 
                        (AssemblyCompanyAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[ 0];
					return companyAttribute.Company.ToString();
				}
				if (attributeType == typeof(AssemblyCopyrightAttribute))
				{
					AssemblyCopyrightAttribute 
                        copyrightAttribute = (AssemblyCopyrightAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[0];
					return copyrightAttribute.Copyright.ToString();
				}
				if (attributeType == typeof(AssemblyDescriptionAttribute))
				{
					AssemblyDescriptionAttribute 
                        descriptionAttribute = (AssemblyDescriptionAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[0];
					return descriptionAttribute.Description.ToString();
				}
				if (attributeType == typeof(AssemblyProductAttribute))
				{
					AssemblyProductAttribute 
                        productAttribute = (AssemblyProductAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[0];
					return productAttribute.Product.ToString();
				}
				if (attributeType == typeof(AssemblyTitleAttribute))
				{
					AssemblyTitleAttribute 
                        titleAttribute = (AssemblyTitleAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[0];
					return titleAttribute.Title.ToString();
				}
				if (attributeType == typeof(AssemblyTrademarkAttribute))
				{
					AssemblyTrademarkAttribute 
                        trademarkAttribute = (AssemblyTrademarkAttribute)assembly
                        .GetCustomAttributes(attributeType, false)[0];
					return trademarkAttribute.Trademark.ToString();
				}
				if (attributeType == typeof(AssemblyVersionAttribute))
				{
					// The version case does not read an AssemblyVersionAttribute instance. It
					// takes the Version of the assembly name, then strips two decoded substrings
					// from its text form.
					System.Version version = assembly.GetName().Version;
					return version.ToString().Replace(
                        ResourceStringDecoder.Decode(4032), 
                        "").Replace(ResourceStringDecoder.Decode(4036), "");
				}
				// AssemblyName is not an attribute type; passing it as attributeType acts as a
				// request for the assembly's simple name.
				if (attributeType == typeof(AssemblyName)) 
                    return assembly.GetName().Name;
			}
			catch
			{
				return "";
			}
			return "";
		}
		internal static void ShowMessage(string message)
		{
            return;
		}
        internal static void WriteLog(string message)
        {
        }
        /// <summary>
        /// Returns the path of the running program. The path is computed once and stored in the
        /// static cachedModulePath, and later calls return the stored value without repeating the
        /// lookup.
        /// </summary>
        static string GetModulePath()
        {
            try
            {
                // Only a call that finds the cache null does the lookup. If the lookup throws, the
                // outer catch returns an empty string and leaves the cache null, so the next call
                // tries again.
                if (cachedModulePath == null)
                {
                    Assembly entryAssembly = 
                        System.Reflection.Assembly
                        .GetEntryAssembly();
                    // GetEntryAssembly returns null when the process was not started from a
                    // managed executable, so the path has to come from the native module instead.
                    if (entryAssembly == null)
                    {
                        try
                        {
                            StringBuilder buffer = 
                                new StringBuilder(260);
                            // With a zero module handle, GetModuleFileName reports the executable
                            // of the current process and writes it into the 260-character buffer.
                            // Path.GetFullPath then turns the result into an absolute path.
                            GetModuleFileName(IntPtr.Zero, buffer, 
                                buffer.Capacity);
                            cachedModulePath = 
                                Path.GetFullPath(buffer
                                .ToString());
                        }
                        catch
                        {
                            string fallbackCodeBase = entryAssembly.EscapedCodeBase;
                            Uri fallbackUri = new Uri(fallbackCodeBase);
                            if (fallbackUri.Scheme == 
                                ResourceStringDecoder.Decode(4040))
                                cachedModulePath = 
                                    ToLocalFilePath(fallbackCodeBase);
                            else
                                cachedModulePath = fallbackUri.ToString();
                        }
                    }
                    else
                    {
                        // EscapedCodeBase is a URI. When its scheme matches the decoded string, it
                        // is converted to a local path; otherwise the URI text itself is cached.
                        string codeBase = entryAssembly.EscapedCodeBase;
                        Uri codeBaseUri = new Uri(codeBase);
                        if (codeBaseUri.Scheme == 
                            ResourceStringDecoder.Decode(4040))
                            cachedModulePath = ToLocalFilePath(codeBase);
                        else
                            cachedModulePath = codeBaseUri.ToString();
                    }
                }
            }
            catch
            {
                return "";
            }
            return cachedModulePath;
        }
		/// <summary>
		/// Converts a code base URI into a path. Uri.LocalPath leaves out the fragment, so
		/// appending Fragment keeps any text after a '#' that the path contained.
		/// </summary>
		internal static string ToLocalFilePath(string codeBase)
		{
			Uri uri = new Uri(codeBase);
			return uri.LocalPath + uri.Fragment;
		}
        /// <summary>
        /// Builds a six-segment key from the product, processor, MAC, board, hardware and UUID
        /// identifiers, including or substituting each one according to its flag. For each included
        /// identifier, bytes 3 and 11 of the transformed array are formatted with the decoded
        /// format string, so that array needs at least 12 bytes. Segments are joined by the decoded
        /// separator, with none after the last.
        /// </summary>
        internal static string BuildPrimaryKey(bool includeProcessor, bool includeMac, 
            bool includeBoard, bool includeHardware, bool includeProduct, bool includeUuid, bool useCache)
		{
			lock (SyncRoot)
			{
				// A cached key is reused only when it has at least 29 characters.
				// FormatKeySegments reads four-character pieces starting as far in as index 25,
				// and 25 + 4 = 29.
				if (useCache && cachedKeyPrimary != null && cachedKeyPrimary.Length >= 29) 
                    return FormatKeySegments(
                        cachedKeyPrimary, 
                        includeProcessor, 
                        includeMac, 
                        includeBoard, 
                        includeHardware, 
                        includeProduct, includeUuid);
				// The segment order is fixed: product, processor, MAC, board, hardware, UUID.
				// FormatKeySegments reads the cache at offsets 0, 5, 10, 15, 20 and 25 in this
				// same order.
				string key = "";
				if (includeProduct)
				{
					byte[] productBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.
                        Encoding.Unicode.GetBytes(GetProductId()));
					key = productBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044));
					key = key + productBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else key = ResourceStringDecoder.Decode(4048);
				if (includeProcessor)
				{
					byte[] processorBytes = 
                        ResourceStringDecoder.TransformBytes(Encoding.Unicode
                        .GetBytes(
                        GetProcessorId()));
					key += processorBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + processorBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					// An excluded processor segment is filled from the transformed bytes of the
					// key built so far, at indexes 6 and 7. Each later excluded segment does the
					// same with its own pair of indexes, so its value depends on every segment
					// before it.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding
                        .Unicode
                        .GetBytes(key));
					key += keyBytes[6].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[7].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeMac)
				{
					byte[] macBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetMacAddress()));
					key += macBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + macBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					// The substitute for an excluded MAC uses indexes 15 and 7, so the transformed
					// key bytes must hold at least 16 elements here.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                       .GetBytes(key));
					key += keyBytes[15].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[7].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeBoard)
				{
					byte[] boardBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetBoardId()));
					key += boardBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + boardBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					// The substitute for an excluded board uses indexes 2 and 14 of the
					// transformed key built so far.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[2].ToString(ResourceStringDecoder.Decode(4044));
					key = key + 
                        keyBytes[14].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeHardware)
				{
					byte[] hardwareBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        GetHardwareId()));
					key += hardwareBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + 
                        hardwareBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					// The substitute for an excluded hardware identifier uses indexes 1 and 9 of
					// the transformed key built so far.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[1].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[9].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				// The UUID segment comes last and gets no trailing separator, unlike the five
				// segments before it.
				if (includeUuid)
				{
					byte[] uuidBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetUuid()));
					key += uuidBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key += uuidBytes[11].ToString(ResourceStringDecoder.Decode(4044));
				}
				else
				{
					// The substitute for an excluded UUID uses indexes 6 and 8, the same pair
					// FormatKeySegments uses for its last segment.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[6].ToString(ResourceStringDecoder.Decode(4044));
					key += keyBytes[8].ToString(ResourceStringDecoder.Decode(4044));
				}
				// This method reads cachedKeyPrimary but does not store its result there.
				return key;
			}
		}
		internal static string GetKeyPrefix() => ResourceStringDecoder.Decode(3976);
		internal static string GetEditionTag() => ResourceStringDecoder.Decode(4052);
        /// <summary>
        /// Chooses the builder by edition. When the decoded edition tag equals the decoded
        /// comparison string, BuildCachedLicenseKey is used; otherwise BuildAlternateLicenseKey is
        /// used. Cache use is requested in both cases. The includeHardware flag goes into the fifth
        /// position, which those builders name includeSerial and includeNetworkMac.
        /// </summary>
        internal static string BuildLicenseKey(bool includeProcessor, 
            bool includeMac, bool includeBoard, 
            bool includeHardware, bool includeProduct, 
            bool includeUuid)
		{
			return GetEditionTag() == ResourceStringDecoder.Decode(
                4056) ? BuildCachedLicenseKey(
                    includeProcessor, 
                    includeMac, 
                    includeBoard, 
                    includeHardware, 
                    includeProduct, 
                    includeUuid, true) : BuildAlternateLicenseKey(includeProcessor, includeMac, includeBoard, includeHardware, includeProduct, includeUuid, true);
		}
        /// <summary>
        /// Uses the same segment layout and substitution rules as BuildPrimaryKey, with
        /// GetSerialNumber as the fifth identifier and cachedKeySecondary as the cache it checks.
        /// </summary>
        internal static string BuildCachedLicenseKey(bool includeProcessor, 
            bool includeMac, bool includeBoard, bool includeSerial, 
            bool includeProduct, bool includeUuid, bool useCache)
		{
			lock (SyncRoot)
			{
				// The same 29-character minimum applies, since FormatKeySegments reads up to
				// offset 25 plus four characters.
				if (useCache && cachedKeySecondary != null && 
                    cachedKeySecondary.Length >= 29) 
                    return FormatKeySegments(cachedKeySecondary, includeProcessor, includeMac, includeBoard, includeSerial, includeProduct, includeUuid);
				string key = "";
				if (includeProduct)
				{
					byte[] productBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetProductId()));
					key = productBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + productBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else key = ResourceStringDecoder.Decode(4048);
				if (includeProcessor)
				{
					byte[] processorBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        GetProcessorId()));
					key += processorBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + processorBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					// The substitute index pairs (6/7, 15/7, 2/14, 1/9, 6/8) match
					// BuildPrimaryKey. When identifiers are excluded, both builders therefore
					// produce the same substitute segments from the same earlier text.
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[6].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[7].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeMac)
				{
					byte[] macBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetMacAddress()));
					key += macBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + macBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[15].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[7].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeBoard)
				{
					byte[] boardBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetBoardId()));
					key += boardBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + boardBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[2].ToString(ResourceStringDecoder.Decode(4044));
					key = key + 
                        keyBytes[14].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				// The fifth segment is built from GetSerialNumber, using bytes 3 and 11 of its
				// transformed UTF-16 encoding.
				if (includeSerial)
				{
					byte[] serialBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        GetSerialNumber()));
					key += serialBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key = key + 
                        serialBytes[11].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[1].ToString(ResourceStringDecoder.Decode(4044));
					key = key + keyBytes[9].ToString(ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeUuid)
				{
					byte[] uuidBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetUuid()));
					key += uuidBytes[3].ToString(ResourceStringDecoder.Decode(4044));
					key += uuidBytes[11].ToString(ResourceStringDecoder.Decode(4044));
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[6].ToString(ResourceStringDecoder.Decode(4044));
					key += keyBytes[8].ToString(ResourceStringDecoder.Decode(4044));
				}
				return key;
			}
		}
        /// <summary>
        /// Rebuilds a key from a cached one. Each included segment copies four characters of
        /// cachedKey from offsets 0, 5, 10, 15, 20 and 25, skipping the characters at offsets 4, 9,
        /// 14, 19 and 24, and appends the decoded separator except after the last segment. Each
        /// excluded segment is computed from the key assembled so far, exactly as the builders do.
        /// cachedKey must have at least 29 characters or Substring throws
        /// ArgumentOutOfRangeException; each caller checks this inside its lock before calling.
        /// </summary>
        internal static string FormatKeySegments(string cachedKey, 
            bool includeProcessor, bool includeMac, bool includeBoard, 
            bool includeHardware, bool includeProduct, bool includeUuid)
		{
            string key = "";
			if (includeProduct)
                key = cachedKey.Substring(
                    0, 4) + ResourceStringDecoder.Decode(
                        2184);
			else
                key = ResourceStringDecoder.Decode(
                    4048);
			if (includeProcessor)
				key = key + cachedKey.Substring(
                    5, 4) + ResourceStringDecoder.Decode(
                    2184);
			else
			{
				// Substitute segments are derived from the key as assembled here. They therefore
				// depend on which earlier segments were copied from the cache and which were
				// substituted.
				byte[] keyBytes = 
                    ResourceStringDecoder.TransformBytes(Encoding.Unicode.GetBytes(
                    key));
				key += keyBytes[6].ToString(
                    ResourceStringDecoder.Decode(
                        4044));
				key = key + keyBytes[7].ToString(
                    ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
			}
			if (includeMac)
				key = key + cachedKey.Substring(
                    10, 4
                    ) + ResourceStringDecoder.Decode(2184);
			else
			{
				byte[] keyBytes = 
                    ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                    .GetBytes(
                    key));
				key += keyBytes[15].ToString(
                    ResourceStringDecoder.Decode(4044)
                    );
				key = key + keyBytes[7].ToString(
                    ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
			}
			if (includeBoard)
				key = key + cachedKey.Substring(
                    15, 4
                    ) + ResourceStringDecoder.Decode(2184);
			else
			{
				byte[] keyBytes = 
                    ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                    .GetBytes(
                        key));
				key += keyBytes[2].ToString(
                    ResourceStringDecoder.Decode(4044)
                    );
				key = key + keyBytes[14].ToString(
                    ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
			}
			if (includeHardware)
				key = key + cachedKey.Substring(
                    20, 4) + 
                        ResourceStringDecoder.Decode(2184);
			else
			{
				byte[] keyBytes = 
                    ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                    .GetBytes(
                        key));
				key += keyBytes[1].ToString(ResourceStringDecoder.Decode(
                    4044)
                    );
				key = key + keyBytes[9].ToString(ResourceStringDecoder.Decode(
                    4044)) + 
                        ResourceStringDecoder.Decode(2184);
			}
			// The last segment copies offsets 25 through 28 and, as in the builders, gets no
			// trailing separator.
			if (includeUuid) 
                key += cachedKey.Substring(
                    25, 4);
			else
			{
				byte[] keyBytes = 
                    ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                    .GetBytes(
                        key));
				key += keyBytes[6].ToString(
                    ResourceStringDecoder.Decode(4044)
                    );
				key += keyBytes[8].ToString(
                    ResourceStringDecoder.Decode(4044)
                    );
			}
			return key;
		}
        /// <summary>
        /// Uses the same layout and substitution rules as BuildPrimaryKey, but takes GetAdapterId
        /// in the second hardware position and GetNetworkMacAddress in the fifth, with
        /// cachedKeyTertiary as its cache. When reformatting from the cache, includeAdapter is
        /// passed in the position FormatKeySegments calls includeMac.
        /// </summary>
        internal static string BuildAlternateLicenseKey(bool includeProcessor, 
            bool includeAdapter, bool includeBoard, bool includeNetworkMac, 
            bool includeProduct, bool includeUuid, bool useCache)
		{
			lock (SyncRoot)
			{
				// Reuses the tertiary cache only when it has at least 29 characters, for the same
				// offset reason as the other builders.
				if (useCache && cachedKeyTertiary != null 
                    && cachedKeyTertiary.Length >= 29) 
                    return FormatKeySegments(
                        cachedKeyTertiary, 
                        includeProcessor, 
                        includeAdapter, 
                        includeBoard, includeNetworkMac, includeProduct, 
                        includeUuid
                        );
				string key = "";
				if (includeProduct)
				{
					byte[] productBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetProductId()));
					key = productBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + productBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else key = ResourceStringDecoder.Decode(4048);
				if (includeProcessor)
				{
					byte[] processorBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                           GetProcessorId()
                           ));
					key += processorBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + processorBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        key));
					key += keyBytes[6].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + keyBytes[7].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				// The adapter identifier fills the third segment, after product and processor,
				// using bytes 3 and 11 of its transformed encoding.
				if (includeAdapter)
				{
					byte[] adapterBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetAdapterId()));
					key += adapterBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + adapterBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        key));
					key += keyBytes[15].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + keyBytes[7].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				if (includeBoard)
				{
					byte[] boardBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(GetBoardId()));
					key += boardBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + boardBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[2].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + keyBytes[14].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				// The network MAC fills the fifth segment. When it is excluded, indexes 1 and 9 of
				// the transformed key built so far are used instead.
				if (includeNetworkMac)
				{
					byte[] networkMacBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                       GetNetworkMacAddress()
                       ));
					key += networkMacBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + networkMacBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[1].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key = key + keyBytes[9].ToString(
                        ResourceStringDecoder.Decode(4044)) + 
                        ResourceStringDecoder.Decode(2184);
				}
				// The UUID segment is last and has no trailing separator; when it is excluded, it
				// is derived from indexes 6 and 8.
				if (includeUuid)
				{
					byte[] uuidBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(
                        GetUuid()
                        ));
					key += uuidBytes[3].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key += uuidBytes[11].ToString(
                        ResourceStringDecoder.Decode(4044));
				}
				else
				{
					byte[] keyBytes = 
                        ResourceStringDecoder.TransformBytes(System.Text.Encoding.Unicode
                        .GetBytes(key));
					key += keyBytes[6].ToString(
                        ResourceStringDecoder.Decode(4044)
                        );
					key += keyBytes[8].ToString(
                        ResourceStringDecoder.Decode(4044));
				}
				// This method reads cachedKeyTertiary but does not store its result there.
				return key;
			}
		}
	}
}
