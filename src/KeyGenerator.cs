/*
 * Builds one random code per Generate call from the characters of KeyLetters followed by
 * KeyNumbers, using one shared cryptographic generator.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ContactInvitation
{
    /// <summary>Random codes of KeyChars characters drawn from KeyLetters and KeyNumbers.</summary>
    public class KeyGenerator
    {
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        public string KeyLetters { get; set; }
        public string KeyNumbers { get; set; }
        public int KeyChars { get; set; }

        public string Generate()
        {
            string pool = KeyLetters + KeyNumbers;
            byte[] bytes = new byte[KeyChars * 4];
            random.GetBytes(bytes);
            StringBuilder key = new StringBuilder(KeyChars);
            for (int i = 0; i < KeyChars; i++)
            {
                // Four random bytes become one unsigned number, reduced modulo the pool length:
                // with a 36-character pool, 100 picks pool[28]. An empty pool throws here.
                key.Append(pool[(int)(BitConverter.ToUInt32(bytes, i * 4) % pool.Length)]);
            }
            return key.ToString();
        }
    }
}
