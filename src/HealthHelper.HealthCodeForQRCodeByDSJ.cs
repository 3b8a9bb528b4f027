/*
 * Looks up health-code details for a scanned QR code through an HTTP gateway and maps the answer
 * onto a HealthCodeEntity. The method signs the request with an MD5 of the app key, secret and
 * timestamp and sends a GET. It then unwraps two JSON layers: an outer envelope whose code must be
 * "00", and a datas string that is itself JSON holding success and data. Any missing input or
 * failed step yields null; only a rejected envelope sets errorCode.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Timers;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康码帮助类
    /// </summary>
    public sealed partial class HealthHelper
    {
        #region 扫码健康码 获取信息

        /// <summary>
        /// 扫码健康码 获取信息
        /// </summary>
        /// <param name="requestUrl">请求地址</param>
        /// <param name="appKey">应用的编码</param>
        /// <param name="requestSecret">请求密钥</param>
        /// <param name="qrCode">二维码内容</param>
        /// <param name="errorCode">错误编码</param>
        /// <param name="requestTimeout">请求超时 （允许范围 大于等于2000毫秒 小于等于600000毫秒）</param>
        /// <returns></returns>
        public static HealthCodeEntity GetHealthCodeForQRCodeByDSJ(string requestUrl, string appKey, string requestSecret, string qrCode, out string errorCode, int requestTimeout = 2000)
        {
            // An out parameter must be assigned on every path; an empty value means the gateway
            // reported no error code.
            errorCode = string.Empty;
            HealthCodeEntity healthCodeEntityResult = null;

            // If any argument is null or empty, no request is made and the method returns null
            // with an empty errorCode.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(qrCode))
            {
                string url = string.Format("{0}/gateway/api/001003001/dataSharing/qfP5W2XFb5E4PT94.htm", requestUrl);
                // The same timestamp goes into both the signature and the query string, so the
                // server can recompute an identical hash.
                string timestamp = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                MD5Helper md5Helper = new MD5Helper();
                // The signature hashes the plain concatenation in the order app key, secret,
                // timestamp; the secret itself never appears in the URL.
                string sign = md5Helper.Encrypt(appKey + requestSecret + timestamp);

                // Strips a fixed link prefix and a trailing fragment so a full scanned link
                // reduces to the bare code; a bare code passes through unchanged.
                string qrCodeNew = qrCode.Replace("https://h5.dingtalk.com/healthAct/index.html?qrCode=", string.Empty).Replace("#/result", string.Empty);
                // Only the QR code is URL-encoded; appKey and sign are placed in the query as they
                // are.
                string result = RequestHelper.GetUrl(url + string.Format("?appKey={0}&requestTime={1}&qrCode={2}&sign={3}", appKey, timestamp, System.Web.HttpUtility.UrlEncode(qrCodeNew), sign), null, requestTimeout);
                if (!string.IsNullOrEmpty(result))
                {
                    var dynamicResult = JsonHelper.Deserialize<dynamic>(result);
                    if (dynamicResult != null && JsonHelper.GetString(dynamicResult, "code") == "00" && !string.IsNullOrEmpty(JsonHelper.GetString(dynamicResult, "datas")))
                    {
                        // datas arrives as a JSON string inside the envelope, so it needs a second
                        // parse.
                        var datasResult = JsonHelper.Deserialize<dynamic>(JsonHelper.GetString(dynamicResult, "datas"));
                        if (datasResult != null && JsonHelper.GetBool(datasResult, "success") && JsonHelper.GetDynamic(datasResult, "data") != null)
                        {
                            var dataresult = JsonHelper.GetDynamic(datasResult, "data");
                            string idcardNo = JsonHelper.GetString(dataresult, "idcardNo");
                            string name = JsonHelper.GetString(dataresult, "name");
                            string phone = JsonHelper.GetString(dataresult, "phone");
                            string level = JsonHelper.GetString(dataresult, "level");
                            // Only the ID card number and level are required; name and phone may
                            // be empty.
                            if (!string.IsNullOrEmpty(idcardNo) && !string.IsNullOrEmpty(level))
                            {
                                // IDs are upper-cased (a trailing x becomes X) and levels
                                // lower-cased, so callers can compare them in one fixed case.
                                healthCodeEntityResult = new HealthCodeEntity
                                {
                                    IDCard = idcardNo.ToUpper(),
                                    RealName = name,
                                    PhoneNum = phone,
                                    HealthCode = level.ToLower()
                                };
                            }
                            else
                            {
                                LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", qrCode, result));
                            }
                        }
                        else
                        {
                            LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", qrCode, result));
                        }
                    }
                    else
                    {
                        // This also runs when the code was "00" but datas was empty, so errorCode
                        // can come back as "00".
                        errorCode = JsonHelper.GetString(dynamicResult, "code");
                        LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", qrCode, result));
                    }
                }
            }

            return healthCodeEntityResult;
        }

        #endregion
    }
}
