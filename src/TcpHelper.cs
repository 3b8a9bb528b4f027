/*
 * Opens a TCP connection within a caller-set time limit by running the blocking TcpClient
 * constructor on a background thread. Connect resets the shared fields, starts BeginConnect, waits
 * on it, then returns the client, rethrows the connect error, or throws TimeoutException. The
 * worker thread and the caller communicate only through the tcpClient, connected and exception
 * fields.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// TCP连接
    /// </summary>
    public sealed class TcpHelper
    {
        private readonly string _address;

        private readonly int _port;

        private readonly int _timeout;

        private TcpClient tcpClient;
        private bool connected;
        private Exception exception;

        /// <summary>
        /// 初始化TcpHelper新实例
        /// </summary>
        /// <param name="address">远程地址</param>
        /// <param name="port">端口</param>
        /// <param name="timeout">超时时间(单位ms)</param>
        public TcpHelper(string address, int port, int timeout)
        {
            _address = address;
            _port = port;
            _timeout = timeout;
        }

        /// <summary>
        /// 连接并返回TcpClient
        /// </summary>
        /// <returns>TcpClient</returns>
        public TcpClient Connect()
        {
            // The reset is needed so that a result left by an earlier call on the same instance is
            // not mistaken for this attempt's result.
            connected = false;
            exception = null;

            Thread t = new Thread(BeginConnect);
            t.IsBackground = true;
            t.Start();
            // Join returns early as soon as the connect attempt ends, whether it succeeded or
            // failed.
            t.Join(_timeout);
            if (connected == true)
            {
                t.Abort();
                return tcpClient;
            }

            if (exception != null)
            {
                t.Abort();
                throw exception;
            }
            else
            {
                t.Abort();
                throw new TimeoutException("timeout");
            }
        }

        private void BeginConnect()
        {
            try
            {
                // The constructor resolves the host and connects synchronously, and connected is
                // set only after it returns.
                tcpClient = new TcpClient(_address, _port);
                connected = true;
            }
            catch (Exception e)
            {
                exception = e;
            }
        }
    }
}
