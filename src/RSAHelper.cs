/*
 * Wraps RSA encryption, decryption, signing and verification around keys given as Base64 DER
 * strings, and converts keys between that form and the XML RSAKeyValue form that
 * RSACryptoServiceProvider imports. Each public operation first turns its key into XML and then
 * calls Execute from the base class. Execute creates a new provider, imports the XML, runs the
 * lambda and disposes the provider, so no state is shared between calls. Text is handled as UTF-8,
 * and ciphertexts and signatures are exchanged as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 非对称加密算法类RSA
    /// </summary>
    public sealed class RSAHelper : AsymmetricHelper<RSACryptoServiceProvider>
    {
        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="publicKey">JAVA RSA公钥</param>
        /// <param name="content">要加密的字符串</param>
        /// <param name="fOAEP">填充模式(默认添加填充),False 指定 PKCS#1 1.5 版填充；否则，True 指定 OAEP 填充(Windows XP 及更高版本中受支持)。</param>
        /// <returns></returns>
        public static String Encrypt(String publicKey, String content, Boolean fOAEP = false)
        {
            // The key is parsed again on every call. With PKCS#1 v1.5 padding the UTF-8 bytes may
            // be at most the key length minus 11: for a 2048-bit key that is 256 - 11 = 245 bytes.
            // With OAEP the limit is 256 - 42 = 214 bytes.
            return Execute(RsaPublicKeyJava2DotNet(publicKey), algorithm =>
                    Convert.ToBase64String(algorithm.Encrypt(Encoding.UTF8.GetBytes(content), fOAEP))
            );
        }

        /// <summary>
        /// RSA解密
        /// </summary>
        /// <param name="privateKey">JAVA RSA私钥</param>
        /// <param name="content">要解密的字符串</param>
        /// <param name="fOAEP">填充模式(默认添加填充),False 指定 PKCS#1 1.5 版填充；否则，True 指定 OAEP 填充(Windows XP 及更高版本中受支持)。</param>
        /// <returns></returns>
        public static String Decrypt(String privateKey, String content, Boolean fOAEP = false)
        {
            // This reverses Encrypt step by step: Base64 decode, RSA decrypt, then UTF-8 decode.
            // fOAEP must match the value used when encrypting.
            return Execute(RsaPrivateKeyJava2DotNet(privateKey), algorithm =>
                    Encoding.UTF8.GetString(algorithm.Decrypt(Convert.FromBase64String(content), fOAEP))
            );
        }

        /// <summary>
        /// RSA私钥签名
        /// </summary>
        /// <param name="privateKey">JAVA RSA私钥</param>
        /// <param name="content">输入连续的要签名的数据的字符串,需要签名的字符串</param>
        /// <param name="halg">加密算法</param>
        /// <returns></returns>
        public static String Sign(String privateKey, String content, Object halg = null)
        {
            // When halg is null, the hash name "MD5" is used. Any other object is passed to
            // SignData unchanged. Verify must be given the same halg for the signature to match.
            return Execute(RsaPrivateKeyJava2DotNet(privateKey), algorithm =>
                    Convert.ToBase64String(algorithm.SignData(Encoding.UTF8.GetBytes(content), halg == null ? "MD5" : halg))
            );
        }

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="publicKey">JAVA RSA公钥</param>
        /// <param name="content">需要验证签名的字符串</param>
        /// <param name="signature">签名</param>
        /// <param name="halg">加密算法</param>
        /// <returns>是否验证通过</returns>
        public static Boolean Verify(String publicKey, String content, String signature, Object halg = null)
        {
            // A signature that does not match returns false. A signature that is not valid Base64
            // throws from Convert.FromBase64String instead.
            return Execute(RsaPublicKeyJava2DotNet(publicKey), algorithm =>
                    algorithm.VerifyData(Encoding.UTF8.GetBytes(content), halg == null ? "MD5" : halg, Convert.FromBase64String(signature))
            );
        }

        /// <summary>
        /// 生成RSA Key
        /// </summary>
        /// <param name="publicKey">返回JAVA RSA的公钥</param>
        /// <param name="privateKey">返回JAVA RSA的私钥</param>
        /// <param name="isJava">生成 Java可用节点(默认 true:JAVA,false:c#)</param>
        /// <param name="dwKeySize">128 到 16384 之间的一个值（此值必须是 8 的倍数）</param>
        public static void CreateRsaKey(out String publicKey, out String privateKey, Boolean isJava = true, Int32 dwKeySize = 2048)
        {
            // The constructor generates a new key pair of dwKeySize bits, so every call returns a
            // different pair.
            using (var algorithm = new RSACryptoServiceProvider(dwKeySize))
            {
                // ToXmlString(false) exports only Modulus and Exponent. With isJava set, these are
                // re-encoded as a Base64 SubjectPublicKeyInfo.
                publicKey = isJava ? RsaPublicKeyDotNet2Java(algorithm.ToXmlString(false)) : algorithm.ToXmlString(false);
                // ToXmlString(true) also exports the CRT values and D. With isJava set, they
                // become a Base64 PKCS#8 PrivateKeyInfo.
                privateKey = isJava ? RsaPrivateKeyDotNet2Java(algorithm.ToXmlString(true)) : algorithm.ToXmlString(true);
            }
        }

        /// <summary>
        /// 【RSA-Java公钥转.NET公钥】将RSA算法的公钥字符流转换成XML状态的公钥
        /// </summary>
        /// <param name="publicKey">字符流状态的公钥</param>
        /// <returns>XML状态的公钥</returns>
        public static String RsaPublicKeyJava2DotNet(String publicKey)
        {
            // The bytes must be a DER SubjectPublicKeyInfo. The cast throws if the key it holds is
            // not RSA.
            var rsaPublicKey = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));

            // ToByteArrayUnsigned drops the sign byte, so a 2048-bit modulus gives 256 bytes
            // rather than 257. The common exponent 65537 becomes the bytes 01 00 01, which is
            // "AQAB".
            return String.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                 Convert.ToBase64String(rsaPublicKey.Modulus.ToByteArrayUnsigned()),
                 Convert.ToBase64String(rsaPublicKey.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// 【RSA-.NET公钥转Java公钥】将XML状态的公钥转换成RSA算法的公钥字符流
        /// </summary>
        /// <param name="publicKey">XML状态的公钥</param>
        /// <returns>字符流状态的公钥</returns>
        public static String RsaPublicKeyDotNet2Java(String publicKey)
        {
            // LoadXml throws on text that is not well-formed XML.
            var xml = new XmlDocument();
            xml.LoadXml(publicKey);
            if (xml.DocumentElement == null)
            {
                return null;
            }
            // Signum 1 makes the Base64 bytes read as a positive big-endian number. Only the first
            // Modulus element is used.
            var m = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText));
            var p = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText));
            // false marks the parameters as a public key.
            var key = new RsaKeyParameters(false, m, p);
            // The key is wrapped with the rsaEncryption algorithm identifier, DER-encoded and
            // Base64-encoded. RsaPublicKeyJava2DotNet reads this form back.
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).ToAsn1Object().GetDerEncoded());
        }

        /// <summary>
        /// 【RSA-Java私钥转.NET私钥】将RSA算法的私钥字符流转换成XML状态的私钥
        /// </summary>
        /// <param name="privateKey">字符流状态的私钥</param>
        /// <returns>XML状态的私钥</returns> 
        public static String RsaPrivateKeyJava2DotNet(String privateKey)
        {
            // The bytes must be a PKCS#8 PrivateKeyInfo holding an RSA key with its CRT values.
            // Otherwise the cast throws.
            var privateKeyParam = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));

            // BouncyCastle names differ from the XML names: PublicExponent maps to Exponent,
            // Exponent (the private exponent) maps to D, and QInv maps to InverseQ.
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                 Convert.ToBase64String(privateKeyParam.Modulus.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.PublicExponent.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.P.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.Q.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.DP.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.DQ.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.QInv.ToByteArrayUnsigned()),
                 Convert.ToBase64String(privateKeyParam.Exponent.ToByteArrayUnsigned()));
        }

        /// <summary>
        /// 【RSA-.NET私钥转Java私钥】将XML状态的私钥转换成RSA算法的私钥字符流
        /// </summary>
        /// <param name="privateKey">XML状态的私钥</param>
        /// <returns>字符流状态的私钥</returns>
        public static String RsaPrivateKeyDotNet2Java(String privateKey)
        {
            var xml = new XmlDocument();
            xml.LoadXml(privateKey);
            if (xml.DocumentElement == null)
            {
                return null;
            }
            var m = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("Modulus")[0].InnerText));
            // p is the public exponent, not a prime. The primes are read into p1 and p2 below.
            var p = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("Exponent")[0].InnerText));
            var d = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("D")[0].InnerText));
            var p1 = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("P")[0].InnerText));
            var p2 = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("Q")[0].InnerText));
            // e1 and e2 hold DP and DQ, the private exponent reduced modulo P-1 and Q-1.
            var e1 = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("DP")[0].InnerText));
            var e2 = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("DQ")[0].InnerText));
            var c = new BigInteger(1, Convert.FromBase64String(xml.DocumentElement.GetElementsByTagName("InverseQ")[0].InnerText));
            // The argument order is modulus, public exponent, private exponent, P, Q, DP, DQ,
            // InverseQ. Swapping any of them yields a key that encodes without error but does not
            // work.
            var key = new RsaPrivateCrtKeyParameters(m, p, d, p1, p2, e1, e2, c);

            // The output is a Base64 PKCS#8 PrivateKeyInfo, the form that RsaPrivateKeyJava2DotNet
            // parses.
            return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).ToAsn1Object().GetEncoded());
        }
    }
}
