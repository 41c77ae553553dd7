/*
 * Encrypts and decrypts data with AES-128 in CBC mode, and computes hex MD5 digests. Every call
 * builds a fresh cipher whose key and IV come from PBKDF2 (Rfc2898DeriveBytes) over a 16-byte
 * password and a 64-byte salt. Both are rebuilt each time from seeded System.Random sequences over
 * characters of LanguageManager.Identifier and MarshallingTools.Identifier. The key and IV depend
 * only on those identifiers, so the same input always gives the same output. Data encrypted under
 * one pair of identifier values decrypts only under the same values. Encrypt writes text through a
 * StreamWriter, and Decrypt reads it back through a StreamReader.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Drasario.Core.Localization;
using IO = System.IO;

namespace Drasario.Core.Security
{
    public static class Crypto
    {
        /// <summary>
        /// TransformFinalBlock applies the algorithm's default PKCS7 padding, so output length is
        /// the input length rounded up to the next multiple of 16. For example, 20 bytes give 32
        /// and 32 bytes give 48.
        /// </summary>
        public static byte[] EncryptFromBytes(byte[] data)
        {
            using (RijndaelManaged algorithm = CreateAESAlgorithm())
            {
                return algorithm.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the input is not a whole number of 16-byte blocks, or
        /// when the padding does not check out. Decrypting with keys from other identifier values
        /// typically causes this.
        /// </summary>
        public static byte[] DecryptToBytes(byte[] encryptedData)
        {
            using (RijndaelManaged algorithm = CreateAESAlgorithm())
            {
                return algorithm.CreateDecryptor().TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            }
        }
        public static byte[] Encrypt(string textData)
        {
            byte[] encryptedData = null;
            using (RijndaelManaged algorithm = CreateAESAlgorithm())
            {
                var encryptor = algorithm.CreateEncryptor();
                using (IO.MemoryStream memoryStream = new IO.MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // The writer must be disposed before the stream is read. Disposing it
                        // closes the CryptoStream, which writes the final padded block into
                        // memoryStream.
                        using (IO.StreamWriter writer = new IO.StreamWriter(cryptoStream))
                        {
                            writer.Write(textData);
                        }

                        // MemoryStream.ToArray still returns the contents after the stream has
                        // been closed by the CryptoStream.
                        encryptedData = memoryStream.ToArray();
                    }
                }
            }

            return encryptedData;
        }

        public static string Decrypt(byte[] encryptedData)
        {
            string data = string.Empty;

            using (RijndaelManaged algorithm = CreateAESAlgorithm())
            {
                var decryptor = algorithm.CreateDecryptor();
                using (IO.MemoryStream memoryStream = new IO.MemoryStream(encryptedData))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (IO.StreamReader reader = new IO.StreamReader(cryptoStream))
                        {
                            // Reads all decrypted text. Wrong keys or corrupt data throw from the
                            // final block during this read.
                            data = reader.ReadToEnd();
                        }
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// The input is encoded as UTF-8 before hashing. Each of MD5's 16 bytes becomes two
        /// lowercase hex digits, giving a 32-character string.
        /// </summary>
        public static string GetMD5Hash(string input)
        {
            using (var md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                var stringBuilder = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    stringBuilder.Append(data[i].ToString("x2"));
                }

                return stringBuilder.ToString();
            }
        }

        public static bool ValidateMD5Hash(string input, string hash)
        {
            string hashOfInput = Crypto.GetMD5Hash(input);
            // The ordinal, case-insensitive comparison means an uppercase hex hash also validates.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            return (0 == comparer.Compare(hashOfInput, hash));
        }

        static RijndaelManaged CreateAESAlgorithm()
        {
            // PBKDF2 yields one continuous byte stream. The key takes the first KeySize/8 = 16
            // bytes and the IV the next 16. Swapping the two GetBytes lines swaps key and IV, and
            // existing data then fails to decrypt.
            Rfc2898DeriveBytes deriver = new Rfc2898DeriveBytes(GetSomeFunk(), CaManqueDeSel(), ITERATIONS);

            RijndaelManaged aesAlgorithm = new RijndaelManaged();
            aesAlgorithm.KeySize = KEY_SIZE;
            aesAlgorithm.BlockSize = BLOCK_SIZE;

            aesAlgorithm.Key = deriver.GetBytes(aesAlgorithm.KeySize / 8);
            aesAlgorithm.IV = deriver.GetBytes(aesAlgorithm.BlockSize / 8);

            aesAlgorithm.Mode = CipherMode.CBC;


            return aesAlgorithm;
        }

        /// <summary>
        /// Sizes are in bits, so both the key and the IV are 16 bytes. Changing either size, or the
        /// iteration count, changes the derived key and IV, and earlier ciphertext then fails to
        /// decrypt.
        /// </summary>
        private static readonly int KEY_SIZE = 128;
        private static readonly int BLOCK_SIZE = 128;
        private static readonly int ITERATIONS = 100;

        /// <summary>
        /// Builds the 64-byte salt from one Random seeded with the char code of
        /// MarshallingTools.Identifier[4]. A given seed gives the same sequence on a given runtime.
        /// Next(0, 853) can exceed 255, and the byte cast keeps only the low 8 bits.
        /// </summary>
        static byte[] CaManqueDeSel()
        {
            List<byte> bytes = new List<byte>();
            System.Random rnd = new System.Random((int)MarshallingTools.Identifier[4]);
            for (int i = 0; i < 64; ++i)
            {
                bytes.Add((byte)rnd.Next(0, 853));
            }
            return bytes.ToArray();
        }
        /// <summary>
        /// Builds the 16-byte password. Each step seeds a new Random with one character code from
        /// one of the two identifiers, then stores its first Next value, kept in that step's range,
        /// at a fixed index. Several steps repeat the same seed, index and range, and so rewrite
        /// the same value. The indexing throws when the language identifier is shorter than eight
        /// characters or the build identifier is shorter than seven.
        /// </summary>
        static byte[] GetSomeFunk()
        {
            string languageKey = LanguageManager.Identifier;
            string buildKey = MarshallingTools.Identifier;

            byte[] ret = new byte[16];
            System.Random rnd = null;
            for (int i = 0; i < 21; ++i)
            {
                switch (i)
                {
                    case 0:
                        rnd = new System.Random((int)buildKey[4]);
                        ret[8] = (byte)rnd.Next(47, 230);
                        break;
                    case 1:
                        rnd = new System.Random((int)languageKey[6]);
                        ret[2] = (byte)rnd.Next(78, 172);
                        break;
                    case 2:
                        rnd = new System.Random((int)buildKey[6]);
                        ret[5] = (byte)rnd.Next(52, 62);
                        break;
                    case 3:
                        rnd = new System.Random((int)languageKey[7]);
                        ret[14] = (byte)rnd.Next(23, 80);
                        break;
                    case 4:
                        rnd = new System.Random((int)buildKey[0]);
                        ret[0] = (byte)rnd.Next(45, 98);
                        break;
                    case 5:
                        rnd = new System.Random((int)languageKey[1]);
                        ret[7] = (byte)rnd.Next(80, 215);
                        break;
                    case 6:
                        rnd = new System.Random((int)languageKey[2]);
                        ret[6] = (byte)rnd.Next(19, 238);
                        break;
                    case 7:
                        rnd = new System.Random((int)buildKey[3]);
                        ret[3] = (byte)rnd.Next(2, 12);
                        break;
                    case 8:
                        rnd = new System.Random((int)buildKey[4]);
                        ret[8] = (byte)rnd.Next(47, 230);
                        break;
                    case 9:
                        rnd = new System.Random((int)languageKey[4]);
                        ret[10] = (byte)rnd.Next(122, 211);
                        break;
                    case 10:
                        rnd = new System.Random((int)languageKey[0]);
                        ret[9] = (byte)rnd.Next(0, 150);
                        break;
                    case 11:
                        rnd = new System.Random((int)languageKey[7]);
                        ret[13] = (byte)rnd.Next(9, 55);
                        break;
                    case 12:
                        rnd = new System.Random((int)languageKey[5]);
                        ret[12] = (byte)rnd.Next(95, 115);
                        break;
                    case 13:
                        rnd = new System.Random((int)languageKey[2]);
                        ret[6] = (byte)rnd.Next(19, 238);
                        break;
                    case 14:
                        rnd = new System.Random((int)buildKey[1]);
                        ret[1] = (byte)rnd.Next(1, 23);
                        break;
                    case 15:
                        rnd = new System.Random((int)languageKey[1]);
                        ret[7] = (byte)rnd.Next(80, 215);
                        break;
                    case 16:
                        rnd = new System.Random((int)buildKey[4]);
                        ret[8] = (byte)rnd.Next(47, 230);
                        break;
                    case 17:
                        rnd = new System.Random((int)languageKey[6]);
                        ret[2] = (byte)rnd.Next(78, 172);
                        break;
                    case 18:
                        rnd = new System.Random((int)buildKey[2]);
                        ret[11] = (byte)rnd.Next(49, 84);
                        break;
                    case 19:
                        rnd = new System.Random((int)languageKey[7]);
                        ret[13] = (byte)rnd.Next(9, 55);
                        break;
                    case 20:
                        rnd = new System.Random((int)languageKey[5]);
                        ret[15] = (byte)rnd.Next(12, 42);
                        break;
                    case 21:
                        rnd = new System.Random((int)languageKey[3]);
                        ret[4] = (byte)rnd.Next(4, 67);
                        break;
                    default:
                        rnd = new System.Random((int)buildKey[1]);
                        ret[1] = (byte)rnd.Next(1, 23);
                        break;
                }
            }

            rnd = new System.Random();
            return ret;
        }
    }
}
