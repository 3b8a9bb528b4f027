// Stand-in for the Aliyun SDK core (no registry serves it here): only the members SmsHelper calls.
// It sends no message: like the SMS service, it checks the SendSms request and answers
// {"Code":"OK","Message":"OK",...} or the error code of the first thing wrong, as UTF-8 JSON bytes.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aliyun.Acs.Core.Http
{
    public enum MethodType
    {
        GET,
        POST
    }

    public class HttpResponse
    {
        public byte[] Content { get; set; }
    }
}

namespace Aliyun.Acs.Core.Profile
{
    public interface IClientProfile
    {
        string RegionId { get; }

        string AccessKeyId { get; }

        string AccessKeySecret { get; }
    }

    public class DefaultProfile : IClientProfile
    {
        public string RegionId { get; private set; }

        public string AccessKeyId { get; private set; }

        public string AccessKeySecret { get; private set; }

        public static DefaultProfile GetProfile(string regionId, string accessKeyId, string secret)
        {
            return new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = secret };
        }
    }
}

namespace Aliyun.Acs.Core
{
    public class CommonRequest
    {
        public MethodType Method { get; set; }

        public string Domain { get; set; }

        public string Version { get; set; }

        public string Action { get; set; }

        public Dictionary<string, string> QueryParameters { get; } = new Dictionary<string, string>();

        public void AddQueryParameters(string name, string value)
        {
            QueryParameters[name] = value;
        }
    }

    public class CommonResponse
    {
        public HttpResponse HttpResponse { get; set; }
    }

    public class DefaultAcsClient
    {
        private readonly IClientProfile profile;

        public DefaultAcsClient(IClientProfile profile)
        {
            this.profile = profile;
        }

        public CommonResponse GetCommonResponse(CommonRequest request)
        {
            string code = Check(request);
            var reply = new Dictionary<string, string>
            {
                ["Code"] = code ?? "OK",
                ["Message"] = code == null ? "OK" : "The request was refused: " + code,
                ["RequestId"] = Guid.NewGuid().ToString().ToUpper()
            };
            if (code == null)
            {
                // BizId is the local clock's tick count and RequestId a new GUID, so unlike the
                // ids the Aliyun service returns, neither can be looked up at the SMS service.
                reply["BizId"] = DateTime.Now.Ticks.ToString();
            }
            return new CommonResponse { HttpResponse = new HttpResponse { Content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply)) } };
        }

        private string Check(CommonRequest request)
        {
            if (string.IsNullOrEmpty(profile.AccessKeyId) || string.IsNullOrEmpty(profile.AccessKeySecret))
            {
                return "InvalidAccessKeyId.NotFound";
            }
            if (request.Domain != "dysmsapi.aliyuncs.com" || request.Action != "SendSms")
            {
                return "InvalidAction.NotFound";
            }
            request.QueryParameters.TryGetValue("PhoneNumbers", out string phones);
            if (string.IsNullOrEmpty(phones) || !Regex.IsMatch(phones, "^\\d{11}(,\\d{11})*$"))
            {
                return "isv.MOBILE_NUMBER_ILLEGAL";
            }
            if (!request.QueryParameters.TryGetValue("SignName", out string signName) || string.IsNullOrEmpty(signName))
            {
                return "isv.SMS_SIGNATURE_ILLEGAL";
            }
            if (!request.QueryParameters.TryGetValue("TemplateCode", out string templateCode) || string.IsNullOrEmpty(templateCode))
            {
                return "isv.SMS_TEMPLATE_ILLEGAL";
            }
            try
            {
                request.QueryParameters.TryGetValue("TemplateParam", out string templateParam);
                JObject.Parse(templateParam);
                return null;
            }
            catch (Exception)
            {
                return "isv.INVALID_JSON_PARAM";
            }
        }
    }
}
