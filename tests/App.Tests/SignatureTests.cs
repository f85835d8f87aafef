using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Licensing;
using Xunit;

namespace App.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Layout: a 32-bit signature length, the signature bytes, then the signed data up to the
        /// end.
        /// </summary>
        private static byte[] Blob(byte[] signature, byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(signature.Length);
            writer.Write(signature);
            writer.Write(data);
            return stream.ToArray();
        }

        [Fact]
        public void OnlyTheSignedDataUnderTheKeyPasses()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                EncryptedLicenseProvider.KeyHolder holder = new EncryptedLicenseProvider.KeyHolder(1024);
                holder.ImportParameters(rsa.ExportParameters(false));
                // Validator is static, so this key stays in place for any later test.
                EncryptedLicenseProvider.ResourceDecryptor.Validator = holder;

                byte[] data = Encoding.Unicode.GetBytes("a|1|b|2");
                byte[] signature = rsa.SignData(data, new SHA1CryptoServiceProvider());
                Assert.True(EncryptedLicenseProvider.ResourceDecryptor.ValidateLicense(Blob(signature, data)));

                byte[] changed = (byte[])data.Clone();
                // Flipping a single bit of the data must make the check fail.
                changed[0] ^= 1;
                Assert.False(EncryptedLicenseProvider.ResourceDecryptor.ValidateLicense(Blob(signature, changed)));
                // A two-byte blob is too short for the four-byte length prefix. It must return
                // false rather than throw, and so must null.
                Assert.False(EncryptedLicenseProvider.ResourceDecryptor.ValidateLicense(new byte[] { 1, 0 }));
                Assert.False(EncryptedLicenseProvider.ResourceDecryptor.ValidateLicense(null));
            }
        }
    }
}
