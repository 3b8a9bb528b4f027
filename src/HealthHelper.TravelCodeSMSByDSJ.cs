/*
 * Sends a travel status code text message to a phone number with one GET request to a gateway and
 * reports whether it was accepted. The query carries two MD5 values: one over the app key, secret
 * and timestamp, and one over a fixed prefix plus the send time. The JSON reply is unwrapped in
 * two layers before success is judged.
 */
using System;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 获取通行状态码 帮助类
    /// </summary>
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 发送通行状态码 短信
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="appKey"></param>
        /// <param name="requestSecret"></param>
        /// <param name="phoneNum"></param>
        /// <param name="errorCode"></param>
        /// <param name="errorMessage"></param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public static bool SendTravelCodeSMSByDSJ(string requestUrl, string appKey, string requestSecret, string phoneNum, out string errorCode, out string errorMessage, int requestTimeout = 2000)
        {
            // These defaults cover every failure path. Only the inner branch clears errorMessage,
            // and only the outer-failure branch sets errorCode.
            errorCode = string.Empty;
            errorMessage = "发送失败请重试";
            // A null or empty argument skips the request, and the method returns false with the
            // default message.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(phoneNum))
            {
                string cellRequestUrl = string.Format("{0}/gateway/api/001003001/national/deYxdfMgX8cd8h76.htm", requestUrl);
                string requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // requestTime is hashed into apiSign and also sent as its own parameter, so both
                // must come from this one value.
                string apiSign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);
                string sendTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string secert = new MD5Helper().Encrypt(string.Format("YOUR_SECRET_KEY{0}", sendTime));
                // queryId is a new 32-hex-digit GUID on each call. An empty reply falls through to
                // false.
                string result = RequestHelper.GetUrl(cellRequestUrl + string.Format("?appKey={0}&requestTime={1}&phone={2}&queryId={3}&sendTime={4}&secert={5}&sign={6}", appKey, requestTime, phoneNum, Guid.NewGuid().ToString("N"), sendTime, secert, apiSign), null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(result))
                {
                    dynamic jsonObj = JsonHelper.Deserialize<dynamic>(result);//转为DYNAMIC
                    // In the outer envelope, code must be the string "00" and datas must be a
                    // non-empty string that holds a second JSON document.
                    if (jsonObj != null && JsonHelper.GetString(jsonObj, "code") == "00" && !string.IsNullOrEmpty(JsonHelper.GetString(jsonObj, "datas")))
                    {
                        var data = JsonHelper.Deserialize<dynamic>(JsonHelper.GetString(jsonObj, "datas"));//新冠航信行程码返回实体
                        // The inner document needs a numeric code of 200 and a data object.
                        // Otherwise the reply is logged and false is returned with errorCode still
                        // empty.
                        if (data != null && JsonHelper.GetInt(data, "code") == 200 && JsonHelper.GetDynamic(data, "data") != null)
                        {
                            // Success needs data.status "1" and data.code "00". Otherwise
                            // errorDesc becomes the message, with the default text as the
                            // fallback.
                            bool isSucceed = JsonHelper.GetString(JsonHelper.GetDynamic(data, "data"), "status") == "1" && JsonHelper.GetString(JsonHelper.GetDynamic(data, "data"), "code") == "00";
                            errorMessage = isSucceed ? string.Empty : JsonHelper.GetString(JsonHelper.GetDynamic(data, "data"), "errorDesc", "发送失败请重试");
                            return isSucceed;
                        }

                        LogHelper.Warn(string.Format("获取行程码时失败 || {0} || {1}", phoneNum, result));
                    }
                    else
                    {
                        // This branch also runs when code is "00" but datas is empty, so errorCode
                        // can be "00" here.
                        errorCode = JsonHelper.GetString(jsonObj, "code");
                        LogHelper.Warn(string.Format("获取行程码时失败 || {0} || {1}", phoneNum, result));
                    }
                }
            }
            return false;
        }
    }
}
