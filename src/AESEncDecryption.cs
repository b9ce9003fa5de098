using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace elriDor
{
    /// <summary>
    /// AES-256-CBC over UTF-8 text, Base64 out. The key and the IV are both derived from the key
    /// text (SHA-256 and MD5 of it), so any key text works, "" included, and the same text under
    /// the same key always gives the same ciphertext, which lets stored values be compared in
    /// their encrypted form.
    /// </summary>
    public class AESEncDecryption
    {
        public string AesEncryptString(string plainText, string key)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }
            using (Aes aes = createAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return "";
            }
            using (Aes aes = createAes(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private Aes createAes(string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
            }
            using (MD5 md5 = MD5.Create())
            {
                aes.IV = md5.ComputeHash(keyBytes);
            }
            return aes;
        }
    }
}
