// Stand-in for the payment gateways and the cloud printer the library calls at fixed host names
// (start.sh maps them to 127.0.0.1): WeChat Pay (api.mch.weixin.qq.com), Allinpay (vsp.allinpay.com),
// XcPay (cloud.xc-fintech.com), UnionPay (gateway.test.95516.com) and the printer (open.10ss.net:8888).
// Billing stand-in: orders stay unpaid; POST /control/pay?service=&merchant=&order=, which only tests
// call, marks one paid.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Gateways;

public static class Payments
{
    private class Order
    {
        public long Amount;
        public bool Paid;
        public string TradeNo;
        public DateTime PaidAt;
        public long Refunded;
        public readonly Dictionary<string, (string Id, long Fee)> Refunds = new();
    }

    // service/merchant/order number → order
    private static readonly ConcurrentDictionary<string, Order> Orders = new();

    private static string State(string name) => Path.Combine(Program.State, name);

    private static string NewNo(string prefix) => prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + Random.Shared.Next(100000, 1000000);

    public static void Map(WebApplication app)
    {
        app.MapPost("/control/pay", (string service, string merchant, string order) =>
        {
            if (!Orders.TryGetValue($"{service}/{merchant}/{order}", out Order found))
            {
                return Results.NotFound();
            }
            lock (found)
            {
                found.Paid = true;
                found.PaidAt = DateTime.Now;
            }
            return Results.Text(found.TradeNo);
        });
        MapWechat(app);
        MapAllinpay(app);
        MapXcPay(app);
        MapUnionPay(app);
        MapPrinter(app);
    }

