/*
 * Fetches a time-limited request secret from a gateway and returns it with its expiry time, or
 * null on any failure. The request is signed with a digest of the app key, app secret and current
 * Unix timestamp, and the JSON reply is parsed into the secret and expiry. Failures after a
 * non-empty reply log a warning with the raw response. A nested property-only entity holds ID
 * card, name and phone values.
 */
namespace FENRODOR.XF.Core.Utility
{
    using System;
    using System.Text;

    /// <summary>
    /// 健康码帮助
    /// </summary>
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 获取请求密钥
        /// </summary>
        public static RequestSecretEntity GetRequestSecretByDSJ(string requestUrl, string appKey, string appSecret, int requestTimeout = (2 * 1000))
        {
            // If any argument is null or empty, no request is made and null is returned without
            // logging.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(appSecret))
            {
                string url = string.Format("{0}/gateway/app/refreshTokenByKey.htm", requestUrl);
                // This one timestamp string is both sent as requestTime and fed into the
                // signature, so both must use the same value.
                string requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The signature is the MD5Helper digest of key, secret and time joined with no
                // separator; the secret itself is never put in the query.
                string sign = new MD5Helper().Encrypt(appKey + appSecret + requestTime);
                string requestResult = RequestHelper.GetUrl(url + string.Format("?appKey={0}&requestTime={1}&sign={2}", appKey, requestTime, sign), null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(requestResult))
                {
                    dynamic jsonData = JsonHelper.Deserialize<dynamic>(requestResult);
                    // Only the code "00" counts as success; any other code logs the raw reply.
                    if (jsonData != null && JsonHelper.GetString(jsonData, "code") == "00")
                    {
                        dynamic data = JsonHelper.GetDynamic(jsonData, "datas");
                        if (data != null && !string.IsNullOrEmpty(JsonHelper.GetString(data, "requestSecret")))
                        {
                            string requestSecret = JsonHelper.GetString(data, "requestSecret");
                            // The end time must be positive and is converted with the same flag
                            // used to build the request time.
                            long requestSecretEndTime = JsonHelper.GetLong(data, "requestSecretEndTime");
                            if (!string.IsNullOrEmpty(requestSecret) && requestSecretEndTime > 0)
                            {
                                return new RequestSecretEntity { RequestSecret = requestSecret, EffectiveTime = DateHelper.UnixTimestampToDateTime(requestSecretEndTime, true) };
                            }
                            else
                            {
                                LogHelper.Warn(string.Format("获取请求密钥时失败 || {0}", requestResult));
                            }
                        }
                        else
                        {
                            LogHelper.Warn(string.Format("获取请求密钥时失败 || {0}", requestResult));
                        }
                    }
                    else
                    {
                        LogHelper.Warn(string.Format("获取请求密钥时失败 || {0}", requestResult));
                    }
                }
            }
            // Null is the single failure result, so callers must check for it.
            return null;
        }

        public sealed partial class HealthCodeEntity
        {
            public string IDCard { get; set; }

            public string RealName { get; set; }


            public string PhoneNum { get; set; }
        }
    }
}
