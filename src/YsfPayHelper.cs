/*
 * Requests an app payment token ("tn") from a payment gateway. AppPay fills a sorted parameter
 * set, CreateSign adds a certificate ID and an RSA signature to it in place, the set is posted as
 * form data, and the reply is parsed back into a sorted dictionary. CheckSign must pass before the
 * reply's tn is returned, so an unverified reply yields an empty string just as a failed one does.
 * Signing and checking share one scheme: SHA-256 of the sorted string, turned into lowercase hex,
 * then SHA256WithRSA over those hex bytes. BouncyCastle does the crypto and CertHelper supplies
 * keys and certificates.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 云闪付支付相关
    /// </summary>
    public sealed class YsfPayHelper
    {
        /// <summary>
        /// APP支付
        /// </summary>
        /// <param name="rootCertPath">银联根证书</param>
        /// <param name="middleCertPath">银联中级证书</param>
        /// <param name="certPath">本地证书</param>
        /// <param name="certPwd">本地证书密码</param>
        /// <param name="merID">商户号</param>
        /// <param name="orderNo">订单号</param>
        /// <param name="orderMoney">订单金额</param>
        /// <param name="orderTime">支付时间</param>
        /// <param name="notifyUrl">支付通知地址</param>
        /// <param name="customParams">自定义参数</param>
        /// <returns>APP支付参数</returns>
        public static string AppPay(string rootCertPath, string middleCertPath, string certPath, string certPwd, string merID, string orderNo, decimal orderMoney, DateTime orderTime, string notifyUrl, string customParams)
        {
            try
            {
                //测试地址：https://gateway.test.95516.com/gateway/api/appTransReq.do
                string appTransReq = "https://gateway.test.95516.com/gateway/api/appTransReq.do";

                // The signed string and the posted body are both built from this dictionary, so
                // its keys stay sorted. txnTime is the 14-digit yyyyMMddHHmmss form of orderTime
                // as passed. txnAmt is in hundredths: 12.34 becomes "1234", a midpoint such as
                // 0.125 rounds to even ("12"), and an amount beyond Int32 range throws and is
                // logged as a failure.
                SortedDictionary<string, string> sortedDictionary = new SortedDictionary<string, string> {
                    { "version", "5.1.0" },
                    { "encoding", "UTF-8" },
                    { "txnType", "01" },
                    { "txnSubType", "01" },
                    { "bizType", "000201" },
                    { "signMethod", "01" },
                    { "channelType", "08" },
                    { "accessType", "0" },
                    { "currencyCode", "156" },
                    { "backUrl", notifyUrl },
                    { "merId", merID },
                    { "orderId", orderNo },
                    { "txnTime", orderTime.ToString("yyyyMMddHHmmss") },
                    { "txnAmt", Convert.ToInt32(orderMoney * 100).ToString() }
                };
                //签名
                CreateSign(sortedDictionary, certPath, certPwd);
                //下单
                SortedDictionary<string, string> responseDictionary = RequestHelper.UrlToSortedDictionary(RequestHelper.PostUrl(appTransReq, RequestHelper.SortedDictionaryToUrl(sortedDictionary, true), RequestHelper.PostEnum.Key_Value), false);
                //验签
                if (CheckSign(responseDictionary, rootCertPath, middleCertPath))
                {
                    // Both a respCode of "00" and a non-empty tn are required. Otherwise, as when
                    // the signature check fails, the method falls through to an empty string.
                    return (responseDictionary.ContainsKey("respCode") && responseDictionary["respCode"] == "00" && responseDictionary.ContainsKey("tn") && !string.IsNullOrEmpty(responseDictionary["tn"])) ? responseDictionary["tn"] : string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("App支付时云闪付接口异常 || " + ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// 创建签名
        /// </summary>
        /// <param name="sortedDictionary">待签名字符串</param>
        /// <param name="certPath">证书路径</param>
        /// <param name="certPwd">证书密码</param>
        private static void CreateSign(SortedDictionary<string, string> sortedDictionary, string certPath, string certPwd)
        {
            // certId is added before hashing so the signature covers it. The dictionary is changed
            // in place, so AppPay posts these new entries.
            sortedDictionary["certId"] = CertHelper.GetSignCertIdFromPfx(certPath, certPwd);
            byte[] signature = SignSHA256WithRSA(CertHelper.GetSignKeyFromPfx(certPath, certPwd), SHA256AndHexString(RequestHelper.SortedDictionaryToUrl(sortedDictionary, false)));
            // When signing returns null or no bytes, no signature entry is added, and the
            // dictionary is posted with certId only.
            if (signature != null && signature.Length > 0)
            {
                sortedDictionary["signature"] = Convert.ToBase64String(signature);
            }
        }

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="sortedDictionary">响应参数</param>
        /// <param name="rootCertPath">根证书路径</param>
        /// <param name="middleCertPath">中级证书路径</param>
        /// <returns>验证签名</returns>
        private static bool CheckSign(SortedDictionary<string, string> sortedDictionary, string rootCertPath, string middleCertPath)
        {
            // All of these entries must be present, or the result is false without any crypto. A
            // signature that is not valid Base64 throws from Convert.FromBase64String below. That
            // exception is not caught here and reaches AppPay's catch.
            if (sortedDictionary != null && sortedDictionary.Count > 0 && sortedDictionary.ContainsKey("signPubKeyCert") && !string.IsNullOrEmpty(sortedDictionary["signPubKeyCert"]) && sortedDictionary.ContainsKey("signature") && !string.IsNullOrEmpty(sortedDictionary["signature"]))
            {
                // The response carries its own signing certificate, which is checked against the
                // root and middle certificate paths. A null result is treated as a failed check.
                var bouncyCastleCertificate = CertHelper.VerifyAndGetPubKey(sortedDictionary["signPubKeyCert"], rootCertPath, middleCertPath);
                if (bouncyCastleCertificate != null)
                {
                    // The hashed string is rebuilt from the response with "signature" named in the
                    // key list passed along. This mirrors CreateSign, where no signature entry
                    // existed yet when the string was hashed.
                    return ValidateSha256WithRsa(bouncyCastleCertificate.GetPublicKey(), Convert.FromBase64String(sortedDictionary["signature"]), SHA256AndHexString(RequestHelper.SortedDictionaryToUrl(sortedDictionary, false, false, new List<string> { "signature" })));
                }
            }
            return false;
        }

        /// <summary>
        /// SHA256算法计算字符串的哈希值，并计算16进制字符串
        /// </summary>
        /// <param name="dataStr">指定字符串</param>
        /// <returns>哈希串</returns>
        private static byte[] SHA256AndHexString(string dataStr)
        {
            // The returned bytes are the UTF-8 text of the hex digest, not the digest itself.
            // Digest bytes AB 01 give "AB-01" from BitConverter, then "ab01", then the four bytes
            // of that text. A full SHA-256 yields 64 characters.
            try
            {
                //指定字符串转byte[]        
                byte[] dataByte = Encoding.UTF8.GetBytes(dataStr);

                //SHA256生成HASH值         
                var digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest("SHA256");
                digest.BlockUpdate(dataByte, 0, dataByte.Length);
                var hashByte = Org.BouncyCastle.Security.DigestUtilities.DoFinal(digest);

                //计算16进制字符串
                return Encoding.UTF8.GetBytes(BitConverter.ToString(hashByte).Replace("-", "").ToLower());
            }
            catch { }
            // Null is returned on any exception, such as a null input string. SignSHA256WithRSA
            // then fails on the null data and returns null too.
            return null;
        }

        /// <summary>
        /// SHA256 WithRSA 签名
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="data">待签名串</param>
        /// <returns>返回Byte签名串</returns>
        private static byte[] SignSHA256WithRSA(Org.BouncyCastle.Crypto.AsymmetricKeyParameter key, byte[] data)
        {
            try
            {
                // Init with true selects signing with the key taken from the pfx file. Any failure
                // during signing returns null.
                var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256WithRSA");
                signer.Init(true, key);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.GenerateSignature();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// SHA256WithRSA验签
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="base64DecodingSignStr">签名串</param>
        /// <param name="srcBytes">待验签数据串</param>
        /// <returns>返回验签结果</returns>
        private static bool ValidateSha256WithRsa(Org.BouncyCastle.Crypto.AsymmetricKeyParameter key, byte[] base64DecodingSignStr, byte[] srcBytes)
        {
            try
            {
                var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256WithRSA");
                // Init with false selects verification with the certificate's public key. Any
                // exception counts as an invalid signature and returns false.
                signer.Init(false, key);
                signer.BlockUpdate(srcBytes, 0, srcBytes.Length);
                return signer.VerifySignature(base64DecodingSignStr);
            }
            catch { }
            return false;
        }
    }
}
