/*
 * Stores, reads, lists and removes entries in the process-wide HttpRuntime.Cache, which every
 * request in the application shares. Entries are keyed by string: SetCache either gives an entry
 * an absolute expiry or leaves it without one, and GetCache casts the entry back to the caller's
 * type.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：通用
    /// 说明：缓存通用方法。
    /// </summary>
    public sealed class CacheHelper
    {
        #region 缓存通用方法

        /// <summary>
        /// 设置Cache的方法，使用绝对过期。
        /// </summary>
        /// <param name="cacheKey">变量Key。</param>
        /// <param name="objCache">变量Value。</param>
        /// <param name="absoluteExpiration">有效期(绝对过期时间)。</param>
        public static void SetCache(string cacheKey, object objCache, DateTime? absoluteExpiration = null)
        {
            if (absoluteExpiration != null)
            {
                // TimeSpan.Zero turns off sliding expiration, so the entry expires at the given
                // moment however often it is read. Insert replaces any entry already stored under
                // the key.
                HttpRuntime.Cache.Insert(cacheKey, objCache, null, Convert.ToDateTime(absoluteExpiration), TimeSpan.Zero);
            }
            else
            {
                // Without a date the entry has no expiry, though the cache can still evict it
                // under memory pressure.
                HttpRuntime.Cache.Insert(cacheKey, objCache);
            }
        }

        /// <summary>
        /// 根据键获取缓存。
        /// </summary>
        /// <param name="cacheKey">变量名称。</param>
        /// <returns>返回缓存。</returns>
        public static T GetCache<T>(string cacheKey)
        {
            object objCache = HttpRuntime.Cache[cacheKey];
            // A missing or expired key gives default(T), such as null or 0. An object of another
            // type makes the cast throw InvalidCastException.
            return objCache == null ? default(T) : (T)objCache;
        }

        /// <summary>
        /// 查询Cahe列表信息。
        /// </summary>
        /// <returns>返回缓存列表。</returns>
        public static List<string> QueryCacheKeyList()
        {
            List<string> cacheKeys = new List<string>();
            if (HttpRuntime.Cache.Count > 0)
            {
                // Keys are copied into a new list, so the returned list does not follow later
                // changes to the cache.
                IDictionaryEnumerator cacheKeysEnumerator = HttpRuntime.Cache.GetEnumerator();
                while (cacheKeysEnumerator.MoveNext())
                {
                    if (cacheKeysEnumerator.Key != null)
                    {
                        cacheKeys.Add(cacheKeysEnumerator.Key.ToString());
                    }
                }
            }
            return cacheKeys;
        }

        /// <summary>
        /// 删除缓存。
        /// </summary>
        /// <param name="cacheKey">缓存Key。</param>
        public static void DeleteCache(string cacheKey)
        {
            // Removing a key that is not present does nothing.
            HttpRuntime.Cache.Remove(cacheKey);
        }

        #endregion
    }
}
