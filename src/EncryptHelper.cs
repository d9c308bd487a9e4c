/*
 * Turns strings into lowercase hex MD5 digests, and encrypts or decrypts UTF-8 text with AES,
 * carrying the ciphertext as Base64. AESEncode and AESDecode both build their cipher through
 * Create, so text round-trips only when the same key string is given to both.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace dortatia
{
    /// <summary>
    /// 加密类
    /// </summary>
    public static class EncryptHelper
    {
        /// <summary>
        /// MD5十六进制摘要
        /// </summary>
        public static string MD5(string str)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder sb = new StringBuilder();

                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(str)))
                {
                    // "x2" writes two lowercase hex digits per byte, so the 16-byte digest becomes
                    // 32 characters.
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// AES加密,返回Base64
        /// </summary>
        public static string AESEncode(string text, string key)
        {
            using (Aes aes = Create(key))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);

                // With Aes.Create defaults (CBC, PKCS7) the output is padded to whole 16-byte
                // blocks; a 5-byte text gives one block, 24 Base64 characters.
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// AES解密Base64
        /// </summary>
        public static string AESDecode(string text, string key)
        {
            using (Aes aes = Create(key))
            {
                // Text that is not valid Base64 throws FormatException here, before any
                // decryption.
                byte[] data = Convert.FromBase64String(text);

                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 16位密钥同时作为向量
        /// </summary>
        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();

            // The UTF-8 byte length must be a valid AES key size or this assignment throws;
            // "reg_number_image" is 16 bytes, giving AES-128.
            aes.Key = Encoding.UTF8.GetBytes(key);

            // The IV must be 16 bytes, so only 16-byte keys get past this line; 24- or 32-byte
            // keys throw here.
            aes.IV = aes.Key;

            return aes;
        }
    }
}
