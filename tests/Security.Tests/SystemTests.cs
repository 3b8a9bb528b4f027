/*
 * Runs TcpHelper, ToolHelper, CacheHelper, SystemHelper and LogHelper against the real machine: a
 * loopback socket, the shared cache, real processes and disks, and the process PATH. The tests
 * expect a Unix-like host, with /bin/sleep, /bin/true, "/" as a disk root and ':' as the PATH
 * separator. LogTests sits in a collection that does not run in parallel, because NLog
 * configuration applies to the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENRODOR.XF.Core.Utility;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Security.Tests
{
    public class SystemTests
    {
        /// <summary>
        /// Walks up from the test output directory until it finds Security.slnx, so tests must run
        /// inside the repository tree. TrimEnd('/') stops a trailing slash from making
        /// GetDirectoryName return the same directory.
        /// </summary>
        internal static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        [Fact]
        public void Tcp_ConnectsAndReceivesExactlyTheAskedLength()
        {
            // Port 0 lets the OS choose a free port, which is read back on the next line.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Sends 3 bytes, waits 100 ms, sends 4 more and then closes, so the data arrives in
            // two parts.
            var server = new Thread(() =>
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    socket.Send(new byte[] { 1, 2, 3 });
                    Thread.Sleep(100);
                    socket.Send(new byte[] { 4, 5, 6, 7 });
                }
            });
            server.Start();

            using (TcpClient client = new TcpHelper("127.0.0.1", port, 3000).Connect())
            {
                // Five bytes cover the whole first send and two bytes of the second, so
                // ReceiveTcpData must keep reading until it has the requested length.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, ToolHelper.ReceiveTcpData(client, 5));
                // Only 6 and 7 remain before the server closes. Getting fewer than 5 bytes gives
                // null, not a partial array.
                Assert.Null(ToolHelper.ReceiveTcpData(client, 5));
            }
            server.Join();
            listener.Stop();

            // With the listener stopped, the connection is refused and Connect lets the
            // SocketException through.
            Assert.ThrowsAny<SocketException>(() => new TcpHelper("127.0.0.1", port, 3000).Connect());
        }

        [Fact]
        public void CacheHelper_StoresListsExpiresAndDeletes()
        {
            CacheHelper.SetCache("security-key", new[] { 1, 2 });
            // Expires 200 ms from now. The first entry has no expiry.
            CacheHelper.SetCache("security-short", "x", DateTime.Now.AddMilliseconds(200));
            Assert.Equal(new[] { 1, 2 }, CacheHelper.GetCache<int[]>("security-key"));
            Assert.Contains("security-key", CacheHelper.QueryCacheKeyList());
            Assert.Equal("x", CacheHelper.GetCache<string>("security-short"));

            // Waits well past the 200 ms expiry, so the short entry must be gone.
            Thread.Sleep(1500);
            Assert.Null(CacheHelper.GetCache<string>("security-short"));
            CacheHelper.DeleteCache("security-key");
            Assert.Null(CacheHelper.GetCache<int[]>("security-key"));
            Assert.DoesNotContain("security-key", CacheHelper.QueryCacheKeyList());
        }

        [Fact]
        public void SystemHelper_PingsListsAddressesKillsAndReadsDisks()
        {
            Assert.True(SystemHelper.PingAddress("127.0.0.1"));
            // The .invalid top-level domain never resolves, so the ping gives false instead of
            // throwing.
            Assert.False(SystemHelper.PingAddress("no-such-host.invalid"));
            Assert.All(SystemHelper.GetLocalIPList(), ip => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily));

            // The process id in the name keeps concurrent runs apart. The copied sleep binary runs
            // under that unique name.
            string name = "securitysleep" + Process.GetCurrentProcess().Id;
            string copy = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", copy, true);
            // Processes that exit while KillProcess scans are passed over.
            bool churning = true;
            var churn = new Thread(() =>
            {
                while (churning)
                {
                    using (Process shortLived = Process.Start("/bin/true"))
                    {
                        shortLived.WaitForExit();
                    }
                }
            });
            churn.Start();
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    using (Process sleeper = Process.Start(copy, "30"))
                    {
                        // The name is passed in upper case, so the match must ignore case. Five
                        // rounds make a clash with the churn more likely.
                        Assert.True(SystemHelper.KillProcess(name.ToUpper()));
                        // The sleeper must end well before its 30-second sleep runs out.
                        Assert.True(sleeper.WaitForExit(5000));
                    }
                }
            }
            finally
            {
                churning = false;
                churn.Join();
            }
            File.Delete(copy);
            Assert.False(SystemHelper.KillProcess(""));

            Assert.True(SystemHelper.GetHardDiskTotalSpace("/") > 0);
            Assert.True(SystemHelper.GetHardDiskFreeSpace("/") <= SystemHelper.GetHardDiskTotalSpace("/"));
            // An unknown disk gives 0.
            Assert.Equal(0, SystemHelper.GetHardDiskTotalSpace("no-such-disk"));
            Assert.Matches("^\\d+MB/\\d+MB$", SystemHelper.GetHardDiskSpaceDictionary()["/"]);
        }

        [Fact]
        public void SystemHelper_RunCmdHandsTheLineToCmd()
        {
            string marker = Path.Combine(Path.GetTempPath(), "security-cmd-" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the repository's stubs/bin directory ahead of the rest of PATH, so the command
            // RunCmd starts is found there first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot(), "stubs", "bin") + ":" + path);
            try
            {
                // The line contains a redirect, so the whole line must reach the command
                // interpreter unchanged.
                Assert.True(SystemHelper.RunCmd("echo ran > " + marker));
                Assert.False(SystemHelper.RunCmd(""));
            }
            finally
            {
                // PATH belongs to the whole process, so it is put back even if an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Polls for up to 50 × 100 ms = 5 s, so the test does not depend on RunCmd waiting for
            // the command to finish.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("ran", File.ReadAllText(marker).Trim());
            File.Delete(marker);
        }
    }

    // NLog's configuration is the process's: nothing else may log while this runs.
    [CollectionDefinition("Logging", DisableParallelization = true)]
    public class LoggingCollection
    {
    }

    /// <summary>
    /// Joins the Logging collection defined above, which has parallel running turned off.
    /// </summary>
    [Collection("Logging")]
    public class LogTests
    {
        [Fact]
        public void LogHelper_WritesToTheTargetTheCallerSets()
        {
            var target = new MemoryTarget { Layout = "${level}|${message}" };
            // Replaces the whole NLog configuration with an in-memory target at level Info or
            // above.
            SimpleConfigurator.ConfigureForTargetLogging(target, LogLevel.Info);
            // Debug is below Info, so this line is dropped. Error takes a non-string value and
            // writes 42 as "42".
            LogHelper.Debug("hidden");
            LogHelper.Warn("退款订单时接口异常");
            LogHelper.Error(42);
            Assert.Equal(new[] { "Warn|退款订单时接口异常", "Error|42" }, target.Logs);
        }
    }
}
