/*
 * AES encryption driven by a key and an IV held as UTF-8 strings: the one-argument constructor
 * selects ECB and the two-argument one selects CBC. The string, number and date overloads turn
 * their value into text and hand its UTF-8 bytes to the byte-array Encrypt, then return the result
 * as Base64. Decrypt(string) reverses that path. Every method catches its own exceptions, so a
 * failure comes back as null from the byte overloads and as String.Empty from the string ones.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：AES 对称加密算法
    /// 说明：AES 对称加密算法帮助类。
    /// </summary>
    public sealed class AESHelper
    {
        #region 变量定义

        // 初始化向量。
        private string iv = string.Empty;

        // 密钥。
        private string key = string.Empty;

        // 加密模式。
        private CipherMode cipherMode = CipherMode.CBC;

        #endregion

        #region 构造函数

        /// <summary>
        /// AESHelper构造函数。
        /// </summary>
        /// <param name="key">密钥。</param>
        public AESHelper(string key)
        {
            this.key = key;
            // ECB encrypts each block on its own, so iv is never set in this mode and only the key
            // matters.
            this.cipherMode = CipherMode.ECB;
        }

        /// <summary>
        /// AESHelper构造函数。
        /// </summary>
        /// <param name="iv">初始化向量。</param>
        /// <param name="key">密钥。</param>
        public AESHelper(string iv, string key)
        {
            this.iv = iv;
            this.key = key;
            // CBC chains blocks from the IV, so decryption needs the same iv and key that were
            // used to encrypt.
            this.cipherMode = CipherMode.CBC;
        }

        #endregion

        #region 加密

        /// <summary>
        /// 加密。
        /// </summary>
        /// <param name="sourceString">需要加密的字符串。</param>
        /// <returns>返回加密结果，失败返回String.Empty。</returns>
        public string Encrypt(string sourceString)
        {
            return EncryptEx(sourceString);
        }
        public string Encrypt(int sourceInt)
        {
            // int, long and decimal are formatted with ToString() under the current culture, so
            // the text encrypted for a decimal such as 1.5 depends on the machine's decimal
            // separator.
            return EncryptEx(sourceInt.ToString());
        }
        public string Encrypt(long sourceLong)
        {
            return EncryptEx(sourceLong.ToString());
        }
        public string Encrypt(decimal sourceDecimal)
        {
            return EncryptEx(sourceDecimal.ToString());
        }
        public string Encrypt(DateTime sourceDateTime)
        {
            // Formatted with a fixed year-month-day, 24-hour pattern before encryption, so
            // decrypting yields text in that layout.
            return EncryptEx(sourceDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        public string Encrypt(DateTime? sourceDateTime)
        {
            // A null value is encrypted as empty text, so on success the caller still gets a
            // ciphertext and not String.Empty.
            return sourceDateTime == null ? EncryptEx(string.Empty) : EncryptEx(Convert.ToDateTime(sourceDateTime).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 加密。
        /// </summary>
        /// <param name="sourceBytes">需要加密的字节。</param>
        /// <returns>返回加密结果，失败返回null。</returns>
        public byte[] Encrypt(byte[] sourceBytes)
        {
            try
            {
                // A new Rijndael instance is made for each call, so no state is kept between
                // calls. Its default 128-bit block makes this AES, so the UTF-8 bytes of key must
                // be 16, 24 or 32 long, and in CBC iv must be 16. Any other length throws, and the
                // catch below turns that into null.
                using (RijndaelManaged rijndael = new RijndaelManaged() { Mode = cipherMode, Padding = PaddingMode.PKCS7 })
                {
                    // AES加密。
                    using (ICryptoTransform transform = rijndael.CreateEncryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
                    {
                        // TransformFinalBlock handles the whole array in one call and adds PKCS7
                        // padding, so the output is a multiple of 16 bytes: 5 input bytes give 16,
                        // and 16 give 32.
                        return transform.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 加密。
        /// </summary>
        /// <param name="sourceString">需要加密的字符串。</param>
        /// <returns>返回加密结果，失败返回String.Empty。</returns>
        private string EncryptEx(string sourceString)
        {
            try
            {
                // If the byte encryption fails it returns null, which makes ToBase64String throw.
                // That case and a null sourceString both reach the catch and give String.Empty.
                return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(sourceString)));
            }
            catch
            {
            }
            return string.Empty;
        }

        #endregion

        #region 解密

        /// <summary>
        /// 解密。
        /// </summary>
        /// <param name="encryptedString">需要解密的字符串。</param>
        /// <returns>返回解密结果，失败返回String.Empty。</returns>
        public string Decrypt(string encryptedString)
        {
            try
            {
                // Invalid Base64 throws here, and a wrong key makes the byte Decrypt return null,
                // which GetString rejects. Every such case ends as String.Empty.
                return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(encryptedString)));
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// 解密。
        /// </summary>
        /// <param name="encryptedBytes">需要解密的字节。</param>
        /// <returns>返回解密结果，失败返回null。</returns>
        public byte[] Decrypt(byte[] encryptedBytes)
        {
            try
            {
                using (RijndaelManaged rijndael = new RijndaelManaged() { Mode = cipherMode, Padding = PaddingMode.PKCS7 })
                {
                    // AES解密。
                    using (ICryptoTransform transform = rijndael.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
                    {
                        // Removes the PKCS7 padding that Encrypt added. Data encrypted under
                        // another key or mode usually fails the padding check and yields null.
                        return transform.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        #endregion
    }
}
