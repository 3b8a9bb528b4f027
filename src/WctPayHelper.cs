/*
 * Builds signed requests for a payment API's order, refund and query endpoints and reads the
 * replies. Each method fills a WctPayEntity, adds a sign from CreateSign over the fields already
 * set plus the API key, posts the entity as XML through RequestHelper.PostUrl, and parses the
 * reply with FromXml, which recomputes and checks the reply's sign. AppPay and JsApiPay first get
 * a prepay id from UnifiedOrder, then sign a second entity of client parameters and return it as
 * JSON. H5Pay returns UnifiedOrder's result directly. Failures are logged and surface as an empty
 * string or null, not as exceptions.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Web;

namespace FENRODOR.XF.Core.Utility
{
	/// <summary>
	/// 微信支付相关操作的辅助类
	/// </summary>
	public sealed class WctPayHelper
	{
		#region APP支付
		/// <summary>
		/// 调用APP支付
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="orderNo">订单号</param>
		/// <param name="orderSubject">订单主题（256字符以内）</param>
		/// <param name="orderMoney">订单金额</param>
		/// <param name="notifyUrl">异步通知地址（http://www.baidu.com/wwwroot/WxPayNotify.aspx）</param>
		/// <param name="customParams">自定义参数</param>
		public static string AppPay(string appID, string mchID, string apiKey, string orderNo, string orderSubject, decimal orderMoney, string notifyUrl, string customParams)
		{
			//统一下单
			string prepayID = UnifiedOrder(appID, mchID, apiKey, "APP", string.Empty, orderNo, orderSubject, orderMoney, string.Empty, notifyUrl, customParams, string.Empty);
			// An empty prepay id means UnifiedOrder failed, so no client parameters are built.
			if (!string.IsNullOrEmpty(prepayID))
			{
				//客户端参数
				WctPayEntity entity = new WctPayEntity();
				// The client parameters form a new entity with their own keys, so their sign is
				// computed over these fields only, not over the order request.
				entity.SetValue("appid", appID);
				entity.SetValue("partnerid", mchID);
				entity.SetValue("package", "Sign=WXPay");
				entity.SetValue("prepayid", prepayID);
				entity.SetValue("noncestr", Guid.NewGuid().ToString("N"));
				entity.SetValue("timestamp", (DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true) / 1000).ToString());
				// Sign is set last; ToUrl skips the "sign" key, so the hash covers the five fields
				// above and never includes itself.
				entity.SetValue("sign", entity.CreateSign(apiKey));

				// The JSON holds every field, including the sign just added.
				return entity.ToJson();
			}

			return string.Empty;
		}
		#endregion

		#region JSAPI支付
		/// <summary>
		/// 调用JSAPI支付
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="openID">用户标识</param>
		/// <param name="orderNo">订单号</param>
		/// <param name="orderSubject">订单主题（256字符以内）</param>
		/// <param name="orderMoney">订单金额</param>
		/// <param name="notifyUrl">异步通知地址（http://www.baidu.com/wwwroot/WxPayNotify.aspx）</param>
		/// <param name="customParams">自定义参数</param>
		public static string JsApiPay(string appID, string mchID, string apiKey, string openID, string orderNo, string orderSubject, decimal orderMoney, string notifyUrl, string customParams)
		{
			//统一下单
			string prepayID = UnifiedOrder(appID, mchID, apiKey, "JSAPI", openID, orderNo, orderSubject, orderMoney, string.Empty, notifyUrl, customParams, string.Empty);
			if (!string.IsNullOrEmpty(prepayID))
			{
				//客户端参数
				WctPayEntity entity = new WctPayEntity();
				// The JSAPI parameters use camel-case keys, which sort and sign differently from
				// the APP set.
				entity.SetValue("appId", appID);
				entity.SetValue("package", "prepay_id=" + prepayID);
				entity.SetValue("nonceStr", Guid.NewGuid().ToString("N"));
				entity.SetValue("timeStamp", (DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true) / 1000).ToString());
				entity.SetValue("signType", "MD5");
				// paySign is computed before its key exists. ToUrl excludes only "sign", so a
				// later CreateSign on this entity would also hash paySign.
				entity.SetValue("paySign", entity.CreateSign(apiKey));

				return entity.ToJson();
			}

			return string.Empty;
		}
		#endregion

		#region H5支付
		/// <summary>
		/// 调用H5支付
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="orderNo">订单号</param>
		/// <param name="orderSubject">订单主题（256字符以内）</param>
		/// <param name="orderMoney">订单金额</param>
		/// <param name="returnUrl">返回地址</param>
		/// <param name="notifyUrl">异步通知地址（http://www.baidu.com/wwwroot/WxPayNotify.aspx）</param>
		/// <param name="customParams">自定义参数</param>
		/// <param name="clientIp">客户端IP（用户请求微信服务的IP）</param>
		public static string H5Pay(string appID, string mchID, string apiKey, string orderNo, string orderSubject, decimal orderMoney, string returnUrl, string notifyUrl, string customParams, string clientIp)
		{
			// No openid is sent. The client IP becomes spbill_create_ip, and the result is a
			// redirect URL rather than a prepay id.
			return UnifiedOrder(appID, mchID, apiKey, "MWEB", string.Empty, orderNo, orderSubject, orderMoney, returnUrl, notifyUrl, customParams, clientIp);
		}
		#endregion

		#region 统一下单
		/// <summary>
		/// 统一下单
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="tradeType">交易类型</param>
		/// <param name="openID">用户标识</param>
		/// <param name="orderNo">订单号</param>
		/// <param name="orderSubject">订单主题（256字符以内）</param>
		/// <param name="orderMoney">订单金额</param>
		/// <param name="returnUrl">返回地址</param>
		/// <param name="notifyUrl">异步通知地址（http://www.baidu.com/wwwroot/WxPayNotify.aspx）</param>
		/// <param name="customParams">自定义参数</param>
		/// <param name="clientIp">客户端IP（用户请求微信服务的IP）</param>
		private static string UnifiedOrder(string appID, string mchID, string apiKey, string tradeType, string openID, string orderNo, string orderSubject, decimal orderMoney, string returnUrl, string notifyUrl, string customParams, string clientIp)
		{
			// Any exception while building, posting or parsing is logged below and yields an empty
			// string.
			try
			{
				//请求地址
				string requestUrl = "https://api.mch.weixin.qq.com/pay/unifiedorder";

				//业务参数
				WctPayEntity bizEntity = new WctPayEntity();
				bizEntity.SetValue("appid", appID);
				bizEntity.SetValue("mch_id", mchID);
				// openid and spbill_create_ip are added only when given. An empty value would be
				// left out of the sign by ToUrl but still written by ToXml.
				if (!string.IsNullOrEmpty(openID))
				{
					bizEntity.SetValue("openid", openID);
				}
				if (!string.IsNullOrEmpty(clientIp))
				{
					bizEntity.SetValue("spbill_create_ip", clientIp);
				}
				bizEntity.SetValue("trade_type", tradeType);
				bizEntity.SetValue("out_trade_no", orderNo);
				bizEntity.SetValue("body", orderSubject);
				// The amount goes out in cents as an int, so ToXml writes it without CDATA. 12.34
				// gives 1234, and Convert.ToInt32 rounds half to even, so 0.125 gives 12.
				bizEntity.SetValue("total_fee", Convert.ToInt32(orderMoney * 100));
				bizEntity.SetValue("notify_url", notifyUrl);
				// The order expires five minutes after the server's local time, in the same
				// yyyyMMddHHmmss form.
				bizEntity.SetValue("time_expire", DateTime.Now.AddMinutes(5).ToString("yyyyMMddHHmmss"));
				bizEntity.SetValue("attach", customParams);
				// The "N" format gives 32 hex digits with no hyphens.
				bizEntity.SetValue("nonce_str", Guid.NewGuid().ToString("N"));
				// Fields set after this line would not be covered by the sign.
				bizEntity.SetValue("sign", bizEntity.CreateSign(apiKey));

				//响应结果
				WctPayEntity resultEntity = new WctPayEntity();
				// No certificate is passed here, unlike the refund call.
				string result = RequestHelper.PostUrl(requestUrl, bizEntity.ToXml(), RequestHelper.PostEnum.Xml, null, null, "", "", "", 120000, "UTF-8");
				// A reply counts only if it parses, its sign matches one recomputed with the same
				// key, and prepay_id is non-empty.
				if (resultEntity.FromXml(result, true, apiKey) && resultEntity.IsSet("prepay_id") && !string.IsNullOrEmpty(resultEntity.GetValue("prepay_id").ToString()))
				{
					if (tradeType == "MWEB")
					{
						if (resultEntity.IsSet("mweb_url"))
						{
							string url = resultEntity.GetValue("mweb_url").ToString();
							if (!string.IsNullOrEmpty(url))
							{
								// returnUrl is URL-encoded before being appended as redirect_url,
								// e.g. "a/b?c=1" becomes "a%2fb%3fc%3d1". Without a returnUrl,
								// mweb_url is returned unchanged.
								return string.IsNullOrEmpty(returnUrl) ? url : string.Format("{0}&redirect_url={1}", url, HttpUtility.UrlEncode(returnUrl));
							}
						}
					}
					else
					{
						return resultEntity.GetValue("prepay_id").ToString();
					}
					// A valid MWEB reply with no mweb_url returns empty here without reaching the
					// warning log.
					return string.Empty;
				}
				// The raw reply is logged when parsing, sign checking or the prepay_id check
				// fails.
				LogHelper.Warn("统一下单时微信接口返回 || " + result);
			}
			catch (Exception ex)
			{
				LogHelper.Warn("统一下单时微信接口异常 || " + ex.ToString());
			}

			return string.Empty;
		}
		#endregion

		#region 退款订单
		/// <summary>
		/// 退款订单
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="certificateBytes">证书信息</param>
		/// <param name="orderNo">订单号</param>
		/// <param name="refundNo">退款订单号</param>
		/// <param name="refundMoney">退款金额</param>
		/// <param name="errorMessage">错误信息</param>
		/// <param name="orderMoney">订单总金额（部分退款时必填，不填时视为全额退款）</param>
		public static string RefundOrder(string appID, string mchID, string apiKey, byte[] certificateBytes, string orderNo, string refundNo, decimal refundMoney, out string errorMessage, decimal orderMoney = 0)
		{
			// Set first so it stays empty on success and when an exception is caught.
			errorMessage = string.Empty;

			try
			{
				//请求地址
				string requestUrl = "https://api.mch.weixin.qq.com/secapi/pay/refund";

				//业务参数
				WctPayEntity bizEntity = new WctPayEntity();
				bizEntity.SetValue("appid", appID);
				bizEntity.SetValue("mch_id", mchID);
				bizEntity.SetValue("out_trade_no", orderNo);
				bizEntity.SetValue("out_refund_no", refundNo);
				// total_fee is the order's total and refund_fee the refund, in cents, e.g. 5.00
				// becomes 500; without an order total the refund is taken as the whole order.
				bizEntity.SetValue("total_fee", Convert.ToInt32((orderMoney > 0 ? orderMoney : refundMoney) * 100));
				// Both fees are in cents, so a refund of 5.00 sends 500. With orderMoney left at
				// 0, total_fee equals refund_fee, which the doc comment treats as a full refund.
				bizEntity.SetValue("refund_fee", Convert.ToInt32(refundMoney * 100));
				bizEntity.SetValue("nonce_str", Guid.NewGuid().ToString("N"));
				bizEntity.SetValue("sign", bizEntity.CreateSign(apiKey));

				//响应结果
				WctPayEntity resultEntity = new WctPayEntity();
				// Only this call passes certificate bytes and the merchant number to PostUrl.
				string result = RequestHelper.PostUrl(requestUrl, bizEntity.ToXml(), RequestHelper.PostEnum.Xml, null, certificateBytes, mchID, "", "", 120000, "UTF-8");
				// Success needs a valid sign and both codes SUCCESS. The echoed refund and order
				// numbers must match, and refund_fee in cents times 0.01 must equal refundMoney
				// ("500" gives 5.00, which equals 5). refund_id must also be non-empty.
				if (resultEntity.FromXml(result, true, apiKey) && resultEntity.GetValue("return_code").ToString() == "SUCCESS" && resultEntity.GetValue("result_code").ToString() == "SUCCESS" && resultEntity.GetValue("out_refund_no").ToString() == refundNo && resultEntity.GetValue("out_trade_no").ToString() == orderNo && Convert.ToDecimal(resultEntity.GetValue("refund_fee")) * 0.01M == refundMoney && resultEntity.IsSet("refund_id") && !string.IsNullOrEmpty(resultEntity.GetValue("refund_id").ToString()))
				{
					return resultEntity.GetValue("refund_id").ToString();
				}
				// A failed refund gets an error message only when the reply carries a non-empty
				// err_code_des; otherwise it is left empty.
				if (resultEntity.IsSet("err_code_des") && !string.IsNullOrEmpty(resultEntity.GetValue("err_code_des").ToString()))
				{
					errorMessage = resultEntity.GetValue("err_code_des").ToString();
				}
			}
			catch (Exception ex)
			{
				// On an exception errorMessage stays empty, and the caller sees only an empty
				// refund id.
				LogHelper.Warn("退款订单时微信接口异常 || " + ex.ToString());
			}

			return string.Empty;
		}
		#endregion

		#region 查询订单
		/// <summary>
		/// 查询订单
		/// </summary>
		/// <param name="appID">公众号AppID</param>
		/// <param name="mchID">商户号</param>
		/// <param name="apiKey">API秘钥</param>
		/// <param name="orderNo">订单号</param>
		public static object QueryOrder(string appID, string mchID, string apiKey, string orderNo)
		{
			try
			{
				//请求地址
				string requestUrl = "https://api.mch.weixin.qq.com/pay/orderquery";

				//业务参数
				WctPayEntity bizEntity = new WctPayEntity();
				bizEntity.SetValue("appid", appID);
				bizEntity.SetValue("mch_id", mchID);
				bizEntity.SetValue("out_trade_no", orderNo);
				bizEntity.SetValue("nonce_str", Guid.NewGuid().ToString("N"));
				bizEntity.SetValue("sign", bizEntity.CreateSign(apiKey));

				//响应结果
				WctPayEntity resultEntity = new WctPayEntity();
				string result = RequestHelper.PostUrl(requestUrl, bizEntity.ToXml(), RequestHelper.PostEnum.Xml, null, null, "", "", "", 120000, "UTF-8");
				// The reply's sign is checked with the same key, and both return_code and
				// result_code must be SUCCESS before a model is built.
				if (!string.IsNullOrEmpty(result) && resultEntity.FromXml(result, true, apiKey) && resultEntity.GetValue("return_code").ToString() == "SUCCESS" && resultEntity.GetValue("result_code").ToString() == "SUCCESS")
				{
					//返回结果
					dynamic returnModel = new ExpandoObject();

					//订单存在且支付成功
					if (resultEntity.GetValue("out_trade_no").ToString() == orderNo && resultEntity.GetValue("trade_state").ToString() == "SUCCESS")
					{
						// Status 1 means the echoed order number matches and trade_state is
						// SUCCESS.
						returnModel.Status = 1;
						// total_fee comes back in cents, so 1234 becomes 12.34.
						returnModel.OrderMoney = Convert.ToDecimal(resultEntity.GetValue("total_fee")) * 0.01M;
						returnModel.TradeNo = resultEntity.GetValue("transaction_id").ToString();
						// time_end is read exactly as yyyyMMddHHmmss, and a different form throws
						// into the catch below.
						returnModel.TradeTime = DateTime.ParseExact(resultEntity.GetValue("time_end").ToString(), "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
					}
					else
					{
						// Status 0 covers any other trade_state or a mismatched order number, and
						// no other property is set.
						returnModel.Status = 0;
					}

					//返回
					return returnModel;
				}
				// The raw reply is logged when it is empty, fails the sign check, or lacks SUCCESS
				// codes.
				LogHelper.Warn("查询订单信息时微信接口返回 || " + result);
			}
			catch (Exception ex)
			{
				LogHelper.Warn("查询订单信息时微信接口异常 || " + ex.ToString());
			}

			// null means the query itself failed, which is distinct from Status 0.
			return null;
		}
		#endregion
	}
}
