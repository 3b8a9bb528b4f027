/*
 * Sends one templated SMS through the Alibaba Cloud SMS API and reports success as a bool.
 * SendTemplateSms first checks the phone number and template inputs, then builds a request signed
 * with the app credentials, then parses the JSON reply with JsonHelper. A failed check, a thrown
 * exception or a reply that is not OK each give false, and nothing is thrown to the caller.
 */
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 阿里云短信帮助类
    /// </summary>
    public sealed class SmsHelper
    {
        /// <summary>
        /// 调用远程Api接口发送短信(使用模版发送短信)
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appSecret">应用秘钥</param>
        /// <param name="smsSign">短信签名</param>
        /// <param name="phoneNum">接收短信手机号</param>
        /// <param name="templateCode">短信模版CODE</param>
        /// <param name="templateParam">短信发送参数，如{"Code":"123456"}</param>
        public static bool SendTemplateSms(string appID, string appSecret, string smsSign, string phoneNum, string templateCode, string templateParam)
        {
            try
            {
                // Only a 1 followed by exactly ten digits passes; any other value returns false
                // without contacting the service.
                if (!string.IsNullOrEmpty(phoneNum) && Regex.IsMatch(phoneNum, "^1\\d{10}$"))
                {
                    // smsSign is not checked; only the template code and the template parameters
                    // must be non-empty.
                    if (!string.IsNullOrEmpty(templateCode) && !string.IsNullOrEmpty(templateParam))
                    {
                        // The profile combines the region id "default" with the credentials used
                        // to sign the request.
                        IClientProfile profile = DefaultProfile.GetProfile("default", appID, appSecret);
                        DefaultAcsClient client = new DefaultAcsClient(profile);
                        CommonRequest request = new CommonRequest
                        {
                            Method = MethodType.POST,
                            Domain = "dysmsapi.aliyuncs.com",
                            Version = "2017-05-25",
                            Action = "SendSms"
                        };
                        request.AddQueryParameters("PhoneNumbers", phoneNum);
                        request.AddQueryParameters("SignName", smsSign);
                        request.AddQueryParameters("TemplateCode", templateCode);
                        request.AddQueryParameters("TemplateParam", templateParam);
                        CommonResponse response = client.GetCommonResponse(request);

                        // The raw response bytes are decoded with Encoding.Default before JSON
                        // parsing.
                        dynamic content = JsonHelper.Deserialize<dynamic>(Encoding.Default.GetString(response.HttpResponse.Content));
                        if (content != null)
                        {
                            // Both Code and Message must read OK, compared without regard to case
                            // through ToUpper.
                            return JsonHelper.GetString(content, "Code").ToUpper() == "OK" && JsonHelper.GetString(content, "Message").ToUpper() == "OK";
                        }
                    }
                }
            }
            catch
            {

            }

            // Reached after a failed check, a null parse result or a caught exception.
            return false;
        }
    }
}
