/*
 * Queries a remote data-sharing endpoint for a phone number's travel code and maps the answer to
 * 10, 20, 30 or 0. It sends a signed GET: one MD5 over appKey, secret and a Unix timestamp,
 * another over a fixed prefix and the send time. The reply has two JSON layers, since the outer
 * "datas" field is itself a JSON string. errorCode is filled only when the outer check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康工具
    /// </summary>
    public sealed partial class HealthHelper
    {
        
        /// <summary>
        /// 获取大数据行程码
        /// </summary>
        /// <param name="requestUrl">获取健康码接口地址</param>
        /// <param name="appKey">健康码身份appkey</param>
        /// <param name="requestSecret">健康码身份secret</param>
        /// <param name="phoneNum">获取健康码的手机号</param>
        /// <param name="phoneCode">获取健康码的验证码</param>
        /// <param name="cityList">所在城市列表，传null或者集合中有一个为0为全城市</param>
        /// <param name="errorCode">接口返回错误码</param>
        /// <param name="requestTimeout">接口请求超时</param>
        /// <returns></returns>
        public static int GetTravelCodeByDSJ(string requestUrl, string appKey, string requestSecret, string phoneNum, string phoneCode, List<string> cityList, out string errorCode, int requestTimeout = 2000)
        {
            // Callers get an empty errorCode when inputs are missing, the response is empty or a
            // later inner check fails.
            errorCode = string.Empty;
            // All five strings must be non-empty, or no request is sent and 0 is returned;
            // cityList and requestTimeout are not checked.
            if (!string.IsNullOrEmpty(requestUrl)
                && !string.IsNullOrEmpty(appKey)
                && !string.IsNullOrEmpty(requestSecret)
                && !string.IsNullOrEmpty(phoneNum)
                && !string.IsNullOrEmpty(phoneCode))
            {
                var requestApiUrl = $"{requestUrl}/gateway/api/001003001/dataSharing/OwQ79dcpSaDW050b.htm";
                var requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The sign covers the same requestTime string that is sent in the query, so both
                // must come from this one value.
                var sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);
                // sendTime is local time to the second, and the same string feeds secert and the
                // query parameter.
                var sendTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var secert = new MD5Helper().Encrypt($"YOUR_SIGN_SALT{sendTime}");
                // For example ["310100","320100"] becomes "310100,320100", while null or empty
                // becomes "0"; a list containing "0" is joined as given.
                var cityStr = cityList != null && cityList.Count > 0 ? string.Join(",", cityList) : "0";
                // Each call gets a fresh 32-hex-digit queryId, and all values are interpolated
                // into the URL unescaped.
                var requestResult = RequestHelper.GetUrl($"{requestApiUrl}?appKey={appKey}&requestTime={requestTime}&type=233&city={cityStr}&phone={phoneNum}&verification={phoneCode}&queryId={Guid.NewGuid().ToString("N")}&sendTime={sendTime}&secert={secert}&sign={sign}", null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(requestResult))
                {
                    dynamic jsonObj = JsonHelper.Deserialize<dynamic>(requestResult);
                    if (jsonObj != null && JsonHelper.GetString(jsonObj, "code") == "00" && !string.IsNullOrEmpty(JsonHelper.GetString(jsonObj, "datas")))
                    {
                        // "datas" holds JSON text, so it is parsed a second time.
                        dynamic datas = JsonHelper.Deserialize<object>(JsonHelper.GetString(jsonObj, "datas"));
                        if (datas != null && JsonHelper.GetInt(datas, "code") == 200 && JsonHelper.GetDynamic(datas, "data") != null)
                        {
                            if (JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data"), "status") == "1" && JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data"), "code") == "00")
                            {
                                dynamic codeResult = JsonHelper.GetDynamic(JsonHelper.GetDynamic(datas, "data"), "result");
                                if (codeResult != null)
                                {
                                    // For example a value of 2 returns 20; any value outside 1 to
                                    // 3 returns 0, the same as a failure.
                                    switch (JsonHelper.GetInt(codeResult, "value"))
                                    {
                                        case 1:
                                            return 10;
                                        case 2:
                                            return 20;
                                        case 3:
                                            return 30;
                                        default:
                                            return 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Logged only when the inner code is not 200 or data is missing; a
                            // status or code mismatch, or a null result, returns 0 silently.
                            LogHelper.Warn($"获取行程码时失败 || {phoneNum} || ****** || {requestResult}");
                        }
                    }
                    else
                    {
                        errorCode = JsonHelper.GetString(jsonObj, "code");
                        LogHelper.Warn($"获取行程码时失败 || {phoneNum} || ****** || {requestResult}");
                    }
                }
            }
            return 0;
        }
    }
}
