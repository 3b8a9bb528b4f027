/*
 * Tests the payment, SMS and push helpers with one RSA key pair that is made once for the class.
 * The AliPay tests build the signed text themselves with SignContent and check it with RSAHelper,
 * so they pass only if AliPayHelper filters and sorts parameters the same way. The query and
 * refund test first records a payment through AlipayTradeBook, and later calls depend on that
 * recorded trade. The SMS and push tests only check which inputs are accepted or refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Aliyun.Acs.Pay;
using FENRODOR.XF.Core.Utility;
using Xunit;

namespace Security.Tests
{
    // Through the SDK stand-ins in stubs/Aliyun and stubs/Getui.
    public class SdkTests
    {
        /// <summary>
        /// Both keys are set once by the static constructor. Every test signs with PrivateKey and
        /// verifies with PublicKey, so the two must be a matching pair.
        /// </summary>
        private static readonly string PublicKey;
        private static readonly string PrivateKey;

        static SdkTests()
        {
            // Runs before any test reads the keys, so all tests in the class share one 1024-bit
            // pair.
            RSAHelper.CreateRsaKey(out PublicKey, out PrivateKey, true, 1024);
        }

        private static string SignContent(IDictionary<string, string> parameters, params string[] leftOut)
        {
            // Drops keys named in leftOut and pairs with empty values, sorts by key in ordinal
            // order, then joins key=value with '&'. For example, {b=2, a=1, sign=x, c=""} with
            // leftOut "sign" gives "a=1&b=2".
            return string.Join("&", parameters.Where(p => !leftOut.Contains(p.Key) && p.Value != "").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void AliPay_AppPayGivesASignedOrderString()
        {
            // The passback value holds '&' and '=', so it tests that the value is escaped inside
            // the returned query string.
            string body = AliPayHelper.AppPay("app-1", PrivateKey, PublicKey, "A20261214001", "会员充值", 12.5m, "https://shop.example/notify", "user=1&shop=2");
            var parameters = HttpUtility.ParseQueryString(body);
            var dic = parameters.AllKeys.ToDictionary(k => k, k => parameters[k]);
            // Only "sign" is left out, so for app pay sign_type is part of the signed text, unlike
            // the notification case below.
            Assert.True(RSAHelper.Verify(PublicKey, SignContent(dic, "sign"), dic["sign"], "SHA256"));
            Assert.Equal(("app-1", "alipay.trade.app.pay", "RSA2", "https://shop.example/notify"), (dic["app_id"], dic["method"], dic["sign_type"], dic["notify_url"]));
            dynamic biz = JsonHelper.Deserialize<dynamic>(dic["biz_content"]);
            Assert.Equal("A20261214001", JsonHelper.GetString(biz, "out_trade_no"));
            // The amount 12.5m must be written with exactly two decimals.
            Assert.Equal("12.50", JsonHelper.GetString(biz, "total_amount"));
            // passback_params is URL-encoded again inside the JSON, so it needs one more decode.
            Assert.Equal("user=1&shop=2", HttpUtility.UrlDecode(JsonHelper.GetString(biz, "passback_params")));

            // A private key that cannot be used gives an empty string, not an exception.
            Assert.Equal(string.Empty, AliPayHelper.AppPay("app-1", "not a key", PublicKey, "A1", "x", 1m, "", ""));
        }

        [Fact]
        public void AliPay_H5PayGivesAFormPostingToTheGateway()
        {
            string form = AliPayHelper.H5Pay("app-1", PrivateKey, PublicKey, "H20261214001", "会员充值", 8m, "https://shop.example/quit", "https://shop.example/return", "https://shop.example/notify", "");
            // The opening tag is compared exactly, including the single quotes and the order of
            // the attributes.
            Assert.StartsWith("<form id='alipaysubmit' name='alipaysubmit' action='https://openapi.alipay.com/gateway.do?charset=UTF-8' method='POST'>", form);
            Assert.Contains("name='method' value='alipay.trade.wap.pay'", form);
            Assert.Contains("name='return_url' value='https://shop.example/return'", form);
            // quit_url lies inside biz_content, and that JSON is HTML-encoded in its value
            // attribute, so its quotes appear as &quot;. return_url is a top-level field.
            Assert.Contains("&quot;quit_url&quot;:&quot;https://shop.example/quit&quot;", form);
            Assert.Contains("name='sign' value='", form);
        }

        [Fact]
        public void AliPay_QueryAndRefundSeeOnlyPaidTrades()
        {
            // A fresh GUID-based number means no earlier run has a paid trade under it.
            string orderNo = "Q" + Guid.NewGuid().ToString("N");
            // An unpaid order reports Status 0, and refunding it gives an empty string.
            Assert.Equal(0, AliPayHelper.QueryOrder("app-1", PrivateKey, PublicKey, orderNo).Status);
            Assert.Equal(string.Empty, AliPayHelper.RefundOrder("app-1", PrivateKey, PublicKey, orderNo, "R1", 1m));

            // Records a paid trade of 20 for app-1. Query and refund must echo the trade number it
            // returns.
            string tradeNo = AlipayTradeBook.Pay("app-1", orderNo, 20m);
            dynamic paid = AliPayHelper.QueryOrder("app-1", PrivateKey, PublicKey, orderNo);
            Assert.Equal((1, 20m, tradeNo), ((int)paid.Status, (decimal)paid.OrderMoney, (string)paid.TradeNo));
            Assert.True(DateTime.Now - (DateTime)paid.TradeTime < TimeSpan.FromMinutes(1));
            // The same order number under another app id is not found, so trades are looked up by
            // app and order together.
            Assert.Equal(0, AliPayHelper.QueryOrder("app-2", PrivateKey, PublicKey, orderNo).Status);

            // Refunds add up against the paid 20. A refund of 5 leaves 15, so 16 is refused with
            // an empty string. Then 15 is accepted, which shows a refused refund does not use up
            // any of the amount.
            Assert.Equal(tradeNo, AliPayHelper.RefundOrder("app-1", PrivateKey, PublicKey, orderNo, "R1", 5m));
            Assert.Equal(string.Empty, AliPayHelper.RefundOrder("app-1", PrivateKey, PublicKey, orderNo, "R2", 16m));
            Assert.Equal(tradeNo, AliPayHelper.RefundOrder("app-1", PrivateKey, PublicKey, orderNo, "R3", 15m));
            // A bad key gives null, which is different from the Status 0 result for an unpaid
            // order.
            Assert.Null(AliPayHelper.QueryOrder("app-1", "not a key", PublicKey, orderNo));
        }

        [Fact]
        public void AliPay_CheckNotifyAcceptsOnlyAnUntamperedNotification()
        {
            var notify = new Dictionary<string, string>
            {
                { "app_id", "app-1" }, { "out_trade_no", "A20261214001" }, { "trade_status", "TRADE_SUCCESS" },
                { "total_amount", "12.50" }, { "sign_type", "RSA2" }, { "passback_params", "" }
            };
            // The notification is signed without both sign and sign_type, and the empty
            // passback_params is dropped, so CheckNotify must rebuild the text the same way.
            notify["sign"] = RSAHelper.Sign(PrivateKey, SignContent(notify, "sign", "sign_type"), "SHA256");
            Assert.True(AliPayHelper.CheckNotify(notify, PublicKey));

            // Changing a signed field after signing must make verification fail.
            notify["total_amount"] = "1250.00";
            Assert.False(AliPayHelper.CheckNotify(notify, PublicKey));
            // A public key that cannot be parsed gives false rather than throwing.
            Assert.False(AliPayHelper.CheckNotify(notify, "not a key"));
        }

        [Fact]
        public void Sms_SendsATemplate_AndRefusesBadInput()
        {
            Assert.True(SmsHelper.SendTemplateSms("key-id", "key-secret", "某某科技", "13800000001", "SMS_0001", "{\"code\":\"1234\"}"));
            // Each refused call changes the valid call above in one way. Here the number does not
            // start with 1.
            Assert.False(SmsHelper.SendTemplateSms("key-id", "key-secret", "某某科技", "23800000001", "SMS_0001", "{\"code\":\"1234\"}"), "not a mobile number");
            Assert.False(SmsHelper.SendTemplateSms("key-id", "key-secret", "某某科技", "13800000001", "SMS_0001", "code=1234"), "parameters not JSON");
            Assert.False(SmsHelper.SendTemplateSms("key-id", "", "某某科技", "13800000001", "SMS_0001", "{\"code\":\"1234\"}"), "no secret");
            Assert.False(SmsHelper.SendTemplateSms("key-id", "key-secret", "", "13800000001", "SMS_0001", "{}"), "no sign name");
        }

        [Fact]
        public void Push_ToAppAndToOneClient()
        {
            Assert.True(PushHelper.PushMessageToApp("app-1", "app-key", "master-secret", "{\"type\":\"order\"}"));
            // Pushing to the whole app with empty content is refused.
            Assert.False(PushHelper.PushMessageToApp("app-1", "app-key", "master-secret", ""));
            Assert.True(PushHelper.PushMessageToSingle("app-1", "app-key", "master-secret", "client-1", "hello"));
            // Pushing to one client needs a client id, and the next call shows it also needs the
            // master secret.
            Assert.False(PushHelper.PushMessageToSingle("app-1", "app-key", "master-secret", "", "hello"));
            Assert.False(PushHelper.PushMessageToSingle("app-1", "app-key", "", "client-1", "hello"));
        }
    }
}
