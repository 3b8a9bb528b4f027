/*
 * Looks up a person's health code by ID card number through a remote HTTP gateway and maps the
 * reply into a HealthCodeEntity. The method sends a signed GET query and parses the JSON envelope.
 * It then parses the nested "datas" string as a second JSON document and reads only the first
 * record. Missing input, an empty reply or any failed check returns null.
 */
using System;
using System.Text;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 健康码辅助方法
    /// </summary>
    public sealed partial class HealthHelper
    {
        /// <summary>
        /// 通过接口获取健康码信息
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="appKey"></param>
        /// <param name="requestSecret"></param>
        /// <param name="idCard"></param>
        /// <param name="errorCode">大三角返回的错误代码</param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public static HealthCodeEntity GetHealthCodeForIDCardByDSJ(string requestUrl, string appKey, string requestSecret, string idCard, out string errorCode, int requestTimeout = 2000)
        {
            // errorCode must be assigned because it is an out parameter, and it stays empty unless
            // the envelope check below fails.
            errorCode = string.Empty;
            // Stays null on every failure path, so callers check the return value to tell success
            // from failure.
            HealthCodeEntity healthCodeEntity = null;
            //检查参数是否为空
            if (!string.IsNullOrEmpty(requestUrl) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(requestSecret) && !string.IsNullOrEmpty(idCard))
            {
                // Uppercasing makes the query and the returned entity use the same form, e.g. a
                // trailing "x" check character becomes "X".
                idCard = idCard.ToUpper();//转大写
                string requestUri = $"{requestUrl}/gateway/api/001003001/dataSharing/uU4lb0350783d2fa.htm";//沈阳大三角接口地址
                string requestTime = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();//获取时间戳
                // The sign covers appKey, requestSecret and requestTime joined in that order, and
                // the query carries only appKey, time and sign, not the secret.
                string sign = new MD5Helper().Encrypt(appKey + requestSecret + requestTime);//获取请求的md5值
                // A null or empty reply skips all parsing and logging, so the method returns null
                // with errorCode still empty.
                string resultResponse = RequestHelper.GetUrl(requestUri + $"?appKey={appKey}&requestTime={requestTime}&sfzh={idCard}&sign={sign}", null, requestTimeout, "UTF-8", false);
                //判断是否获取成功
                if (!string.IsNullOrEmpty(resultResponse))
                {
                    dynamic resultData = JsonHelper.Deserialize<dynamic>(resultResponse);
                    //检查接口是否请求成功
                    if (resultData != null && JsonHelper.GetString(resultData, "code") == "00" && !string.IsNullOrEmpty(JsonHelper.GetString(resultData, "datas")))
                    {
                        // "datas" holds JSON as a string rather than an object, so it is
                        // deserialized a second time.
                        dynamic datas = JsonHelper.Deserialize<object>(JsonHelper.GetString(resultData, "datas"));
                        // Requires success to be true and a non-empty "data" array, because the
                        // lines below index element 0 directly.
                        if (datas != null && JsonHelper.GetBool(datas, "success") && JsonHelper.GetDynamic(datas, "data") != null && JsonHelper.GetDynamic(datas, "data").Count > 0)
                        {
                            string realName = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "xm");//真实姓名
                            string phoneNum = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "sjh");//电话号码
                            string healthCode = JsonHelper.GetString(JsonHelper.GetDynamic(datas, "data")[0], "mzt");//健康码
                            //格式化健康码数值
                            healthCode = healthCode == "绿码" ? "green" : healthCode == "黄码" ? "yellow" : healthCode == "红码" ? "red" : string.Empty;
                            // healthCode is empty for any mzt value other than the three known
                            // colours, such as a missing field, so that record is logged instead
                            // of returned.
                            if (!string.IsNullOrEmpty(idCard) && !string.IsNullOrEmpty(healthCode))
                            {
                                healthCodeEntity = new HealthCodeEntity
                                {
                                    IDCard = idCard,
                                    RealName = realName,
                                    PhoneNum = phoneNum,
                                    HealthCode = healthCode
                                };
                            }
                            else
                            {
                                LogHelper.Warn($"获取健康码时失败 || {idCard} || {resultResponse}");
                            }
                        }
                        else
                        {
                            LogHelper.Warn($"获取健康码时失败 || {idCard} || {resultResponse}");
                        }
                    }
                    else
                    {
                        // Reached when the envelope is null, its code is not "00", or datas is
                        // empty, and it is the only place errorCode gets a value.
                        errorCode = JsonHelper.GetString(resultData, "code");
                        LogHelper.Warn($"获取健康码时失败 || {idCard} || {resultResponse}");
                    }
                }
            }
            return healthCodeEntity;
        }
    }
}
