/*
 * Wraps common ServiceStack.Redis operations as static calls. Each call borrows a client from the
 * caller's PooledRedisClientManager and returns it to the pool when its using block ends, so no
 * connection is held between calls. It covers key/value caching, queue-like and stack-like use of
 * Redis lists, item removal, a full flush and publish/subscribe. Queues and stacks are ordinary
 * Redis lists under the given key, so DeleteCache and RemoveItem work on either. Each list setter
 * is meant to be read back with its matching getter.
 */
using System;
using ServiceStack.Redis;

namespace FENRODOR.XF.Core.Utility
{
    public sealed class RedisHelper
    {
        #region 设置缓存
        /// <summary>
        /// 设置缓存
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="val">缓存值</param>
        /// <param name="dateTime">过期时间</param>
        public static bool SetCache(PooledRedisClientManager pooledRedisClientManager, string key, object val, DateTime? dateTime = null)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // With a dateTime the value is stored with that absolute expiry time; without one
                // it stays until it is deleted or flushed. The bool returned is the library's
                // result for the write.
                if (dateTime != null)
                {
                    return client.Set(key, val, dateTime.Value);
                }
                else
                {
                    return client.Set(key, val);
                }
            }
        }
        #endregion

        #region 获取缓存
        /// <summary>
        /// 获取缓存
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <returns></returns>
        public static T GetCache<T>(PooledRedisClientManager pooledRedisClientManager, string key)
        {
            // Reads go through a read-only client, so a manager set up with read-only hosts can
            // serve them from those hosts; a missing key yields default(T).
            using (var client = pooledRedisClientManager.GetReadOnlyClient())
            {
                return client.Get<T>(key);
            }
        }
        #endregion

        #region 设置队列
        /// <summary>
        /// 设置队列
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="val">缓存值</param>
        /// <param name="maxNum">队列最大长度</param>
        /// <param name="isClean">是清空队列</param>
        public static bool SetQueue(PooledRedisClientManager pooledRedisClientManager, string key, string val, long maxNum = 0, bool isClean = false)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Clearing happens before the length check, so with isClean true the new value is
                // always accepted, because the list is empty when it is counted.
                if (isClean)
                {
                    client.Remove(key);
                }
                // A maxNum of zero or less means no limit. Otherwise the value is added only while
                // the list is shorter than maxNum: with maxNum 3 and two items it is added and
                // true is returned; with three items nothing is written and false is returned.
                if (maxNum <= 0 || client.GetListCount(key) < maxNum)
                {
                    client.EnqueueItemOnList(key, val);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region 获取队列
        /// <summary>
        /// 获取队列
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="isBlocking">是阻塞式的获取</param>
        /// <param name="timeOut">超时时间</param>
        /// <returns></returns>
        public static string GetQueue(PooledRedisClientManager pooledRedisClientManager, string key, bool isBlocking = false, TimeSpan? timeOut = null)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Blocking mode waits for an item up to timeOut; non-blocking mode returns at
                // once.
                if (isBlocking)
                {
                    return client.BlockingDequeueItemFromList(key, timeOut);
                }
                else
                {
                    return client.DequeueItemFromList(key);
                }
            }
        }
        #endregion

        #region 设置堆栈
        /// <summary>
        /// 设置堆栈
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="val">缓存值</param>
        /// <param name="maxNum">队列最大长度</param>
        /// <param name="isClean">是清空队列</param>
        public static bool SetStack(PooledRedisClientManager pooledRedisClientManager, string key, string val, long maxNum = 0, bool isClean = false)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Follows the same order as SetQueue: the list is cleared first, so a cleared list
                // always takes the new value.
                if (isClean)
                {
                    client.Remove(key);
                }
                // Uses the same limit rule as SetQueue, but the value is pushed so that GetStack
                // takes the newest item first.
                if (maxNum <= 0 || client.GetListCount(key) < maxNum)
                {
                    client.PushItemToList(key, val);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region 获取堆栈
        /// <summary>
        /// 获取堆栈
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="isBlocking">是阻塞式的获取</param>
        /// <param name="timeOut">超时时间</param>
        public static string GetStack(PooledRedisClientManager pooledRedisClientManager, string key, bool isBlocking = false, TimeSpan? timeOut = null)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Makes the same blocking choice as GetQueue, but takes the most recently pushed
                // item instead of the oldest.
                if (isBlocking)
                {
                    return client.BlockingPopItemFromList(key, timeOut);
                }
                else
                {
                    return client.PopItemFromList(key);
                }
            }
        }
        #endregion

        #region 删除缓存
        /// <summary>
        /// 删除缓存
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        public static bool DeleteCache(PooledRedisClientManager pooledRedisClientManager, string key)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Returns the library's result for the delete. It works on cache values, queues
                // and stacks alike, since all of them live under plain keys.
                return client.Remove(key);
            }
        }
        #endregion

        #region 从队列或堆栈里删除指定的值
        /// <summary>
        /// 从队列或堆栈里删除指定的值
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        /// <param name="key">key</param>
        /// <param name="val">值</param>
        public static long RemoveItem(PooledRedisClientManager pooledRedisClientManager, string key, string val)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // Removes matching occurrences of val from the list under key and returns how many
                // were removed, so zero means nothing matched.
                return client.RemoveItemFromList(key, val);
            }
        }
        #endregion

        #region 清空redis缓存
        /// <summary>
        /// 清空redis缓存
        /// </summary>
        /// <param name="pooledRedisClientManager">Redis管理器</param>
        public static void DeleteAllCache(PooledRedisClientManager pooledRedisClientManager)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // FLUSHALL empties every database on the connected server, not only the keys
                // written through this class.
                client.FlushAll();
            }
        }
        #endregion

        #region 发布消息
        /// <summary>
        /// 发布消息
        /// </summary>
        public static void PublishMessage(PooledRedisClientManager pooledRedisClientManager, string key, string val)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                // The key serves as the channel name; the message reaches only subscribers
                // listening at that moment and is not stored.
                client.PublishMessage(key, val);
            }
        }
        #endregion

        #region 订阅消息
        /// <summary>
        /// 订阅消息
        /// </summary>
        public static void SubscriptionMessage(PooledRedisClientManager pooledRedisClientManager, string key, Action<string, string> onMessage)
        {
            using (var client = pooledRedisClientManager.GetClient())
            {
                IRedisSubscription subscription = client.CreateSubscription();
                // The handler is assigned before SubscribeToChannels, so it is in place when the
                // first message on the channel arrives; it receives the channel and the message
                // text.
                subscription.OnMessage = onMessage;
                subscription.SubscribeToChannels(key);
            }
        }
        #endregion
    }
}
