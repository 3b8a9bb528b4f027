/*
 * Hashes a string with plain MD5, or with HMAC-MD5 when the constructor was given a non-empty key,
 * and returns lowercase hex. The key is the only state, and each Encrypt call creates and disposes
 * its own hash object.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：MD5 摘要算法。
    /// 说明：MD5 摘要算法帮助类，有密钥时为 HMAC-MD5。
    /// </summary>
    public sealed class MD5Helper
    {
        #region 变量定义

        // 密钥。
        private string key = string.Empty;

        #endregion

        #region 构造函数

        /// <summary>
        /// MD5Helper构造函数。
        /// </summary>
        public MD5Helper()
        {
        }

        /// <summary>
        /// MD5Helper构造函数。
        /// </summary>
        /// <param name="key">HMAC 密钥。</param>
        public MD5Helper(string key)
        {
            // A null or empty key here makes Encrypt fall back to plain MD5.
            this.key = key;
        }

        #endregion

        #region 加密

        /// <summary>
        /// 加密。
        /// </summary>
        /// <param name="sourceString">需要加密的字符串。</param>
        /// <returns>返回32位小写十六进制结果。</returns>
        public string Encrypt(string sourceString)
        {
            using (HashAlgorithm md5 = string.IsNullOrEmpty(key) ? (HashAlgorithm)MD5.Create() : new HMACMD5(Encoding.UTF8.GetBytes(key)))
            {
                // BitConverter writes bytes as dash-separated upper hex, such as "AB-0C". Removing
                // the dashes and lowercasing gives "ab0c", so the 16-byte digest becomes 32
                // characters.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sourceString))).Replace("-", "").ToLower();
            }
        }

        #endregion
    }
}
