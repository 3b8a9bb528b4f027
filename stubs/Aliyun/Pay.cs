// Stand-in for the Alipay SDK that the code names Aliyun.Acs.Pay (no registry serves it here):
// only the members AliPayHelper calls. SdkExecute and pageExecute sign for real (RSA2 =
// SHA256withRSA, RSA = SHA1withRSA, over the sorted non-empty parameters) and make no call;
// Execute answers refunds and queries from an in-memory trade book, as a billing stand-in:
// a trade is unknown until AlipayTradeBook.Pay, which only tests call, records it as paid.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Aliyun.Acs.Pay.Response;
using Aliyun.Acs.Pay.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;

namespace Aliyun.Acs.Pay
{
    public abstract class AopObject
    {
    }

    public abstract class AopResponse
    {
        public string Code { get; set; }

        public string Msg { get; set; }

        public string SubCode { get; set; }

        public string SubMsg { get; set; }

        public string Body { get; set; }
    }

    public interface IAopRequest<T> where T : AopResponse
    {
        string GetApiName();

        Dictionary<string, string> GetParameters();
    }

    public abstract class AopRequest<T> : IAopRequest<T> where T : AopResponse
    {
        private AopObject bizModel;
        private string notifyUrl;
        private string returnUrl;

        public string BizContent { get; set; }

        public abstract string GetApiName();

        public void SetBizModel(AopObject bizModel)
        {
            this.bizModel = bizModel;
        }

        public void SetNotifyUrl(string notifyUrl)
        {
            this.notifyUrl = notifyUrl;
        }

        public void SetReturnUrl(string returnUrl)
        {
            this.returnUrl = returnUrl;
        }

        public Dictionary<string, string> GetParameters()
        {
            return new Dictionary<string, string>
            {
                ["notify_url"] = notifyUrl,
                ["return_url"] = returnUrl,
                ["biz_content"] = bizModel == null ? BizContent : JsonConvert.SerializeObject(bizModel, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })
            };
        }
    }

    /// <summary>The trade book of the stand-in: what Execute answers from.</summary>
    public static class AlipayTradeBook
    {
        internal class Trade
        {
            public string TradeNo;
            public decimal Amount;
            public decimal Refunded;
            public DateTime PayDate;
        }

        internal static readonly ConcurrentDictionary<string, Trade> Trades = new ConcurrentDictionary<string, Trade>();

        /// <summary>Records a trade as paid, as the payer's wallet would; only tests call it.</summary>
        public static string Pay(string appId, string outTradeNo, decimal amount)
        {
            var trade = new Trade { TradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Math.Abs(outTradeNo.GetHashCode()), Amount = amount, PayDate = DateTime.Now };
            Trades[appId + "/" + outTradeNo] = trade;
            return trade.TradeNo;
        }
    }

    public class DefaultAopClient
    {
        private readonly string serverUrl;
        private readonly string appId;
        private readonly string privateKey;
        private readonly string format;
        private readonly string version;
        private readonly string signType;
        private readonly string charset;

        /// <summary>
        /// alipayPublicKey and keyFromFile are ignored here: privateKey is always read as a Base64
        /// key and no response signature is checked. The Alipay SDK instead reads the key from a
        /// file path when keyFromFile is true and uses the Alipay public key to check signed
        /// responses.
        /// </summary>
        public DefaultAopClient(string serverUrl, string appId, string privateKey, string format, string version, string signType, string alipayPublicKey, string charset, bool keyFromFile)
        {
            this.serverUrl = serverUrl;
            this.appId = appId;
            this.privateKey = privateKey;
            this.format = format;
            this.version = version;
            this.signType = signType;
            this.charset = charset;
        }

        public T SdkExecute<T>(IAopRequest<T> request) where T : AopResponse, new()
        {
            var parameters = Sign(request);
            return new T { Body = string.Join("&", parameters.Select(p => p.Key + "=" + WebUtility.UrlEncode(p.Value))) };
        }

        public T pageExecute<T>(IAopRequest<T> request, string accessToken, string httpMethod) where T : AopResponse, new()
        {
            var parameters = Sign(request);
            var form = new StringBuilder();
            form.Append("<form id='alipaysubmit' name='alipaysubmit' action='" + serverUrl + "?charset=" + charset + "' method='" + httpMethod.ToUpper() + "'>");
            foreach (var p in parameters)
            {
                form.Append("<input type='hidden' name='" + p.Key + "' value='" + WebUtility.HtmlEncode(p.Value) + "'/>");
            }
            form.Append("<input type='submit' value='post' style='display:none;'></form><script>document.forms['alipaysubmit'].submit();</script>");
            return new T { Body = form.ToString() };
        }

        public T Execute<T>(IAopRequest<T> request) where T : AopResponse, new()
        {
            JObject biz = JObject.Parse(Sign(request)["biz_content"]);
            var response = new T();
            if (!AlipayTradeBook.Trades.TryGetValue(appId + "/" + (string)biz["out_trade_no"], out AlipayTradeBook.Trade trade))
            {
                response.Code = "40004";
                response.Msg = "Business Failed";
                response.SubCode = "ACQ.TRADE_NOT_EXIST";
                response.SubMsg = "交易不存在";
                return response;
            }
            response.Code = "10000";
            response.Msg = "Success";
            if (response is AlipayTradeQueryResponse query)
            {
                query.OutTradeNo = (string)biz["out_trade_no"];
                query.TradeNo = trade.TradeNo;
                query.TradeStatus = trade.Refunded >= trade.Amount ? "TRADE_CLOSED" : "TRADE_SUCCESS";
                query.TotalAmount = trade.Amount.ToString("0.00");
                query.SendPayDate = trade.PayDate.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else if (response is AlipayTradeRefundResponse refund)
            {
                decimal amount = decimal.Parse((string)biz["refund_amount"]);
                lock (trade)
                {
                    if (trade.Refunded + amount > trade.Amount)
                    {
                        response.Code = "40004";
                        response.SubCode = "ACQ.REFUND_AMT_NOT_EQUAL_TOTAL";
                        response.SubMsg = "退款金额超限";
                        return response;
                    }
                    trade.Refunded += amount;
                }
                refund.OutTradeNo = (string)biz["out_trade_no"];
                refund.TradeNo = trade.TradeNo;
                refund.RefundFee = trade.Refunded.ToString("0.00");
            }
            return response;
        }

        private SortedDictionary<string, string> Sign<T>(IAopRequest<T> request) where T : AopResponse
        {
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["app_id"] = appId,
                ["method"] = request.GetApiName(),
                ["format"] = format,
                ["charset"] = charset,
                ["sign_type"] = signType,
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["version"] = version
            };
            foreach (var p in request.GetParameters().Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                parameters[p.Key] = p.Value;
            }
            var signer = SignerUtilities.GetSigner(AlipaySignature.Algorithm(signType));
            signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey)));
            byte[] content = Encoding.GetEncoding(charset).GetBytes(AlipaySignature.GetSignContent(parameters));
            signer.BlockUpdate(content, 0, content.Length);
            parameters["sign"] = Convert.ToBase64String(signer.GenerateSignature());
            return parameters;
        }
    }
}

