/*
 * Requests a person's health record for a scanned QR code from a remote service and maps it into a
 * HealthInfoEntity. It posts a signed JSON body, reads the dynamic reply through JsonHelper, and
 * turns the colour text and risk-area flag into internal values. It returns null with a warning
 * log when the reply is unsuccessful, has no data, or carries an unrecognised colour. Empty
 * arguments or an empty reply also return null, but without logging.
 */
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
        /// 根据二维码获取用户健康信息（微省级协同配接口）
        /// </summary>
        /// <param name="requestUrl">请求地址</param>
        /// <param name="appKey">开发者标识，由分配给提供方</param>
        /// <param name="qrCode">"随申码"，申城查验的健康码</param>
        /// <param name="requestTimeout">请求超时设置</param>
        /// <returns></returns>
        public static HealthInfoEntity GetHealthInfoForQRCodeByWSJ(string requestUrl, string appKey, string qrCode, int requestTimeout = 2000)
        {
            // All three inputs must be non-empty; otherwise no request is made and the method
            // falls straight through to return null.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(qrCode))
            {
                // requestUrl is used as given, so a trailing slash on it would leave a double
                // slash before the path.
                string fullUrl = $"{requestUrl}/docking/getIdentityInfo";
                // The same timestamp string is both hashed into the sign and sent in the body, so
                // the signed value and the sent value always match.
                string timestamp = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The signed text joins appKey, qrCode and timestamp in that order with no
                // separator, and the hash is upper-cased. appKey reaches the service only through
                // this sign, never as a body field.
                string sign = new MD5Helper().Encrypt($"{appKey}{qrCode}{timestamp}").ToUpper();
                // The anonymous object's property names become the JSON field names. The remaining
                // arguments pass the timeout and UTF-8 encoding, and leave the other optional
                // parameters null or empty.
                string responseString = RequestHelper.PostUrl(fullUrl, JsonHelper.Serialize(new
                {
                    codeStr = qrCode,
                    timestamp = timestamp,
                    sign = sign,
                    type = "string"
                }), RequestHelper.PostEnum.Json, null, null, "", "", "", requestTimeout, "UTF-8");

                // An empty reply returns null without a warning, unlike the failure branches
                // below.
                if (!string.IsNullOrEmpty(responseString))
                {
                    dynamic responseDynamic = JsonHelper.Deserialize<dynamic>(responseString);

                    // 请求结果
                    if (responseDynamic != null && JsonHelper.GetBool(responseDynamic, "success"))
                    {
                        // 数据
                        dynamic dataDynamic = JsonHelper.GetDynamic(responseDynamic, "data");

                        // 返回健康结果
                        if (dataDynamic != null)
                        {
                            string healthCode = JsonHelper.GetString(dataDynamic, "codeStr");
                            // Only the exact texts 绿码, 黄码 and 红码 map to green, yellow and red. Any
                            // other value, including a missing one, becomes empty and later routes
                            // to the warning branch instead of building an entity.
                            healthCode = healthCode == "绿码" ? "green" : (healthCode == "黄码" ? "yellow" : (healthCode == "红码" ? "red" : string.Empty));

                            // 健康结果
                            string healthCodeReason = JsonHelper.GetString(dataDynamic, "redCodeReason").Replace("null", string.Empty);
                            string reachRiskArea = JsonHelper.GetString(dataDynamic, "isReachRiskArea");
                            // A flag of "1" gives TravelCode 10 and "2" gives 20; any other value,
                            // including empty, gives 0.
                            int travelCode = reachRiskArea == "1" ? 10 : (reachRiskArea == "2" ? 20 : 0);

                            // 途经城市
                            string passCity = JsonHelper.GetString(dataDynamic, "passCity");

                            // 核酸检测(机构)
                            string nucleicAcidUnitName = JsonHelper.GetString(dataDynamic, "nucleicAcidUnitName");
                            
                            // 核酸检测(时间)
                            DateTime? nucleicAcidDateTime = JsonHelper.GetDateTime(dataDynamic, "nucleicAcidDateTime");

                            // 核酸检测(结果)
                            string nucleicAcidResult = JsonHelper.GetString(dataDynamic, "nucleicAcidResult");

                            // 疫苗接种(次数)
                            int vaccinationNum = JsonHelper.GetInt(dataDynamic, "vaccinationTime");

                            // 疫苗接种(时间)
                            DateTime? vaccinationDateTime = JsonHelper.GetDateTime(dataDynamic, "vaccinationDateTime");

                            // 疫苗接种(机构)
                            string vaccinationUnitName = JsonHelper.GetString(dataDynamic, "vaccinationUnitName");

                            // 临时处理所有健康信息
                            if (!string.IsNullOrEmpty(healthCode))
                            {
                                // IDCard is upper-cased, so an ID ending in a lowercase x is
                                // stored ending in X.
                                return new HealthInfoEntity()
                                {
                                    IDCard = JsonHelper.GetString(dataDynamic, "personNumber").ToUpper(),
                                    RealName = JsonHelper.GetString(dataDynamic, "name"),
                                    HealthCode = healthCode,
                                    HealthCodeReason = healthCodeReason,
                                    TravelCode = travelCode,
                                    PassCity = passCity,
                                    NucleicAcidName = nucleicAcidUnitName,
                                    NucleicAcidTime = nucleicAcidDateTime,
                                    NucleicAcidResult = nucleicAcidResult,
                                    VaccinationNum = vaccinationNum,
                                    VaccinationTime = vaccinationDateTime,
                                    VaccinationSite = vaccinationUnitName
                                };
                            }
                            else
                            {
                                // Each failure branch logs the QR code together with the raw
                                // response text.
                                LogHelper.Warn($"获取健康信息时失败 || {qrCode} || {responseString}");
                            }
                        }
                        else
                        {
                            LogHelper.Warn($"获取健康信息时失败 || {qrCode} || {responseString}");
                        }
                    }
                    else
                    {
                        LogHelper.Warn($"获取健康信息时失败 || {qrCode} || {responseString}");
                    }
                }
            }

            // Null is the single failure result; callers cannot tell bad input, an empty reply or
            // an unsuccessful reply apart from it.
            return null;
        }
    }
}
