/*
 * Signs data with RSA over a SHA-256 hash using a private key held by the instance, and returns
 * the signature as Base64, or null on any failure. The key is read as RSAKeyValue XML or, when
 * changeKey is true, as a Base64 PKCS#8 key converted to that XML first. Encrypt produces a
 * signature, not ciphertext.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// SHA256WithRSA助手类。
    /// </summary>
    public sealed class SHA256WithRSAHelper
    {
        #region 变量定义

        // 商户RSA私钥。
        private string privateKey = string.Empty;

        #endregion

        #region 构造函数

        /// <summary>
        /// SHA256WithRSAHelper构造函数。
        /// </summary>
        /// <param name="privateKey">商户RSA私钥。</param>
        public SHA256WithRSAHelper(string privateKey)
        {
            // The key is stored as given and parsed on each Encrypt call, so a bad key shows up
            // only there, as a null result.
            this.privateKey = privateKey;
        }

        #endregion

        #region SHA256WithRSA加密

        /// <summary>
        /// SHA256WithRSA加密。
        /// </summary>
        /// <param name="sourceString">需加密字符串。</param>
        /// <param name="changeKey">是否强制转换密钥。</param>
        /// <returns>加密结果，失败返回null。</returns>
        public string Encrypt(string sourceString, bool changeKey = false)
        {
            // Text is signed as its UTF-8 bytes. A null sourceString throws here, outside the
            // catch in the byte overload.
            return Encrypt(Encoding.UTF8.GetBytes(sourceString), changeKey);
        }

        /// <summary>
        /// SHA256WithRSA加密。
        /// </summary>
        /// <param name="sourceBytes">需加密数组。</param>
        /// <param name="changeKey">是否强制转换密钥。</param>
        /// <returns>加密结果，失败返回null。</returns>
        public string Encrypt(byte[] sourceBytes, bool changeKey = false)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // changeKey selects conversion from Base64 PKCS#8 to XML; without it,
                    // privateKey must already be RSAKeyValue XML.
                    rsa.FromXmlString(changeKey ? RSAPrivateKeyJavaToDotNet(privateKey) : privateKey);
                    // SHA256WithRSA。
                    using (SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider())
                    {
                        // Passing the SHA-256 object makes SignData hash the bytes and sign them
                        // with PKCS#1 v1.5 padding. The signature is as long as the modulus, e.g.
                        // 256 bytes for a 2048-bit key.
                        return Convert.ToBase64String(rsa.SignData(sourceBytes, sha256));
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// RSA Java私钥格式转换为.Net私钥格式。
        /// </summary>
        /// <param name="privateKey">RSA Java私钥。</param>
        /// <returns>.Net私钥。</returns>
        private static string RSAPrivateKeyJavaToDotNet(string privateKey)
        {
            // The cast needs a key that carries the CRT values. Any other key type throws, and
            // Encrypt's catch turns that into null.
            RsaPrivateCrtKeyParameters rsaPrivateKey = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
            // BouncyCastle's private Exponent becomes D, PublicExponent becomes Exponent and QInv
            // becomes InverseQ. Each value is written as unsigned big-endian bytes in Base64.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>", Convert.ToBase64String(rsaPrivateKey.Modulus.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.PublicExponent.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.P.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.Q.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.DP.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.DQ.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.QInv.ToByteArrayUnsigned()), Convert.ToBase64String(rsaPrivateKey.Exponent.ToByteArrayUnsigned()));
        }

        #endregion
    }
}
