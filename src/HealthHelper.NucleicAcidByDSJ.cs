/*
 * Fetches a person's nucleic acid test record from a remote gateway by ID number. It builds a
 * signed GET query, sends it through RequestHelper, parses the JSON reply and maps three fields
 * under datas.data into a NucleicAcidEntity. Every failure returns null, and errorCode is filled
 * only when the reply's code is not "00".
 */
using System;
using System.Text;

// 类名：HealthHelper
// 文件功能描述：健康助手类
namespace FENRODOR.XF.Core.Utility
{
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 获取核酸数据（大数据局）
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="appKey"></param>
        /// <param name="requestSecret"></param>
        /// <param name="idCard"></param>
        /// <param name="errorCode"></param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public static NucleicAcidEntity GetNucleicAcidByDSJ(string requestUrl, string appKey, string requestSecret, string idCard, out string errorCode, int requestTimeout = 2000)
        {
            // Reset first so callers see an empty code on paths that never set it, such as missing
            // arguments or an empty response.
            errorCode = string.Empty;
            // Any null or empty argument skips the request and returns null without logging.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(idCard))
            {
                // Uppercasing makes a trailing check letter such as x go out and into logs as X.
                idCard = idCard.ToUpper();
                var url = requestUrl + "/gateway/api/001003001/dataSharing/8fGO7c2lb5S13Q0a.htm";
                var requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // The sign is the MD5 of appKey, secret and timestamp joined with no separator,
                // and the same requestTime string is sent in the query so the gateway can rebuild it.
                var sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);
                // The ID number goes into the query string unencoded.
                var response = RequestHelper.GetUrl(url + "?appKey=" + appKey + "&requestTime=" + requestTime + "&idcardNo=" + idCard + "&sign=" + sign, null, requestTimeout, "UTF-8", false);
                if (!string.IsNullOrEmpty(response))
                {
                    dynamic obj = JsonHelper.Deserialize<object>(response);
                    // Only the code "00" counts as success; any other reply falls to the branch
                    // that copies its code out.
                    if (obj != null && JsonHelper.GetString(obj, "code") == "00")
                    {
                        // The record sits two levels down, under datas and then data.
                        dynamic data = JsonHelper.GetDynamic(JsonHelper.GetDynamic(obj, "datas"), "data");
                        if (data != null)
                        {
                            string name = JsonHelper.GetString(data, "jgmc");
                            DateTime? nucleicAcidTime = JsonHelper.GetDateTime(data, "checktime");
                            string result = JsonHelper.GetString(data, "result");
                            // All three fields must be present; a partial record is logged but
                            // treated as not found.
                            if (!string.IsNullOrEmpty(name) && nucleicAcidTime != null && !string.IsNullOrEmpty(result))
                            {
                                return new NucleicAcidEntity { NucleicAcidName = name, NucleicAcidTime = nucleicAcidTime, NucleicAcidResult = result };
                            }
                            else
                            {
                                LogHelper.Warn(string.Format("获取核酸检测时失败 || {0} || {1}", idCard, response));
                            }
                        }
                        else
                        {
                            LogHelper.Warn(string.Format("获取核酸检测时失败 || {0} || {1}", idCard, response));
                        }
                    }
                    else
                    {
                        errorCode = JsonHelper.GetString(obj, "code");
                        LogHelper.Warn(string.Format("获取核酸检测时失败 || {0} || {1}", idCard, response));
                    }
                }
            }
            // Callers tell failures apart only by errorCode and the warning log.
            return null;
        }
    }
}
