using System;
using System.ComponentModel;

namespace App.Licensing
{
	internal partial class EncryptedLicenseProvider : LicenseProvider
	{
		internal struct NativeRecord
		{
			public IntPtr BaseAddress;
			public int Flags;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
			public string FilePath;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Title;
			public uint Timestamp;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Checksum;
			public int Version;
			public uint Offset;
			public uint Length;
			public IntPtr Context;
			public EncryptedLicenseProvider.NativeNode PrimaryNode;
			public EncryptedLicenseProvider.NativeNode SecondaryNode;
			public EncryptedLicenseProvider.NativeNode TertiaryNode;
			public bool IsActive;
			public EncryptedLicenseProvider.NativeNode QuaternaryNode;
			public EncryptedLicenseProvider.NativeNode QuinaryNode;
			public int StartIndex;
			public int EndIndex;
		}
	}
}
