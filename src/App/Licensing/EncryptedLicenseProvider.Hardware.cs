using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using App.Resources;
namespace App.Licensing {
  internal partial class EncryptedLicenseProvider : LicenseProvider {
    [MethodImpl(MethodImplOptions.NoInlining)] internal static string EncryptText(string text) {
      byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_0123456789ABCDEF");
      byte[] iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
      SymmetricAlgorithm algorithm = ResourceStringDecoder.CreateCipher();
      algorithm.Mode = CipherMode.CBC;
      ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);
      MemoryStream buffer = new MemoryStream();
      CryptoStream cryptoStream = new CryptoStream(buffer, encryptor, CryptoStreamMode.Write);
      byte[] plain = Encoding.Unicode.GetBytes(text);
      cryptoStream.Write(plain, 0, plain.Length);
      // FlushFinalBlock writes the padded last block into the buffer. Without it, ToArray would
      // miss up to one block.
      cryptoStream.FlushFinalBlock();
      byte[] cipher = buffer.ToArray();
      buffer.Close();
      cryptoStream.Close();
      return Convert.ToBase64String(cipher);
    }
    internal static string BuildFormattedKey(bool updateKey) {
      if (updateKey) ComputeKey();
      string key = ResourceStringDecoder.Decode(4060);
      // The salt is prepended only when the key is recomputed. A call with false encrypts the bare
      // decoded text.
      if (updateKey && Salt.Length > 0) key = Salt + key;
      key = EncryptText(key);
      byte[] bytes = Encoding.Unicode.GetBytes(key);
      key = "";
      // Only the first 16 bytes of the UTF-16 form of the Base64 cipher text are used, each
      // formatted by the decoded format string. One CBC block already gives 24 Base64 characters,
      // which is 48 bytes, so index 15 is always in range.
      for (int i = 0; i < 16; i++) key += bytes[i].ToString(ResourceStringDecoder.Decode(4044));
      // Each Insert offset is counted on the string that already holds the separators inserted
      // before it. Keep the four inserts in this order, or change every offset together.
      key = ResourceStringDecoder.Decode(3432) + key + ResourceStringDecoder.Decode(3436); key = key.Insert(9, ResourceStringDecoder.Decode(2184)); key = key.Insert(14, ResourceStringDecoder.Decode(2184));
      key = key.Insert(19, ResourceStringDecoder.Decode(2184)); key = key.Insert(24, ResourceStringDecoder.Decode(2184));
      // LastKey is updated only on a recomputing call, so a call with false leaves the last
      // published key unchanged.
      if (updateKey) LastKey = key;
      return key;
    }
    internal static string ComputeKey() {
      KeyCache = "";
      // A preset id of 29 or more characters replaces the hardware lookup entirely. A shorter or
      // null one is ignored.
      if (presetId != null && presetId.Length >= 29) KeyCache = presetId; else {
        try {
          // Only an exception moves on to the disk serial and then the processor id. GetBoardId
          // catches its own errors, so an empty board id is used as it is.
          KeyCache = GetBoardId();
        } catch {
          try {
            KeyCache = GetSerialNumber();
          } catch {
            try {
              KeyCache = GetProcessorId();
            } catch {
              KeyCache = "";
            }
          }
        }
      }
      // The suffix is appended even when every lookup gave an empty string, so the encrypted input
      // is never empty.
      KeyCache += ResourceStringDecoder.Decode(4064);
      if (Salt.Length > 0) KeyCache = Salt + KeyCache;
      KeyCache = EncryptText(KeyCache);
      byte[] bytes = Encoding.Unicode.GetBytes(KeyCache);
      KeyCache = "";
      // Same 16-byte truncation as in BuildFormattedKey. Both methods must format alike for a
      // stored key to compare equal to a freshly computed one.
      for (int i = 0; i < 16; i++) KeyCache += bytes[i].ToString(ResourceStringDecoder.Decode(4044));
      // The inserts run left to right, so each offset already includes the separators added
      // earlier. Do not reorder them.
      KeyCache = ResourceStringDecoder.Decode(3432) + KeyCache + ResourceStringDecoder.Decode(3436); KeyCache = KeyCache.Insert(9, ResourceStringDecoder.Decode(2184));
      KeyCache = KeyCache.Insert(14, ResourceStringDecoder.Decode(2184)); KeyCache = KeyCache.Insert(19, ResourceStringDecoder.Decode(2184));
      KeyCache = KeyCache.Insert(24, ResourceStringDecoder.Decode(2184));
      return KeyCache;
    }
    /// <summary>
    /// Any exception from the native write is reported as 0 bytes written.
    /// </summary>
    internal static uint TryWriteToShare(string path, string streamName, string data) {
      try {
        return WriteToShare(data, path, streamName);
      } catch {
        return 0;
      }
    }
    internal static string TryReadFromShare(string path, string streamName) {
      try {
        return ReadFromShare(path, streamName);
      } catch {
        return "";
      }
    }
    internal static KeyHolder LoadRsaKey(string xml, int keySize) {
      KeyHolder holder = new KeyHolder(keySize);
      holder.FromXmlString(xml);
      return holder;
    }
    internal static bool VerifySignature(KeyHolder holder, byte[] data, byte[] signature) {
      return holder.VerifySignature(data, signature);
    }
    internal static byte[] ReadFileBytes(string path) {
      byte[] buffer;
      using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        int offset = 0;
        long length = stream.Length;
        // The length is cast to int, so the buffer size follows the file length only while it fits
        // in an int.
        int remaining = (int) length;
        buffer = new byte[remaining];
        int read;
        // Read may return fewer bytes than asked, so the loop advances the offset until the whole
        // length is filled.
        for (; remaining > 0; offset += read, remaining -= read) read = stream.Read(buffer, offset, remaining);
      }
      return buffer;
    }
    public static void WriteFileBytes(string path, byte[] data) {
      // FileMode.Create truncates an existing file, so the file ends up holding exactly the given
      // bytes.
      using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
        stream.Write(data, 0, data.Length);
      }
    }
    static string ReadFromShare(string path, string streamName) {
      // Opens the named stream with read access, shared read and open-existing, so a missing
      // stream gives an invalid handle instead of creating one.
      uint handle = CreateFile(path + ResourceStringDecoder.Decode(3520) + streamName, 2147483648, 1, IntPtr.Zero, 3, 0, IntPtr.Zero);
      // uint.MaxValue is the invalid handle value as seen through a 32-bit return.
      if (handle != uint.MaxValue) {
        uint size = GetFileSize(handle, IntPtr.Zero);
        byte[] buffer = new byte[size];
        uint read = 0;
        ReadFile(handle, buffer, size, ref read, IntPtr.Zero);
        CloseHandle(handle);
        // The whole stream is decoded as ASCII, so it must have been written by WriteToShare or in
        // the same encoding.
        return Encoding.ASCII.GetString(buffer, 0, buffer.Length);
      }
      // The path is thrown as the message. TryReadFromShare turns this into an empty string.
      throw new Exception(path);
    }
    static uint WriteToShare(string data, string path, string streamName) {
      uint written = 0;
      byte[] bytes = Encoding.ASCII.GetBytes(data);
      // Opens the named stream with write access and create-always, so any earlier content of that
      // stream is replaced.
      uint handle = CreateFile(path + ResourceStringDecoder.Decode(3520) + streamName, 1073741824, 2, IntPtr.Zero, 2, 0, IntPtr.Zero);
      bool ok = WriteFile(handle, bytes, (uint) bytes.Length, ref written, IntPtr.Zero);
      CloseHandle(handle);
      // A failed write returns 33 rather than a byte count.
      if (!ok) return 33;
      return written;
    }
    private static string GetProcessorId() {
      // The loaded flag is set after the lookup, so a failure is cached as an empty or null result
      // and WMI is not queried again.
      if (!cpuIdLoaded) {
        try {
          string id = string.Empty;
          ManagementClass processorClass = new ManagementClass(ResourceStringDecoder.Decode(4068));
          ManagementObjectCollection processors = processorClass.GetInstances();
          foreach (ManagementObject processor in processors) {
            if (id == string.Empty) {
              try {
                id = processor.Properties[ResourceStringDecoder.Decode(4072)].Value.ToString();
                if (id.Length == 0) id = string.Empty; else {
                  break;
                }
              } catch { }
            }
          }
          cpuIdCache = id;
        } catch { }
        cpuIdLoaded = true;
      }
      if (cpuIdCache == string.Empty) cpuIdCache = "";
      return cpuIdCache;
    }
    private static string GetBoardId() {
      if (!boardIdLoaded) {
        // The flag is set before the query, so a failing lookup is never retried in this process.
        boardIdLoaded = true;
        try {
          ManagementObjectCollection boards = GetWmiInstances(ResourceStringDecoder.Decode(4076));
          boardIdCache = GetFirstProperty(boards, ResourceStringDecoder.Decode(4080)) + GetFirstProperty(boards, ResourceStringDecoder.Decode(4084)) + GetFirstProperty(boards, ResourceStringDecoder.Decode(4088));
        } catch { }
        if (boardIdCache == string.Empty) boardIdCache = "";
      }
      return boardIdCache;
    }
    private static string GetMacAddress() {
      if (!macLoaded) {
        try {
          string mac = GetAdapterMacAddress();
          if (mac.Length == 0) {
            mac = string.Empty;
            ManagementClass
            adapterClass = new ManagementClass(ResourceStringDecoder.Decode(4092)); ManagementObjectCollection adapters = adapterClass.GetInstances();
            foreach (ManagementObject adapter in adapters) {
              if (mac == string.Empty) {
                try {
                  // Only adapters whose flag property is a true boolean and that have a non-empty
                  // address are taken. The first match wins.
                  if (adapter[ResourceStringDecoder.Decode(4096)] != null && (bool)adapter[ResourceStringDecoder.Decode(4096)] && adapter[ResourceStringDecoder.Decode(4100)] != null && adapter[ResourceStringDecoder.Decode(4100)].ToString().Length > 0) {
                    mac = adapter[ResourceStringDecoder.Decode(4100)].ToString().ToUpper();
                    mac = mac.Replace(ResourceStringDecoder.Decode(3520), "");
                  }
                } catch {
                }
              }
            }
          }
          macCache = mac;
        } catch {
        }
        macLoaded = true;
      }
      if (macCache == string.Empty) macCache = "";
      return macCache;
    }
    internal static bool IsKnownId(string id) {
      if (knownIds.Contains(id)) return true;
      return false;
    }
    static string GetAdapterId() {
      if (!adapterIdLoaded) {
        try {
          List<string> adapterMacs = new List<string>();
          ManagementObjectSearcher searcher = new ManagementObjectSearcher(ResourceStringDecoder.Decode(4104));
          string adapterMac;
          foreach (ManagementObject adapter in searcher.Get()) if (adapter[ResourceStringDecoder.Decode(4108)].ToString().Contains(ResourceStringDecoder.Decode(4112))) {
            adapterMac = adapter[ResourceStringDecoder.Decode(4116)].ToString().Replace(ResourceStringDecoder.Decode(3520), "");
            adapterMacs.Add(adapterMac);
          }
          string bestMac = ""; int bestIndex = int.MaxValue; string formatted = "";
          // Only Ethernet-type interfaces with IPv4 are considered for both the known-id set and
          // the chosen address.
          foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx || nic.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT) if (nic.Supports(NetworkInterfaceComponent.IPv4)) {
            string physical = nic.GetPhysicalAddress().ToString();
            try {
              if (physical != null && physical.Length > 0) {
                formatted = "";
                if (physical.Length > 0) {
                  // Pairs of hex digits are joined with the separator. For example, 12 digits give
                  // 6 pairs and 5 separators.
                  for (int i = 0; i < physical.Length / 2; i++) {
                    if (i > 0) formatted += ResourceStringDecoder.Decode(2184);
                    formatted += physical.Substring(i * 2, 2);
                  }
                  byte[] hash = ResourceStringDecoder.TransformBytes(Encoding.Unicode.GetBytes(formatted));
                  // The short id is built from bytes 3 and 11 of the hash. Two adapters with the
                  // same short id make Add throw; the catch skips that entry.
                  string shortId = hash[3].ToString(ResourceStringDecoder.Decode(4044));
                  shortId += hash[11].ToString(ResourceStringDecoder.Decode(4044));
                  knownIds.Add(shortId, shortId);
                }
              }
            } catch {
            }
            // Among adapters also listed by WMI, the one with the lowest IPv4 interface index
            // wins.
            if (adapterMacs.Contains(physical)) {
              IPv4InterfaceProperties
              ipv4 = nic.GetIPProperties().GetIPv4Properties(); if (ipv4 != null && ipv4.Index < bestIndex) {
                bestIndex = ipv4.Index;
                bestMac = physical;
              }
            }
          }
          formatted = "";
          if (bestMac.Length > 0) {
            for (int i = 0; i < bestMac.Length / 2; i++) {
              if (i > 0) formatted += ResourceStringDecoder.Decode(2184);
              formatted += bestMac.Substring(i * 2, 2);
            }
            adapterIdCache = formatted;
          } else adapterIdCache = GetMacAddress();
        } catch {
          adapterIdCache = GetMacAddress();
        }
        adapterIdLoaded = true;
        if (adapterIdCache == string.Empty) adapterIdCache = "";
      }

      return adapterIdCache;
    }
    internal static string GetWmiProperty(string className, string propertyName) {
      string value = "";
      try {
        ManagementClass managementClass = new ManagementClass(className); ManagementObjectCollection instances = managementClass.GetInstances();
        // Only the first instance whose property can be read is used. A null property throws
        // inside the loop and moves on to the next instance.
        foreach (ManagementObject instance in instances) if (value == "") {
          try {
            value = instance[propertyName].ToString();
            break;
          } catch {
            value = "";
          }
        }
      } catch {
        value = "";
      }
      return value;
    }
    internal static string GetFirstProperty(ManagementObjectCollection instances, string propertyName) {
      string value = "";
      try {
        foreach (ManagementObject instance in instances) if (value == "") {
          try {
            value = instance[propertyName].ToString();
            break;
          } catch {
            value = "";
          }
        }
      } catch {
        value = "";
      }
      return value;
    }
    internal static ManagementObjectCollection GetWmiInstances(string className) {
      ManagementClass managementClass = new ManagementClass(className);
      return managementClass.GetInstances();
    }
    static string GetProductId() {
      if (!productIdLoaded) {
        try {
          // The flag is set first, so a partial failure leaves an empty result that is never
          // retried.
          productIdLoaded = true; ManagementObjectCollection instances = GetWmiInstances(ResourceStringDecoder.Decode(4120));
          productIdCache = GetFirstProperty(instances, ResourceStringDecoder.Decode(4084)) + GetFirstProperty(instances, ResourceStringDecoder.Decode(4124)) + GetFirstProperty(instances, ResourceStringDecoder.Decode(4128)) + GetFirstProperty(instances, ResourceStringDecoder.Decode(508));
        } catch {
          productIdCache = "";
        }
      }
      return productIdCache;
    }
    static string GetUuid() {
      if (!uuidLoaded) {
        try {
          uuidLoaded = true; uuidCache = GetWmiProperty(ResourceStringDecoder.Decode(4132), ResourceStringDecoder.Decode(4088));
        } catch {
          uuidCache = "";
        }
      }
      return uuidCache;
    }
    private static string GetSerialNumber() {
      // The result is cached even when empty, so the disk query runs at most once.
      if (serialLoaded) return serialCache;
      serialLoaded = true; serialCache = "";
      try {
        ArrayList diskIds = new ArrayList();
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(ResourceStringDecoder.Decode(4136));
        // Only disks whose two named properties are non-null are kept, and of those only disks
        // whose second property does not equal either of the two excluded values.
        foreach (ManagementObject disk in searcher.Get()) if (disk[ResourceStringDecoder.Decode(4140)] != null && disk[ResourceStringDecoder.Decode(4144)] != null && disk[ResourceStringDecoder.Decode(4144)].ToString() != ResourceStringDecoder.Decode(4148) && disk[ResourceStringDecoder.Decode(4144)].ToString() != ResourceStringDecoder.Decode(4152)) diskIds.Add(disk[ResourceStringDecoder.Decode(4140)].ToString());
        searcher = new ManagementObjectSearcher(ResourceStringDecoder.Decode(4156));
        ManagementObjectCollection media = searcher.Get(); string mediaId; object serial;
        foreach (string diskId in diskIds) {
          foreach (ManagementObject medium in media) if (medium[ResourceStringDecoder.Decode(4160)] != null) {
            mediaId = medium[ResourceStringDecoder.Decode(4160)].ToString();
            if (mediaId == diskId && medium[ResourceStringDecoder.Decode(4088)] != null) {
              serial = medium[ResourceStringDecoder.Decode(4088)];
              // An empty serial, or one starting with character 31, stops the search for this disk
              // and moves on to the next one.
              if (serial == null || serial.ToString() == string.Empty || serial.ToString()[0] == Convert.ToChar(31)) {
                break;
              }
              serialCache = serial.ToString().Trim();
              return serialCache;
            }
          }
        }
      } catch {
        serialCache = "";
      }
      // Reached when no disk gave a usable serial.
      return "";
    }
    internal static bool IsBlocked(string id) {
      if (blockedIds.Contains(id)) return true;
      return false;
    }
  }
}
