/*
 * Reads a PKCS#12 (PFX) file with BouncyCastle to get the signing certificate's serial number in
 * decimal or its private key, and checks a PEM verification certificate against a two-level chain.
 * Both PFX methods go through LoadPfx, which opens and parses the file again on every call and
 * picks the first alias holding a key. VerifyAndGetPubKey turns any failure, whether bad input, a
 * missing file, an expired certificate or a broken signature, into null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：证书。
    /// 说明：签名证书（PFX）读取与验签证书校验帮助类。
    /// </summary>
    public sealed class CertHelper
    {
        #region 签名证书

        /// <summary>
        /// 获取签名证书序列号（十进制）。
        /// </summary>
        /// <param name="pfxPath">PFX 证书路径。</param>
        /// <param name="pwd">证书密码。</param>
        /// <returns>返回证书序列号。</returns>
        public static string GetSignCertIdFromPfx(string pfxPath, string pwd)
        {
            Pkcs12Store store = LoadPfx(pfxPath, pwd, out string alias);
            // SerialNumber is a BigInteger, whose ToString is base 10, e.g. serial 0x1F gives
            // "31".
            return store.GetCertificate(alias).Certificate.SerialNumber.ToString();
        }

        /// <summary>
        /// 获取签名私钥。
        /// </summary>
        /// <param name="pfxPath">PFX 证书路径。</param>
        /// <param name="pwd">证书密码。</param>
        /// <returns>返回私钥。</returns>
        public static AsymmetricKeyParameter GetSignKeyFromPfx(string pfxPath, string pwd)
        {
            Pkcs12Store store = LoadPfx(pfxPath, pwd, out string alias);
            return store.GetKey(alias).Key;
        }

        // 读取 PFX，取带私钥的条目。
        private static Pkcs12Store LoadPfx(string pfxPath, string pwd, out string alias)
        {
            using (FileStream stream = File.OpenRead(pfxPath))
            {
                Pkcs12Store store = new Pkcs12Store(stream, pwd.ToCharArray());
                // First throws InvalidOperationException when no alias holds a private key; with
                // several, the first in Aliases order wins.
                alias = store.Aliases.Cast<string>().First(store.IsKeyEntry);
                return store;
            }
        }

        #endregion

        #region 验签证书

        /// <summary>
        /// 校验验签证书：在有效期内，由中级证书签发，中级证书由根证书签发。
        /// </summary>
        /// <param name="pemCert">PEM 格式的验签证书。</param>
        /// <param name="rootCertPath">根证书路径。</param>
        /// <param name="middleCertPath">中级证书路径。</param>
        /// <returns>返回验签证书，校验失败返回null。</returns>
        public static X509Certificate VerifyAndGetPubKey(string pemCert, string rootCertPath, string middleCertPath)
        {
            try
            {
                X509CertificateParser parser = new X509CertificateParser();
                // ReadCertificate accepts PEM or DER bytes; pemCert is converted as ASCII, which
                // suits PEM text.
                X509Certificate cert = parser.ReadCertificate(Encoding.ASCII.GetBytes(pemCert));
                X509Certificate middle = parser.ReadCertificate(File.ReadAllBytes(middleCertPath));
                X509Certificate root = parser.ReadCertificate(File.ReadAllBytes(rootCertPath));
                // Only the leaf's validity dates are checked, against the current time.
                cert.CheckValidity();
                cert.Verify(middle.GetPublicKey());
                // The root serves only as the key that signed the middle certificate.
                middle.Verify(root.GetPublicKey());
                return cert;
            }
            catch
            {
            }
            return null;
        }

        #endregion
    }
}
