using System;
using System.Linq;
using App.Licensing;
using Xunit;

namespace App.Tests
{
    public class RandomStreamTests
    {
        [Fact]
        public void FillRandomBytesContinuesTheStreamOfNextUInt()
        {
            // Two fresh instances yield the same stream, so one serves as the reference for the
            // other.
            EncryptedLicenseProvider words = new EncryptedLicenseProvider();
            EncryptedLicenseProvider bytes = new EncryptedLicenseProvider();
            Assert.Equal(words.NextUInt(), bytes.NextUInt());

            // Ten bytes take three words: two whole, and the low two bytes of the third.
            byte[] filled = new byte[10];
            bytes.FillRandomBytes(filled);
            // Bytes follow BitConverter order. The unused rest of the third word is dropped, so
            // the next NextUInt starts a fourth word.
            byte[] expected = Enumerable.Range(0, 3).SelectMany(i => BitConverter.GetBytes(words.NextUInt())).Take(10).ToArray();
            Assert.Equal(expected, filled);
            Assert.Equal(words.NextUInt(), bytes.NextUInt());
        }

        [Fact]
        public void NextIntIsTheStreamWithoutItsSignBit()
        {
            EncryptedLicenseProvider words = new EncryptedLicenseProvider();
            EncryptedLicenseProvider ints = new EncryptedLicenseProvider();
            for (int i = 0; i < 1000; i++)
            {
                int next = ints.NextInt();
                Assert.True(next >= 0);
                // The mask clears bit 31, so 0xFFFFFFFF becomes 2147483647 and the result is never
                // negative.
                Assert.Equal((int)(words.NextUInt() & 0x7FFFFFFF), next);
            }
        }
    }
}
