using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using FENRODOR.XF.Core.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    // Against the payment and printer stand-ins of stubs/Gateways, reached at the library's own URLs
    // (stubs/start.sh maps the host names to 127.0.0.1); key material from stubs/.generated.
    public class PaymentTests
    {
        private static readonly string Generated = Path.Combine(SystemTests.RepoRoot(), "stubs", ".generated");

        /// <summary>
        /// "T" plus the first 20 hex digits of a GUID gives a 21-character order number.
        /// </summary>
        private static string NewOrderNo() => "T" + Guid.NewGuid().ToString("N").Substring(0, 20);

        // The stand-in's billing control: marks an order paid, as the payer would; only tests call it.
        private static void Pay(string service, string merchant, string orderNo)
        {
            using (var client = new WebClient())
            {
                client.UploadString($"http://127.0.0.1:5080/control/pay?service={service}&merchant={merchant}&order={orderNo}", "");
            }
        }

        private const string WxApp = "wx5b0cb148f60a6e6c", WxMch = "1900000109", WxKey = "wechatapikey0123456789abcdefghij";

        /// <summary>
        /// Rebuilds the parameter set from a helper's JSON reply so its signature can be checked.
        /// leaveOut drops one field, such as the signature when it must be recomputed from the
        /// rest. Each value is cast to string, so every field in the reply must be a JSON string.
        /// </summary>
        private static WctPayEntity Entity(string json, string leaveOut)
        {
            var entity = new WctPayEntity();
            foreach (var field in JObject.Parse(json).Properties().Where(p => p.Name != leaveOut))
            {
                entity.SetValue(field.Name, (string)field.Value);
            }
            return entity;
        }

        [Fact]
        public void WeChat_AppJsApiAndH5PayGiveSignedClientParameters()
        {
            string app = WctPayHelper.AppPay(WxApp, WxMch, WxKey, NewOrderNo(), "会员充值", 12.34m, "https://shop.example/notify", "user=1");
            // Nothing is left out here, so CheckSign verifies the signature that the reply
            // carries.
            Assert.True(Entity(app, null).CheckSign(WxKey));
            Assert.StartsWith("wx", (string)JObject.Parse(app)["prepayid"]);
            // One tuple comparison checks both the partner id and the fixed package value.
            Assert.Equal((WxMch, "Sign=WXPay"), ((string)JObject.Parse(app)["partnerid"], (string)JObject.Parse(app)["package"]));

            string jsApi = WctPayHelper.JsApiPay(WxApp, WxMch, WxKey, "openid-1", NewOrderNo(), "会员充值", 1m, "https://shop.example/notify", "");
            // This reply names its signature paySign, so that field is left out and the signature
            // is recomputed from the remaining fields and compared.
            Assert.Equal((string)JObject.Parse(jsApi)["paySign"], Entity(jsApi, "paySign").CreateSign(WxKey));
            Assert.StartsWith("prepay_id=wx", (string)JObject.Parse(jsApi)["package"]);
            // An empty openid makes JsApiPay give an empty string.
            Assert.Equal("", WctPayHelper.JsApiPay(WxApp, WxMch, WxKey, "", NewOrderNo(), "会员充值", 1m, "https://shop.example/notify", ""));

            string h5 = WctPayHelper.H5Pay(WxApp, WxMch, WxKey, NewOrderNo(), "会员充值", 1m, "https://shop.example/return?id=1", "https://shop.example/notify", "", "127.0.0.1");
            Assert.StartsWith("https://wx.tenpay.com/cgi-bin/mmpayweb-bin/checkmweb?prepay_id=wx", h5);
            // The redirect URL is appended URL-encoded with lower-case hex escapes, so ":" becomes
            // %3a and "?" becomes %3f.
            Assert.EndsWith("&redirect_url=https%3a%2f%2fshop.example%2freturn%3fid%3d1", h5);
        }

        [Fact]
        public void WeChat_WrongApiKeyOrAppIsRefused()
        {
            Assert.Equal("", WctPayHelper.AppPay(WxApp, WxMch, "wrongkey0123456789abcdefghijklmn", NewOrderNo(), "会员充值", 1m, "https://shop.example/notify", ""));
            Assert.Equal("", WctPayHelper.AppPay("wx-other-app", WxMch, WxKey, NewOrderNo(), "会员充值", 1m, "https://shop.example/notify", ""));
            // A query signed with the wrong key gives null rather than an order object.
            Assert.Null(WctPayHelper.QueryOrder(WxApp, WxMch, "wrongkey0123456789abcdefghijklmn", NewOrderNo()));
        }

        [Fact]
        public void WeChat_QueryAndRefundFollowTheOrdersPayment()
        {
            string orderNo = NewOrderNo();
            byte[] certificate = File.ReadAllBytes(Path.Combine(Generated, "wechat-1900000109.p12"));
            Assert.Null(WctPayHelper.QueryOrder(WxApp, WxMch, WxKey, orderNo));
            WctPayHelper.AppPay(WxApp, WxMch, WxKey, orderNo, "会员充值", 12.34m, "https://shop.example/notify", "");
            Assert.Equal(0, ((dynamic)WctPayHelper.QueryOrder(WxApp, WxMch, WxKey, orderNo)).Status);
            Assert.Equal("", WctPayHelper.RefundOrder(WxApp, WxMch, WxKey, certificate, orderNo, "R" + orderNo, 5m, out string error));
            Assert.Equal("订单未支付", error);

            Pay("wechat", WxMch, orderNo);
            dynamic paid = WctPayHelper.QueryOrder(WxApp, WxMch, WxKey, orderNo);
            // After Pay the order has Status 1 and the full amount of 12.34.
            Assert.Equal((1, 12.34m), ((int)paid.Status, (decimal)paid.OrderMoney));
            Assert.StartsWith("42000", (string)paid.TradeNo);
            Assert.True(DateTime.Now - (DateTime)paid.TradeTime < TimeSpan.FromMinutes(1));

            // A null certificate makes the refund return an empty string even though the order is
            // paid.
            Assert.Equal("", WctPayHelper.RefundOrder(WxApp, WxMch, WxKey, null, orderNo, "R" + orderNo, 5m, out error));
            // The last argument is the order total; refunding 5 of 12.34 leaves 7.34 refundable.
            string refundId = WctPayHelper.RefundOrder(WxApp, WxMch, WxKey, certificate, orderNo, "R" + orderNo, 5m, out error, 12.34m);
            Assert.StartsWith("50000", refundId);
            Assert.Equal("", WctPayHelper.RefundOrder(WxApp, WxMch, WxKey, certificate, orderNo, "R2" + orderNo, 8m, out error, 12.34m));
            Assert.Equal("退款金额超过订单可退金额", error);
        }

        private const string AllinApp = "00000051", AllinCus = "990581007426001";
        /// <summary>
        /// Read from disk on every access rather than cached.
        /// </summary>
        private static string AllinKey => File.ReadAllText(Path.Combine(Generated, "allinpay-app.key"));
        private static string AllinGatewayKey => File.ReadAllText(Path.Combine(Generated, "allinpay-gateway.pub"));

        [Fact]
        public void Allinpay_OrdersAndScansAreAccepted()
        {
            // On success error comes back empty, and payInfo carries the pay type followed by the
            // trxId the gateway assigned.
            Assert.True(UnionPayHelper.UnifiedOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, UnionPayHelper.UnionEnum.W01, NewOrderNo(), "会员充值", 12.34m, "https://shop.example/notify", "remark", out string trxId, out string payInfo, out string error, false));
            Assert.Equal("", error);
            Assert.Contains("paytype=W01&trxid=" + trxId, payInfo);
            // Body text with "+", and notify and remark values containing & and =, must survive
            // signing and form encoding for the order to be accepted.
            Assert.True(UnionPayHelper.UnifiedOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, UnionPayHelper.UnionEnum.W01, NewOrderNo(), "会员充值+赠送", 1m, "https://shop.example/notify?a=1&b=2", "user=1&from=app", out trxId, out payInfo, out error));

            Assert.True(UnionPayHelper.UnifiedScan(AllinApp, AllinCus, AllinKey, AllinGatewayKey, "134567890123456789", NewOrderNo(), "会员充值", 1m, "", out trxId, out error));
            Assert.Equal("2000", error);
            Assert.False(UnionPayHelper.UnifiedScan(AllinApp, AllinCus, AllinKey, AllinGatewayKey, "1345", NewOrderNo(), "会员充值", 1m, "", out trxId, out error));
            Assert.Equal("付款码无效", error);
        }

        [Fact]
        public void Allinpay_QueryAndRefundFollowTheOrdersPayment()
        {
            string orderNo = NewOrderNo();
            // An unknown order queries as Status 0 with this helper, not as null.
            Assert.Equal(0, UnionPayHelper.QueryOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo).Status);
            UnionPayHelper.UnifiedOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, UnionPayHelper.UnionEnum.A01, orderNo, "会员充值", 12.34m, "https://shop.example/notify", "", out string trxId, out string payInfo, out string error);
            // The detail query exposes the raw fields, and a created but unpaid order shows
            // trxstatus 2000; QueryOrder still maps that to Status 0.
            Assert.Equal("2000", UnionPayHelper.QueryOrderForDetail(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo).GetValue("trxstatus"));
            Assert.Equal(0, UnionPayHelper.QueryOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo).Status);
            Assert.False(UnionPayHelper.RefundOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo, "R" + orderNo, 5m, out string refundId, out error));
            Assert.Equal("原交易未支付", error);

            Pay("allinpay", AllinCus, orderNo);
            dynamic paid = UnionPayHelper.QueryOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo);
            // After payment the TradeNo equals the trxId that UnifiedOrder returned.
            Assert.Equal((1, 12.34m, trxId), ((int)paid.Status, (decimal)paid.OrderMoney, (string)paid.TradeNo));
            Assert.True(UnionPayHelper.RefundOrder(AllinApp, AllinCus, AllinKey, AllinGatewayKey, orderNo, "R" + orderNo, 5m, out refundId, out error));
            Assert.NotEqual("", refundId);
        }

        [Fact]
        public void Allinpay_ABadSignatureEitherWayIsRejected()
        {
            // A fresh 1024-bit key pair unrelated to the configured keys. It serves once as a
            // wrong private key and once as a wrong gateway public key.
            RSAHelper.CreateRsaKey(out string otherPublic, out string otherPrivate, true, 1024);
            Assert.False(UnionPayHelper.UnifiedOrder(AllinApp, AllinCus, otherPrivate, AllinGatewayKey, UnionPayHelper.UnionEnum.W01, NewOrderNo(), "会员充值", 1m, "", "", out string trxId, out string payInfo, out string error));
            Assert.Equal("签名验证失败", error);
            // With the right signing key but the wrong gateway key, the reply cannot be verified,
            // and a different error text comes back.
            Assert.False(UnionPayHelper.UnifiedOrder(AllinApp, AllinCus, AllinKey, otherPublic, UnionPayHelper.UnionEnum.W01, NewOrderNo(), "会员充值", 1m, "", "", out trxId, out payInfo, out error));
            Assert.Equal("通联接口异常", error);
            Assert.Null(UnionPayHelper.QueryOrder(AllinApp, AllinCus, AllinKey, otherPublic, NewOrderNo()));
        }

        private const string XcApp = "xc-app-0001", XcKey = "xc-api-key-0001";

        [Fact]
        public void XcPay_OrdersQueriesAndRefunds()
        {
            string orderNo = NewOrderNo();
            // An unknown order queries as Status 0 with this helper.
            Assert.Equal(0, XcPayHelper.QueryOrder(XcApp, XcKey, orderNo).Status);
            // An empty payment code makes a QR order, whose payInfo is a URL ending in the trxId;
            // a payment code, as in the next call, makes a scan order with empty payInfo.
            Assert.True(XcPayHelper.UnifiedOrder(XcApp, "S0001", XcKey, "", orderNo, "会员充值", 12.34m, "https://shop.example/notify", "user:1", out string trxId, out string payInfo, out string error));
            Assert.Equal("https://cloud.xc-fintech.com/qr/" + trxId, payInfo);
            Assert.True(XcPayHelper.UnifiedOrder(XcApp, "S0001", XcKey, "134567890123456789", NewOrderNo(), "会员充值", 1m, "https://shop.example/notify", "", out string scanId, out payInfo, out error));
            Assert.Equal("", payInfo);
            // A body with spaces, &, + and #, and a remark with & and =, must still sign and send
            // correctly.
            Assert.True(XcPayHelper.UnifiedOrder(XcApp, "S0001", XcKey, "", NewOrderNo(), "会员充值 + 赠送&返现#1", 1m, "https://shop.example/notify", "a=1&b=2", out scanId, out payInfo, out error));

            dynamic unpaid = XcPayHelper.QueryOrder(XcApp, XcKey, orderNo);
            // Before payment Status is already 1, and OrderStatus 10 marks the order as unpaid;
            // paying moves OrderStatus to 20.
            Assert.Equal((1, 10, 12.34m), ((int)unpaid.Status, (int)unpaid.OrderStatus, (decimal)unpaid.OrderMoney));
            Assert.False(XcPayHelper.RefundOrder(XcApp, XcKey, orderNo, "R" + orderNo, 2m, out string refundId, out error));
            Assert.Equal("订单未支付", error);

            Pay("xcpay", XcApp, orderNo);
            dynamic paid = XcPayHelper.QueryOrder(XcApp, XcKey, orderNo);
            Assert.Equal((20, "WctPay", trxId), ((int)paid.OrderStatus, (string)paid.PayType, (string)paid.ReceiptNo));
            // A partial refund of 2 leaves OrderStatus at 20; refunding the remaining 10.34 (2 +
            // 10.34 = 12.34) moves it to 30.
            Assert.True(XcPayHelper.RefundOrder(XcApp, XcKey, orderNo, "R" + orderNo, 2m, out refundId, out error));
            Assert.Equal(20, XcPayHelper.QueryOrder(XcApp, XcKey, orderNo).OrderStatus);
            Assert.True(XcPayHelper.RefundOrder(XcApp, XcKey, orderNo, "R2" + orderNo, 10.34m, out refundId, out error));
            Assert.Equal(30, XcPayHelper.QueryOrder(XcApp, XcKey, orderNo).OrderStatus);
        }

        [Fact]
        public void XcPay_WrongKeyOrSellerIsRefused()
        {
            Assert.False(XcPayHelper.UnifiedOrder(XcApp, "S0001", "wrong-key", "", NewOrderNo(), "会员充值", 1m, "", "", out string trxId, out string payInfo, out string error));
            Assert.Equal("小冲接口异常", error);
            Assert.False(XcPayHelper.UnifiedOrder(XcApp, "S9999", XcKey, "", NewOrderNo(), "会员充值", 1m, "", "", out trxId, out payInfo, out error));
            Assert.Equal("商户编号不存在", error);
            Assert.Null(XcPayHelper.QueryOrder(XcApp, "wrong-key", NewOrderNo()));
        }

        [Fact]
        public void XcPay_CheckNotifyVerifiesMd5AndDsaSignatures()
        {
            var notify = new Dictionary<string, string> { { "app_id", XcApp }, { "timestamp", "1765700000" }, { "version", "1.1" }, { "sign_type", "MD5" }, { "event_type", "order.paid" }, { "event", "{\"mch_order_no\":\"A1\"}" } };
            // The MD5 signature covers the app_id, timestamp, version, sign_type, event_type and
            // event values, joined in that order. It is hashed with MD5Helper keyed by the API key
            // and upper-cased.
            notify["sign"] = new MD5Helper(XcKey).Encrypt(XcApp + "1765700000" + "1.1" + "MD5" + "order.paid" + notify["event"]).ToUpper();
            Assert.True(XcPayHelper.CheckNotify(notify, XcKey));
            Assert.False(XcPayHelper.CheckNotify(notify, "other-key"));

            CryptoTests.CreateDsaKey(out string publicKey, out string privateKey);
            notify["sign_type"] = "DSA";
            // The DSA signature covers the same joined text, and CheckNotify then gets the public
            // key in place of the API key.
            notify["sign"] = DSAHelper.Sign(privateKey, XcApp + "1765700000" + "1.1" + "DSA" + "order.paid" + notify["event"]);
            Assert.True(XcPayHelper.CheckNotify(notify, publicKey));
            // Without sign_type the old signature, which covered "DSA", fails. Re-signing the text
            // without it passes, so a missing sign_type is simply left out of the signed text.
            notify.Remove("sign_type");
            Assert.False(XcPayHelper.CheckNotify(notify, publicKey));
            notify["sign"] = DSAHelper.Sign(privateKey, XcApp + "1765700000" + "1.1" + "order.paid" + notify["event"]);
            Assert.True(XcPayHelper.CheckNotify(notify, publicKey));
            notify.Remove("event");
            // Removing event changes the signed text, so verification fails.
            Assert.False(XcPayHelper.CheckNotify(notify, publicKey));
        }

        [Fact]
        public void UnionPay_AppPayGivesATransactionNumber_WhenTheReplysCertificateChains()
        {
            string root = Path.Combine(Generated, "unionpay-root.crt"), middle = Path.Combine(Generated, "unionpay-middle.crt"), pfx = Path.Combine(Generated, "unionpay-merchant.pfx");
            string tn = YsfPayHelper.AppPay(root, middle, pfx, "000000", "777290058110048", NewOrderNo(), 12.34m, DateTime.Now, "https://shop.example/notify", "");
            // On success AppPay returns a transaction number of exactly 21 digits.
            Assert.Matches("^\\d{21}$", tn);

            // Swapping root and middle breaks the certificate chain. An unknown merchant number or
            // a different fourth argument also gives an empty string.
            Assert.Equal("", YsfPayHelper.AppPay(middle, root, pfx, "000000", "777290058110048", NewOrderNo(), 12.34m, DateTime.Now, "https://shop.example/notify", ""));
            Assert.Equal("", YsfPayHelper.AppPay(root, middle, pfx, "000000", "777290058119999", NewOrderNo(), 12.34m, DateTime.Now, "https://shop.example/notify", ""));
            Assert.Equal("", YsfPayHelper.AppPay(root, middle, pfx, "123456", "777290058110048", NewOrderNo(), 12.34m, DateTime.Now, "https://shop.example/notify", ""));
        }

        [Fact]
        public void Printer_PrintsASignedOrder()
        {
            var order = new PrintHelper.OrderInfo
            {
                HeadName = "食堂", PayName = "微信支付", TitleName = "外卖单", OrderNo = NewOrderNo(), PayTime = DateTime.Now, SaleDate = DateTime.Today,
                MealTypeName = "午餐", GoodsAmount = 30m, OrderRebate = 2m, OrderAmount = 28m, OrderConsignee = "张三", OrderPhone = "13800000001",
                OrderAddress = "一号楼", OrderRemark = "", GoodsList = new List<PrintHelper.GoodsInfo> { new PrintHelper.GoodsInfo { GoodsName = "米饭", Num = 2, Price = 15m } }
            };
            // Each accepted print is stored as a file in the machine's folder; the unique order
            // number finds it among earlier prints.
            Assert.True(PrintHelper.PrintOrder("1001", "printer-api-key", "4004500001", "machine-key-1", order));
            string printed = Directory.GetFiles(Path.Combine(Generated, "printer", "4004500001")).Select(File.ReadAllText).Single(t => t.Contains(order.OrderNo));
            // Goods lines are printed with the quantity and the price to two decimals.
            Assert.Contains("@@2[米饭]  x[2]  ￥[15.00]", printed);
            // Text with & = + in it is printed as it is.
            order.OrderNo = NewOrderNo();
            order.OrderRemark = "少辣&多葱+香菜=1份";
            Assert.True(PrintHelper.PrintOrder("1001", "printer-api-key", "4004500001", "machine-key-1", order));
            printed = Directory.GetFiles(Path.Combine(Generated, "printer", "4004500001")).Select(File.ReadAllText).Single(t => t.Contains(order.OrderNo));
            Assert.Contains("[少辣&多葱+香菜=1份]", printed);

            // A wrong machine key, an unknown machine or a null goods list each make PrintOrder
            // return false.
            Assert.False(PrintHelper.PrintOrder("1001", "printer-api-key", "4004500001", "wrong-key", order));
            Assert.False(PrintHelper.PrintOrder("1001", "printer-api-key", "4004599999", "machine-key-1", order));
            order.GoodsList = null;
            Assert.False(PrintHelper.PrintOrder("1001", "printer-api-key", "4004500001", "machine-key-1", order));
        }
    }
}
