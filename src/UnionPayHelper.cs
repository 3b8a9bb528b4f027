/*
 * Builds signed requests to a payment gateway's unified-order web API to place, scan, refund and
 * query orders, and checks the signature on each JSON reply. Each public helper fills a
 * UnionPayEntity with the request fields and signs them last with the app private key. It posts
 * them as URL-encoded key=value pairs, then loads the reply into a second entity whose FromJson
 * verifies the reply against the gateway public key before any field is read. The helpers return
 * false or null on an empty or unverified reply, on exceptions, or on a non-SUCCESS retcode, and
 * they log only exceptions. Amounts go out as whole hundredths of the decimal value, and
 * QueryOrder divides them back by 100.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

using System.Security.Cryptography;


namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 通联支付帮助类（【通联收单】【商户版】平台接口调）
    /// </summary>
    /// <remarks>通联文档位置：https://service.allinpay.com/opus/mediaFile!mediaPreDown.action?openId=MzE0NjA4OA==#dynamicFogge====2019.3.11</remarks>
    public sealed class UnionPayHelper
    {
        /// <summary>
        /// 支付类型
        /// </summary>
        public enum UnionEnum
        {
            /// <summary>
            /// 微信 统一下单
            /// </summary>
            W01,
            /// <summary>
            /// 微信 jsapi
            /// </summary>
            W02,
            /// <summary>
            /// 微信 小程序
            /// </summary>
            W03,
            /// <summary>
            /// 微信 原生扫码
            /// </summary>
            W04,
            /// <summary>
            /// 微信 付宝码
            /// </summary>
            W06,
            /// <summary>
            /// 支付宝 wap手机网页
            /// </summary>
            A01,
            /// <summary>
            /// 支付宝 小程序支付（支持花呗分期放款）
            /// </summary>
            A02,
            /// <summary>
            /// 支付宝 原码支付
            /// </summary>
            A04,
            /// <summary>
            /// qq钱包 
            /// </summary>
            Q01,
            /// <summary>
            /// qq钱包 jsapi
            /// </summary>
            Q02,
            /// <summary>
            /// qq钱包 被扫
            /// </summary>
            Q04,
            /// <summary>
            /// 云闪付WAP（手机网页）
            /// </summary>
            U01,
            /// <summary>
            /// 云闪付被付
            /// </summary>
            U04
        }

        /// <summary>
        /// 统一下单（统一下单+扫码二维码）
        /// </summary>
        /// <returns></returns>
        public static bool UnifiedOrder(string appID, string cusID, string appPrivateKey, string unionPublicKey, UnionEnum unionEnum, string orderNo, string orderSubject, decimal orderMoney, string notifyUrl, string customParams, out string trxID, out string payInfo, out string errorMessage, bool isCreditCard = true)
        {
            // The out values are set up front, so every failure path, including a caught
            // exception, returns false with empty IDs and this default message.
            trxID = string.Empty;
            payInfo = string.Empty;
            errorMessage = "通联接口异常";
            try
            {
                string strPostUrl = "https://vsp.allinpay.com/apiweb/unitorder/pay";
                UnionPayEntity entityPost = new UnionPayEntity();
                entityPost.SetValue("appid", appID);
                entityPost.SetValue("cusid", cusID);
                entityPost.SetValue("version", "11");
                entityPost.SetValue("signtype", "RSA");
                entityPost.SetValue("validtime", 1);
                // The "N" format gives 32 hex digits without hyphens, and the value changes on
                // each call.
                entityPost.SetValue("randomstr", Guid.NewGuid().ToString("N"));
                // The enum member's own name, such as W01, is the value sent as paytype.
                entityPost.SetValue("paytype", unionEnum.ToString());
                entityPost.SetValue("reqsn", orderNo);
                entityPost.SetValue("body", orderSubject);
                // The amount is sent as an integer count of hundredths: 12.34 becomes 1234.
                entityPost.SetValue("trxamt", Convert.ToInt32(orderMoney * 100));
                entityPost.SetValue("notify_url", notifyUrl);
                entityPost.SetValue("remark", customParams);
                // limit_pay is set only when credit cards are refused. Otherwise the key is never
                // set, so neither the posted body nor the signed string contains it.
                if (!isCreditCard)
                {
                    entityPost.SetValue("limit_pay", "no_credit");
                }
                // Signing must come after every other SetValue. The signature covers only the
                // fields present now, so a field added later would be posted but not signed.
                entityPost.SetValue("sign", entityPost.CreateSign(appPrivateKey));
                UnionPayEntity entityGet = new UnionPayEntity();
                // FromJson returns false for an empty reply, unparseable JSON or a failed
                // signature check. The method then falls through to return false with the default
                // message.
                if (entityGet.FromJson(RequestHelper.PostUrl(strPostUrl, entityPost.ToKeyValue(), RequestHelper.PostEnum.Key_Value, null, null, "", "", "", 2 * 60 * 1000, "UTF-8"), unionPublicKey))
                {
                    // Success needs both retcode SUCCESS, compared after upper-casing, and
                    // trxstatus 0000. A SUCCESS with any other status takes the error branch.
                    if (entityGet.GetValue("retcode") != null && entityGet.GetValue("retcode").ToString().ToUpper() == "SUCCESS")
                    {
                        if (entityGet.GetValue("trxstatus") != null && entityGet.GetValue("trxstatus").ToString() == "0000")
                        {
                            trxID = entityGet.GetValue("trxid").ToString();
                            payInfo = entityGet.GetValue("payinfo").ToString();
                            errorMessage = string.Empty;
                            return true;
                        }
                        else
                        {
                            // errmsg is preferred, and retmsg is read only when errmsg is absent.
                            errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                        }
                    }
                    else
                    {
                        errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from building, posting or reading the reply is logged here and
                // ends in the false return below.
                LogHelper.Warn("统一支付时通联接口异常 || " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// 统一扫码
        /// </summary>
        /// <returns></returns>
        public static bool UnifiedScan(string appID, string cusID, string appPrivateKey, string unionPublicKey, string barCode, string orderNo, string orderSubject, decimal orderMoney, string customParams, out string trxID, out string errorMessage, bool isCreditCard = true)
        {
            trxID = string.Empty;
            errorMessage = "通联接口异常";
            try
            {
                // Unlike UnifiedOrder, this request sends no paytype, validtime or notify_url.
                // authcode carries the scanned barcode instead.
                string strPostUrl = "https://vsp.allinpay.com/apiweb/unitorder/scanqrpay";
                UnionPayEntity entityPost = new UnionPayEntity();
                entityPost.SetValue("appid", appID);
                entityPost.SetValue("cusid", cusID);
                entityPost.SetValue("version", "11");
                entityPost.SetValue("signtype", "RSA");
                entityPost.SetValue("authcode", barCode);
                entityPost.SetValue("randomstr", Guid.NewGuid().ToString("N"));
                entityPost.SetValue("reqsn", orderNo);
                entityPost.SetValue("body", orderSubject);
                entityPost.SetValue("trxamt", Convert.ToInt32(orderMoney * 100));
                entityPost.SetValue("remark", customParams);
                if (!isCreditCard)
                {
                    entityPost.SetValue("limit_pay", "no_credit");
                }
                entityPost.SetValue("sign", entityPost.CreateSign(appPrivateKey));
                UnionPayEntity entityGet = new UnionPayEntity();
                if (entityGet.FromJson(RequestHelper.PostUrl(strPostUrl, entityPost.ToKeyValue(), RequestHelper.PostEnum.Key_Value, null, null, "", "", "", 2 * 60 * 1000, "UTF-8"), unionPublicKey))
                {
                    if (entityGet.GetValue("retcode") != null && entityGet.GetValue("retcode").ToString().ToUpper() == "SUCCESS")
                    {
                        if (entityGet.GetValue("trxstatus") != null)
                        {
                            // Both 0000 and 2000 count as success here. errorMessage is set to the
                            // status code rather than emptied, so the caller can tell which one it
                            // got.
                            if (entityGet.GetValue("trxstatus").ToString() == "0000" || entityGet.GetValue("trxstatus").ToString() == "2000")
                            {
                                trxID = entityGet.GetValue("trxid").ToString();
                                errorMessage = entityGet.GetValue("trxstatus").ToString();
                                return true;
                            }
                        }
                        // Reached when trxstatus is missing or holds any code other than the two
                        // accepted above.
                        errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                    }
                    else
                    {
                        errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("统一扫码时通联接口异常 || " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <returns></returns>
        public static bool RefundOrder(string appID, string cusID, string appPrivateKey, string unionPublicKey, string orderNo, string refundNo, decimal refundMoney, out string trxID, out string errorMessage)
        {
            trxID = string.Empty;
            errorMessage = "通联接口异常";
            try
            {
                string strPostUrl = "https://vsp.allinpay.com/apiweb/unitorder/refund";
                UnionPayEntity entityPost = new UnionPayEntity();
                entityPost.SetValue("appid", appID);
                entityPost.SetValue("cusid", cusID);
                entityPost.SetValue("version", "11");
                entityPost.SetValue("signtype", "RSA");
                entityPost.SetValue("randomstr", Guid.NewGuid().ToString("N"));
                // The refund names the original order through oldreqsn and uses refundNo as its
                // own request number.
                entityPost.SetValue("oldreqsn", orderNo);
                entityPost.SetValue("reqsn", refundNo);
                // The refund amount goes out in hundredths, so 5.00 becomes 500.
                entityPost.SetValue("trxamt", Convert.ToInt32(refundMoney * 100));
                entityPost.SetValue("sign", entityPost.CreateSign(appPrivateKey));
                UnionPayEntity entityGet = new UnionPayEntity();
                if (entityGet.FromJson(RequestHelper.PostUrl(strPostUrl, entityPost.ToKeyValue(), RequestHelper.PostEnum.Key_Value, null, null, "", "", "", 2 * 60 * 1000, "UTF-8"), unionPublicKey))
                {
                    if (entityGet.GetValue("retcode") != null && entityGet.GetValue("retcode").ToString().ToUpper() == "SUCCESS")
                    {
                        if (entityGet.GetValue("trxstatus") != null && entityGet.GetValue("trxstatus").ToString() == "0000")
                        {
                            trxID = entityGet.GetValue("trxid").ToString();
                            errorMessage = string.Empty;
                            return true;
                        }
                        else
                        {
                            errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                        }
                    }
                    else
                    {
                        errorMessage = entityGet.GetValue("errmsg") != null ? entityGet.GetValue("errmsg").ToString() : entityGet.GetValue("retmsg").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("退款支付订单时通联接口异常 || " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// 查询订单信息
        /// </summary>
        /// <returns></returns>
        public static dynamic QueryOrder(string appID, string cusID, string appPrivateKey, string unionPublicKey, string orderNo)
        {
            // A null from the detail query (no verified reply or a non-SUCCESS retcode) gives a
            // null result. Otherwise an object with Status is always returned.
            UnionPayEntity entity = QueryOrderForDetail(appID, cusID, appPrivateKey, unionPublicKey, orderNo);
            if (entity != null)
            {
                dynamic model = new ExpandoObject();
                // IsSet rules out a missing or null trxstatus before ToString is called on it.
                if (entity.IsSet("trxstatus") && entity.GetValue("trxstatus").ToString() == "0000")
                {
                    model.Status = 1;
                    // trxamt is divided back by 100 and rounded to two places, so 1234 gives
                    // 12.34.
                    model.OrderMoney = Math.Round(Convert.ToDecimal(entity.GetValue("trxamt")) / 100, 2, MidpointRounding.AwayFromZero);
                    model.TradeNo = entity.GetValue("trxid").ToString();
                    // fintime must be fourteen digits in year, month, day, hour, minute, second
                    // order, or ParseExact throws to the caller.
                    model.TradeTime = DateTime.ParseExact(entity.GetValue("fintime").ToString(), "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                }
                else
                {
                    // Any status other than 0000, including none, gives Status 0 with no other
                    // members set.
                    model.Status = 0;
                }
                return model;
            }
            return null;
        }

        /// <summary>
        /// 查询订单信息（详细）
        /// </summary>
        /// <returns></returns>
        public static UnionPayEntity QueryOrderForDetail(string appID, string cusID, string appPrivateKey, string unionPublicKey, string orderNo)
        {
            try
            {
                string strPostUrl = "https://vsp.allinpay.com/apiweb/unitorder/query";
                UnionPayEntity entityPost = new UnionPayEntity();
                entityPost.SetValue("appid", appID);
                entityPost.SetValue("cusid", cusID);
                // orgid is sent with the same value as cusid.
                entityPost.SetValue("orgid", cusID);
                entityPost.SetValue("version", "11");
                entityPost.SetValue("signtype", "RSA");
                entityPost.SetValue("randomstr", Guid.NewGuid().ToString("N"));
                // The order is looked up by its reqsn, the same number passed as orderNo when it
                // was placed.
                entityPost.SetValue("reqsn", orderNo);
                entityPost.SetValue("sign", entityPost.CreateSign(appPrivateKey));
                UnionPayEntity entityGet = new UnionPayEntity();
                if (entityGet.FromJson(RequestHelper.PostUrl(strPostUrl, entityPost.ToKeyValue(), RequestHelper.PostEnum.Key_Value, null, null, "", "", "", 2 * 60 * 1000, "UTF-8"), unionPublicKey))
                {
                    if (entityGet.GetValue("retcode") != null && entityGet.GetValue("retcode").ToString().ToUpper() == "SUCCESS")
                    {
                        // The whole verified reply is returned so callers can read any field.
                        // trxstatus is not checked at this level, which is why QueryOrder tests
                        // it.
                        return entityGet;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, a failed verification or a non-SUCCESS retcode, the method
                // returns null.
                LogHelper.Warn("查询订单信息时通联接口异常 || " + ex.ToString());
            }
            return null;
        }
    }


    /// <summary>
    /// 通联支付请求/响应数据
    /// </summary>
    public sealed class UnionPayEntity
    {
        /// <summary>
        /// Keys stay sorted, which gives ToUrl the fixed field order that both signing and
        /// verification rely on. FromJson replaces this whole dictionary with the parsed reply.
        /// </summary>
        private SortedDictionary<string, object> sortedDictionary = new SortedDictionary<string, object>();

        /// <summary>
        /// 设置
        /// </summary>
        public void SetValue(string key, object value)
        {
            // Indexer assignment overwrites an existing key instead of throwing, so setting a key
            // twice keeps the last value.
            this.sortedDictionary[key] = value;
        }

        /// <summary>
        /// 获取
        /// </summary>
        public object GetValue(string key)
        {
            object result = null;
            // A missing key leaves result null, so callers must check for null before calling
            // ToString.
            this.sortedDictionary.TryGetValue(key, out result);
            return result;
        }

        /// <summary>
        /// 判断是否已设置
        /// </summary>
        public bool IsSet(string key)
        {
            object o = null;
            this.sortedDictionary.TryGetValue(key, out o);
            // Returns false both for an absent key and for a key whose value is null.
            return (o != null);
        }

        /// <summary>
        /// 转换成key=value字符串
        /// </summary>
        public string ToKeyValue()
        {
            string result = string.Empty;
            foreach (KeyValuePair<string, object> kv in this.sortedDictionary)
            {
                // Null or empty-string values are skipped, so the posted fields match the keys
                // ToUrl signs, apart from sign.
                if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.ToString()))
                {
                    // Only values are URL-encoded, and keys are written as they stand.
                    result += kv.Key + "=" + System.Web.HttpUtility.UrlEncode(kv.Value.ToString()) + "&";
                }
            }
            // Trim removes the trailing separator, and an entity with no non-empty values yields
            // an empty string.
            return result.Trim('&');
        }

        /// <summary>
        /// 从Json结构中复制
        /// </summary>
        public bool FromJson(string strJson, string unionPublicKey)
        {
            // A null or empty reply returns false without touching the current fields.
            if (!string.IsNullOrEmpty(strJson))
            {
                // Any exception from parsing or verifying is swallowed and reported as false.
                try
                {
                    // Deserializing into a sorted dictionary puts the reply's fields in key order
                    // before CheckSign rebuilds the string to verify.
                    this.sortedDictionary = JsonHelper.Deserialize<SortedDictionary<string, object>>(strJson);
                    return this.CheckSign(unionPublicKey);
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// 生成签名（私钥加密）
        /// </summary>
        /// <returns></returns>
        public string CreateSign(string appPrivateKey)
        {
            // A new SHA1 instance is created and disposed on each call and passed to RSAHelper as
            // the hash to use.
            using (SHA1 signType = SHA1.Create())
            {
                // The Base64 signature is kept as it is; ToKeyValue URL-encodes it with every other
                // value when the fields are posted.
                return RSAHelper.Sign(appPrivateKey, this.ToUrl(), signType);
            }
        }

        /// <summary>
        /// 检查签名（公钥验证）
        /// </summary>
        public bool CheckSign(string unionPublicKey)
        {
            using (SHA1 signType = SHA1.Create())
            {
                // Short-circuit order matters: a missing or empty sign returns false before the
                // RSA check runs.
                return this.IsSet("sign") && !string.IsNullOrEmpty(this.GetValue("sign").ToString()) && RSAHelper.Verify(unionPublicKey, this.ToUrl(), this.GetValue("sign").ToString(), signType);
            }
        }

        /// <summary>
        /// Builds the string that is signed and verified. It joins the sorted key=value pairs with
        /// &amp;, leaves out sign and any null or empty values, and, unlike ToKeyValue, does not
        /// encode the values.
        /// </summary>
        private string ToUrl()
        {
            string result = string.Empty;
            foreach (KeyValuePair<string, object> kv in this.sortedDictionary)
            {
                if (kv.Key != "sign" && kv.Value != null && !string.IsNullOrEmpty(kv.Value.ToString()))
                {
                    // Concatenation uses each value's own ToString, so trxamt 1234 is written as
                    // trxamt=1234.
                    result += kv.Key + "=" + kv.Value + "&";
                }
            }
            // Trim drops the trailing separator, so the last pair ends the string.
            return result.Trim('&');
        }
    }
}
