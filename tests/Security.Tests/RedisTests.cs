/*
 * Tests the Redis helper's cache, queue, stack, blocking-get and publish/subscribe calls against a
 * local redis-server. Each test instance builds its own pooled client manager and a GUID key
 * prefix, so its keys never clash with other runs. The last test, however, flushes the whole
 * server.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FENRODOR.XF.Core.Utility;
using ServiceStack.Redis;
using Xunit;

namespace Security.Tests
{
    // Against the redis-server that stubs/start.sh starts on 127.0.0.1:6379.
    public class RedisTests
    {
        private readonly PooledRedisClientManager redis = new PooledRedisClientManager("127.0.0.1:6379");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own prefix.
        /// </summary>
        private readonly string prefix = "security:" + Guid.NewGuid().ToString("N") + ":";

        private class Order
        {
            public string No { get; set; }
            public decimal Money { get; set; }
        }

        [Fact]
        public void Cache_StoresStringsAndObjects_ExpiresAndDeletes()
        {
            Assert.True(RedisHelper.SetCache(redis, prefix + "s", "值"));
            Assert.True(RedisHelper.SetCache(redis, prefix + "o", new Order { No = "A1", Money = 12.5m }));
            // The entry expires 300 ms from now; the later sleep of 600 ms leaves margin before
            // checking that it is gone.
            Assert.True(RedisHelper.SetCache(redis, prefix + "e", "short", DateTime.Now.AddMilliseconds(300)));
            Assert.Equal("值", RedisHelper.GetCache<string>(redis, prefix + "s"));
            Assert.Equal(12.5m, RedisHelper.GetCache<Order>(redis, prefix + "o").Money);
            Assert.Equal("short", RedisHelper.GetCache<string>(redis, prefix + "e"));

            Thread.Sleep(600);
            Assert.Null(RedisHelper.GetCache<string>(redis, prefix + "e"));
            Assert.True(RedisHelper.DeleteCache(redis, prefix + "s"));
            // Deleting a key that no longer exists gives false.
            Assert.False(RedisHelper.DeleteCache(redis, prefix + "s"));
            Assert.Null(RedisHelper.GetCache<string>(redis, prefix + "s"));
        }

        [Fact]
        public void Queue_IsFirstInFirstOut_WithMaxNumAndIsClean()
        {
            string key = prefix + "q";
            Assert.True(RedisHelper.SetQueue(redis, key, "1", 2));
            Assert.True(RedisHelper.SetQueue(redis, key, "2", 2));
            // With a maximum of 2 and two items waiting, a third push is refused.
            Assert.False(RedisHelper.SetQueue(redis, key, "3", 2));
            Assert.Equal("1", RedisHelper.GetQueue(redis, key));
            // The queue still holds "2", yet the push is accepted with a maximum of 1, and "4" is
            // the only item left. So the true argument empties the queue before pushing.
            Assert.True(RedisHelper.SetQueue(redis, key, "4", 1, true));
            Assert.Equal("4", RedisHelper.GetQueue(redis, key));
            Assert.Null(RedisHelper.GetQueue(redis, key));
        }

        [Fact]
        public void Stack_IsLastInFirstOut_AndRemoveItemCounts()
        {
            string key = prefix + "s";
            RedisHelper.SetStack(redis, key, "a");
            RedisHelper.SetStack(redis, key, "b");
            RedisHelper.SetStack(redis, key, "a");
            RedisHelper.SetStack(redis, key, "c");
            // Four items are already stacked, so a push with a maximum of 4 is refused.
            Assert.False(RedisHelper.SetStack(redis, key, "d", 4));
            Assert.Equal("c", RedisHelper.GetStack(redis, key));
            // RemoveItem removes every occurrence and returns how many it removed: both "a"
            // entries, then none.
            Assert.Equal(2, RedisHelper.RemoveItem(redis, key, "a"));
            Assert.Equal(0, RedisHelper.RemoveItem(redis, key, "a"));
            // "c" was popped and both "a" entries were removed, so "b" is now on top.
            Assert.Equal("b", RedisHelper.GetStack(redis, key));
        }

        [Fact]
        public void BlockingGets_WaitForAnItem_OrGiveNullAfterTheTimeout()
        {
            string key = prefix + "b";
            DateTime start = DateTime.Now;
            Assert.Null(RedisHelper.GetQueue(redis, key, true, TimeSpan.FromSeconds(1)));
            // An empty key makes the blocking get wait for its full one-second timeout; 900 ms
            // allows for timer slack.
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(900));

            // The push lands about 300 ms later, while the blocking get below is already waiting.
            Task.Delay(300).ContinueWith(_ => RedisHelper.SetQueue(redis, key, "late"));
            Assert.Equal("late", RedisHelper.GetQueue(redis, key, true, TimeSpan.FromSeconds(5)));
            Task.Delay(300).ContinueWith(_ => RedisHelper.SetStack(redis, key, "top"));
            Assert.Equal("top", RedisHelper.GetStack(redis, key, true, TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void PublishedMessagesReachASubscriberOnAnotherThread()
        {
            string channel = prefix + "channel";
            var received = new TaskCompletionSource<string>();
            // The subscription call blocks, so it runs on a background thread; its handler
            // receives the channel and the message.
            new Thread(() => RedisHelper.SubscriptionMessage(redis, channel, (c, m) => received.TrySetResult(c + "=" + m))) { IsBackground = true }.Start();
            // Publishing is repeated up to 50 times, 100 ms apart, because a message sent before
            // the subscriber is listening never reaches it.
            for (int i = 0; i < 50 && !received.Task.IsCompleted; i++)
            {
                RedisHelper.PublishMessage(redis, channel, "hello");
                received.Task.Wait(100);
            }
            Assert.True(received.Task.IsCompleted);
            Assert.Equal(channel + "=hello", received.Task.Result);
        }

        [Fact]
        public void DeleteAllCache_EmptiesTheServer()
        {
            RedisHelper.SetCache(redis, prefix + "x", 1);
            Assert.Equal(1, RedisHelper.GetCache<int>(redis, prefix + "x"));
            RedisHelper.DeleteAllCache(redis);
            // After the flush the key is gone, and a missing int reads as 0.
            Assert.Equal(0, RedisHelper.GetCache<int>(redis, prefix + "x"));
        }
    }
}
