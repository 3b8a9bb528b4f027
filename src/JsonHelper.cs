/*
 * Wraps Json.NET so callers get a fallback value instead of an exception. Serialize and
 * Deserialize convert whole objects and swallow any error, while the Get helpers read one key from
 * an already parsed dynamic object. Each Get helper indexes the object by key. It returns the
 * caller's default when the object is null, when the value is missing or null, or when any
 * exception is thrown. The typed readers also treat an empty string value as missing, and
 * GetDecimal rounds to two places. No state is shared, so the methods can be called in any order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// Json工具类(该类中的Json可以是数组(DataTable序列化或JSON.stringify(list json)得到)格式或单个json格式,因此也包含了批量操作)
    /// </summary>
    public sealed class JsonHelper
    {
        /// <summary>
        /// 序列化
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize(Object obj)
        {
            string result = string.Empty;
            try
            {
                // Dates are written in a fixed year-month-day hour:minute:second pattern with no
                // fractional seconds and no zone offset, so any reader must expect that shape.
                JsonSerializerSettings setting = new JsonSerializerSettings();
                setting.Converters.Add(new IsoDateTimeConverter()
                {
                    DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
                });
                result = JsonConvert.SerializeObject(obj, setting);
            }
            catch 
            { }
            // An empty string here means serialization threw, because the catch leaves result
            // untouched.
            return result;
        }
        /// <summary>
        /// 反序列化
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T Deserialize<T>(string value)
        {
            try
            {
                // Null or empty input skips parsing and falls through to default(T), which is null
                // for reference types and 0 for int.
                if (!string.IsNullOrEmpty(value))
                {
                    return JsonConvert.DeserializeObject<T>(value);
                }
            }
            catch 
            { }
            // Reached both on empty input and on any parse or conversion error.
            return default(T);
        }
        /// <summary>
        /// 获取动态json（dynamic）中的字符串
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetString(dynamic dynJson, string keyName, string defaultValue = "")
        {
            try
            {
                // Both the null test and the cast index the object, so a dynJson without a string
                // indexer makes the runtime binder throw, and the catch then returns the default.
                return dynJson != null && dynJson[keyName] != null ? (string)dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取动态json（dynamic）中的bool
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static bool GetBool(dynamic dynJson, string keyName, bool defaultValue = false)
        {
            try
            {
                // The value must first convert to a non-empty string before the bool cast, so an
                // empty string value yields the default instead of an exception. If either cast
                // throws, the default is returned as well.
                return dynJson != null && dynJson[keyName] != null && !string.IsNullOrEmpty((string)dynJson[keyName]) ? (bool)dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取动态json（dynamic）中的int
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int GetInt(dynamic dynJson, string keyName, int defaultValue = 0)
        {
            try
            {
                // Same rules as GetBool, so a value that cannot convert to int, such as "abc",
                // ends in the catch with the default.
                return dynJson != null && dynJson[keyName] != null && !string.IsNullOrEmpty((string)dynJson[keyName]) ? (int)dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取动态json（dynamic）中的long
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static long GetLong(dynamic dynJson, string keyName, long defaultValue = 0)
        {
            try
            {
                // Same empty-string and failure rules as GetInt, using a long cast.
                return dynJson != null && dynJson[keyName] != null && !string.IsNullOrEmpty((string)dynJson[keyName]) ? (long)dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取动态json（dynamic）中的decimal
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static decimal GetDecimal(dynamic dynJson, string keyName, decimal defaultValue = 0)
        {
            try
            {
                // Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35,
                // -2.345 becomes -2.35, and 2.344 becomes 2.34. The default is returned as given,
                // without rounding.
                return dynJson != null && dynJson[keyName] != null && !string.IsNullOrEmpty((string)dynJson[keyName]) ?
                    Math.Round((decimal)dynJson[keyName], 2, MidpointRounding.AwayFromZero) : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取动态json（dynamic）中的DateTime
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static DateTime? GetDateTime(dynamic dynJson, string keyName, DateTime? defaultValue = null)
        {
            try
            {
                // With the null default, callers can tell a missing date from a real one, unless
                // they pass their own default.
                return dynJson != null && dynJson[keyName] != null && !string.IsNullOrEmpty((string)dynJson[keyName]) ? (DateTime)dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// 自定义类型反序列化时需要通过该方法获取Json原值
        /// </summary>
        /// <param name="dynJson"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static dynamic GetDynamic(dynamic dynJson, string keyName, dynamic defaultValue = null)
        {
            try
            {
                // There is no empty-string check and no conversion, so the value comes back in its
                // dynamic form, and an empty string value is returned as is.
                return dynJson != null && dynJson[keyName] != null ? dynJson[keyName] : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
        public static List<dynamic> GetDynamicList(dynamic dynJson, string keyName, dynamic defaultValue = null)
        {
            try
            {
                // The value must be enumerable, and its items are copied into a new list, so
                // adding or removing items does not change dynJson. A value that is not enumerable
                // throws, and the default is returned.
                return dynJson != null && dynJson[keyName] != null ? new List<dynamic>(dynJson[keyName]) : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
