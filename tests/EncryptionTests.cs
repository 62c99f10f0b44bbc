/*
 * Checks RC4 against a known test vector in both directions. Also checks that DecryptLicense
 * returns string.Empty for input that fails its base64, block-length or padding checks.
 */
using System;
using DalbeTia.Encryption;
using Xunit;

namespace DalbeTia.Licensing.Tests
{
    public class EncryptionTests
    {
        // A block of the modulus' length that the license key does not open.
        internal static readonly string UnopenedKey = Convert.ToBase64String(new byte[256]).Insert(100, "\r\n");

        [Fact]
        public void Rc4MatchesThePublishedVectorBothWays()
        {
            Assert.Equal("BBF316E8D940AF0AD3", RC4.Encrypt("Plaintext", "Key"));
            Assert.Equal("Plaintext", RC4.Decrypt("BBF316E8D940AF0AD3", "Key"));
            Assert.Equal(string.Empty, RC4.Encrypt(string.Empty, "Key"));
        }

        [Fact]
        public void DecryptLicenseRefusesWhatTheKeyDoesNotOpen()
        {
            RSANet rsa = new RSANet();
            Assert.Equal(string.Empty, rsa.DecryptLicense("not a license key!"));
            // These 100 decoded bytes are not a whole 256-byte block.
            Assert.Equal(string.Empty, rsa.DecryptLicense(Convert.ToBase64String(new byte[100])));
            Assert.Equal(string.Empty, rsa.DecryptLicense(UnopenedKey));
        }
    }
}
