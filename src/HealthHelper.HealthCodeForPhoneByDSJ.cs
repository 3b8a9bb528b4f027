/*
 * Looks up a person's health code by phone number from a remote gateway and maps the first
 * returned record to a HealthCodeEntity. It sends a signed GET request, checks the outer JSON
 * envelope, then parses a second JSON string held in its "datas" field. Every failed check ends in
 * a null return: a non-"00" envelope code is passed back through errorCode, and the other failures
 * are only logged.
 */
using System;
using System.Web;
using Newtonsoft.Json;

namespace FENRODOR.XF.Core.Utility
{
    #region 1 健康码查询相关

    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 通过电子健康一码通获取健康码
        /// </summary>
        /// <param name="requestUrl">请求接口主站点</param>
        /// <param name="appKey">APPKEY</param>
        /// <param name="requestSecret">REQUESTSECRET</param>
        /// <param name="phoneNum">手机号码</param>
        /// <param name="errorCode">错误信息代码</param>
        /// <returns>健康码实体对象，失败时返回null</returns>
        public static HealthCodeEntity GetHealthCodeForPhoneByDSJ(string requestUrl, string appKey, string requestSecret, string phoneNum, out string errorCode, int requestTimeout = 2000)
        {
            // Cleared first so the out parameter is set on every path; it stays empty unless the
            // envelope code is not "00".
            errorCode = string.Empty;

            // If any input is null or empty, no request is made and null is returned with an empty
            // errorCode.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(phoneNum))
            {
                string apiUrl = string.Format("{0}/gateway/api/001003001/dataSharing/Y7B604xUs73c7b57.htm", requestUrl);
                // The same timestamp string is both sent as requestTime and folded into the
                // signature, so it is computed once and reused.
                string unixDt = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The signature hashes appKey, requestSecret and the timestamp joined in that
                // order; only the hash goes into the query, not the secret.
                string md5 = new MD5Helper().Encrypt(appKey + requestSecret + unixDt);
                string result = RequestHelper.GetUrl(apiUrl + string.Format("?appKey={0}&requestTime={1}&sjh={2}&sign={3}", appKey, unixDt, phoneNum, md5), null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(result))
                {
                    dynamic obj = JsonHelper.Deserialize<Object>(result);
                    if ((obj != null) && (JsonHelper.GetString(obj, "code") == "00") && !string.IsNullOrEmpty(JsonHelper.GetString(obj, "datas")))
                    {
                        // The "datas" field is itself a JSON string, so it needs a second
                        // deserialization.
                        dynamic datas = JsonHelper.Deserialize<Object>(JsonHelper.GetString(obj, "datas"));
                        // Requires success to be true and a non-empty data array; only element 0
                        // is read below.
                        if ((datas != null) && (JsonHelper.GetBool(datas, "success")) && (JsonHelper.GetDynamic(datas, "data") != null) && (JsonHelper.GetDynamic(datas, "data").Count > 0))
                        {
                            string idCard = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "sfzh");
                            string realName = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "xm");
                            string healthCode = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "mzt");
                            // For example "黄码" becomes "yellow"; any other text becomes empty,
                            // which then fails the check below.
                            healthCode = healthCode == "绿码" ? "green" : healthCode == "黄码" ? "yellow" : healthCode == "红码" ? "red" : string.Empty;
                            if (!string.IsNullOrEmpty(idCard) && !string.IsNullOrEmpty(healthCode))
                            {
                                return new HealthCodeEntity()
                                {
                                    IDCard = idCard.ToUpper(),
                                    RealName = realName,
                                    PhoneNum = phoneNum,
                                    HealthCode = healthCode
                                };
                            }
                            else
                            {
                                // This failure and the one below are logged only, so errorCode
                                // stays empty.
                                LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", phoneNum, result));
                            }
                        }
                        else
                        {
                            LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", phoneNum, result));
                        }
                    }
                    else
                    {
                        errorCode = JsonHelper.GetString(obj, "code");
                        LogHelper.Warn(string.Format("获取健康码时失败 || {0} || {1}", phoneNum, result));
                    }
                }
            }

            return null;
        }
    }

    #endregion
}
