/*
 * Sends HTTP GET and POST requests through HttpWebRequest and converts between key=value&...
 * strings and dictionaries sorted by ordinal key. PostUrl and GetUrl both build their request in
 * CreateRequest and read the whole body in ReadResponse, decoding it with the encoding name given.
 * Both return an empty string on any failure, so an error status, a timeout and an empty body look
 * the same to the caller. The conversion methods work in opposite directions, and the string built
 * always lists keys in the dictionary's sort order, whatever order they were parsed in.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：HTTP 请求。
    /// 说明：HTTP 请求与 URL 参数转换帮助类。
    /// </summary>
    public sealed class RequestHelper
    {
        #region 枚举定义

        /// <summary>
        /// POST 数据格式。
        /// </summary>
        public enum PostEnum
        {
            /// <summary>表单（key=value&amp;...）。</summary>
            Key_Value,
            /// <summary>JSON。</summary>
            Json,
            /// <summary>XML。</summary>
            Xml
        }

        #endregion

        #region 请求

        /// <summary>
        /// POST 请求。
        /// </summary>
        /// <param name="url">请求地址。</param>
        /// <param name="postData">请求数据。</param>
        /// <param name="postEnum">数据格式。</param>
        /// <param name="headers">请求头。</param>
        /// <param name="certificateBytes">客户端证书（PKCS#12）。</param>
        /// <param name="certificatePassword">客户端证书密码。</param>
        /// <param name="userName">用户名。</param>
        /// <param name="password">密码。</param>
        /// <param name="timeout">超时（毫秒）。</param>
        /// <param name="encoding">编码。</param>
        /// <returns>返回响应内容，失败返回String.Empty。</returns>
        public static string PostUrl(string url, string postData, PostEnum postEnum, Dictionary<string, string> headers = null, byte[] certificateBytes = null, string certificatePassword = "", string userName = "", string password = "", int timeout = 120000, string encoding = "UTF-8")
        {
            try
            {
                HttpWebRequest request = CreateRequest(url, "POST", headers, timeout, false);
                // Json gives application/json, Xml gives text/xml, and Key_Value gives
                // application/x-www-form-urlencoded, each with "; charset=" and the encoding name,
                // e.g. charset=UTF-8.
                request.ContentType = postEnum == PostEnum.Json ? "application/json; charset=" + encoding : postEnum == PostEnum.Xml ? "text/xml; charset=" + encoding : "application/x-www-form-urlencoded; charset=" + encoding;
                if (certificateBytes != null && certificateBytes.Length > 0)
                {
                    // The certificate goes into the machine key store, marked exportable; a wrong
                    // password throws, which the catch turns into an empty result. An empty array
                    // is treated like null.
                    request.ClientCertificates.Add(new X509Certificate2(certificateBytes, certificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable));
                }
                if (!string.IsNullOrEmpty(userName))
                {
                    // Credentials are set only when a user name is given; the password may be
                    // empty.
                    request.Credentials = new NetworkCredential(userName, password);
                }
                // The same encoding name sets the charset in the header and produces the bytes, so
                // the two agree; a null postData sends an empty body with ContentLength 0.
                byte[] data = Encoding.GetEncoding(encoding).GetBytes(postData ?? string.Empty);
                // ContentLength has to be set before GetRequestStream opens the body stream.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // GetResponse throws WebException for 4xx and 5xx status codes, so an error page
                // never reaches the caller; it gets String.Empty.
                return ReadResponse(request, encoding);
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// GET 请求。
        /// </summary>
        /// <param name="url">请求地址。</param>
        /// <param name="headers">请求头。</param>
        /// <param name="timeout">超时（毫秒）。</param>
        /// <param name="encoding">编码。</param>
        /// <param name="keepAlive">是否保持连接。</param>
        /// <returns>返回响应内容，失败返回String.Empty。</returns>
        public static string GetUrl(string url, Dictionary<string, string> headers = null, int timeout = 120000, string encoding = "UTF-8", bool keepAlive = false)
        {
            try
            {
                // Only GET lets the caller keep the connection alive; PostUrl always passes false.
                return ReadResponse(CreateRequest(url, "GET", headers, timeout, keepAlive), encoding);
            }
            catch
            {
            }
            return string.Empty;
        }

        // 创建请求，受限请求头通过属性设置。
        private static HttpWebRequest CreateRequest(string url, string method, Dictionary<string, string> headers, int timeout, bool keepAlive)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Timeout bounds getting the request stream and the response, ReadWriteTimeout each
            // read or write on those streams; both use the same milliseconds.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.KeepAlive = keepAlive;
            // A null dictionary adds no headers.
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                // User-Agent, Accept and Referer are restricted headers that Headers rejects, so
                // they go through properties; the names match without regard to case. Other
                // restricted names, such as Content-Type or Connection, make the indexer throw,
                // which the public methods turn into String.Empty.
                switch (header.Key.ToLower())
                {
                    case "user-agent":
                        request.UserAgent = header.Value;
                        break;
                    case "accept":
                        request.Accept = header.Value;
                        break;
                    case "referer":
                        request.Referer = header.Value;
                        break;
                    default:
                        request.Headers[header.Key] = header.Value;
                        break;
                }
            }
            return request;
        }

        // 读取响应内容。
        private static string ReadResponse(HttpWebRequest request, string encoding)
        {
            // The body is decoded with the caller's encoding, not the charset the response
            // declares; disposing the response releases the connection.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encoding)))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        #region 转换

        /// <summary>
        /// URL 参数转有序字典。
        /// </summary>
        /// <param name="text">key=value&amp;... 形式的字符串，值中可含“=”。</param>
        /// <param name="isUrlDecode">是否对值进行 URL 解码。</param>
        /// <returns>返回有序字典。</returns>
        public static SortedDictionary<string, string> UrlToSortedDictionary(string text, bool isUrlDecode)
        {
            // Ordinal order compares char codes, so uppercase keys come before lowercase ones,
            // e.g. "B" before "a".
            SortedDictionary<string, string> dic = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Empty pieces from "&&" or a trailing "&" are skipped; a null text gives an empty
            // dictionary.
            foreach (string pair in (text ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                // A piece needs a non-empty key before its first =: "a=1=2" gives a -> "1=2",
                // while "=x" and "flag" are dropped. A repeated key keeps its last value.
                if (index > 0)
                {
                    string value = pair.Substring(index + 1);
                    // Only values are decoded, as UTF-8, where "+" also becomes a space; keys are
                    // kept as written.
                    dic[pair.Substring(0, index)] = isUrlDecode ? HttpUtility.UrlDecode(value, Encoding.UTF8) : value;
                }
            }
            return dic;
        }

        /// <summary>
        /// 有序字典转 URL 参数。
        /// </summary>
        /// <param name="dic">有序字典。</param>
        /// <param name="isUrlEncode">是否对值进行 URL 编码。</param>
        /// <param name="isIncludeEmpty">是否包含值为空的参数。</param>
        /// <param name="excludeKeys">不参与拼接的键。</param>
        /// <returns>返回 key=value&amp;... 形式的字符串。</returns>
        public static string SortedDictionaryToUrl(SortedDictionary<string, string> dic, bool isUrlEncode, bool isIncludeEmpty = true, List<string> excludeKeys = null)
        {
            // Keys are never encoded. isIncludeEmpty false drops null or empty values, and
            // excludeKeys drops listed keys by exact match. E.g. {a: "x y", b: ""} with encoding
            // and isIncludeEmpty false gives "a=x+y". A null dic throws.
            return string.Join("&", dic.Where(item => (isIncludeEmpty || !string.IsNullOrEmpty(item.Value)) && (excludeKeys == null || !excludeKeys.Contains(item.Key)))
                .Select(item => item.Key + "=" + (isUrlEncode ? HttpUtility.UrlEncode(item.Value, Encoding.UTF8) : item.Value)));
        }

        #endregion
    }
}
