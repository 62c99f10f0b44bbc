/*
 * Turns text into an upper-case hex SHA-1 digest and folds a hex digest into a grouped 16-digit
 * key. ToHex and FromHex convert between bytes and hex here, and RC4 uses the same pair for its
 * cipher text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DalbeTia.Encryption
{
    public static class HashFunctions
    {
        // The SHA-1 of the text's UTF-8 bytes, as upper-case hex.
        public static string GetShaHash(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        // The short key a person reads out: the hash's bytes XOR-folded into 8, as XXXX-XXXX-XXXX-XXXX.
        public static string CompressHash(string hash)
        {
            byte[] folded = new byte[8];
            byte[] hashBytes = FromHex(hash);
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // Byte i lands in slot i % 8. A 20-byte SHA-1 gives slots 0–3 three bytes each (i,
                // i+8, i+16) and slots 4–7 two bytes each.
                folded[i % 8] ^= hashBytes[i];
            }

            string hex = ToHex(folded);
            return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        }

        internal static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        internal static byte[] FromHex(string hex)
        {
            // Reads two characters per byte, in either letter case. An odd trailing character is
            // dropped, and a non-hex pair makes Convert.ToByte throw FormatException.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return data;
        }
    }
}
