/*
 * Checks both Cipher copies, the one referenced directly and the one under the Relay alias, which
 * share a full type name. Each must encrypt char by char with KEY and decrypt back to the text,
 * and both must give identical results.
 */
extern alias Relay;
using Xunit;

namespace Security.Tests
{
    public class CipherTests
    {
        [Fact]
        public void EncryptMovesEachCharUpByKeyAndDecryptUndoesItInBothCopies()
        {
            string text = "exit Dantès 123";
            string encrypted = Encryption.Cipher.Cipher.Encrypt(text);
            for (int i = 0; i < text.Length; i++) Assert.Equal(text[i] + Encryption.Cipher.Cipher.KEY, encrypted[i]);
            Assert.Equal(text, Encryption.Cipher.Cipher.Decrypt(encrypted));
            Assert.Equal(encrypted, Relay::Encryption.Cipher.Cipher.Encrypt(text));
            Assert.Equal(text, Relay::Encryption.Cipher.Cipher.Decrypt(encrypted));
        }
    }
}
