using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ContactInvitation
{
    /// <summary>
    /// AES-128 (CBC, PKCS7) with the 16-character key as both key and IV, so the same text always
    /// gives the same Base64 cipher: stored numbers are matched by comparing their ciphers.
    /// </summary>
    public class clsEncryption
    {
        public string AesEncryptString(string plainText, string key)
        {
            using (Aes aes = Create(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string cipherText, string key)
        {
            using (Aes aes = Create(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = aes.Key;
            return aes;
        }
    }
}
