// Stand-in for ServiceStack.Redis (no registry serves it here): only the members RedisHelper calls.
// A small pooled client speaking RESP over TCP to a real redis-server. Values are stored as JSON;
// a queue is LPUSH + RPOP (first in, first out), a stack RPUSH + RPOP (last in, first out).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace ServiceStack.Redis
{
    public interface IRedisSubscription : IDisposable
    {
        Action<string, string> OnMessage { get; set; }

        void SubscribeToChannels(params string[] channels);
    }

    public class PooledRedisClientManager
    {
        private readonly string[] hosts;
        private readonly ConcurrentBag<RedisClient> idle = new ConcurrentBag<RedisClient>();
        private int next;

        public PooledRedisClientManager(params string[] hosts)
        {
            this.hosts = hosts;
        }

        public RedisClient GetClient()
        {
            // The pool has no size limit: a new connection opens whenever none is idle, while
            // ServiceStack's pooled manager caps its pool and waits, then times out, when every
            // client is in use.
            if (!idle.TryTake(out RedisClient client))
            {
                string host = hosts[(next++ & int.MaxValue) % hosts.Length];
                // Only host or host:port is read here, while ServiceStack also accepts a password
                // before the host, as in password@host:port.
                int colon = host.LastIndexOf(':');
                client = colon < 0 ? new RedisClient(host, 6379) : new RedisClient(host.Substring(0, colon), int.Parse(host.Substring(colon + 1)));
            }
            client.Manager = this;
            return client;
        }

        public RedisClient GetReadOnlyClient()
        {
            return GetClient();
        }

        internal void Release(RedisClient client)
        {
            idle.Add(client);
        }
    }

    public class RedisClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly Stream stream;

        internal PooledRedisClientManager Manager;
        internal bool Broken;

        public RedisClient(string host, int port)
        {
            tcp = new TcpClient(host, port);
            stream = new BufferedStream(tcp.GetStream());
        }

        public bool Set<T>(string key, T value)
        {
            return Call("SET", key, JsonConvert.SerializeObject(value)) as string == "OK";
        }

        public bool Set<T>(string key, T value, DateTime expiresAt)
        {
            long ms = Math.Max(1, (long)(expiresAt - DateTime.Now).TotalMilliseconds);
            return Call("SET", key, JsonConvert.SerializeObject(value), "PX", ms.ToString()) as string == "OK";
        }

        public T Get<T>(string key)
        {
            return Call("GET", key) is string json ? JsonConvert.DeserializeObject<T>(json) : default(T);
        }

        public bool Remove(string key)
        {
            return (long)Call("DEL", key) > 0;
        }

        public long GetListCount(string listId)
        {
            return (long)Call("LLEN", listId);
        }

        public void EnqueueItemOnList(string listId, string value)
        {
            Call("LPUSH", listId, value);
        }

        public string DequeueItemFromList(string listId)
        {
            return (string)Call("RPOP", listId);
        }

        public string BlockingDequeueItemFromList(string listId, TimeSpan? timeOut)
        {
            return BlockingPop(listId, timeOut);
        }

        public void PushItemToList(string listId, string value)
        {
            Call("RPUSH", listId, value);
        }

        public string PopItemFromList(string listId)
        {
            return (string)Call("RPOP", listId);
        }

        public string BlockingPopItemFromList(string listId, TimeSpan? timeOut)
        {
            return BlockingPop(listId, timeOut);
        }

        public long RemoveItemFromList(string listId, string value)
        {
            return (long)Call("LREM", listId, "0", value);
        }

        public void FlushAll()
        {
            Call("FLUSHALL");
        }

        public long PublishMessage(string toChannel, string message)
        {
            return (long)Call("PUBLISH", toChannel, message);
        }

        public IRedisSubscription CreateSubscription()
        {
            return new RedisSubscription(this);
        }

        public void Dispose()
        {
            // A client is closed only after a subscription marks it; one whose call threw still
            // goes back to the pool, while ServiceStack discards a pooled client that had an
            // exception.
            if (Manager != null && !Broken)
            {
                Manager.Release(this);
                return;
            }
            tcp.Close();
        }

        private string BlockingPop(string listId, TimeSpan? timeOut)
        {
            // BRPOP takes whole seconds, 0 meaning no limit; it answers [list, item] or nil.
            string seconds = timeOut == null ? "0" : Math.Max(1, (long)Math.Ceiling(timeOut.Value.TotalSeconds)).ToString();
            return Call("BRPOP", listId, seconds) is object[] reply ? (string)reply[1] : null;
        }

        internal object Call(params string[] args)
        {
            Send(args);
            return Read();
        }

        internal void Send(params string[] args)
        {
            var command = new StringBuilder("*" + args.Length + "\r\n");
            foreach (string arg in args)
            {
                command.Append("$" + Encoding.UTF8.GetByteCount(arg) + "\r\n" + arg + "\r\n");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(command.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        internal object Read()
        {
            string line = ReadLine();
            string rest = line.Substring(1);
            switch (line[0])
            {
                case '+':
                    return rest;
                case '-':
                    throw new RedisException(rest);
                case ':':
                    return long.Parse(rest);
                case '$':
                    int length = int.Parse(rest);
                    if (length < 0)
                    {
                        return null;
                    }
                    byte[] data = new byte[length + 2];
                    for (int read = 0; read < data.Length;)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0)
                        {
                            throw new IOException("connection closed");
                        }
                        read += n;
                    }
                    return Encoding.UTF8.GetString(data, 0, length);
                case '*':
                    int count = int.Parse(rest);
                    if (count < 0)
                    {
                        return null;
                    }
                    var items = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        items[i] = Read();
                    }
                    return items;
                default:
                    throw new RedisException("unknown reply: " + line);
            }
        }

        private string ReadLine()
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new IOException("connection closed");
                }
                line.Add((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray(), 0, line.Count - 1);
        }
    }

    public class RedisException : Exception
    {
        public RedisException(string message) : base(message)
        {
        }
    }

    internal class RedisSubscription : IRedisSubscription
    {
        private readonly RedisClient client;

        public RedisSubscription(RedisClient client)
        {
            this.client = client;
        }

        public Action<string, string> OnMessage { get; set; }

        public void SubscribeToChannels(params string[] channels)
        {
            // The connection now only takes pushed messages, so it does not go back to the pool.
            client.Broken = true;
            var args = new List<string> { "SUBSCRIBE" };
            args.AddRange(channels);
            client.Send(args.ToArray());
            int subscribed = channels.Length;
            while (subscribed > 0)
            {
                var reply = (object[])client.Read();
                switch ((string)reply[0])
                {
                    case "message":
                        OnMessage?.Invoke((string)reply[1], (string)reply[2]);
                        break;
                    case "unsubscribe":
                        subscribed = (int)(long)reply[2];
                        break;
                }
            }
        }

        /// <summary>
        /// Disposing does nothing here, while ServiceStack's subscription unsubscribes from its
        /// channels when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
