/*
 * Queries a remote health-check service by ID card number and real name, and turns a successful
 * JSON reply into a HealthInfoEntity. It builds a signed JSON request, posts it through
 * RequestHelper with the given timeout, and reads the reply's fields through JsonHelper's dynamic
 * accessors. Missing input, an empty response, an unsuccessful reply, a missing data object or an
 * unusable health code all give null. The last three cases are logged as warnings with the ID card
 * and the raw response.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Text;
namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康信息帮助类
    /// </summary>
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 根据身份证信息获取健康信息
        /// </summary>
        /// <param name="requestUrl">请求Url</param>
        /// <param name="appKey">App Key</param>
        /// <param name="idCard">身份证号码</param>
        /// <param name="realName">真实姓名</param>
        /// <param name="requestTimeout">请求超时时间</param>
        /// <returns></returns>
        public static HealthInfoEntity GetHealthInfoForIDCardByWSJ(string requestUrl, string appKey, string idCard, string realName, int requestTimeout = 2000)
        {
            // All four strings must be non-empty; otherwise the method returns null without
            // sending a request or writing a log entry.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(idCard) && !string.IsNullOrEmpty(realName))
            {
                // Upper-casing happens before signing, so the signed value and the number field
                // carry the same text, for example an ID ending in lowercase x is sent and signed
                // with X.
                idCard = idCard.ToUpper();
                string url = string.Format("{0}/docking/checkIdentity", requestUrl);
                // One timestamp string is used both inside the signature and in the request body,
                // so both must come from this single value.
                string timestamp = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The signature is the MD5 result of appKey, idCard and timestamp joined with no
                // separator, then upper-cased.
                string sign = new MD5Helper().Encrypt(string.Format("{0}{1}{2}", appKey, idCard, timestamp)).ToUpper();
                string requestResult = RequestHelper.PostUrl(url, JsonHelper.Serialize(new
                {
                    username = realName,
                    number = idCard,
                    timestamp = timestamp,
                    sign = sign,
                    deptId = "string"
                }), RequestHelper.PostEnum.Json, null, null, "", "", "", requestTimeout, "UTF-8");
                // An empty response ends in null without a warning, unlike the failure branches
                // below.
                if (!string.IsNullOrEmpty(requestResult))
                {
                    dynamic dynResult = JsonHelper.Deserialize<dynamic>(requestResult);
                    if (dynResult != null && JsonHelper.GetBool(dynResult, "success"))
                    {
                        dynamic data = JsonHelper.GetDynamic(dynResult, "data");
                        if (data != null)
                        {
                            string tmpHealthCode = JsonHelper.GetString(data, "codeStr");
                            // Only the three exact labels map to green, yellow or red; any other
                            // value, including an absent one, becomes an empty string.
                            tmpHealthCode = tmpHealthCode == "绿码" ? "green" : tmpHealthCode == "黄码" ? "yellow" : tmpHealthCode == "红码" ? "red" : string.Empty;
                            // Every occurrence of the text null is removed, so a reason of null
                            // becomes empty.
                            string healthCodeReason = JsonHelper.GetString(data, "redCodeReason").Replace("null", string.Empty);
                            string tmpReachRiskArea = JsonHelper.GetString(data, "isReachRiskArea");
                            // The risk-area flag maps "1" to 10, "2" to 20, and anything else to
                            // 0.
                            int travelCode = tmpReachRiskArea == "1" ? 10 : tmpReachRiskArea == "2" ? 20 : 0;
                            string passCity = JsonHelper.GetString(data, "passCity");
                            string nucleicAcidName = JsonHelper.GetString(data, "nucleicAcidUnitName");
                            DateTime? nucleicAcidTime = JsonHelper.GetDateTime(data, "nucleicAcidDateTime");
                            string nucleicAcidResult = JsonHelper.GetString(data, "nucleicAcidResult");
                            int vaccinationNum = JsonHelper.GetInt(data, "vaccinationTime");
                            DateTime? vaccinationTime = JsonHelper.GetDateTime(data, "vaccinationDateTime");
                            string vaccinationSite = JsonHelper.GetString(data, "vaccinationUnitName");
                            // When the code label was unrecognized but any nucleic acid result
                            // text is present, the code falls back to green.
                            tmpHealthCode = string.IsNullOrEmpty(tmpHealthCode) && !string.IsNullOrEmpty(nucleicAcidResult) ? "green" : tmpHealthCode;
                            if (!string.IsNullOrEmpty(tmpHealthCode))
                            {
                                return new HealthInfoEntity()
                                {
                                    IDCard = idCard,
                                    RealName = realName,
                                    HealthCode = tmpHealthCode,
                                    HealthCodeReason = healthCodeReason,
                                    TravelCode = travelCode,
                                    PassCity = passCity,
                                    NucleicAcidName = nucleicAcidName,
                                    NucleicAcidTime = nucleicAcidTime,
                                    NucleicAcidResult = nucleicAcidResult,
                                    VaccinationNum = vaccinationNum,
                                    VaccinationTime = vaccinationTime,
                                    VaccinationSite = vaccinationSite
                                };
                            }
                            else
                            {
                                // This branch is reached only when there is neither a recognized
                                // code label nor a nucleic acid result.
                                LogHelper.Warn(string.Format("获取健康信息时失败 || {0} || {1}", idCard, requestResult));
                            }
                        }
                        else
                        {
                            LogHelper.Warn(string.Format("获取健康信息时失败 || {0} || {1}", idCard, requestResult));
                        }
                    }
                    else
                    {
                        LogHelper.Warn(string.Format("获取健康信息时失败 || {0} || {1}", idCard, requestResult));
                    }
                }
            }
            // Every path that does not build an entity ends here with null.
            return null;
        }
    }
}
