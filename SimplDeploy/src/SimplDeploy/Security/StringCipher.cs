/*
 * Derives a 256-bit AES key from the pass phrase and a random salt with PBKDF2. Encrypt writes
 * salt, IV and cipher text into one buffer in that order. Decrypt reads them back from the same
 * offsets and derives the same key, so both methods depend on SaltSize, Iterations and the key
 * length staying as set here.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SimplDeploy.Security.Cryptography
{
    /// <summary>
    /// AES encryption of a text with a pass phrase. The output is Base64 of salt, IV and cipher text.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// Length of the salt in bytes. Decrypt reads exactly this many bytes from the start.
        /// </summary>
        private const int SaltSize = 16;
        /// <summary>
        /// Number of PBKDF2 rounds. Changing it changes the derived key, so text encrypted before
        /// the change would no longer decrypt.
        /// </summary>
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            // A fresh random salt on each call makes the same text and pass phrase encrypt
            // differently every time.
            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);

            using (var aes = CreateAes(passPhrase, salt))
            using (var memoryStream = new MemoryStream())
            {
                // The IV is as long as the AES block, 16 bytes, and Decrypt works its length out
                // from BlockSize.
                aes.GenerateIV();
                memoryStream.Write(salt, 0, salt.Length);
                memoryStream.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream flushes the final padded block into memoryStream, so
                // ToArray must come after this block ends.
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // Null plain text is encrypted as the empty string.
                    var bytes = Encoding.UTF8.GetBytes(plainText ?? "");
                    cryptoStream.Write(bytes, 0, bytes.Length);
                }

                // For example, 15 bytes of text give 16 salt + 16 IV + 16 padded cipher bytes = 48
                // bytes, which is 64 Base64 characters.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <exception cref="CryptographicException">the pass phrase does not fit</exception>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            var bytes = Convert.FromBase64String(cipherText);
            var salt = new byte[SaltSize];
            Array.Copy(bytes, salt, SaltSize);

            using (var aes = CreateAes(passPhrase, salt))
            {
                // The IV occupies bytes 16 to 31, and the cipher text starts at offset 32.
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(bytes, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                var offset = SaltSize + iv.Length;
                // TransformFinalBlock decrypts the whole remainder in one call and removes the
                // padding.
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, offset, bytes.Length - offset));
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            var aes = Aes.Create();
            // Takes 32 bytes from PBKDF2, which makes AES use a 256-bit key.
            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
                aes.Key = key.GetBytes(32);
            return aes;
        }
    }
}