namespace Aliyun.Acs.Pay.Util
{
    public static class AlipaySignature
    {
        internal static string Algorithm(string signType)
        {
            return signType == "RSA2" ? "SHA256withRSA" : "SHA1withRSA";
        }

        internal static string GetSignContent(IDictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Where(p => !string.IsNullOrEmpty(p.Value)).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        }

        /// <summary>
        /// keyFromFile is ignored, so publicKey must always be the Base64 key itself, whereas the
        /// Alipay SDK reads it from a file path when keyFromFile is true.
        /// </summary>
        public static bool RSACheckV1(IDictionary<string, string> parameters, string publicKey, string charset, string signType, bool keyFromFile)
        {
            if (!parameters.TryGetValue("sign", out string sign) || string.IsNullOrEmpty(sign))
            {
                return false;
            }
            var content = parameters.Where(p => p.Key != "sign" && p.Key != "sign_type").ToDictionary(p => p.Key, p => p.Value);
            var signer = SignerUtilities.GetSigner(Algorithm(signType));
            signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
            byte[] bytes = Encoding.GetEncoding(charset).GetBytes(GetSignContent(content));
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return signer.VerifySignature(Convert.FromBase64String(sign));
        }
    }
}

namespace Aliyun.Acs.Pay.Domain
{
    public class AlipayTradeAppPayModel : AopObject
    {
        [JsonProperty("out_trade_no")]
        public string OutTradeNo { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("total_amount")]
        public string TotalAmount { get; set; }

        [JsonProperty("product_code")]
        public string ProductCode { get; set; }

        [JsonProperty("timeout_express")]
        public string TimeoutExpress { get; set; }

        [JsonProperty("passback_params")]
        public string PassbackParams { get; set; }
    }

    public class AlipayTradeWapPayModel : AlipayTradeAppPayModel
    {
        [JsonProperty("quit_url")]
        public string QuitUrl { get; set; }
    }
}

namespace Aliyun.Acs.Pay.Response
{
    public class AlipayTradeAppPayResponse : AopResponse
    {
    }

    public class AlipayTradeWapPayResponse : AopResponse
    {
    }

    public class AlipayTradeRefundResponse : AopResponse
    {
        public string OutTradeNo { get; set; }

        public string TradeNo { get; set; }

        public string RefundFee { get; set; }
    }

    public class AlipayTradeQueryResponse : AopResponse
    {
        public string OutTradeNo { get; set; }

        public string TradeNo { get; set; }

        public string TradeStatus { get; set; }

        public string TotalAmount { get; set; }

        public string SendPayDate { get; set; }
    }
}

namespace Aliyun.Acs.Pay.Request
{
    public class AlipayTradeAppPayRequest : AopRequest<AlipayTradeAppPayResponse>
    {
        public override string GetApiName() => "alipay.trade.app.pay";
    }

    public class AlipayTradeWapPayRequest : AopRequest<AlipayTradeWapPayResponse>
    {
        public override string GetApiName() => "alipay.trade.wap.pay";
    }

    public class AlipayTradeRefundRequest : AopRequest<AlipayTradeRefundResponse>
    {
        public override string GetApiName() => "alipay.trade.refund";
    }

    public class AlipayTradeQueryRequest : AopRequest<AlipayTradeQueryResponse>
    {
        public override string GetApiName() => "alipay.trade.query";
    }
}
