using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Drasario.Core.Security
{
    public static class DatabaseSerializer
    {
        private static readonly byte[] K = Encoding.ASCII.GetBytes("DATABASE_KEY_16B");
        private static readonly byte[] V = Encoding.ASCII.GetBytes("DATABASE_IV__16B");
        public static byte[] Serialize(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = DatabaseSerializer.K;
                aes.IV = DatabaseSerializer.V;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(data, 0, data.Length);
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
                aes.Key = DatabaseSerializer.K;
                aes.IV = DatabaseSerializer.V;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream())
                {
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
