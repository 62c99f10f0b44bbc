/*
 * Encrypts and decrypts text with RC4, carrying cipher text as hex through HashFunctions.ToHex and
 * FromHex. Both directions run the same Apply, since XOR with one key stream undoes itself.
 * Decrypt with a wrong key gives garbled text rather than an error, because this UTF-8 decoding
 * replaces bad bytes instead of throwing.
 */
using System.Text;

namespace DalbeTia.Encryption
{
    // RC4 over UTF-8 text; the cipher text is upper-case hex so that registry and database values stay text.
    public static class RC4
    {
        public static string Encrypt(string plainText, string key)
        {
            return HashFunctions.ToHex(Apply(Encoding.UTF8.GetBytes(plainText), key));
        }

        public static string Decrypt(string cipherText, string key)
        {
            return Encoding.UTF8.GetString(Apply(HashFunctions.FromHex(cipherText), key));
        }

        private static byte[] Apply(byte[] data, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] state = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                state[i] = (byte)i;
            }

            // Key scheduling reads only the first 256 key bytes, so a longer key adds nothing. An
            // empty key makes i % keyBytes.Length throw DivideByZeroException.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + state[i] + keyBytes[i % keyBytes.Length]) & 0xFF;
                Swap(state, i, j);
            }

            byte[] result = new byte[data.Length];
            // The state is rebuilt on every call, so each message starts the key stream afresh and
            // calls share nothing.
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + state[i]) & 0xFF;
                Swap(state, i, j);
                result[n] = (byte)(data[n] ^ state[(state[i] + state[j]) & 0xFF]);
            }

            return result;
        }

        private static void Swap(byte[] state, int i, int j)
        {
            byte temp = state[i];
            state[i] = state[j];
            state[j] = temp;
        }
    }
}
