using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using App.Resources;
using LicenseRuntime;

namespace App.Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		internal partial class ResourceDecryptor
		{
			internal bool IsExpectedKey(string e)
			{
				if (e == ResourceStringDecoder.Decode(2800))
				{
					return true;
				}
				return false;
			}

			internal int ToInt(string e)
			{
				return Convert.ToInt32(e);
			}

			internal string DecodeBase64Text(string e)
			{
				if (e.Length != 0)
				{
					byte[] bytes = Convert.FromBase64String(e);
					return Encoding.Unicode.GetString(bytes, 0, bytes.Length).Trim();
				}
				return "";
			}

			internal DateTime ParseDate(string e)
			{
				string year = e.Substring(0, 4);
				string month = e.Substring(4, 2);
				string day = e.Substring(6, 2);
				return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day));
			}

			internal static bool AlwaysTrue()
			{
				return true;
			}

			internal static bool AlwaysFalse()
			{
				return false;
			}
		}

		internal class ActivationProxy
		{
			private object client;

			public ActivationProxy(string e)
			{
				client = new ActivationServiceClient(e);
			}

			public byte[] Activate(byte[] e)
			{
				return ((ActivationServiceClient)client).Activate(e);
			}
		}

		[DebuggerStepThrough]
		[DesignerCategory("code")]
		[WebServiceBinding(Name = "ActivationServiceSoap", Namespace = "http://tempuri.org/")]
		[GeneratedCode("wsdl", "2.0.50727.42")]
		internal class ActivationServiceClient : SoapHttpClientProtocol
		{
			private SendOrPostCallback onActivateCompleted;

			private ActivateCompletedHandler activateCompleted;

			public ActivationServiceClient(string e)
			{
				Url = e;
			}

			public event ActivateCompletedHandler ActivateCompleted
			{
				add
				{
					ActivateCompletedHandler current = activateCompleted;
					ActivateCompletedHandler previous;
					do
					{
						previous = current;
						ActivateCompletedHandler combined = (ActivateCompletedHandler)Delegate.Combine(previous, value);
						current = Interlocked.CompareExchange<ActivateCompletedHandler>(ref activateCompleted, combined, previous);
					}
					while ((object)current != previous);
				}
				remove
				{
					ActivateCompletedHandler current = activateCompleted;
					ActivateCompletedHandler previous;
					do
					{
						previous = current;
						ActivateCompletedHandler combined = (ActivateCompletedHandler)Delegate.Remove(previous, value);
						current = Interlocked.CompareExchange<ActivateCompletedHandler>(ref activateCompleted, combined, previous);
					}
					while ((object)current != previous);
				}
			}

			[SoapDocumentMethod("http://tempuri.org/Activate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
			[return: XmlElement(DataType = "base64Binary")]
			public byte[] Activate([XmlElement(DataType = "base64Binary")] byte[] license)
			{
				object[] results = Invoke(ResourceStringDecoder.Decode(4676), new object[1] { license });
				return (byte[])results[0];
			}

			public IAsyncResult BeginActivate(byte[] e, AsyncCallback x, object y)
			{
				return BeginInvoke(ResourceStringDecoder.Decode(4676), new object[1] { e }, x, y);
			}

			public byte[] EndActivate(IAsyncResult e)
			{
				object[] results = EndInvoke(e);
				return (byte[])results[0];
			}

			public void ActivateAsync(byte[] e)
			{
				ActivateAsyncWithState(e, null);
			}

			public void ActivateAsyncWithState(byte[] e, object x)
			{
				if (onActivateCompleted == null)
				{
					onActivateCompleted = OnActivateOperationCompleted;
				}
				InvokeAsync(ResourceStringDecoder.Decode(4676), new object[1] { e }, onActivateCompleted, x);
			}

			private void OnActivateOperationCompleted(object e)
			{
				if (activateCompleted != null)
				{
					InvokeCompletedEventArgs invokeCompletedEventArgs = (InvokeCompletedEventArgs)e;
					activateCompleted(this, new ActivateCompletedEventArgs(invokeCompletedEventArgs.Results, invokeCompletedEventArgs.Error, invokeCompletedEventArgs.Cancelled, invokeCompletedEventArgs.UserState));
				}
			}

			public void CancelActivate(object e)
			{
				CancelAsync(e);
			}
		}

		[GeneratedCode("wsdl", "2.0.50727.42")]
		[DesignerCategory("code")]
		[DebuggerStepThrough]
		internal class ActivateCompletedEventArgs : AsyncCompletedEventArgs
		{
			private object[] results;

			internal ActivateCompletedEventArgs(object[] e, Exception x, bool y, object z)
				: base(x, y, z)
			{
				results = e;
			}

			[SpecialName]
			public byte[] GetActivationResult()
			{
				RaiseExceptionIfNecessary();
				return (byte[])results[0];
			}
		}

		private class TimerHolder
		{
			internal static Timer refreshTimer;

			private static bool initialized = false;

			private static object syncRoot = new object();

			internal static void TimerTick(object e)
			{
				bool flag = false;
				object obj = default(object);
				try
				{
					Monitor.Enter(obj = syncRoot, ref flag);
					if (!initialized && exitHandlerDetached)
					{
						initialized = true;
						RefreshLicenseState(true);
						StopTimer();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			public static void StopTimer()
			{
				if (refreshTimer != null)
				{
					refreshTimer.Dispose();
				}
				refreshTimer = null;
			}
		}

		internal class LicenseValidator
		{
			internal static LicenseValidator current;

			internal Timer timer;

			private ulong licenseId;

			private byte[] licenseData;

			private int checkIntervalSeconds;

			private string serverUrl;

			private DateTime lastCheck;

			private Guid productId;

			private int licenseLevel;

			private ResourceDecryptor validator;

			internal static void HandleLicenseState(ResourceDecryptor e)
			{
				if (e.AllowEmulation)
				{
					string helpUrl = e.HelpUrl;
					if (e.CheckClock)
					{
						if (WatchdogEnabled)
						{
							LicenseTimerHandler.reminderTimer = new Timer(new LicenseTimerHandler().OnReminder, null, WatchdogDelay, 30000);
						}
						try
						{
							EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
						}
						catch
						{
						}
					}
					ShowMessage(helpUrl);
				}
				if (!e.CheckClock)
				{
					return;
				}
				try
				{
					TerminateProcess(GetCurrentProcess(), 1);
				}
				catch
				{
				}
			}

			public LicenseValidator(ulong licenseId, byte[] licenseData, Guid productId, int checkIntervalSeconds, string serverUrl, int licenseLevel, ResourceDecryptor validator)
			{
				this.licenseId = licenseId;
				this.licenseData = licenseData;
				this.productId = productId;
				this.checkIntervalSeconds = checkIntervalSeconds;
				this.serverUrl = serverUrl;
				this.licenseLevel = licenseLevel;
				this.validator = validator;
				lastCheck = DateTime.Now;
			}

			public void DisposeTimer()
			{
				if (timer != null)
				{
					try
					{
						timer.Change(Timeout.Infinite, Timeout.Infinite);
						timer.Dispose();
						timer = null;
					}
					catch
					{
					}
				}
				current = null;
			}

			internal void CheckLicense(object e)
			{
				if ((DateTime.Now - lastCheck).TotalSeconds > checkIntervalSeconds)
				{
					if (HostServices.GetInstance().isLicensed)
					{
						HostServices.GetInstance().LicenseState = LicenseResult.ServerTimeout;
					}
					else
					{
						if (HostServices.GetInstance().LicenseInfo == CallOrigin.Local)
						{
							HostServices.GetInstance().CachedState = LicenseResult.ServerTimeout;
						}
						if (HostServices.GetInstance().LicenseInfo == CallOrigin.ExternalAssembly)
						{
							HostServices.GetInstance().PendingState = LicenseResult.ServerTimeout;
						}
					}
					DisposeTimer();
					HostServices.Shutdown();
					HandleLicenseState(validator);
					return;
				}
				try
				{
					byte[] idBytes = BitConverter.GetBytes(licenseId);
					RandomNumberGenerator random = RandomNumberGenerator.Create();
					byte[] nonce = new byte[8];
					random.GetBytes(nonce);
					byte[] request = new byte[33 + licenseData.Length];
					request[0] = 1;
					Array.Copy(idBytes, 0, request, 1, 8);
					Array.Copy(nonce, 0, request, 9, 8);
					Array.Copy(productId.ToByteArray(), 0, request, 17, 16);
					Array.Copy(licenseData, 0, request, 33, licenseData.Length);
					ActivationProxy proxy = new ActivationProxy(serverUrl);
					byte[] response = proxy.Activate(request);
					if (response != null && response.Length >= 8)
					{
						byte[] decrypted = new byte[0];
						SymmetricAlgorithm symmetricAlgorithm = ResourceStringDecoder.CreateCipher();
						symmetricAlgorithm.Mode = CipherMode.CBC;
						ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(EntropyPrimary, EntropySecondary);
						MemoryStream memoryStream = new MemoryStream();
						CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
						cryptoStream.Write(response, 0, response.Length);
						cryptoStream.FlushFinalBlock();
						decrypted = memoryStream.ToArray();
						memoryStream.Close();
						cryptoStream.Close();
						if (decrypted != null && decrypted.Length == 8 && MatchBytesAt(decrypted, nonce, 0, 0, 8))
						{
							lastCheck = DateTime.Now;
						}
					}
				}
				catch
				{
				}
			}
		}

		internal partial class ChannelSession
		{
			private static Dictionary<string, ChannelSession> instances;

			internal Timer timer;

			private ulong licenseId;

			private byte[] licenseData;

			private int checkIntervalSeconds;

			private string serverUrl;

			private DateTime lastCheck;

			private Guid productId;

			private int licenseLevel;

			private ILicenseService channel;

			private ResourceDecryptor license;

			private ChannelFactory<ILicenseService> channelFactory;

			internal NetTcpBinding TcpBinding;

			internal NetworkCredential Credential;

			internal string EndpointUrl;

			private bool isCreatingChannel;

			private static void HandleLicenseState(ResourceDecryptor e)
			{
				LicenseValidator.HandleLicenseState(e);
			}

			internal static void RefreshAllSessions()
			{
				bool flag = false;
				Dictionary<string, ChannelSession> obj = default(Dictionary<string, ChannelSession>);
				try
				{
					Monitor.Enter(obj = instances, ref flag);
					foreach (KeyValuePair<string, ChannelSession> item in instances)
					{
						item.Value.StopRefreshTimer();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static void RefreshSession(string key)
			{
				bool flag = false;
				Dictionary<string, ChannelSession> obj = default(Dictionary<string, ChannelSession>);
				try
				{
					Monitor.Enter(obj = instances, ref flag);
					if (instances.ContainsKey(key))
					{
						instances[key].StopRefreshTimer();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static int GetSessionCount()
			{
				return instances.Count;
			}

			internal static void CloseAllSessions()
			{
				bool flag = false;
				Dictionary<string, ChannelSession> obj = default(Dictionary<string, ChannelSession>);
				try
				{
					Monitor.Enter(obj = instances, ref flag);
					foreach (KeyValuePair<string, ChannelSession> item in instances)
					{
						item.Value.CloseChannel();
					}
					instances.Clear();
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static void CloseSession(string key)
			{
				bool flag = false;
				Dictionary<string, ChannelSession> obj = default(Dictionary<string, ChannelSession>);
				try
				{
					Monitor.Enter(obj = instances, ref flag);
					if (instances.ContainsKey(key))
					{
						instances[key].CloseChannel();
						instances.Remove(key);
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static void ClearSessions()
			{
				bool flag = false;
				Dictionary<string, ChannelSession> obj = default(Dictionary<string, ChannelSession>);
				try
				{
					Monitor.Enter(obj = instances, ref flag);
					instances.Clear();
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static void RegisterSession(string key, ChannelSession session)
			{
				lock (instances)
				{
					instances.Add(key, session);
				}
			}

			internal string licenseKey = Guid.NewGuid().ToString();

			public ChannelSession(ulong licenseId, byte[] licenseData, Guid productId, int checkIntervalSeconds, string serverUrl, int licenseLevel, ResourceDecryptor license, ILicenseService channel, ChannelFactory<ILicenseService> channelFactory)
			{
				this.licenseId = licenseId;
				this.licenseData = licenseData;
				this.productId = productId;
				this.checkIntervalSeconds = checkIntervalSeconds;
				this.serverUrl = serverUrl;
				this.licenseLevel = licenseLevel;
				this.license = license;
				this.channel = channel;
				lastCheck = DateTime.Now;
				this.channelFactory = channelFactory;
			}

			public void StopRefreshTimer()
			{
				if (timer != null)
				{
					try
					{
						timer.Change(Timeout.Infinite, Timeout.Infinite);
						timer.Dispose();
						timer = null;
					}
					catch
					{
					}
				}
			}

			internal void CloseChannel()
			{
				IChannel iChannel = null;
				try
				{
					if (channel != null)
					{
						try
						{
							iChannel = (IChannel)channel;
							if (iChannel.State != CommunicationState.Faulted)
							{
								iChannel.Close();
							}
							else
							{
								iChannel.Abort();
							}
						}
						catch
						{
							if (iChannel != null)
							{
								iChannel.Abort();
							}
						}
						finally
						{
							channel = null;
						}
					}
				}
				catch
				{
				}
				finally
				{
					channel = null;
				}
			}

			internal void CreateChannelWithFallback()
			{
				isCreatingChannel = true;
				try
				{
					channel = channelFactory.CreateChannel();
				}
				catch
				{
					try
					{
						ChannelFactory<ILicenseService> newFactory = new ChannelFactory<ILicenseService>(TcpBinding, new EndpointAddress(new Uri(EndpointUrl)));
						if (Credential != null)
						{
							newFactory.Credentials.Windows.ClientCredential = Credential;
						}
						channelFactory = newFactory;
						channel = channelFactory.CreateChannel();
					}
					catch
					{
					}
				}
				isCreatingChannel = false;
			}
		}
	}
}
