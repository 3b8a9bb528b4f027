/*
 * Downloads one file over FTP in binary mode into memory and returns its bytes, or null when the
 * request or the read fails.
 */
using System.IO;
using System.Net;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// FTP帮助类
    /// </summary>
    public sealed class FtpHelper
    {
        /// <summary>
        /// 查询ftp目标文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="ftpName">FTP用户名</param>
        /// <param name="ftpPwd">FTP用户密码</param>
        public static byte[] QueryFile(string filePath, string ftpName = "", string ftpPwd = "")
        {
            try
            {
                var reqFtp = (FtpWebRequest)WebRequest.Create(filePath);
                reqFtp.Method = WebRequestMethods.Ftp.DownloadFile;
                reqFtp.UseBinary = true;
                // Credentials are attached only when a name or password is given; otherwise the
                // request goes out without explicit credentials.
                if (!string.IsNullOrEmpty(ftpName) || !string.IsNullOrEmpty(ftpPwd))
                {
                    reqFtp.Credentials = new NetworkCredential(ftpName, ftpPwd);    
                }
                using (var response = (FtpWebResponse)reqFtp.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            byte[] bufferFtp = new byte[1024];
                            int readFtp;
                            // The reply is copied in 1024-byte chunks until Read returns 0.
                            while ((readFtp = responseStream.Read(bufferFtp, 0, 1024)) > 0)
                            {
                                memoryStream.Write(bufferFtp, 0, readFtp);
                            }
                            responseStream.Close();
                            // The write loop leaves Position at the end, so it is reset to 0
                            // before copying out. Without the reset, Read would copy nothing and
                            // the array, though the right length, would stay all zeros.
                            memoryStream.Position = 0;
                            var byteArr = new byte[memoryStream.Length];
                            memoryStream.Read(byteArr, 0, byteArr.Length);
                            memoryStream.Close();
                            return byteArr;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
