/*
 * Signs and verifies text with DSA using Base64-encoded keys. BouncyCastle decodes each key and
 * rewrites it in the XML key format that DSACryptoServiceProvider reads. Content is signed as its
 * UTF-8 bytes, and signatures travel as Base64. Each call hands the XML key, together with the
 * work to do on the loaded algorithm, to the inherited Execute.
 */
using System;
using System.Text;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：DSA 非对称加密算法。
    /// 说明：DSA 非对称加密算法帮助类。
    /// </summary>
    public sealed class DSAHelper : AsymmetricHelper<DSACryptoServiceProvider>
    {
        #region 签名/验签

        /// <summary>
        /// 签名。
        /// </summary>
        /// <param name="privateKey">商户DSA私钥，Base64编码。</param>
        /// <param name="content">需要签名的内容。</param>
        /// <returns>返回签名结果。</returns>
        public static string Sign(string privateKey, string content)
        {
            // SignData hashes the UTF-8 bytes itself, so callers pass the raw content. The Base64
            // result is the form Verify expects.
            return Execute(ConvertToXmlForPrivateKey(privateKey), algorithm => Convert.ToBase64String(algorithm.SignData(Encoding.UTF8.GetBytes(content))));
        }

        /// <summary>
        /// 验签。
        /// </summary>
        /// <param name="publicKey">支付宝DSA公钥，Base64编码。</param>
        /// <param name="content">需要验签的内容。</param>
        /// <param name="signature">签名内容。</param>
        /// <returns>返回验签结果。</returns>
        public static bool Verify(string publicKey, string content, string signature)
        {
            // The signature must be the Base64 text that Sign produced, checked against the same
            // content under the matching public key.
            return Execute(ConvertToXmlForPublicKey(publicKey), algorithm => algorithm.VerifyData(Encoding.UTF8.GetBytes(content), Convert.FromBase64String(signature)));
        }

        #endregion

        #region 转换/辅助方法

        /// <summary>
        /// 转换对应的XML格式的公钥。
        /// </summary>
        /// <param name="publicKey">DSA公钥。</param>
        /// <returns>返回对应的XML格式的公钥。</returns>
        private static string ConvertToXmlForPublicKey(string publicKey)
        {
            // PublicKeyFactory decodes the Base64 DER public-key structure, and a key that is not
            // DSA fails the cast.
            DsaPublicKeyParameters dsaPublicKey = (DsaPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            // Each value is written as unsigned big-endian bytes in Base64, the form that
            // DSAKeyValue XML uses.
            return string.Format("<DSAKeyValue><P>{0}</P><Q>{1}</Q><G>{2}</G><Y>{3}</Y></DSAKeyValue>", Convert.ToBase64String(dsaPublicKey.Parameters.P.ToByteArrayUnsigned()), Convert.ToBase64String(dsaPublicKey.Parameters.Q.ToByteArrayUnsigned()), Convert.ToBase64String(dsaPublicKey.Parameters.G.ToByteArrayUnsigned()), Convert.ToBase64String(dsaPublicKey.Y.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// 转换对应的XML格式的私钥。
        /// </summary>
        /// <param name="privateKey">DSA私钥。</param>
        /// <returns>返回对应的XML格式的私钥。</returns>
        private static string ConvertToXmlForPrivateKey(string privateKey)
        {
            // PrivateKeyFactory decodes a PKCS#8 private key, and a key that is not DSA fails the
            // cast.
            DsaPrivateKeyParameters dsaPrivateKey = (DsaPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
            DsaParameters parameters = dsaPrivateKey.Parameters;
            // The decoded private key carries only X, so the public value Y, which the XML also
            // needs, is rebuilt as G^X mod P.
            return string.Format("<DSAKeyValue><P>{0}</P><Q>{1}</Q><G>{2}</G><Y>{3}</Y><X>{4}</X></DSAKeyValue>", Convert.ToBase64String(parameters.P.ToByteArrayUnsigned()), Convert.ToBase64String(parameters.Q.ToByteArrayUnsigned()), Convert.ToBase64String(parameters.G.ToByteArrayUnsigned()), Convert.ToBase64String(parameters.G.ModPow(dsaPrivateKey.X, parameters.P).ToByteArrayUnsigned()), Convert.ToBase64String(dsaPrivateKey.X.ToByteArrayUnsigned()));
        }

        #endregion
    }
}
