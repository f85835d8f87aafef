using System;
using System.ComponentModel;

namespace App.Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// One entry of the list GetAdaptersInfo fills. Field order and the fixed sizes must match
		/// the native struct, or every later field reads from the wrong offset.
		/// </summary>
		internal struct IP_ADAPTER_INFO
		{
			/// <summary>
			/// Points to the next entry, and is zero on the last one.
			/// </summary>
			public IntPtr Next;
			public int ComboIndex;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Description;
			public uint AddressLength;
			/// <summary>
			/// Only the first AddressLength of these eight bytes hold the address.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Address;
			public int Index;
			public uint Type;
			public uint DhcpEnabled;
			public IntPtr CurrentIpAddress;
			public EncryptedLicenseProvider.IP_ADDR_STRING IpAddressList;
			public EncryptedLicenseProvider.IP_ADDR_STRING GatewayList;
			public EncryptedLicenseProvider.IP_ADDR_STRING DhcpServer;
			public bool HaveWins;
			public EncryptedLicenseProvider.IP_ADDR_STRING PrimaryWinsServer;
			public EncryptedLicenseProvider.IP_ADDR_STRING SecondaryWinsServer;
			public int LeaseObtained;
			public int LeaseExpires;
		}
	}
}
