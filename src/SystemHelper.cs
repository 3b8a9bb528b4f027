/*
 * Static helpers that query and act on the local Windows machine: pinging a host, starting cmd.exe
 * or a batch file, killing processes by name, listing IPv4 addresses, and reading memory and disk
 * sizes. Most methods swallow exceptions and fall back to false or 0, so a failure looks the same
 * as a negative result. Memory figures come from WMI classes and disk figures from DriveInfo, all
 * in megabytes. The methods share no state; KillProcess uses HasName in both of its scans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 系统帮助类
    /// </summary>
    public sealed class SystemHelper
    {
        /// <summary>
        /// Ping IP地址
        /// </summary>
        /// <param name="address">IP地址</param>
        /// <returns>如果主机可达，返回true，如果主机不可达，返回false。</returns>
        public static bool PingAddress(string address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // The ping waits up to 1000 ms. A timeout or an unreachable status gives
                    // false, and an invalid address throws and is caught, also giving false.
                    return (ping.Send(address, 1000).Status == IPStatus.Success);
                }
            }
            catch
            {

            }

            return false;
        }

        /// <summary>
        /// 运行cmd命令
        /// </summary>
        /// <param name="strCmd">cmd命令字符串</param>
        public static bool RunCmd(string strCmd)
        {
            try
            {
                if (!string.IsNullOrEmpty(strCmd))
                {
                    // cmd.exe starts with only stdin redirected, and the command is written to it
                    // as one line. True means the process started and the line was written, not
                    // that the command succeeded.
                    using (Process p = new Process())
                    {
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.FileName = "cmd.exe";
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardError = false;
                        p.StartInfo.RedirectStandardInput = true;
                        p.StartInfo.RedirectStandardOutput = false;

                        p.Start();
                        // Disposing the Process at the end of the using block releases the handle
                        // but does not end cmd.exe.
                        p.StandardInput.WriteLine(strCmd);
                    }

                    return true;
                }
            }
            catch
            {

            }

            return false;
        }

        /// <summary>
        /// 运行Bat批处理
        /// </summary>
        /// <param name="filePath">Bat批处理文件路径</param>
        public static bool RunBat(string filePath)
        {
            try
            {
                // The path is lower-cased before its extension is read, so ".BAT" also matches.
                if (!string.IsNullOrEmpty(filePath) && Path.GetExtension(filePath.ToLower()) == ".bat")
                {
                    if (File.Exists(filePath))
                    {
                        using (Process p = new Process())
                        {
                            // Running from the batch file's own folder makes relative paths inside
                            // the script resolve there.
                            p.StartInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
                            p.StartInfo.FileName = Path.GetFileName(filePath);
                            p.Start();
                        }

                        // True means the file was launched; the method does not wait for it to
                        // finish.
                        return true;
                    }
                }
            }
            catch
            {

            }

            return false;
        }

        /// <summary>
        /// 杀进程
        /// </summary>
        /// <param name="processName">进程名称</param>
        public static bool KillProcess(string processName)
        {
            try
            {
                if (!string.IsNullOrEmpty(processName))
                {
                    foreach (var item in Process.GetProcesses())
                    {
                        if (HasName(item, processName))
                        {
                            // One process that can't be killed doesn't stop the others; the scan
                            // below still finds it and gives false.
                            try
                            {
                                item.Kill();
                                item.WaitForExit(5000);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Each killed process is given up to 5 seconds to exit before this second scan.
                    // True means no process with the name remains.
                    foreach (var item in Process.GetProcesses())
                    {
                        if (HasName(item, processName))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {

            }

            return false;
        }

        /// <summary>
        /// 进程名称是否相同（忽略大小写）；扫描时已退出的进程不算
        /// </summary>
        private static bool HasName(Process process, string processName)
        {
            try
            {
                // Both names are lower-cased, so "Notepad" matches "notepad". ProcessName carries
                // no ".exe", so a name given with the extension never matches.
                return process.ProcessName.ToLower() == processName.ToLower();
            }
            catch (InvalidOperationException)
            {
                // The process exited after the list was taken: it is neither killed nor counted as remaining.
                return false;
            }
        }

        /// <summary>
        /// 获取本地环境IP地址列表
        /// </summary>
        /// <returns>本地环境IP地址列表。</returns>
        public static List<string> GetLocalIPList()
        {
            List<string> lst = new List<string>();
            // These are the addresses resolved for the machine's own host name. Dns exceptions are
            // not caught here and reach the caller.
            IPAddress[] ips = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            foreach (IPAddress ip in ips)
            {
                // Keeps only entries whose AddressFamily text equals InterNetwork without regard
                // to case, which is IPv4; IPv6 entries are dropped.
                if (ip.AddressFamily.ToString().ToLower() == "InterNetwork".ToLower())
                {
                    lst.Add(ip.ToString());
                }
            }

            return lst;
        }

        /// <summary>
        /// 获取内存总容量
        /// </summary>
        /// <returns>内存总容量，单位M。</returns>
        public static long GetMemoryTotalSpace()
        {
            long lngMemorySpace = 0;
            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // Capacity is in bytes per memory module. Each value is divided by 1024
                        // twice and then summed, so two 8 GiB modules give 8192 + 8192 = 16384.
                        // Integer division drops any fraction for each module.
                        lngMemorySpace += ((long.Parse(mo.Properties["Capacity"].Value.ToString()) / 1024) / 1024);
                    }
                }
            }
            catch
            {

            }

            return lngMemorySpace;
        }

        /// <summary>
        /// 获取内存可用容量
        /// </summary>
        /// <returns>内存可用容量，单位M。</returns>
        public static long GetMemoryFreeSpace()
        {
            long lngMemorySpace = 0;
            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_PerfFormattedData_PerfOS_Memory"))
                {
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // AvailableMBytes is already in megabytes, so it is summed without
                        // conversion.
                        lngMemorySpace += long.Parse(mo.Properties["AvailableMBytes"].Value.ToString());
                    }
                }
            }
            catch
            {

            }

            return lngMemorySpace;
        }

        /// <summary>
        ///  获取磁盘总容量
        /// </summary>
        /// <param name="strHardDiskName">磁盘名称，如：C</param>
        /// <returns>磁盘总容量，如果系统不存在该磁盘，返回0。单位M。</returns>
        public static long GetHardDiskTotalSpace(string strHardDiskName)
        {
            long lngHardDiskSpace = 0;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // A drive name such as "C:\" becomes "C" and is then compared without regard to
                // case. A null strHardDiskName throws here, because this comparison is outside the
                // try.
                if (d.Name.Replace(":\\", string.Empty).ToUpper() == strHardDiskName.ToUpper())
                {
                    // TotalSize throws for a drive that is not ready, such as an empty optical
                    // drive; the catch leaves the result at 0.
                    try
                    {
                        // 1048576 is 1024 × 1024, which converts bytes to megabytes.
                        lngHardDiskSpace = d.TotalSize / 1048576;
                    }
                    catch
                    {

                    }
                }
            }

            return lngHardDiskSpace;
        }

        /// <summary>
        ///  获取磁盘可用容量
        /// </summary>
        /// <param name="strHardDiskName">磁盘名称，如：C</param>
        /// <returns>磁盘可用容量，如果系统不存在该磁盘，返回0。单位M。</returns>
        public static long GetHardDiskFreeSpace(string strHardDiskName)
        {
            long lngHardDiskSpace = 0;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.Name.Replace(":\\", string.Empty).ToUpper() == strHardDiskName.ToUpper())
                {
                    try
                    {
                        // TotalFreeSpace counts all free space on the drive and ignores per-user
                        // quota limits.
                        lngHardDiskSpace = d.TotalFreeSpace / 1048576;
                    }
                    catch
                    {

                    }
                }
            }

            return lngHardDiskSpace;
        }

        /// <summary>
        /// 获取当前系统磁盘容量状况
        /// </summary>
        /// <returns>字典对象，如{"磁盘名称 ", "总容量/可用容量"}。</returns>
        public static Dictionary<string, string> GetHardDiskSpaceDictionary()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Keys are upper-cased drive letters, for example "C" mapped to
                    // "237000MB/120000MB". A drive that is not ready throws on TotalSize and is
                    // left out of the dictionary.
                    dic.Add(d.Name.Replace(":\\", string.Empty).ToUpper(), string.Format("{0}MB/{1}MB", (d.TotalSize / 1048576), (d.TotalFreeSpace / 1048576)));
                }
                catch
                {

                }
            }

            return dic;
        }
    }
}
