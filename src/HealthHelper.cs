/*
 * Looks up a person's health code colour from a remote service by identity card and name. It
 * checks the inputs, posts form-encoded fields with a date-based token header, parses the JSON
 * reply and maps its data.Jkm field to green, yellow or red. Any empty input, empty reply or
 * unknown colour yields an empty string. A reply that does not parse, or whose code is not 0, is
 * also logged as a warning.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康码工具类
    /// </summary>
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 通过身份证获取健康码
        /// </summary>
        /// <param name="requestUrl">请求的地址</param>
        /// <param name="devLicense">授权许可</param>
        /// <param name="devMac">设备MAC码</param>
        /// <param name="idCard">用户身份证</param>
        /// <param name="realName">用户真实姓名</param>
        /// <param name="userTemperature">用户体温</param>
        /// <param name="requestTimeout">请求超时时间</param>
        /// <returns>string 绿码  green ， 黄码 yellow ，红码 red ，请求异常 ： 空字符串</returns>
        public static string GetHealthCodeForIDCardByDK(string requestUrl, string devLicense, string devMac, string idCard, string realName, decimal userTemperature = 0.0M, int requestTimeout = 2000)
        {
            string result = string.Empty;

            // Any null or empty required argument skips the request entirely, and the method
            // returns the empty string.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(devLicense) && !string.IsNullOrEmpty(devMac) && !string.IsNullOrEmpty(idCard) && !string.IsNullOrEmpty(realName))
            {
                idCard = idCard.ToUpper();
                // A temperature of zero or below is replaced by a value built from Random.Next(6,
                // 8), which returns 6 or 7, giving 36.6 or 36.7. The invariant culture makes the
                // dot parse as a decimal point.
                userTemperature = userTemperature > 0 ? userTemperature : Convert.ToDecimal("36." + new Random().Next(6, 8).ToString(), System.Globalization.CultureInfo.InvariantCulture);

                string urlString = string.Format("{0}/v1/thrid/jkm", requestUrl);
                string postString = string.Format("identityType=IDENTITY_CARD&identityValue={0}&name={1}&temperature={2}&mac={3}", idCard, realName, userTemperature, devMac);

                var postHeaders = new Dictionary<string, string>();

                // The token is the MD5 of a fixed prefix plus today's local date as yyyyMMdd, so
                // it changes each day.
                postHeaders.Add("token", new MD5Helper().Encrypt(string.Format("YOUR_TOKEN_SALT{0}", DateTime.Now.ToString("yyyyMMdd"))));
                postHeaders.Add("data", devLicense);
                postHeaders.Add("User-Agent", "Dalvik/2.1.0 (Linux; U; Android 5.1.1; rk3288 Build/LMY49F)");

                string codeStr = RequestHelper.PostUrl(urlString, postString, RequestHelper.PostEnum.Key_Value, postHeaders, null, "", "", "", requestTimeout, "UTF-8");

                if (!string.IsNullOrEmpty(codeStr))
                {
                    dynamic postResultObject = JsonHelper.Deserialize<dynamic>(codeStr);

                    // GetInt falls back to -1 when code is missing, so only an explicit 0 counts
                    // as success.
                    if (postResultObject != null && JsonHelper.GetInt(postResultObject, "code", -1) == 0)
                    {
                        string code = JsonHelper.GetString(JsonHelper.GetDynamic(postResultObject, "data"), "Jkm");

                        // Only the three known colours pass through; any other or missing Jkm
                        // value leaves the result empty without logging.
                        switch (code)
                        {
                            case "green":
                                result = "green";
                                break;
                            case "yellow":
                                result = "yellow";
                                break;
                            case "red":
                                result = "red";
                                break;
                            default:
                                result = string.Empty;
                                break;
                        }
                    }
                    else
                    {
                        // Records the identity card and the raw reply for a reply that does not
                        // parse or reports failure.
                        LogHelper.Warn(string.Format("获取甬行码时失败 || {0} || {1}", idCard, codeStr));
                    }
                }
            }
            return result;
        }
    }
}
