/*
 * Encrypts by shifting each UTF-16 code unit up by KEY and decrypts by shifting it down; for
 * example, 'A' (65) becomes 193 and back. The char cast wraps for units at or above U+FF80.
 */
namespace Encryption.Cipher
{
    public static class Cipher
    {
        public const int KEY = 128;

        // Encrypt
        public static string Encrypt(string message)
        {
            string cipher = "";
            foreach (int c in message)
            {
                cipher += (char)(c + KEY);
            }

            return cipher;
        }

        // Decrypt
        public static string Decrypt(string message)
        {
            string cipher = "";
            foreach (int c in message)
            {
                cipher += (char)(c - KEY);
            }

            return cipher;
        }
    }
}
