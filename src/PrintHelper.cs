/*
 * Lays out an order receipt as one marked-up text for a remote printer service, signs the request
 * and posts it, reporting whether the service answered with state "1". PrintOrder builds the text
 * from OrderInfo and its GoodsInfo list, takes a timestamp, and hands partner, machine code and
 * that timestamp to CreateSign, which derives the MD5 sign sent with them. The time string must be
 * identical in the signature and the post body, so it is computed once. Any exception, from a null
 * field to a network or parse failure, gives false.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 打印辅助类
    /// </summary>
    public sealed class PrintHelper
    {
        /// <summary>
        /// 打印订单
        /// </summary>
        /// <param name="partnerNo">用户ID</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="printerCode">打印机编号</param>
        /// <param name="printerKey">打印机密钥</param>
        /// <param name="orderInfo">订单信息</param>
        /// <returns>打印结果</returns>
        public static bool PrintOrder(string partnerNo, string apiKey, string printerCode, string printerKey, OrderInfo orderInfo)
        {
            try
            {
                // The receipt is one string with no real line breaks. Each "\\r" in these literals
                // is a backslash followed by r, sent to the service as two characters. The tags,
                // the "@@2" prefixes and the 32-character rule lines pass through untouched.
                StringBuilder sb = new StringBuilder();
                // Each value sits between literal square brackets, so a HeadName of "A" yields
                // "<center><FS>  *** [A] ***</FS></center>".
                sb.Append(string.Format("<center><FS>  *** [{0}] ***</FS></center>", orderInfo.HeadName));
                sb.Append("********************************");
                sb.Append(string.Format("<center><FS>  --[{0}]--</FS></center>", orderInfo.PayName));
                sb.Append(string.Format("<center><FS>  [{0}]</FS></center>", orderInfo.TitleName));
                sb.Append("................................");
                sb.Append(string.Format("订单编号:[{0}]\\r", orderInfo.OrderNo));
                // PayTime prints with seconds and SaleDate as a date only. Both take the DateTime
                // values as given, with no time-zone conversion.
                sb.Append(string.Format("下单时间:[{0}]\\r", orderInfo.PayTime.ToString("yyyy-MM-dd HH:mm:ss")));
                sb.Append(string.Format("订餐日期:[{0}]\\r", orderInfo.SaleDate.ToString("yyyy-MM-dd")));
                sb.Append(string.Format("订餐餐段:[{0}]\\r", orderInfo.MealTypeName));
                sb.Append("................................");
                sb.Append("@@2商品        数量        单价\\r");
                // GoodsList must not be null, because a null list throws here and the whole print
                // returns false. An empty list prints only the column header.
                for (int i = 0; i < orderInfo.GoodsList.Count; i++)
                {
                    // Prints one row per item, with the unit price always at two decimals: 2 items
                    // at 3.5 print as "@@2[Rice]  x[2]  ￥[3.50]\\r".
                    sb.Append(string.Format("@@2[{0}]  x[{1}]  ￥[{2}]\\r", orderInfo.GoodsList[i].GoodsName, orderInfo.GoodsList[i].Num.ToString(), orderInfo.GoodsList[i].Price.ToString("0.00")));
                }
                sb.Append("................................");
                // The three totals print exactly as supplied. Nothing here checks that GoodsAmount
                // minus OrderRebate equals OrderAmount.
                sb.Append(string.Format("<FS>小计:￥[{0}]</FS>\\r", orderInfo.GoodsAmount.ToString("0.00")));
                sb.Append(string.Format("<FS>优惠:￥[{0}]</FS>\\r", orderInfo.OrderRebate.ToString("0.00")));
                sb.Append(string.Format("<FS>已付:￥[{0}]</FS>\\r", orderInfo.OrderAmount.ToString("0.00")));
                sb.Append("................................");
                // Consignee and phone always print, giving "[]:[]" when both are null or empty.
                // The address and remark lines are left out when null or empty.
                sb.Append(string.Format("<FS><FB>[{0}]:[{1}]</FB></FS>\\r", orderInfo.OrderConsignee, orderInfo.OrderPhone));
                if (!string.IsNullOrEmpty(orderInfo.OrderAddress))
                {
                    sb.Append(string.Format("<FS><FB>[{0}]</FB></FS>\\r", orderInfo.OrderAddress));
                }
                if (!string.IsNullOrEmpty(orderInfo.OrderRemark))
                {
                    sb.Append(string.Format("<FS><FB>[{0}]</FB></FS>\\r", orderInfo.OrderRemark));
                }
                sb.Append("********************************");
                sb.Append("<center><FS>  *** 完 ***</FS></center>");

                string time = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
                // SortedDictionary walks these keys in the order machine_code, partner, time, and
                // CreateSign builds its signed text in that order.
                SortedDictionary<string, string> sortedDictionary = new SortedDictionary<string, string>
                {
                    { "partner", partnerNo },
                    { "machine_code", printerCode },
                    { "time", time }
                };

                // Only partner, machine_code and time are signed; content is URL-encoded, so
                // characters such as & or = in order data stay in it.
                string postUrlQuery = string.Format("partner={0}&machine_code={1}&content={2}&sign={3}&time={4}", partnerNo, printerCode, System.Web.HttpUtility.UrlEncode(sb.ToString()), CreateSign(sortedDictionary, apiKey, printerKey), time);
                // The reply is parsed as JSON, and only a "state" of "1" counts as printed. Any
                // other value, or a body that cannot be parsed, ends in false.
                return JsonHelper.GetString(JsonHelper.Deserialize<dynamic>(RequestHelper.PostUrl("http://open.10ss.net:8888/", postUrlQuery, RequestHelper.PostEnum.Key_Value)), "state") == "1";
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 创建签名
        /// </summary>
        /// <param name="sortedDictionary">待签名参数</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="machineKey">打印机密钥</param>
        /// <returns>加密串</returns>
        private static string CreateSign(SortedDictionary<string, string> sortedDictionary, string apiKey, string machineKey)
        {
            // Keys and values are joined with no separators in dictionary order, then wrapped by
            // the two keys. For partner "p1", machine_code "m1" and time "100", the hashed text is
            // apiKey + "machine_codem1partnerp1time100" + machineKey, and the MD5Helper result is
            // upper-cased.
            StringBuilder encryptTemp = new StringBuilder();
            foreach (var pair in sortedDictionary)
            {
                encryptTemp.Append(pair.Key).Append(pair.Value);
            }
            return new MD5Helper().Encrypt(apiKey + encryptTemp.ToString() + machineKey).ToUpper();
        }

        /// <summary>
        /// 订单信息
        /// </summary>
        public sealed class OrderInfo
        {
            /// <summary>
            /// 头部标题
            /// </summary>
            public string HeadName { get; set; }
            /// <summary>
            /// 支付标题
            /// </summary>
            public string PayName { get; set; }
            /// <summary>
            /// 打印标题
            /// </summary>
            public string TitleName { get; set; }
            /// <summary>
            /// 订单编号
            /// </summary>
            public string OrderNo { get; set; }
            /// <summary>
            /// 下单时间
            /// </summary>
            public DateTime PayTime { get; set; }
            /// <summary>
            /// 就餐日期
            /// </summary>
            public DateTime SaleDate { get; set; }
            /// <summary>
            /// 餐段名称
            /// </summary>
            public string MealTypeName { get; set; }
            /// <summary>
            /// 商品金额
            /// </summary>
            public decimal GoodsAmount { get; set; }
            /// <summary>
            /// 订单优惠
            /// </summary>
            public decimal OrderRebate { get; set; }
            /// <summary>
            /// 订单实付
            /// </summary>
            public decimal OrderAmount { get; set; }
            /// <summary>
            /// 配送昵称
            /// </summary>
            public string OrderConsignee { get; set; }
            /// <summary>
            /// 配送电话
            /// </summary>
            public string OrderPhone { get; set; }
            /// <summary>
            /// 配送地址
            /// </summary>
            public string OrderAddress { get; set; }
            /// <summary>
            /// 订单备注
            /// </summary>
            public string OrderRemark { get; set; }
            /// <summary>
            /// 商品列表
            /// </summary>
            public List<GoodsInfo> GoodsList { get; set; }
        }

        /// <summary>
        /// 商品信息
        /// </summary>
        public sealed class GoodsInfo
        {
            /// <summary>
            /// 商品名称
            /// </summary>
            public string GoodsName { get; set; }
            /// <summary>
            /// 商品价格
            /// </summary>
            public decimal Price { get; set; }
            /// <summary>
            /// 商品数量
            /// </summary>
            public int Num { get; set; }
        }
    }
}
