// The runtime's string table is hidden and is not part of this source: every numbered string
// reads as the empty string and every hidden flag as false. Nothing here decodes the table.
using System.Reflection;
using System.Security.Cryptography;

namespace App.Resources
{
	internal static class ResourceStringDecoder
	{
		internal static string Decode(int id)
		{
			return "";
		}

		internal static bool DecodeFlag(int id)
		{
			return false;
		}

		/// <summary>
		/// The 16-byte MD5 of the input.
		/// </summary>
		internal static byte[] TransformBytes(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(data);
		}

		internal static SymmetricAlgorithm CreateCipher()
		{
			return new RijndaelManaged();
		}

		internal static string GetAssemblyLocation(Assembly assembly)
		{
			return assembly.Location;
		}
	}
}