    // The text WeChat Pay, Allinpay and UnionPay sign: k=v of the fields less leftOut, sorted by key,
    // joined with "&"; empty values only where withEmpty.
    private static string SignText(IEnumerable<KeyValuePair<string, string>> fields, string leftOut, bool withEmpty)
    {
        return string.Join("&", fields.Where(f => f.Key != leftOut && (withEmpty || f.Value != "")).OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));
    }

    // ---- WeChat Pay: XML both ways, MD5 sign over the sorted non-empty fields + "&key=".

    private static string WechatSign(SortedDictionary<string, string> fields, string key)
    {
        return Program.Md5(SignText(fields, "sign", false) + "&key=" + key).ToUpper();
    }

    private static IResult WechatReply(SortedDictionary<string, string> fields, string key)
    {
        if (key != null)
        {
            fields["nonce_str"] = Guid.NewGuid().ToString("N");
            fields["sign"] = WechatSign(fields, key);
        }
        return Results.Content(new XElement("xml", fields.Select(f => new XElement(f.Key, new XCData(f.Value)))).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
    }

    private static async Task<IResult> Wechat(HttpRequest request, bool needsCertificate, Func<JsonNode, SortedDictionary<string, string>, SortedDictionary<string, string>> answer)
    {
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Root.Elements())
        {
            fields[element.Name.LocalName] = element.Value;
        }
        var fail = (string message) => WechatReply(new(StringComparer.Ordinal) { ["return_code"] = "FAIL", ["return_msg"] = message }, null);
        var merchant = Program.Data["wechat"].AsArray().FirstOrDefault(m => (string)m["mchId"] == fields.GetValueOrDefault("mch_id"));
        if (merchant == null)
        {
            return fail("商户号不存在");
        }
        if (needsCertificate && !IssuedToMerchant(await request.HttpContext.Connection.GetClientCertificateAsync(), fields["mch_id"]))
        {
            return fail("证书验证失败");
        }
        string key = (string)merchant["apiKey"];
        // Only the MD5 sign is checked here, so a request signed with HMAC-SHA256 under sign_type
        // fails in this stub, though WeChat Pay accepts that sign type.
        if (fields.GetValueOrDefault("sign") != WechatSign(fields, key))
        {
            return fail("签名错误");
        }
        if (!merchant["appIds"].AsArray().Any(a => (string)a == fields.GetValueOrDefault("appid")))
        {
            return WechatReply(Fail(WechatBase(fields), "APPID_MCHID_NOT_MATCH", "appid和mch_id不匹配"), key);
        }
        return WechatReply(answer(merchant, fields), key);
    }

    private static bool IssuedToMerchant(X509Certificate2 certificate, string mchId)
    {
        if (certificate == null || certificate.GetNameInfo(X509NameType.SimpleName, false) != mchId)
        {
            return false;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(State("ca.crt"))));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    private static void MapWechat(WebApplication app)
    {
        app.MapPost("/pay/unifiedorder", (HttpRequest request) => Wechat(request, false, (merchant, fields) =>
        {
            string type = fields.GetValueOrDefault("trade_type");
            // This stub accepts only the APP, JSAPI and MWEB trade types. It checks only openid,
            // spbill_create_ip for MWEB, and total_fee. WeChat Pay differs: it also takes NATIVE,
            // and it requires body, notify_url and spbill_create_ip on every unified order.
            string missing = type == "JSAPI" && !fields.ContainsKey("openid") ? "openid" : type == "MWEB" && !fields.ContainsKey("spbill_create_ip") ? "spbill_create_ip"
                : !long.TryParse(fields.GetValueOrDefault("total_fee"), out long fee) || fee <= 0 ? "total_fee" : type is "APP" or "JSAPI" or "MWEB" ? null : "trade_type";
            var reply = WechatBase(fields);
            if (missing != null)
            {
                return Fail(reply, "PARAM_ERROR", "参数错误:" + missing);
            }
            var order = Orders.GetOrAdd($"wechat/{fields["mch_id"]}/{fields["out_trade_no"]}", _ => new Order { TradeNo = NewNo("42000") });
            lock (order)
            {
                if (order.Paid)
                {
                    return Fail(reply, "ORDERPAID", "该订单已支付");
                }
                // A repeated order with the same out_trade_no simply takes the new total_fee here,
                // while WeChat Pay answers OUT_TRADE_NO_USED when a reused order number comes with
                // different details.
                order.Amount = long.Parse(fields["total_fee"]);
            }
            string prepayId = "wx" + DateTime.Now.ToString("ddHHmmss") + Guid.NewGuid().ToString("N")[..24];
            reply["result_code"] = "SUCCESS";
            reply["trade_type"] = type;
            reply["prepay_id"] = prepayId;
            if (type == "MWEB")
            {
                reply["mweb_url"] = "https://wx.tenpay.com/cgi-bin/mmpayweb-bin/checkmweb?prepay_id=" + prepayId + "&package=" + Random.Shared.Next(1000000000);
            }
            return reply;
        }));
        app.MapPost("/pay/orderquery", (HttpRequest request) => Wechat(request, false, (merchant, fields) =>
        {
            var reply = WechatBase(fields);
            // The order is looked up by out_trade_no alone in this stub, so a query that names
            // only transaction_id, which WeChat Pay accepts, gets ORDERNOTEXIST.
            if (!Orders.TryGetValue($"wechat/{fields["mch_id"]}/{fields.GetValueOrDefault("out_trade_no")}", out Order order))
            {
                return Fail(reply, "ORDERNOTEXIST", "订单不存在");
            }
            reply["result_code"] = "SUCCESS";
            reply["out_trade_no"] = fields["out_trade_no"];
            reply["total_fee"] = order.Amount.ToString();
            reply["trade_state"] = !order.Paid ? "NOTPAY" : order.Refunded > 0 ? "REFUND" : "SUCCESS";
            if (order.Paid)
            {
                reply["transaction_id"] = order.TradeNo;
                reply["time_end"] = order.PaidAt.ToString("yyyyMMddHHmmss");
            }
            return reply;
        }));
        app.MapPost("/secapi/pay/refund", (HttpRequest request) => Wechat(request, true, (merchant, fields) =>
        {
            var reply = WechatBase(fields);
            if (!Orders.TryGetValue($"wechat/{fields["mch_id"]}/{fields.GetValueOrDefault("out_trade_no")}", out Order order))
            {
                return Fail(reply, "ORDERNOTEXIST", "订单不存在");
            }
            string refundNo = fields.GetValueOrDefault("out_refund_no", "");
            long fee = long.Parse(fields.GetValueOrDefault("refund_fee", "0"));
            (string Id, long Fee) refund;
            lock (order)
            {
                if (!order.Paid)
                {
                    return Fail(reply, "TRADE_STATE_ERROR", "订单未支付");
                }
                if (fields.GetValueOrDefault("total_fee") != order.Amount.ToString())
                {
                    return Fail(reply, "PARAM_ERROR", "订单金额与原订单不一致");
                }
                if (!order.Refunds.TryGetValue(refundNo, out refund))
                {
                    if (fee <= 0 || order.Refunded + fee > order.Amount)
                    {
                        return Fail(reply, "NOTENOUGH", "退款金额超过订单可退金额");
                    }
                    order.Refunded += fee;
                    order.Refunds[refundNo] = refund = (NewNo("50000"), fee);
                }
            }
            reply["result_code"] = "SUCCESS";
            reply["out_trade_no"] = fields["out_trade_no"];
            reply["out_refund_no"] = refundNo;
            reply["transaction_id"] = order.TradeNo;
            reply["refund_id"] = refund.Id;
            reply["refund_fee"] = refund.Fee.ToString();
            return reply;
        }));
    }

    private static SortedDictionary<string, string> WechatBase(SortedDictionary<string, string> fields)
    {
        return new SortedDictionary<string, string>(StringComparer.Ordinal) { ["return_code"] = "SUCCESS", ["return_msg"] = "OK", ["appid"] = fields.GetValueOrDefault("appid", ""), ["mch_id"] = fields["mch_id"] };
    }

    private static SortedDictionary<string, string> Fail(SortedDictionary<string, string> reply, string code, string message)
    {
        reply["result_code"] = "FAIL";
        reply["err_code"] = code;
        reply["err_code_des"] = message;
        return reply;
    }

    // ---- Allinpay: form in, JSON out; SHA1withRSA over the sorted non-empty fields less sign,
    // the app's with its registered public key, the replies' with the gateway's own key.

    private static RSA Rsa(string name, bool isPrivate)
    {
        var rsa = RSA.Create();
        byte[] der = Convert.FromBase64String(File.ReadAllText(State(name)));
        if (isPrivate)
        {
            rsa.ImportPkcs8PrivateKey(der, out _);
        }
        else
        {
            rsa.ImportSubjectPublicKeyInfo(der, out _);
        }
        return rsa;
    }

    private static void MapAllinpay(WebApplication app)
    {
        MapAllinpay(app, "pay", (fields, reply) =>
        {
            string trxId = AllinpayOrder(fields, reply, "0000");
            reply["payinfo"] = "https://vsp.allinpay.com/apiweb/qrpay?paytype=" + fields["paytype"] + "&trxid=" + trxId;
        });
        MapAllinpay(app, "scanqrpay", (fields, reply) =>
        {
            // A customer's payment code is 18 digits; the payment then waits for the customer (2000).
            if (fields.GetValueOrDefault("authcode", "").Length != 18 || !fields["authcode"].All(char.IsDigit))
            {
                reply["trxstatus"] = "3045";
                reply["errmsg"] = "付款码无效";
                return;
            }
            AllinpayOrder(fields, reply, "2000");
        });
        MapAllinpay(app, "refund", (fields, reply) =>
        {
            if (!Orders.TryGetValue($"allinpay/{fields["cusid"]}/{fields.GetValueOrDefault("oldreqsn")}", out Order order) || !order.Paid)
            {
                reply["trxstatus"] = "3888";
                reply["errmsg"] = order == null ? "原交易不存在" : "原交易未支付";
                return;
            }
            long fee = long.Parse(fields["trxamt"]);
            lock (order)
            {
                if (order.Refunded + fee > order.Amount)
                {
                    reply["trxstatus"] = "3888";
                    reply["errmsg"] = "退款金额超过原交易可退金额";
                    return;
                }
                order.Refunded += fee;
            }
            reply["trxid"] = NewNo("2");
            reply["reqsn"] = fields["reqsn"];
            reply["trxstatus"] = "0000";
            reply["fintime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
        });
        MapAllinpay(app, "query", (fields, reply) =>
        {
            if (!Orders.TryGetValue($"allinpay/{fields["cusid"]}/{fields.GetValueOrDefault("reqsn")}", out Order order))
            {
                reply["trxstatus"] = "1001";
                reply["errmsg"] = "交易不存在";
                return;
            }
            reply["trxid"] = order.TradeNo;
            reply["reqsn"] = fields["reqsn"];
            reply["trxamt"] = order.Amount.ToString();
            reply["trxstatus"] = order.Paid ? "0000" : "2000";
            if (order.Paid)
            {
                reply["fintime"] = order.PaidAt.ToString("yyyyMMddHHmmss");
            }
        });
    }

    // Records an unpaid order of reqsn for trxamt and answers it with the given status.
    private static string AllinpayOrder(Dictionary<string, string> fields, SortedDictionary<string, string> reply, string status)
    {
        var order = Orders.GetOrAdd($"allinpay/{fields["cusid"]}/{fields["reqsn"]}", _ => new Order { TradeNo = NewNo("1") });
        lock (order)
        {
            order.Amount = long.Parse(fields["trxamt"]);
        }
        reply["trxid"] = order.TradeNo;
        reply["reqsn"] = fields["reqsn"];
        reply["trxstatus"] = status;
        return order.TradeNo;
    }

    private static void MapAllinpay(WebApplication app, string name, Action<Dictionary<string, string>, SortedDictionary<string, string>> answer)
    {
        app.MapPost("/apiweb/unitorder/" + name, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var fields = form.ToDictionary(f => f.Key, f => (string)f.Value);
            var reply = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["appid"] = fields.GetValueOrDefault("appid", ""), ["cusid"] = fields.GetValueOrDefault("cusid", "") };
            bool registered = Program.Data["allinpay"].AsArray().Any(a => (string)a["appId"] == fields.GetValueOrDefault("appid") && (string)a["cusId"] == fields.GetValueOrDefault("cusid"));
            using var appKey = Rsa("allinpay-app.pub", false);
            bool signed = registered && fields.TryGetValue("sign", out string sign)
                && appKey.VerifyData(Encoding.UTF8.GetBytes(SignText(fields, "sign", false)), Convert.FromBase64String(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            if (!signed)
            {
                reply["retcode"] = "FAIL";
                reply["retmsg"] = registered ? "签名验证失败" : "商户不存在";
            }
            else
            {
                reply["retcode"] = "SUCCESS";
                answer(fields, reply);
            }
            reply["randomstr"] = Guid.NewGuid().ToString("N");
            using var gatewayKey = Rsa("allinpay-gateway.key", true);
            reply["sign"] = Convert.ToBase64String(gatewayKey.SignData(Encoding.UTF8.GetBytes(SignText(reply, "sign", false)), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            return Results.Json(reply);
        });
    }

    // ---- XcPay: GET /service/soa; sign = upper HMAC-MD5 of app_id, timestamp, version, sign_type,
    // service and params; the reply's sign covers the compact JSON of "response".

    private static string XcSign(string key, string text)
    {
        return Convert.ToHexString(HMACMD5.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text)));
    }

    private static void MapXcPay(WebApplication app)
    {
        app.MapGet("/service/soa", (HttpRequest request) =>
        {
            var q = request.Query;
            string parameters = q["params"];
            var merchant = Program.Data["xcpay"].AsArray().FirstOrDefault(m => (string)m["appId"] == q["app_id"]);
            string key = (string)merchant?["apiKey"] ?? "";
            JsonObject response;
            if (merchant == null || XcSign(key, string.Concat((string)q["app_id"], (string)q["timestamp"], (string)q["version"], (string)q["sign_type"], (string)q["service"], parameters)) != q["sign"])
            {
                response = XcError(merchant == null ? "应用不存在" : "签名错误");
            }
            else if (!long.TryParse(q["timestamp"], out long seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
            {
                response = XcError("时间戳无效");
            }
            else
            {
                response = XcAnswer(merchant, q["service"], JsonNode.Parse(parameters));
            }
            string text = response.ToJsonString(Program.Relaxed);
            return Results.Content("{\"response\":" + text + ",\"sign\":\"" + XcSign(key, text) + "\"}", "application/json; charset=utf-8");
        });
    }

    private static JsonObject XcError(string message) => new() { ["status"] = "ERROR", ["message"] = message };

    private static JsonObject XcAnswer(JsonNode merchant, string service, JsonNode p)
    {
        string appId = (string)merchant["appId"];
        switch (service)
        {
            case "order.consume.request":
            {
                if ((string)p["seller_no"] != (string)merchant["sellerNo"])
                {
                    return XcError("商户编号不存在");
                }
                string orderNo = (string)p["mch_order_no"];
                var order = Orders.GetOrAdd($"xcpay/{appId}/{orderNo}", _ => new Order { TradeNo = NewNo("XC") });
                lock (order)
                {
                    if (order.Paid)
                    {
                        return XcError("订单已支付");
                    }
                    order.Amount = (long)p["total_fee"];
                }
                var result = new JsonObject { ["mch_order_no"] = orderNo, ["order_no"] = order.TradeNo, ["pay_token"] = Guid.NewGuid().ToString("N"), ["amount"] = order.Amount };
                if (p["auth_code"] == null)
                {
                    result["pay_info"] = new JsonObject { ["qr_code"] = "https://cloud.xc-fintech.com/qr/" + order.TradeNo };
                }
                return new JsonObject { ["status"] = "OK", ["result"] = result };
            }
            case "order.consume.refund":
            {
                if (!Orders.TryGetValue($"xcpay/{appId}/{(string)p["mch_order_no"]}", out Order order) || !order.Paid)
                {
                    return XcError(order == null ? "订单不存在" : "订单未支付");
                }
                long fee = (long)p["refund_fee"];
                lock (order)
                {
                    if (fee <= 0 || order.Refunded + fee > order.Amount)
                    {
                        return XcError("退款金额超过可退金额");
                    }
                    order.Refunded += fee;
                }
                return new JsonObject { ["status"] = "OK", ["result"] = new JsonObject { ["mch_order_no"] = (string)p["mch_order_no"], ["mch_refund_no"] = (string)p["mch_refund_no"], ["order_no"] = NewNo("XR"), ["refund_fee"] = fee, ["refund_status"] = 1006 } };
            }
            case "order.status.get":
            {
                string orderNo = (string)p["mch_order_no"];
                if (!Orders.TryGetValue($"xcpay/{appId}/{orderNo}", out Order order))
                {
                    return XcError("订单不存在");
                }
                // 1001 unpaid, 1004 paid, 1006 partly refunded, 2003 refunded in full.
                int status = !order.Paid ? 1001 : order.Refunded == 0 ? 1004 : order.Refunded < order.Amount ? 1006 : 2003;
                var result = new JsonObject { ["mch_order_no"] = orderNo, ["order_no"] = order.TradeNo, ["amount"] = order.Amount, ["order_status"] = status };
                if (order.Paid)
                {
                    result["pay_result"] = new JsonArray(new JsonObject { ["channel_name"] = "wxpay", ["pay_time"] = order.PaidAt.ToString("yyyyMMddHHmmss") });
                }
                return new JsonObject { ["status"] = "OK", ["result"] = result };
            }
            default:
                return XcError("服务不存在");
        }
    }

    // ---- UnionPay: form in, raw k=v out; SHA256withRSA over the lower-case SHA-256 hex of the sorted
    // fields less signature (all of the request's, the non-empty ones of the reply).

    private static byte[] Sha256Hex(string text) => Encoding.UTF8.GetBytes(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))));

    private static void MapUnionPay(WebApplication app)
    {
        app.MapPost("/gateway/api/appTransReq.do", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var fields = form.ToDictionary(f => f.Key, f => (string)f.Value);
            var merchant = X509Certificate2.CreateFromPem(File.ReadAllText(State("unionpay-merchant.crt")));
            var reply = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in new[] { "version", "encoding", "bizType", "txnTime", "txnType", "txnSubType", "accessType", "merId", "orderId" })
            {
                reply[name] = fields.GetValueOrDefault(name, "");
            }
            reply["signMethod"] = "01";
            bool registered = Program.Data["unionpay"]["merIds"].AsArray().Any(m => (string)m == fields.GetValueOrDefault("merId"));
            bool signed = registered && fields.GetValueOrDefault("certId") == new System.Numerics.BigInteger(merchant.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString()
                && fields.TryGetValue("signature", out string signature)
                && merchant.GetRSAPublicKey().VerifyData(Sha256Hex(SignText(fields, "signature", true)), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!signed)
            {
                reply["respCode"] = registered ? "11" : "10";
                reply["respMsg"] = registered ? "验证签名失败" : "商户未开通";
            }
            else if (!long.TryParse(fields.GetValueOrDefault("txnAmt"), out long amount) || amount <= 0)
            {
                reply["respCode"] = "30";
                reply["respMsg"] = "交易金额无效";
            }
            else
            {
                var order = Orders.GetOrAdd($"unionpay/{fields["merId"]}/{fields["orderId"]}", _ => new Order { TradeNo = Random.Shared.NextInt64(100000000000000000, 999999999999999999).ToString() + "000" });
                lock (order)
                {
                    order.Amount = amount;
                }
                reply["respCode"] = "00";
                reply["respMsg"] = "成功[0000000]";
                reply["tn"] = order.TradeNo;
            }
            var signing = X509Certificate2.CreateFromPemFile(State("unionpay-sign.crt"), State("unionpay-sign.pem"));
            reply["signPubKeyCert"] = signing.ExportCertificatePem();
            reply["signature"] = Convert.ToBase64String(signing.GetRSAPrivateKey().SignData(Sha256Hex(SignText(reply, "signature", false)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return Results.Text(string.Join("&", reply.Select(f => f.Key + "=" + f.Value)), "text/plain", Encoding.UTF8);
        });
    }

    // ---- Cloud printer: partner, machine_code, content, sign = upper md5(apiKey + sorted key/value
    // pairs + machine key), time; the printed content goes to State/printer/<machine code>/.

    private static void MapPrinter(WebApplication app)
    {
        app.MapPost("/", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var fields = form.ToDictionary(f => f.Key, f => (string)f.Value);
            string content = fields.GetValueOrDefault("content", "");
            var printer = Program.Data["printer"];
            var partner = printer["partners"].AsArray().FirstOrDefault(p => (string)p["partner"] == fields.GetValueOrDefault("partner"));
            var machine = printer["machines"].AsArray().FirstOrDefault(m => (string)m["code"] == fields.GetValueOrDefault("machine_code") && (string)m["partner"] == fields.GetValueOrDefault("partner"));
            if (partner == null || machine == null)
            {
                return Results.Json(new { state = "2" });
            }
            string sign = Program.Md5((string)partner["apiKey"] + "machine_code" + fields["machine_code"] + "partner" + fields["partner"] + "time" + fields.GetValueOrDefault("time") + (string)machine["key"]).ToUpper();
            if (sign != fields.GetValueOrDefault("sign") || content == "")
            {
                return Results.Json(new { state = content == "" ? "4" : "3" });
            }
            string folder = Path.Combine(Program.State, "printer", fields["machine_code"]);
            Directory.CreateDirectory(folder);
            string id = NewNo("P");
            await File.WriteAllTextAsync(Path.Combine(folder, id + ".txt"), content);
            return Results.Json(new { state = "1", id });
        }).RequireHost("*:8888");
    }
}
