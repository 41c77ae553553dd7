/*
 * Encrypts and decrypts byte arrays with AES, using a key and an IV fixed as ASCII constants.
 * Aes.Create defaults to CBC mode with PKCS7 padding. For the same constants, Serialize and
 * Deserialize are exact inverses. Both push data through a CryptoStream in Write mode and collect
 * the result in a MemoryStream.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Drasario.Core.Security
{
    public static class DatabaseSerializer
    {
        /// <summary>
        /// Each character becomes one byte. A key length other than 16, 24 or 32 bytes, or an IV
        /// length other than 16, makes the assignment to aes.Key or aes.IV throw.
        /// </summary>
        private static readonly byte[] AesKey = Encoding.ASCII.GetBytes("DATABASE_KEY_16B");
        private static readonly byte[] AesIV = Encoding.ASCII.GetBytes("DATABASE_IV__16B");
        public static byte[] Serialize(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = DatabaseSerializer.AesKey;
                aes.IV = DatabaseSerializer.AesIV;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 0, data.Length);
                        // FlushFinalBlock pads and writes the last block. Without it, ToArray,
                        // which runs inside the using, would miss that block.
                        cryptoStream.FlushFinalBlock();

                        return memoryStream.ToArray();
                    }
                }
            }
        }

        public static byte[] Deserialize(byte[] encryptedData)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = DatabaseSerializer.AesKey;
                aes.IV = DatabaseSerializer.AesIV;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Decryption also uses Write mode: ciphertext goes in and plaintext collects
                    // in memoryStream. FlushFinalBlock strips the padding and throws
                    // CryptographicException when the padding is invalid.
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(encryptedData, 0, encryptedData.Length);
                        cryptoStream.FlushFinalBlock();

                        return memoryStream.ToArray();
                    }
                }
            }
        }
    }
}
