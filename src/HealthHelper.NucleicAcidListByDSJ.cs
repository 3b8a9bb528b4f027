/*
 * Looks up a person's nucleic acid test records on a data-sharing gateway by ID number and name,
 * and returns them as a list sorted by test time. It builds a signed GET request from the app key,
 * a Unix timestamp and an MD5 sign, sends it through RequestHelper, and reads the JSON reply with
 * JsonHelper. A null result means missing input, an empty reply, a non-"00" code or a missing
 * "datas" field. An empty list means the reply was accepted but held no complete record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FENRODOR.XF.Core.Utility
{
    public sealed partial class HealthHelper
    {
        #region 根据身份证号码和姓名获取核酸检测信息——大数据中心

        /// <summary>
        /// 业务说明：
        /// 请求方式：POST
        /// 输入源：（身份证号正则1）^(^[1-9]\d{7}((0\d)|(1[0-2]))(([0|1|2]\d)|3[0-1])\d{3}$)|(^[1-9]\d{5}[1-9]\d{3}((0\d)|(1[0-2]))(([0|1|2]\d)|3[0-1])((\d{4})|\d{3}[Xx])$)
        /// 业务逻辑：
        /// 1）通过传入sfzh和patientname，查询人员所有的核酸检测日志；
        /// 返回josn串:
        ///    “code”:"00"	字符串	    响应代码
        ///    “message”:    字符串	    响应消息
        ///    “datas”：[
        ///    {“jgmc” :     字符串	    机构名称
        ///    “checktime”:  字符串	    检测时间
        ///    “jcmc”:	     字符串	        检测名称
        ///    “result”:     字符串	    检测结果
        ///    }]
        /// 错误码说明：
        /// 错误代码	说明
        /// 00	 请求成功
        /// 01	 appKey为空或不正确
        /// 02	 requestTime为空
        /// 03	 sign为空或验证失败
        /// 99	 请求异常
        /// </summary>
        /// <param name="requestUrl">请求接口地址</param>
        /// <param name="appKey">请求key</param>
        /// <param name="requestSecret">请求秘钥</param>
        /// <param name="idCard">身份证号</param>
        /// <param name="realName">姓名</param>
        /// <param name="errorCode">错误编码</param>
        /// <param name="requestTimeout">请求超时时间,单位：毫秒（ms）,默认2000ms,即2s</param>
        /// <returns></returns>
        public static List<NucleicAcidEntity> GetNucleicAcidListByDSJ(string requestUrl, string appKey, string requestSecret,
            string idCard, string realName, out string errorCode, int requestTimeout = 2000)
        {
            // errorCode stays empty on every path except a reply whose code is not "00".
            errorCode = string.Empty;

            // If any argument is missing, null is returned before a request is sent, and errorCode
            // stays empty.
            if (string.IsNullOrEmpty(requestUrl)
              || string.IsNullOrEmpty(appKey)
              || string.IsNullOrEmpty(requestSecret)
              || string.IsNullOrEmpty(idCard)
              || string.IsNullOrEmpty(realName))
                return null;

            // This turns a lowercase x check digit into X. The same value is sent and written to
            // the warning logs.
            idCard = idCard.ToUpper();

            var url = string.Format(@"{0}/gateway/api/001003001029/dataSharing/ptpatientinfoSc.htm", requestUrl);
            // This one timestamp serves both as requestTime and inside the sign, so the two always
            // match.
            var requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
            var sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime); //签名(MD5(appKey + requestSecret + requestTime),小写)
            var parameter = string.Format("?appKey={0}&requestTime={1}&sfzh={2}&patientname={3}&sign={4}", appKey, requestTime, idCard, realName, sign);
            
            // An empty or null reply falls through to null, with no log and no error code.
            var json = RequestHelper.GetUrl(url + parameter, null, requestTimeout, "UTF-8", false);
            if (!string.IsNullOrEmpty(json))
            {
                dynamic jsonModel = JsonHelper.Deserialize<dynamic>(json);
                // Only code "00" counts as success. Any other reply goes to the else branch below.
                if (jsonModel != null && JsonHelper.GetString(jsonModel, "code") == "00")
                {
                    dynamic model = JsonHelper.GetDynamic(jsonModel, "datas");
                    if (model != null)
                    {
                        List<NucleicAcidEntity> list = new List<NucleicAcidEntity>();

                        // The code reads "datas" as an array, indexed from 0 to Count - 1.
                        for (int i = 0; i < model.Count; i++)
                        {
                            // NucleicAcidName is filled from the institution name jgmc. The test
                            // name jcmc is never read.
                            string nucleicAcidName = JsonHelper.GetString(model[i], "jgmc");
                            DateTime? nucleicAcidTime = JsonHelper.GetDateTime(model[i], "checktime");
                            string nucleicAcidResult = JsonHelper.GetString(model[i], "result");

                            // An entry is dropped without notice if it lacks jgmc or result, or if
                            // its checktime does not parse.
                            if (!string.IsNullOrEmpty(nucleicAcidName) && nucleicAcidTime.HasValue && !string.IsNullOrEmpty(nucleicAcidResult))
                            {
                                NucleicAcidEntity nucleicAcid = new NucleicAcidEntity();
                                nucleicAcid.NucleicAcidName = nucleicAcidName;
                                nucleicAcid.NucleicAcidTime = nucleicAcidTime;
                                nucleicAcid.NucleicAcidResult = nucleicAcidResult;

                                list.Add(nucleicAcid);
                            }
                        }

                        if (list != null && list.Count > 0)
                        {
                            // Records are sorted in ascending time order. Checktimes 10:00 and
                            // 08:00 come back as 08:00 then 10:00, and equal times keep their
                            // reply order.
                            return list.OrderBy(d => d.NucleicAcidTime).ToList();
                        }
                        // When every entry was dropped, this returns an empty list, not null.
                        return list;
                    }
                    else
                    {
                        // A success code without "datas" is logged and returns null, with
                        // errorCode still empty.
                        LogHelper.Warn(string.Format("获取核酸检测时失败 || {0} || {1}", idCard, json));
                    }
                }
                else
                {
                    // The gateway code is handed back so the caller can tell 01, 02, 03 and 99
                    // apart.
                    errorCode = JsonHelper.GetString(jsonModel, "code");
                    LogHelper.Warn(string.Format("获取核酸检测时失败 || {0} || {1}", idCard, json));
                }
            }
            return null;
        }

        #endregion
    }
}
