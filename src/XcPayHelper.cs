/*
 * Builds signed GET requests to a remote payment service for placing, refunding and querying
 * orders, and checks the signatures on its replies and on its asynchronous notifications. Each
 * public call serializes its business fields to JSON and passes them with a service name to
 * CreateRequest, which forms a query string signed with the merchant key. The request goes out
 * through RequestHelper.GetUrl, and CreateResponse unwraps the raw reply only when the reply's own
 * signature matches. Callers then accept a result only if the echoed merchant order number equals
 * the one sent. CheckNotify stands apart and verifies callback parameters with MD5Helper or
 * DSAHelper.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 小冲支付帮助类
    /// </summary>
    public sealed class XcPayHelper
    {
        /// <summary>
        /// Base address for every call; the operation itself is chosen by the service parameter in
        /// the query string that CreateRequest appends.
        /// </summary>
        private const string XCHTXAPIPrefix = "https://cloud.xc-fintech.com/service/soa";
        /// <summary>
        /// Sent as the version parameter and also part of the signed string, so changing it changes
        /// every request signature.
        /// </summary>
        private const string XCHTXVersion = "1.1";
        /// <summary>
        /// CreateRequest always signs with this type and sends it as sign_type, so it must match
        /// how the MD5Helper-based signature is built there.
        /// </summary>
        private const string XCHTXDefaultSignType = "MD5";

        /// <summary>
        /// 统一下单（预下单）,支付之前请确保订单尚未支付
        /// </summary>
        /// <param name="appID">小冲平台应用ID</param>
        /// <param name="sellerNo">代理号</param>
        /// <param name="apiKey">商家密钥</param>
        /// <param name="barCode">收款码（在收款设备上扫描顾客手机获得）（此时进行扣款操作）</param>
        /// <param name="orderNo">商家订单号</param>
        /// <param name="orderSubject">订单标题</param>
        /// <param name="orderMoney">订单金额（单位：元）</param>
        /// <param name="notifyUrl">异步通知地址</param>
        /// <param name="customParams">自定义参数</param>
        /// <param name="trxID">小冲交易号</param>
        /// <param name="payInfo">扣款结果地址（为空时表示支付处理中）（二维码地址或小程序地址，未传收款码时有值）</param>
        /// <param name="errorMessage">失败原因</param>
        /// <returns>小冲下单处理结果</returns>
        public static bool UnifiedOrder(string appID, string sellerNo, string apiKey, string barCode, string orderNo, string orderSubject, decimal orderMoney, string notifyUrl, string customParams, out string trxID, out string payInfo, out string errorMessage)
        {
            // Outputs start empty and the error starts as a generic service failure; only a non-OK
            // status replaces the message, so a signature or order-number mismatch leaves that
            // generic text.
            trxID = string.Empty;
            payInfo = string.Empty;
            errorMessage = "小冲接口异常";

            // Amounts are sent in cents by multiplying yuan by 100 and casting to long, which
            // drops any fraction: 19.99 becomes 1999, while 12.345 becomes 1234. With no barcode
            // the request asks for a QR payment; with one it carries the barcode for an immediate
            // charge.
            try
            {
                //创建请求地址和params参数
                string getStrUrl = XCHTXAPIPrefix + CreateRequest(appID, apiKey, "order.consume.request",
                    string.IsNullOrEmpty(barCode) ? JsonHelper.Serialize(new
                    {
                        seller_no = sellerNo,
                        mch_order_no = orderNo,
                        subject = orderSubject,
                        total_fee = (long)(orderMoney * 100M),
                        amount = (long)(orderMoney * 100M),
                        min_coupon_amount = new { coupon = new { amount = (long)(orderMoney * 100M) } },
                        notify_url = notifyUrl,
                        custom_params = customParams,
                        time_valid = "1m",
                        device_create_ip = "1000"
                    }) : JsonHelper.Serialize(new
                    {
                        seller_no = sellerNo,
                        mch_order_no = orderNo,
                        subject = orderSubject,
                        total_fee = (long)(orderMoney * 100M),
                        amount = (long)(orderMoney * 100M),
                        auth_code = new { auth_info = new { pay_channel = barCode, account = (long)(orderMoney * 100M) } },
                        notify_url = notifyUrl,
                        custom_params = customParams,
                        time_valid = "1m",
                        device_create_ip = "1000"
                    }));

                // A null response means the reply could not be parsed or its signature did not
                // match, and the method falls through to return false.
                var response = CreateResponse(apiKey, RequestHelper.GetUrl(getStrUrl, null, 120000, "UTF-8", false));
                if (response != null)
                {
                    if (JsonHelper.GetString(response, "status") == "OK")
                    {
                        response = JsonHelper.GetDynamic(response, "result");
                        // The echoed mch_order_no must equal orderNo and a pay_token must be
                        // present before any result is read.
                        if (JsonHelper.GetString(response, "mch_order_no") == orderNo && !string.IsNullOrEmpty(JsonHelper.GetString(response, "pay_token")))
                        {
                            trxID = JsonHelper.GetString(response, "order_no");
                            // A QR code is expected only when no barcode was sent; for a barcode
                            // charge payInfo stays empty.
                            payInfo = string.IsNullOrEmpty(barCode) ? JsonHelper.GetString(JsonHelper.GetDynamic(response, "pay_info"), "qr_code") : string.Empty;

                            // Success needs a service trade number plus either a barcode or a QR
                            // code, so a QR order whose reply has no qr_code is treated as
                            // failure.
                            if (!string.IsNullOrEmpty(trxID) && (!string.IsNullOrEmpty(barCode) || !string.IsNullOrEmpty(payInfo)))
                            {
                                errorMessage = string.Empty;
                                return true;
                            }
                            else
                            {
                                // Clears partly filled outputs so a failed call never returns a
                                // trade number alongside false.
                                trxID = string.Empty;
                                payInfo = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        // Only this branch copies the service's own message into errorMessage.
                        errorMessage = JsonHelper.GetString(response, "message");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including network failure or a missing JSON node, is logged and
                // turned into a false return.
                LogHelper.Warn("统一支付时小冲接口异常 || " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// 退款支付订单，订单必须成功支付后才可以退款
        /// </summary>
        /// <param name="appID">小冲平台应用ID</param>
        /// <param name="apiKey">商家密钥</param>
        /// <param name="orderNo">待退款商家订单号</param>
        /// <param name="refundNo">商家退款单号</param>
        /// <param name="refundMoney">退款金额（单位：元）</param>
        /// <param name="trxID">小冲交易号</param>
        /// <param name="errorMessage">失败原因</param>
        /// <returns>小冲退款处理结果</returns>
        public static bool RefundOrder(string appID, string apiKey, string orderNo, string refundNo, decimal refundMoney, out string trxID, out string errorMessage)
        {
            // Same default-output pattern as UnifiedOrder: empty trade number and a generic error
            // until the service says otherwise.
            trxID = string.Empty;
            errorMessage = "小冲接口异常";

            // The refund amount is converted to whole cents the same way as order amounts,
            // truncating any fraction of a cent.
            try
            {
                //创建请求地址和params参数
                string getStrUrl = XCHTXAPIPrefix + CreateRequest(appID, apiKey, "order.consume.refund", JsonHelper.Serialize(new
                {
                    mch_order_no = orderNo,
                    mch_refund_no = refundNo,
                    refund_fee = (long)(refundMoney * 100M)
                }));

                var response = CreateResponse(apiKey, RequestHelper.GetUrl(getStrUrl, null, 120000, "UTF-8", false));
                if (response != null)
                {
                    if (JsonHelper.GetString(response, "status") == "OK")
                    {
                        response = JsonHelper.GetDynamic(response, "result");
                        if (JsonHelper.GetString(response, "mch_order_no") == orderNo)
                        {
                            trxID = JsonHelper.GetString(response, "order_no");
                            // Only a refund_status of 1006 is counted as success; any other status
                            // clears trxID and returns false while keeping the generic error text.
                            if (JsonHelper.GetInt(response, "refund_status") == 1006)
                            {
                                errorMessage = string.Empty;
                                return true;
                            }
                            else
                            {
                                trxID = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        errorMessage = JsonHelper.GetString(response, "message");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and end in false, so callers cannot tell a timeout from a
                // rejected refund.
                LogHelper.Warn("退款支付订单时小冲接口异常 || " + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// 查询订单状态
        /// </summary>
        /// <param name="appID">小冲平台应用ID</param>
        /// <param name="apiKey">商家密钥</param>
        /// <param name="orderNo">商家订单号</param>
        /// <returns>订单信息对象</returns>
        public static dynamic QueryOrder(string appID, string apiKey, string orderNo)
        {
            // Returns null on an exception or an unverifiable reply, an object with Status 0 when
            // the service answered but the order did not match or the status was not OK, and
            // Status 1 with the order fields otherwise.
            try
            {
                //创建请求地址和params参数
                string getStrUrl = XCHTXAPIPrefix + CreateRequest(appID, apiKey, "order.status.get", JsonHelper.Serialize(new
                {
                    mch_order_no = orderNo
                }));

                var response = CreateResponse(apiKey, RequestHelper.GetUrl(getStrUrl, null, 120000, "UTF-8", false));
                if (response != null)
                {
                    dynamic result = new ExpandoObject();

                    if (JsonHelper.GetString(response, "status") == "OK")
                    {
                        response = JsonHelper.GetDynamic(response, "result");
                        if (JsonHelper.GetString(response, "mch_order_no") == orderNo)
                        {
                            // Maps the service status to a local code: 1004 or 1006 give 20, 2003
                            // gives 30, and every other value gives 10.
                            int orderStatus = JsonHelper.GetInt(response, "order_status") == 1004 || JsonHelper.GetInt(response, "order_status") == 1006 ? 20 : (JsonHelper.GetInt(response, "order_status") == 2003 ? 30 : 10);

                            // The channel is read from the first pay_result entry, and only for
                            // codes 20 and 30; otherwise a null object is passed, leaving the name
                            // to whatever the helper returns for it.
                            string channelName = JsonHelper.GetString((orderStatus == 20 || orderStatus == 30) && JsonHelper.GetDynamic(response, "pay_result") != null ? JsonHelper.GetDynamic(response, "pay_result")[0] : null, "channel_name");
                            // Names other than alipay, wxpay and unionpay end up as an empty
                            // PayType.
                            channelName = channelName == "alipay" ? "AliPay" : (channelName == "wxpay" ? "WctPay" : (channelName == "unionpay" ? "UnionPay" : string.Empty));

                            result.Status = 1;
                            result.ReceiptNo = JsonHelper.GetString(response, "order_no");
                            // The amount arrives in cents and is scaled back to yuan, so 1999
                            // becomes 19.99.
                            result.OrderMoney = JsonHelper.GetDecimal(response, "amount") * 0.01M;
                            result.PayType = channelName;
                            result.OrderStatus = orderStatus;
                        }
                        else
                        {
                            result.Status = 0;
                        }
                    }
                    else
                    {
                        result.Status = 0;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("查询订单信息时小冲接口异常 || " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// 检查异步通知是否成功且合法
        /// </summary>
        /// <param name="dictionary">异步通知参数键值对</param>
        /// <param name="xcApiKey">小冲秘钥</param>
        /// <returns>是否成功且合法</returns>
        public static bool CheckNotify(Dictionary<string, string> dictionary, string xcApiKey)
        {
            // Any exception, including a null dictionary, is swallowed and the method returns
            // false.
            try
            {
                string appID = string.Empty;
                string timestamp = string.Empty;
                string version = string.Empty;
                string eventType = string.Empty;
                string eventResult = string.Empty;
                string signType = string.Empty;
                string sign = string.Empty;

                // All six fields must be present and non-empty; sign_type is the only optional
                // one.
                if (dictionary.TryGetValue("app_id", out appID)
                    && !string.IsNullOrEmpty(appID)
                    && dictionary.TryGetValue("timestamp", out timestamp)
                    && !string.IsNullOrEmpty(timestamp)
                    && dictionary.TryGetValue("version", out version)
                    && !string.IsNullOrEmpty(version)
                    && dictionary.TryGetValue("event_type", out eventType)
                    && !string.IsNullOrEmpty(eventType)
                    && dictionary.TryGetValue("event", out eventResult)
                    && !string.IsNullOrEmpty(eventResult)
                    && dictionary.TryGetValue("sign", out sign)
                    && !string.IsNullOrEmpty(sign))
                {
                    // With sign_type present, only DSA or MD5 are accepted and any other value
                    // falls through to false; without it, DSA is used.
                    if (dictionary.TryGetValue("sign_type", out signType) && !string.IsNullOrEmpty(signType))
                    {
                        if (signType.ToUpper() == "DSA")
                        {
                            // The signed string is the plain concatenation of app_id, timestamp,
                            // version, sign_type, event_type and event, in that order and with no
                            // separators.
                            return DSAHelper.Verify(xcApiKey, appID + timestamp + version + signType + eventType + eventResult, sign);
                        }
                        else if (signType.ToUpper() == "MD5")
                        {
                            // The computed hash is upper-cased but sign is compared as received,
                            // so a lower-case sign fails.
                            return new MD5Helper(xcApiKey).Encrypt(appID + timestamp + version + signType + eventType + eventResult).ToUpper() == sign;
                        }
                    }
                    else
                    {
                        // Without sign_type the signed string leaves that field out and is
                        // verified as DSA.
                        return DSAHelper.Verify(xcApiKey, appID + timestamp + version + eventType + eventResult, sign);
                    }
                }
            }
            catch { }

            return false;
        }

        #region Use private method

        private static string CreateRequest(string appID, string apiKey, string serviceName, string jsonParams)
        {
            // The helper's value is integer-divided by 1000, and the result is both sent and
            // signed, so both copies always carry the same timestamp.
            string timestamp = (DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true) / 1000L).ToString();

            // The signature covers the raw JSON, while params is URL-encoded only in the query
            // string; the other values are appended without encoding.
            return "?app_id=" + appID +
                "&timestamp=" + timestamp +
                "&version=" + XCHTXVersion +
                "&sign_type=" + XCHTXDefaultSignType +
                "&sign=" + new MD5Helper(apiKey).Encrypt(appID + timestamp + XCHTXVersion + XCHTXDefaultSignType + serviceName + jsonParams).ToUpper() +
                "&service=" + serviceName +
                "&params=" + System.Web.HttpUtility.UrlEncode(jsonParams);
        }

        /// <summary>
        /// Returns the inner response node only when the reply parses, has a response node and a
        /// non-empty sign, and the sign matches; every other case gives null.
        /// </summary>
        private static dynamic CreateResponse(string apiKey, string strResponse)
        {
            var responseDynamic = JsonHelper.Deserialize<dynamic>(strResponse);

            if (responseDynamic != null && JsonHelper.GetDynamic(responseDynamic, "response") != null && !string.IsNullOrEmpty(JsonHelper.GetString(responseDynamic, "sign")))
            {
                // Verification re-serializes the parsed response node and hashes it with the
                // merchant key, so it passes only if JsonHelper reproduces the exact text the
                // service signed.
                if (new MD5Helper(apiKey).Encrypt(JsonHelper.Serialize(JsonHelper.GetDynamic(responseDynamic, "response"))).ToUpper() == JsonHelper.GetString(responseDynamic, "sign"))
                {
                    return JsonHelper.GetDynamic(responseDynamic, "response");
                }
            }

            return null;
        }

        #endregion
    }
}
