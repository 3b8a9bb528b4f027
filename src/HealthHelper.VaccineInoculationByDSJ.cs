/*
 * Fetches a person's vaccination records from an HTTP gateway by ID-card number, signing each
 * request with an MD5 hash of the app key, secret and current timestamp. The JSON reply is read
 * only when its code is "00". Each complete record becomes a VaccineInoculationEntity, and the
 * list comes back sorted by vaccination time. Failures are logged and yield null, and a non-"00"
 * code from the service is passed out through errorCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 个人健康帮助类
    /// </summary>
    public sealed partial class HealthHelper
    {
        #region 疫苗
        /// <summary>
        /// 获取个人的疫苗注射记录
        /// </summary>
        /// <param name="idCard">身份证号</param>
        /// <returns></returns>
        public static List<VaccineInoculationEntity> GetVaccineInoculationByDSJ(string requestUrl, string appKey, string requestSecret, string idCard, out string errorCode, int requestTimeout = 2000)
        {
            // errorCode must be assigned on every path because it is an out parameter, so it
            // starts empty and changes only when the service answers with a code other than "00".
            errorCode = string.Empty;

            // If any argument is null or empty, no request is sent and the method falls through to
            // return null.
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(idCard))
            {
                idCard = idCard.ToUpper();

                string url = string.Format("{0}/gateway/api/001003001/dataSharing/ObbOIJ7c3PkWs465.htm", requestUrl);

                string requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();

                // The sign is computed from the same requestTime that goes into the query string,
                // so both must come from this single timestamp.
                string sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);

                url += string.Format("?appKey={0}&requestTime={1}&idcardNo={2}&sign={3}", appKey, requestTime, idCard, sign);

                string result = RequestHelper.GetUrl(url, null, requestTimeout);

                if (!string.IsNullOrEmpty(result))
                {
                    dynamic obj = JsonHelper.Deserialize<dynamic>(result);

                    if (obj != null && JsonHelper.GetString(obj, "code") == "00")
                    {
                        // A "00" reply is expected to carry the records as an array under
                        // datas.data.
                        var data = JsonHelper.GetDynamic(JsonHelper.GetDynamic(obj, "datas"), "data");

                        if (data != null)
                        {
                            List<VaccineInoculationEntity> inoculations = new List<VaccineInoculationEntity>();

                            for (int i = 0; i < data.Count; i++)
                            {
                                string vaccineName = JsonHelper.GetString(data[i], "vacName");
                                DateTime? vaccinationTime = JsonHelper.GetDateTime(data[i], "vaccinationDateTime");
                                string vaccinationSite = JsonHelper.GetString(data[i], "vaccinationUnitName");

                                // A record missing its name, time or site is skipped without
                                // logging.
                                if (!string.IsNullOrEmpty(vaccineName) && vaccinationTime.HasValue && !string.IsNullOrEmpty(vaccinationSite))
                                {
                                    VaccineInoculationEntity temp = new VaccineInoculationEntity
                                    {
                                        VaccineName = vaccineName,
                                        VaccinationTime = vaccinationTime,
                                        VaccinationSite = vaccinationSite
                                    };

                                    inoculations.Add(temp);
                                }
                            }

                            if (inoculations != null && inoculations.Count > 0)
                            {
                                // Records are sorted by ascending vaccination time, and records
                                // with equal times keep the service's order.
                                return inoculations.OrderBy(d => d.VaccinationTime).ToList();
                            }

                            // An empty list means the call succeeded but no complete record was
                            // found, which differs from null.
                            return inoculations;
                        }

                        // This path is reached when the code is "00" but datas.data is absent, so
                        // errorCode stays empty.
                        LogHelper.Warn(string.Format("获取疫苗接种时失败 || {0} || {1}", idCard, result));
                    }
                    else
                    {
                        errorCode = JsonHelper.GetString(obj, "code");

                        LogHelper.Warn(string.Format("获取疫苗接种时失败 || {0} || {1}", idCard, result));
                    }
                }
            }

            // Null covers bad arguments, an empty response and any service failure.
            return null;
        }
        #endregion
    }
}
