/*
 * Opens license keys with a fixed public RSA key. Each 256-byte block is raised to the public
 * exponent, its type-1 padding is checked, and the data bytes of all blocks are joined. Any
 * failure along the way yields string.Empty rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace DalbeTia.Encryption
{
    public class RSANet
    {
        // Public half of the license key pair (2048-bit modulus, exponent 65537); the private half is kept nowhere.
        private const string Modulus = "D3FCEE6072F435DA299FC09FBF2B5DD8B088275B74CC65317822105A37FD92E3D624725AE63FDD79EC3BF3BFC7AC5207E3D9A8FC1FF6D33C01ED4D3CD82AB24BF2296F5803F2DA3B645616D534AB28F0237BE0BB215901398279D5CCDE22626DDFF60E6629805C1F59E7082D1B7C39B9DF8737C4D3A4F5A4A45F01458FB27153A923E27F0535F187F0991DA1BABDFC040D0974962E19D9B6968074DEACE5241706D33FD309CE3D9F7617294B31226181451A689749062C68EC66A1C39B34DF06E0EF7DF9850596169E201E3965F37F39D992B85B66D81D4FDDBFE9CBDF8DB77CC3E4477DE93B277E6D9F05D5E3CE2FDCCAE1483F27F528976F38631B090A1917";
        private const int Exponent = 65537;
        /// <summary>
        /// This is the byte length of the modulus, and every block must be exactly this long.
        /// </summary>
        private const int BlockLength = 256;
        /// <summary>
        /// The leading "00" stops BigInteger.Parse from reading the hex as a negative
        /// two's-complement number, since the hex's top digit is 8 or more.
        /// </summary>
        private readonly BigInteger _modulus = BigInteger.Parse("00" + Modulus, NumberStyles.HexNumber);

        // A license key is base64 text of RSA blocks, each sealed with the private key and PKCS#1 v1.5
        // type-1 padded; the blocks' data joined is the license XML. Anything else gives string.Empty.
        public string DecryptLicense(string encryptedLicense)
        {
            string retString = string.Empty;
            try
            {
                byte[] data = Convert.FromBase64String(encryptedLicense);
                // Input that decodes to nothing, or to a partial block, is refused. For example,
                // 100 decoded bytes fail here.
                if (data.Length == 0 || data.Length % BlockLength != 0)
                {
                    return string.Empty;
                }

                List<byte> xml = new List<byte>();
                for (int offset = 0; offset < data.Length; offset += BlockLength)
                {
                    // BigInteger reads bytes little-endian, so the big-endian block is copied in
                    // reverse. The spare 257th byte stays zero and keeps the value positive.
                    byte[] block = new byte[BlockLength + 1];
                    for (int i = 0; i < BlockLength; i++)
                    {
                        block[i] = data[offset + BlockLength - 1 - i];
                    }

                    BigInteger cipher = new BigInteger(block);
                    // A value not below the modulus is refused before exponentiation.
                    if (cipher >= _modulus)
                    {
                        return string.Empty;
                    }

                    byte[] plain = BigInteger.ModPow(cipher, Exponent, _modulus).ToByteArray();
                    byte[] padded = new byte[BlockLength];
                    // ToByteArray drops leading zero bytes and may add a sign byte. Copying in
                    // reverse and right-aligned restores the fixed 256-byte big-endian form, so a
                    // block that began 00 01 still has padded[0] == 0.
                    for (int i = 0; i < Math.Min(plain.Length, BlockLength); i++)
                    {
                        padded[BlockLength - 1 - i] = plain[i];
                    }

                    // The search starts at index 2, so the separator is the first zero after 00
                    // 01. Requiring it at index 10 or later demands at least eight FF bytes, and
                    // -1 (no zero at all) fails as well.
                    int separator = Array.IndexOf(padded, (byte)0, 2);
                    if (padded[0] != 0 || padded[1] != 1 || separator < 10)
                    {
                        return string.Empty;
                    }
                    for (int i = 2; i < separator; i++)
                    {
                        if (padded[i] != 0xFF)
                        {
                            return string.Empty;
                        }
                    }

                    for (int i = separator + 1; i < BlockLength; i++)
                    {
                        xml.Add(padded[i]);
                    }
                }

                // This decoder is strict: invalid UTF-8 throws, and the catch turns that into
                // string.Empty.
                retString = new UTF8Encoding(false, true).GetString(xml.ToArray());
            }
            catch (Exception)
            {
                retString = string.Empty;
            }

            return retString;
        }
    }
}
