/*
 * Asks a remote gateway for an area's risk level and turns the reply into an AreaInfoEntity. The
 * request is signed with an MD5 hash of the app key, secret and a Unix timestamp and sent as a
 * GET. The reply is parsed in two layers: an outer envelope whose "datas" field is itself a JSON
 * string holding the inner result.
 */
namespace FENRODOR.XF.Core.Utility {
    using System;

    public sealed partial class HealthHelper {

        /// <summary>
        /// Returns null on any failure. errorCode is set only when the outer reply is missing code
        /// "00" or has empty "datas".
        /// </summary>
        public static AreaInfoEntity QueryRiskAreaByDSJ(string requestUrl, string appKey, string requestSecret, string areaNo, string areaName, out string errorCode, int requestTimeout = 2000) {
            errorCode = string.Empty;
            // If any argument is empty, no request is sent and the method returns null with
            // errorCode left empty.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(areaNo) && !string.IsNullOrEmpty(areaName)) {
                string requestUri = string.Format("{0}/gateway/api/001003001029/dataSharing/Eo96652esA6PYE4c.htm", requestUrl);
                // This one timestamp string feeds both the signature and the query string, so the
                // two always carry the same value.
                string requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The sign hashes appKey, then requestSecret, then requestTime, joined in that
                // order; the secret itself never appears in the URL.
                string sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);
                requestUri += string.Format("?appKey={0}&requestTime={1}&xzqhdm={2}&xzqhmc={3}&sign={4}", appKey, requestTime, areaNo, areaName, sign);
                string resultValue = RequestHelper.GetUrl(requestUri, null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(resultValue)) {
                    dynamic jsonResult = JsonHelper.Deserialize<dynamic>(resultValue);
                    if (jsonResult != null && JsonHelper.GetString(jsonResult, "code") == "00" && !string.IsNullOrEmpty(JsonHelper.GetString(jsonResult, "datas"))) {
                        // Because "datas" is a JSON string, it is deserialized a second time to
                        // reach the inner code, message and data array.
                        dynamic dataInfo = JsonHelper.Deserialize<dynamic>(JsonHelper.GetString(jsonResult, "datas"));
                        // Inner success needs code 200, a message containing the success text and
                        // a non-empty data array, and only the first element is read.
                        if (dataInfo != null && JsonHelper.GetInt(dataInfo, "code") == 200 && JsonHelper.GetString(dataInfo, "message").Contains("查询成功") && JsonHelper.GetDynamic(dataInfo, "data") != null && JsonHelper.GetDynamic(dataInfo, "data").Count > 0) {
                            int riskType = JsonHelper.GetInt(JsonHelper.GetDynamic(dataInfo, "data")[0], "fxdj");
                            DateTime? updateTime = JsonHelper.GetDateTime(JsonHelper.GetDynamic(dataInfo, "data")[0], "gxsj");
                            // A risk level of zero or below, or a missing update time, counts as
                            // failure and falls through to the warning and null.
                            if (riskType > 0 && updateTime.HasValue) {
                                return new AreaInfoEntity {
                                    RiskType = riskType,
                                    UpdateTime = updateTime.Value
                                };
                            }
                            // Inner failures log the area and raw reply but leave errorCode empty.
                            LogHelper.Warn(string.Format("查询风险地区时失败 || {0} || {1} || {2}", areaNo, areaName, resultValue));
                        } else {
                            LogHelper.Warn(string.Format("查询风险地区时失败 || {0} || {1} || {2}", areaNo, areaName, resultValue));
                        }
                    }
                    else {
                        errorCode = JsonHelper.GetString(jsonResult, "code");
                        LogHelper.Warn(string.Format("查询风险地区时失败 || {0} || {1} || {2}", areaNo, areaName, resultValue));
                    }
                }
            }
            return null;
        }
    }
}
