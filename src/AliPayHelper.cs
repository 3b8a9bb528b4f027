/*
 * Wraps the Alipay SDK in static calls that each build a request, sign it with RSA2 through a
 * DefaultAopClient made from the caller's app ID and key pair, and turn the reply into a plain
 * result. The two pay methods return a string the client uses to start payment. The refund and
 * query methods call the gateway and check what it returns. CheckNotify verifies the signature on
 * an incoming notification. Nothing is kept between calls. Failures come back as an empty string,
 * null or false instead of being thrown, and all methods except CheckNotify log them first.
 */
using Aliyun.Acs.Pay;
using Aliyun.Acs.Pay.Domain;
using Aliyun.Acs.Pay.Request;
using Aliyun.Acs.Pay.Response;
using System;

using System.Collections.Generic;
using System.Dynamic;
using System.Web;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 支付宝支付相关
    /// </summary>
    public sealed class AliPayHelper
    {
        /// <summary>
        /// APP支付
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appPrivateKey">应用私钥</param>
        /// <param name="alipayPublicKey">支付宝公钥</param>
        /// <param name="orderNo">订单号</param>
        /// <param name="orderSubject">订单标题</param>
        /// <param name="orderMoney">订单金额</param>
        /// <param name="notifyUrl">支付通知地址</param>
        /// <param name="customParams">自定义参数</param>
        /// <returns>APP支付参数</returns>
        public static string AppPay(string appID, string appPrivateKey, string alipayPublicKey, string orderNo, string orderSubject, decimal orderMoney, string notifyUrl, string customParams)
        {
            // Any exception from building or signing the request is logged below and turned into
            // an empty string, so callers must treat an empty result as failure.
            try
            {
                // The amount goes out as a two-decimal string, so 3 becomes "3.00" and 12.5
                // becomes "12.50". customParams is URL-encoded first, so "a=1&b=2" is carried as
                // "a%3d1%26b%3d2" and must be decoded by whatever reads it back.
                AlipayTradeAppPayModel model = new AlipayTradeAppPayModel
                {
                    OutTradeNo = orderNo,
                    Subject = orderSubject,
                    TotalAmount = orderMoney.ToString("0.00"),
                    ProductCode = "QUICK_MSECURITY_PAY",
                    TimeoutExpress = "5m",
                    PassbackParams = HttpUtility.UrlEncode(customParams)
                };

                AlipayTradeAppPayRequest request = new AlipayTradeAppPayRequest();
                request.SetBizModel(model);
                request.SetNotifyUrl(notifyUrl);

                // The gateway, format, version, RSA2 sign type and UTF-8 charset are repeated in
                // the client of each of the four gateway methods, so a change to any of them must
                // be made in all four places.
                DefaultAopClient client = new DefaultAopClient("https://openapi.alipay.com/gateway.do", appID, appPrivateKey, "json", "1.0", "RSA2", alipayPublicKey, "UTF-8", false);
                // The Body of the SdkExecute result is returned unchanged as the app payment
                // string.
                return client.SdkExecute(request).Body;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("App支付时支付宝接口异常 || " + ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// H5支付
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appPrivateKey">应用私钥</param>
        /// <param name="alipayPublicKey">支付宝公钥</param>
        /// <param name="orderNo">订单号</param>
        /// <param name="orderSubject">订单标题</param>
        /// <param name="orderMoney">订单金额</param>
        /// <param name="quitUrl">用户付款中途退出返回商城的地址</param>
        /// <param name="returnUrl">页面跳转同步通知页面路径</param>
        /// <param name="notifyUrl">支付通知地址</param>
        /// <param name="customParams">自定义参数</param>
        /// <returns>H5支付参数</returns>
        public static string H5Pay(string appID, string appPrivateKey, string alipayPublicKey, string orderNo, string orderSubject, decimal orderMoney, string quitUrl, string returnUrl, string notifyUrl, string customParams)
        {
            try
            {
                // Uses the same amount format, "5m" TimeoutExpress and passback encoding as
                // AppPay. Only the product code differs, and QuitUrl is added.
                AlipayTradeWapPayModel model = new AlipayTradeWapPayModel
                {
                    OutTradeNo = orderNo,
                    Subject = orderSubject,
                    TotalAmount = orderMoney.ToString("0.00"),
                    ProductCode = "QUICK_WAP_WAY",
                    TimeoutExpress = "5m",
                    PassbackParams = HttpUtility.UrlEncode(customParams),
                    QuitUrl = quitUrl
                };

                AlipayTradeWapPayRequest request = new AlipayTradeWapPayRequest();
                request.SetBizModel(model);
                // Unlike AppPay, a return URL is set as well as the notify URL.
                request.SetReturnUrl(returnUrl);
                request.SetNotifyUrl(notifyUrl);

                DefaultAopClient client = new DefaultAopClient("https://openapi.alipay.com/gateway.do", appID, appPrivateKey, "json", "1.0", "RSA2", alipayPublicKey, "UTF-8", false);
                // The Body from pageExecute with the "post" method is returned unchanged for the
                // caller to send to the browser.
                return client.pageExecute(request, null, "post").Body;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("H5支付时支付宝接口异常 || " + ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// 退款订单
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appPrivateKey">应用私钥</param>
        /// <param name="alipayPublicKey">支付宝公钥</param>
        /// <param name="orderNo">订单号</param>
        /// <param name="refundNo">退款单号</param>
        /// <param name="refundMoney">退款金额</param>
        /// <returns>第三方订单号</returns>
        public static string RefundOrder(string appID, string appPrivateKey, string alipayPublicKey, string orderNo, string refundNo, decimal refundMoney)
        {
            try
            {
                // BizContent is set directly as JSON rather than through a model. The refund
                // amount uses the same two-decimal format, so a refund of 7 goes out as "7.00".
                AlipayTradeRefundRequest request = new AlipayTradeRefundRequest
                {
                    BizContent = JsonHelper.Serialize(new { out_trade_no = orderNo, out_request_no = refundNo, refund_amount = refundMoney.ToString("0.00") })
                };

                DefaultAopClient client = new DefaultAopClient("https://openapi.alipay.com/gateway.do", appID, appPrivateKey, "json", "1.0", "RSA2", alipayPublicKey, "UTF-8", false);
                AlipayTradeRefundResponse response = client.Execute(request);
                // A refund counts only if the gateway code is success, the order number echoes
                // ours, the refunded fee (the trade's refunded total so far) covers the requested
                // amount, and a trade number is present; anything else yields an empty string.
                if (response.Code == "10000" && response.OutTradeNo == orderNo && Convert.ToDecimal(response.RefundFee) >= refundMoney && !string.IsNullOrEmpty(response.TradeNo))
                {
                    // The trade number returned is the gateway's, not orderNo. For example, a 5.00
                    // request after an earlier 7.00 refund passes when RefundFee reads "12.00".
                    return response.TradeNo;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("退款订单时支付宝接口异常 || " + ex);
            }
            // Reached when any condition fails or after a logged exception. A null RefundFee
            // converts to 0 and so fails the amount check for any positive refund.
            return string.Empty;
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        /// <param name="appID">应用ID</param>
        /// <param name="appPrivateKey">应用私钥</param>
        /// <param name="alipayPublicKey">支付宝公钥</param>
        /// <param name="orderNo">订单号</param>
        /// <returns>订单信息</returns>
        public static dynamic QueryOrder(string appID, string appPrivateKey, string alipayPublicKey, string orderNo)
        {
            try
            {
                // Only out_trade_no is sent, so the lookup goes by our own order number.
                AlipayTradeQueryRequest request = new AlipayTradeQueryRequest
                {
                    BizContent = JsonHelper.Serialize(new { out_trade_no = orderNo })
                };

                DefaultAopClient client = new DefaultAopClient("https://openapi.alipay.com/gateway.do", appID, appPrivateKey, "json", "1.0", "RSA2", alipayPublicKey, "UTF-8", false);
                AlipayTradeQueryResponse response = client.Execute(request);
                // There are three outcomes. A paid order gives an object with Status 1 plus
                // amount, trade number and pay time. A known but unpaid or mismatched order, or
                // one reported as missing, gives Status 0. Any other code, or a failed call, gives
                // null.
                if (response.Code == "10000")
                {
                    dynamic responseData = new ExpandoObject();
                    if (response.OutTradeNo == orderNo)
                    {
                        // Only these two trade statuses count as paid. Any other status, or an
                        // order number that does not echo ours, falls through to Status 0.
                        if (response.TradeStatus == "TRADE_SUCCESS" || response.TradeStatus == "TRADE_FINISHED")
                        {
                            responseData.Status = 1;
                            // If TotalAmount or SendPayDate fails to convert, it throws here, and
                            // the catch turns the whole result into null rather than Status 0.
                            responseData.OrderMoney = Convert.ToDecimal(response.TotalAmount);
                            responseData.TradeNo = response.TradeNo;
                            responseData.TradeTime = Convert.ToDateTime(response.SendPayDate);
                            return responseData;
                        }
                    }
                    responseData.Status = 0;
                    return responseData;
                }
                else if (response.Code == "40004" && response.SubMsg == "交易不存在")
                {
                    // Code 40004 with exactly this sub message means the trade does not exist,
                    // which is reported as unpaid. Code 40004 with any other message falls through
                    // to null.
                    dynamic responseData = new ExpandoObject();
                    responseData.Status = 0;
                    return responseData;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("查询订单信息时支付宝接口异常 || " + ex);
            }
            // Null means the order state is unknown, which callers must keep apart from Status 0.
            return null;
        }

        /// <summary>
        /// 验证回调签名
        /// </summary>
        /// <param name="dictionary">回调参数</param>
        /// <param name="alipayPublicKey">支付宝公钥</param>
        /// <returns>验签结果</returns>
        public static bool CheckNotify(Dictionary<string, string> dictionary, string alipayPublicKey)
        {
            try
            {
                // The notification dictionary is passed as received, with the RSA2 sign type and
                // UTF-8 charset. A failed check and an exception thrown during checking both end
                // in false.
                return Aliyun.Acs.Pay.Util.AlipaySignature.RSACheckV1(dictionary, alipayPublicKey, "UTF-8", "RSA2", false);
            }
            catch { }
            return false;
        }
    }
}
