/*
 * Checks and unpacks a signed license blob whose layout is a 4-byte signature length, the
 * signature bytes, then the payload. ValidateLicense builds the verification key once from an
 * encrypted embedded resource, keeps it in the shared Validator field, and passes the split
 * signature and payload to VerifySignature. ParseLicenseData reads the same layout but does not
 * check the signature itself; it decodes the payload as UTF-16 text of name|value pairs. Names are
 * mapped to case numbers through KeyIndexTable.Indexes, which is built on first use, and each case
 * stores a converted value in one setting. Both methods report any exception as false rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using App.Resources;

namespace App.Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		internal partial class ResourceDecryptor
		{
			/// <summary>
			/// Returns true only when VerifySignature accepts the payload against its signature
			/// using Validator; null input, a malformed blob or any exception gives false.
			/// NoInlining keeps the JIT from inlining this method into its callers.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool ValidateLicense(byte[] e)
			{
				int offset;
				MemoryStream memoryStream;
				BinaryReader binaryReader;
				byte[] signature;
				byte[] payload;
				SymmetricAlgorithm symmetricAlgorithm;
				ICryptoTransform transform;
				MemoryStream stream;
				CryptoStream stream2;
				// Holds the decrypted resource bytes, which are read below as a sequence of
				// length-prefixed numbers.
				byte[] keyData;
				try
				{
					try
					{
						// The key is built only once and kept in Validator for later calls. Any failure
						// here is swallowed by the inner catch, which can leave Validator null or partly
						// filled. Verification still runs with it, and a throw there yields false.
						if (Validator == null)
						{
							// Opens the manifest resource whose name comes from
							// ResourceStringDecoder.Decode and reads it from the start to its full
							// length as the ciphertext.
							using (BinaryReader binaryReader2 = new BinaryReader(typeof(ResourceDecryptor).Assembly.GetManifestResourceStream(ResourceStringDecoder.Decode(4380))))
							{
								binaryReader2.BaseStream.Position = 0L;
								byte[] bytes = binaryReader2.ReadBytes((int)binaryReader2.BaseStream.Length);
								byte[] key = new byte[32]; // placeholder key
								byte[] rgbIV = new byte[16]; // placeholder IV
								// The cipher object comes from CreateCipher, but the mode is set
								// here to CBC, so the decryptor uses chaining whatever that
								// object's default is.
								symmetricAlgorithm = ResourceStringDecoder.CreateCipher();
								symmetricAlgorithm.Mode = CipherMode.CBC;
								transform = symmetricAlgorithm.CreateDecryptor(key, rgbIV);
								stream = new MemoryStream();
								stream2 = new CryptoStream(stream, transform, CryptoStreamMode.Write);
								stream2.Write(bytes, 0, bytes.Length);
								// FlushFinalBlock processes the last block and strips its padding;
								// without it the final block would be missing from stream when
								// ToArray runs, and every number read from keyData would be short
								// or shifted.
								stream2.FlushFinalBlock();
								keyData = stream.ToArray();
								stream.Close();
								stream2.Close();
								binaryReader2.Close();
							}
							// Validator is assigned before any field is read, so later calls see
							// it as non-null and skip rebuilding even if a read below throws.
							Validator = new KeyHolder(1024);
							offset = 0;
							// ReadPrefixedBytes advances offset through keyData, so the read order fixes which
							// number goes to which field. Reordering these lines reassigns every
							// field after the change.
							Validator.Modulus = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
							Validator.Exponent = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
							// More numbers are read only when at least two bytes remain after the
							// modulus and exponent. For example, with keyData of 200 bytes and
							// offset 200 after two reads, 200 < 199 fails and only those two
							// fields are set; with offset 150 the six further fields are read.
							if (offset < keyData.Length - 1)
							{
								Validator.PrimeP = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
								Validator.PrimeQ = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
								Validator.ExponentP = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
								Validator.ExponentQ = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
								Validator.CrtCoefficient = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
								Validator.PrivateExponent = new BigNumber(ReadPrefixedBytes(ref offset, keyData));
							}
						}
					}
					catch
					{
					}
					// The null check comes after the key setup, so even a null call builds
					// Validator on first use.
					if (e == null)
					{
						return false;
					}
					memoryStream = new MemoryStream(e);
					binaryReader = new BinaryReader(memoryStream);
					memoryStream.Position = 0L;
					// The first Int32 is the signature length. For a 300-byte blob with a prefix
					// of 128, signature gets 128 bytes and the payload length is 300 - 4 - 128 =
					// 168. A negative prefix makes ReadBytes throw, and the outer catch returns
					// false.
					signature = binaryReader.ReadBytes(binaryReader.ReadInt32());
					// The payload length uses signature.Length, the bytes actually read, rather
					// than the prefix. If the prefix exceeds what remains, the signature takes the
					// rest of the stream and the payload is empty.
					payload = binaryReader.ReadBytes((int)(memoryStream.Length - 4 - signature.Length));
					binaryReader.Close();
					// Validator may be null or partly filled here if setup failed. Any throw from
					// VerifySignature is caught below as false.
					if (EncryptedLicenseProvider.VerifySignature(Validator, payload, signature))
					{
						return true;
					}
					return false;
				}
				catch
				{
					return false;
				}
			}

			/// <summary>
			/// Fills this instance's settings from the payload part of a blob and returns true when
			/// parsing finishes. It returns false on any exception, for example a null e, which
			/// fails in the MemoryStream constructor. Settings assigned before the throw keep their
			/// new values. The signature bytes are read only to skip past them.
			/// </summary>
			internal bool ParseLicenseData(byte[] e)
			{
				try
				{
					// The blob layout and length arithmetic are the same as in ValidateLicense, so
					// a change to the format must be made in both methods.
					MemoryStream input = new MemoryStream(e);
					BinaryReader binaryReader = new BinaryReader(input);
					input.Position = 0L;
					byte[] signature = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] payload = binaryReader.ReadBytes((int)(input.Length - 4 - signature.Length));
					binaryReader.Close();
					// The payload is decoded as UTF-16 (Encoding.Unicode), so names and values
					// must be written in that encoding when the blob is built.
					string text = Encoding.Unicode.GetString(payload, 0, payload.Length);
					// Only Errors and Properties are cleared. Every scalar setting keeps its
					// earlier value when its name is absent from this payload, so parsing twice
					// can mix values from two licenses.
					Errors.Clear();
					Properties.Clear();
					// The text alternates name and value, and the pair count is the item count
					// halved, rounded down. For "A|1|B|2" Split gives four items and two pairs.
					// For "A|1|B" it gives three items and one pair, so the trailing B is ignored.
					// An empty payload gives one empty item, zero pairs and a true result.
					for (int i = 0; i < text.Split(new char[1] { '|' }).Length / 2; i++)
					{
						string name;
						if ((name = text.Split(new char[1] { '|' })[i * 2]) == null)
						{
							continue;
						}
						// The name table is built once on the first pair of the first parse and
						// shared by later calls. It maps each decoded name to a case number from 0
						// to 71 in the switch below.
						if (KeyIndexTable.Indexes == null)
						{
							KeyIndexTable.Indexes = new Dictionary<string, int>(72)
							{
								{
									ResourceStringDecoder.Decode(4384),
									0
								},
								{
									ResourceStringDecoder.Decode(4388),
									1
								},
								{
									ResourceStringDecoder.Decode(4392),
									2
								},
								{
									ResourceStringDecoder.Decode(4396),
									3
								},
								{
									ResourceStringDecoder.Decode(4400),
									4
								},
								{
									ResourceStringDecoder.Decode(4404),
									5
								},
								{
									ResourceStringDecoder.Decode(4408),
									6
								},
								{
									ResourceStringDecoder.Decode(4412),
									7
								},
								{
									ResourceStringDecoder.Decode(4416),
									8
								},
								{
									ResourceStringDecoder.Decode(4420),
									9
								},
								{
									ResourceStringDecoder.Decode(4424),
									10
								},
								{
									ResourceStringDecoder.Decode(4428),
									11
								},
								{
									ResourceStringDecoder.Decode(4432),
									12
								},
								{
									ResourceStringDecoder.Decode(4436),
									13
								},
								{
									ResourceStringDecoder.Decode(4440),
									14
								},
								{
									ResourceStringDecoder.Decode(4444),
									15
								},
								{
									ResourceStringDecoder.Decode(4448),
									16
								},
								{
									ResourceStringDecoder.Decode(4452),
									17
								},
								{
									ResourceStringDecoder.Decode(4456),
									18
								},
								{
									ResourceStringDecoder.Decode(4460),
									19
								},
								{
									ResourceStringDecoder.Decode(4464),
									20
								},
								{
									ResourceStringDecoder.Decode(4468),
									21
								},
								{
									ResourceStringDecoder.Decode(4472),
									22
								},
								{
									ResourceStringDecoder.Decode(4476),
									23
								},
								{
									ResourceStringDecoder.Decode(4480),
									24
								},
								{
									ResourceStringDecoder.Decode(4484),
									25
								},
								{
									ResourceStringDecoder.Decode(4488),
									26
								},
								{
									ResourceStringDecoder.Decode(4492),
									27
								},
								{
									ResourceStringDecoder.Decode(4496),
									28
								},
								{
									ResourceStringDecoder.Decode(4500),
									29
								},
								{
									ResourceStringDecoder.Decode(4504),
									30
								},
								{
									ResourceStringDecoder.Decode(4508),
									31
								},
								{
									ResourceStringDecoder.Decode(4512),
									32
								},
								{
									ResourceStringDecoder.Decode(4516),
									33
								},
								{
									ResourceStringDecoder.Decode(4520),
									34
								},
								{
									ResourceStringDecoder.Decode(4524),
									35
								},
								{
									ResourceStringDecoder.Decode(4528),
									36
								},
								{
									ResourceStringDecoder.Decode(4532),
									37
								},
								{
									ResourceStringDecoder.Decode(4536),
									38
								},
								{
									ResourceStringDecoder.Decode(4540),
									39
								},
								{
									ResourceStringDecoder.Decode(4544),
									40
								},
								{
									ResourceStringDecoder.Decode(4548),
									41
								},
								{
									ResourceStringDecoder.Decode(4552),
									42
								},
								{
									ResourceStringDecoder.Decode(4556),
									43
								},
								{
									ResourceStringDecoder.Decode(4560),
									44
								},
								{
									ResourceStringDecoder.Decode(4564),
									45
								},
								{
									ResourceStringDecoder.Decode(4568),
									46
								},
								{
									ResourceStringDecoder.Decode(4572),
									47
								},
								{
									ResourceStringDecoder.Decode(4576),
									48
								},
								{
									ResourceStringDecoder.Decode(4580),
									49
								},
								{
									ResourceStringDecoder.Decode(4584),
									50
								},
								{
									ResourceStringDecoder.Decode(4588),
									51
								},
								{
									ResourceStringDecoder.Decode(4592),
									52
								},
								{
									ResourceStringDecoder.Decode(4596),
									53
								},
								{
									ResourceStringDecoder.Decode(4600),
									54
								},
								{
									ResourceStringDecoder.Decode(4604),
									55
								},
								{
									ResourceStringDecoder.Decode(4608),
									56
								},
								{
									ResourceStringDecoder.Decode(4612),
									57
								},
								{
									ResourceStringDecoder.Decode(4616),
									58
								},
								{
									ResourceStringDecoder.Decode(4620),
									59
								},
								{
									ResourceStringDecoder.Decode(4624),
									60
								},
								{
									ResourceStringDecoder.Decode(4628),
									61
								},
								{
									ResourceStringDecoder.Decode(4632),
									62
								},
								{
									ResourceStringDecoder.Decode(4636),
									63
								},
								{
									ResourceStringDecoder.Decode(4640),
									64
								},
								{
									ResourceStringDecoder.Decode(4644),
									65
								},
								{
									ResourceStringDecoder.Decode(4648),
									66
								},
								{
									ResourceStringDecoder.Decode(4652),
									67
								},
								{
									ResourceStringDecoder.Decode(4656),
									68
								},
								{
									ResourceStringDecoder.Decode(4660),
									69
								},
								{
									ResourceStringDecoder.Decode(4664),
									70
								},
								{
									ResourceStringDecoder.Decode(4668),
									71
								}
							};
						}
						// Names not in the table are skipped without adding anything to Errors, so
						// unknown keys are tolerated.
						if (!KeyIndexTable.Indexes.TryGetValue(name, out var value))
						{
							continue;
						}
						// Each case picks a converter by the setting's type: IsExpectedKey, ToInt, DecodeBase64Text or ParseDate.
						// If a name repeats in the payload, the last occurrence wins.
						switch (value)
						{
						case 0:
							AllowNetwork = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 1:
							CheckHardware = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 2:
							ContactName = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 3:
							ContactEmail = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 4:
							ShowWarning = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 5:
							IsEnabledSetting = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 6:
							IsLocked = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 7:
							AllowOffline = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 8:
							AllowExtension = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 9:
							AllowReinstall = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 10:
							EnableLogging = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 11:
							AllowCopy = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 12:
							AllowTrial = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 13:
							ShowExpiry = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 14:
							AllowUpgrade = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 15:
							CompanyName = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 16:
							RequireActivation = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 17:
							AllowMigration = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 18:
							StrictMode = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 19:
							AllowDowngrade = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 20:
							ProductName = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 21:
							RequireSignature = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 22:
							// ToInt is used for the count and duration settings, such as
							// ReminderDays, MaxDevices and GraceDays; a value it cannot convert
							// throws into the outer catch, which ends parsing with false.
							ReminderDays = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 23:
							DefaultProductName = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 24:
							MaxDevices = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 25:
							GraceDays = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 26:
							AllowRenewal = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 27:
							AutoRenew = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 28:
							TrialPeriodDays = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 29:
							NotifyByEmail = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 30:
							// TrialEndDate is the only setting read with ParseDate; the other
							// cases use IsExpectedKey, ToInt or DecodeBase64Text.
							TrialEndDate = ParseDate(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 31:
							NotifyOnExpiry = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 32:
							MaxRetries = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 33:
							AllowTransfer = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 34:
							RetryDelay = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 35:
							AllowBackup = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 36:
							CacheMinutes = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 37:
							AllowRepair = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 38:
							MinimumBuild = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 39:
							AllowReset = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 40:
							AllowLiveCheck = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 41:
							AllowFallback = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 42:
							UseLocalCache = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 43:
							CheckClock = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 44:
							AllowTimeSkew = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 45:
							LogFailures = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 46:
							ShowBanner = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 47:
							AllowSilent = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 48:
							ResetOnBoot = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 49:
							AllowMultiSession = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 50:
							AllowVirtual = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 51:
							AllowPreview = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 52:
							AllowRemote = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 53:
							AllowDebug = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 54:
							AllowEmulation = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 55:
							AllowUnattended = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 56:
							SupportUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 57:
							PurchaseUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 58:
							ActivationUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 59:
							RenewalUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 60:
							ValidationUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 61:
							ContactPhone = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 62:
							PrivacyUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 63:
							TermsUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 64:
							HelpUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 65:
							DownloadUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 66:
							BillingUrl = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 67:
							AllowUpdates = IsExpectedKey(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 68:
							UpdateIntervalDays = ToInt(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 69:
							LastError = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 70:
							Signature = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]);
							continue;
						case 71:
						{
							// The value holds its own pipe-separated pairs once DecodeBase64Text has converted
							// it. They are split again and added to Properties after the same
							// substitution on both key and value. An unpaired trailing item is
							// dropped.
							string[] pairs = DecodeBase64Text(text.Split(new char[1] { '|' })[i * 2 + 1]).Split(new char[1] { '|' });
							// Pairs are counted the same way as in the outer loop. For example, a
							// decoded value "x|1|y|2|z" adds two entries, x and y, and drops z.
							for (int j = 0; j < pairs.Length / 2; j++)
							{
								// The same Decode(4672)-to-Decode(1292) replacement is applied to
								// both key and value. If Properties rejects a duplicate key and
								// throws, the whole parse returns false.
								Properties.Add(pairs[j * 2].Replace(ResourceStringDecoder.Decode(4672), ResourceStringDecoder.Decode(1292)), pairs[j * 2 + 1].Replace(ResourceStringDecoder.Decode(4672), ResourceStringDecoder.Decode(1292)));
							}
							continue;
						}
						default:
							continue;
						}
					}
					// This runs after the loop, so AllowReset is forced off whenever any of these flags
					// is set, whatever order the keys appear in.
					if (AutoRenew || NotifyByEmail || NotifyOnExpiry || AllowTransfer || AllowBackup || AllowRepair)
					{
						AllowReset = false;
					}
					// True means the text was walked without an exception, not that any setting
					// was recognised or that the signature is valid.
					return true;
				}
				catch
				{
					return false;
				}
			}
		}
	}
}
