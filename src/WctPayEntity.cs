using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace FENRODOR.XF.Core.Utility
{
	/// <summary>
	/// 微信支付相关操作的实体类
	/// </summary>
	public sealed class WctPayEntity
	{
		/// <summary>
		/// 数据集合
		/// </summary>
		private SortedDictionary<string, object> sortedDictionary = new SortedDictionary<string, object>();

		#region SetValue(赋值)
		/// <summary>
		/// 赋值
		/// </summary>
		/// <param name="key">键</param>
		/// <param name="value">值</param>
		public void SetValue(string key, object value)
		{
			// Setting an existing key overwrites its value.
			sortedDictionary[key] = value;
		}
		#endregion

		#region GetValue(获取值)
		/// <summary>
		/// 获取值
		/// </summary>
		/// <param name="key">键</param>
		public object GetValue(string key)
		{
			object o = null;
			sortedDictionary.TryGetValue(key, out o);
			return o;
		}
		#endregion

		#region IsSet(是否存在值)
		/// <summary>
		/// 是否存在值
		/// </summary>
		/// <param name="key">键</param>
		public bool IsSet(string key)
		{
			object o = null;
			sortedDictionary.TryGetValue(key, out o);
			// A key that exists with a null value counts as not set.
			return o != null;
		}
		#endregion

		#region ToXml(转换成Xml)
		/// <summary>
		/// 转换成Xml
		/// </summary>
		public string ToXml()
		{
			string xml = "<xml>";

			foreach (KeyValuePair<string, object> keyValuePair in sortedDictionary)
			{
				if (keyValuePair.Value == null)
				{
					continue;
				}
				// String values are wrapped in CDATA. Other types, such as the integer amounts,
				// are written with ToString().
				if (keyValuePair.Value.GetType() == typeof(string))
				{
					xml += "<" + keyValuePair.Key + "><![CDATA[" + keyValuePair.Value + "]]></" + keyValuePair.Key + ">";
				}
				else
				{
					xml += "<" + keyValuePair.Key + ">" + keyValuePair.Value.ToString() + "</" + keyValuePair.Key + ">";
				}
			}
			xml += "</xml>";

			return xml;
		}
		#endregion

		#region ToJson(转换成Json)
		/// <summary>
		/// 转换成Json
		/// </summary>
		public string ToJson()
		{
			return JsonHelper.Serialize(sortedDictionary);
		}
		#endregion

		#region FromXml(格式化xml)
		/// <summary>
		/// 格式化xml
		/// </summary>
		/// <param name="xml">xml字符串</param>
		/// <param name="checkSign">是否验证Sign</param>
		/// <param name="apiKey">API密钥</param>
		public bool FromXml(string xml, bool checkSign, string apiKey = "")
		{
			if (string.IsNullOrEmpty(xml))
			{
				return false;
			}

			XmlDocument doc = new XmlDocument();
			// With no resolver, external entities or DTDs referenced by the reply are not fetched.
			doc.XmlResolver = null;
			try
			{
				doc.LoadXml(xml);
				XmlNode xmlNode = doc.DocumentElement;
				XmlNodeList nodes = xmlNode.ChildNodes;
				foreach (XmlNode xn in nodes)
				{
					// Every child of the root element is stored as text, overwriting any value set
					// earlier. For a duplicate element the last one wins.
					sortedDictionary[xn.Name] = xn.InnerText;
				}

				// When checkSign is true, a parse alone is not enough; the received sign must
				// match one recomputed from the received fields.
				return checkSign ? CheckSign(apiKey) : true;
			}
			catch
			{
			}

			// Malformed XML is swallowed and reported as false.
			return false;
		}
		#endregion

		#region CreateSign(创建Sign)
		/// <summary>
		/// 创建Sign
		/// </summary>
		/// <param name="apiKey">API密钥</param>
		public string CreateSign(string apiKey)
		{
			StringBuilder sign = new StringBuilder();
			// The signed string is the sorted key=value pairs, then "&key=" and the API key. Its
			// MD5 is written as uppercase hex.
			foreach (byte b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(ToUrl() + "&key=" + apiKey)))
			{
				sign.Append(b.ToString("x2"));
			}

			return sign.ToString().ToUpper();
		}
		#endregion

		#region CheckSign(检查Sign)
		/// <summary>
		/// 检查Sign
		/// </summary>
		/// <param name="apiKey">API密钥</param>
		public bool CheckSign(string apiKey)
		{
			// An absent or empty sign always fails.
			return IsSet("sign") && !string.IsNullOrEmpty(GetValue("sign").ToString()) && GetValue("sign").ToString() == CreateSign(apiKey);
		}
		#endregion

		#region ToUrl(格式化URL)
		/// <summary>
		/// 格式化URL
		/// </summary>
		private string ToUrl()
		{
			string url = string.Empty;

			foreach (KeyValuePair<string, object> keyValuePair in sortedDictionary)
			{
				// The sign itself and empty values are left out, so an empty field and a missing
				// one sign the same.
				if (keyValuePair.Key != "sign" && keyValuePair.Value != null && !string.IsNullOrEmpty(keyValuePair.Value.ToString()))
				{
					url += keyValuePair.Key + "=" + keyValuePair.Value + "&";
				}
			}

			return url.Trim('&');
		}
		#endregion
	}
}
