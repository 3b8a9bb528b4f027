/*
 * Wraps local file-system, zip and remote file-server operations as static methods that mostly
 * report failure through empty arrays, null or false rather than by throwing. The local helpers
 * check existence first and then call System.IO. The remote helpers each build a signed query URL
 * through GetUrlFromFileServer, send it with WebClient and read a plain-text or JSON reply. The
 * zip helpers use SharpZipLib, either on disk through FastZip or in memory, where files travel as
 * dynamic objects exposing FileName and FileBytes. The byte-array extract overload hands its data
 * to the stream overload, which holds the shared entry loop.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 文件处理帮助类
    /// </summary>
    public sealed class FileHelper
    {
        /// <summary>
        /// 获取文件目录下的所有文件夹（仅限本机）
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string[] GetDirectoryDirectoryArr(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                // Returns the full paths of the immediate subdirectories only; nested levels are
                // not walked.
                return Directory.GetDirectories(filePath);
            }
            else
            {
                // A missing directory gives an empty array rather than null, so callers can
                // iterate the result without a check.
                return new string[0];
            }
        }

        /// <summary>
        /// 获取文件目录下的所有文件路径（仅限本机）
        /// </summary>
        /// <param name="filePath">文件目录</param>
        /// <param name="extensionName">扩展名</param>
        public static string[] GetDirectoryFilePathArr(string filePath, string extensionName)
        {
            if (Directory.Exists(filePath))
            {
                // Only files directly inside filePath are listed; subdirectories are not searched.
                var directoryFilePathArr = Directory.GetFiles(filePath);
                if (string.IsNullOrEmpty(extensionName))
                {
                    return directoryFilePathArr;
                }
                // The filter is matched against Path.GetExtension, which includes the leading dot,
                // so entries need the dot. For example, " .JPG,.png " becomes [".jpg", ".png"],
                // and "a.Jpg" matches through ".jpg". Only the whole string is trimmed, so a space
                // after a comma stays inside that entry and that entry never matches.
                var extensionNameArr = extensionName.Trim().ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // A string made only of commas splits to nothing and is treated like no filter, so
                // every file is returned.
                if (extensionNameArr == null || extensionNameArr.Length == 0)
                {
                    return directoryFilePathArr;
                }
                if (directoryFilePathArr != null && directoryFilePathArr.Length > 0)
                {
                    return directoryFilePathArr.Where(d => extensionNameArr.Contains(Path.GetExtension(d).ToLower())).ToArray();
                }
            }
            // Reached when the directory is missing or holds no files.
            return new string[0];
        }

        /// <summary>
        /// 读取文件(仅本机)
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public static byte[] ReadFile(string filePath)
        {
            try
            {
                // A missing file and any read error both yield null, so callers cannot tell them
                // apart.
                if (File.Exists(filePath))
                {
                    return File.ReadAllBytes(filePath);
                }
            }
            catch {
                
            }
            return null;       
        }

        /// <summary>
        /// 保存文件(仅限本机)
        /// </summary>
        /// <param name="byteArr">文件流</param>
        /// <param name="filePath">文件路径</param>
        public static bool SaveFile(byte[] byteArr, string filePath)
        {
            try
            {
                // A null or empty byte array returns false without creating the directory or the
                // file.
                if (byteArr != null && byteArr.Length > 0)
                {
                    // The parent directory is created on demand, including any missing ancestors.
                    if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    }
                    // FileMode.Create truncates an existing file, so whatever was at filePath is
                    // overwritten.
                    using (var fs = new FileStream(filePath, FileMode.Create))
                    {
                        fs.Write(byteArr, 0, byteArr.Length);
                        fs.Flush();
                    }
                    return File.Exists(filePath);
                }
            }
            catch {
                
            }
            return false;           
        }

        /// <summary>
        /// 移动文件(仅限本机)
        /// </summary>
        /// <param name="oldFilePath">原始文件路径</param>
        /// <param name="newFilePath">新地址</param>
        public static bool MoveFile(string oldFilePath, string newFilePath)
        {
            try
            {
                // The comparison is plain string equality, so two different spellings of one
                // location pass this check and are left to File.Move.
                if (oldFilePath == newFilePath)
                {
                    return false;
                }
                if (!File.Exists(oldFilePath))
                {
                    return false;
                }
                // An existing destination makes the move fail instead of overwriting it.
                if (File.Exists(newFilePath))
                {
                    return false;
                }
                if (!Directory.Exists(Path.GetDirectoryName(newFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(newFilePath));
                }
                File.Move(oldFilePath, newFilePath);
                // Success is confirmed by checking both paths after the move, not merely by the
                // absence of an exception.
                return !File.Exists(oldFilePath) && File.Exists(newFilePath);
            }
            catch {
                
            }
            return false;
        }

        /// <summary>
        /// 删除文件(仅限本机)
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public static bool DeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // Returns true also when the file never existed, because the only check is that
                // nothing remains at the path.
                return !File.Exists(filePath);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// 删除文件目录(仅限本机)
        /// </summary>
        /// <param name="directoryPath">文件目录</param>
        public static bool DeleteDirectory(string directoryPath)
        {
            // Unlike the other local helpers, this method has no catch, so exceptions from the
            // recursive delete reach the caller.
            var di = new DirectoryInfo(directoryPath);
            if (di.Exists)
            {
                // Passing true deletes all files and subdirectories before the directory itself.
                di.Delete(true);
            }
            return !Directory.Exists(directoryPath);
        }

        /// <summary>
        /// 获取文件服务器文件目录(仅限文件服务器)
        /// </summary>
        public static string[] QueryDirectoryFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string filePath)
        {
            // A blank systemType or filePath skips the request and returns an empty array. Network
            // errors from WebClient are not caught here and propagate to the caller.
            if (!string.IsNullOrEmpty(systemType) && !string.IsNullOrEmpty(filePath))
            {
                using (var wc = new WebClient())
                {                    
                    var url = GetUrlFromFileServer(fileUrl, desIv, desKey, md5Key, systemType.ToUpper(), "DIRECTORY", filePath);                    
                    var response = wc.DownloadData(url);
                    // The reply is first read as ASCII and compared case-insensitively with ERROR.
                    // Any other reply is decoded as UTF-8 JSON holding a string array.
                    if (response != null && System.Text.Encoding.ASCII.GetString(response).ToUpper() != "ERROR")
                    {
                        return JsonHelper.Deserialize<string[]>(System.Text.Encoding.UTF8.GetString(response));
                    }
                }
            }
            return new string[0];
        }

        /// <summary>
        /// 查询文件服务器文件名集合(仅限文件服务器)
        /// </summary>
        public static string[] QueryFileNameArrFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string filePath)
        {
            if (!string.IsNullOrEmpty(systemType) && !string.IsNullOrEmpty(filePath))
            {
                using (var wc = new WebClient())
                {                    
                    // Uses the same QUERY operation as QueryFileFromFileServer; the two differ
                    // only in how the reply is read, here as a JSON list of names.
                    var url = GetUrlFromFileServer(fileUrl, desIv, desKey, md5Key, systemType.ToUpper(), "QUERY", filePath);                    
                    var response = wc.DownloadData(url);
                    if (response != null && System.Text.Encoding.ASCII.GetString(response).ToUpper() != "ERROR")
                    {
                        return JsonHelper.Deserialize<string[]>(System.Text.Encoding.UTF8.GetString(response));
                    }
                }
            }
            return new string[0];
        }

        /// <summary>
        /// 查询文件服务器文件(仅限文件服务器)
        /// </summary>
        public static byte[] QueryFileFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string filePath)
        {
            if (!string.IsNullOrEmpty(systemType) && !string.IsNullOrEmpty(filePath))
            {
                using (var wc = new WebClient())
                {
                    var url = GetUrlFromFileServer(fileUrl, desIv, desKey, md5Key,systemType.ToUpper(), "QUERY", filePath);
                    var response = wc.DownloadData(url);
                    // Any reply other than the text ERROR is returned unchanged as the file
                    // content. Failure gives an empty array, never null.
                    if (response != null && System.Text.Encoding.ASCII.GetString(response).ToUpper() != "ERROR")
                    {
                        return response;
                    }
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// 上传文件到文件服务器(仅限文件服务器)
        /// </summary>
        public static bool AddFileFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string filePath, byte[] fileByteArr)
        {
            // Empty content is rejected before any request is made; UploadData sends the bytes as
            // the request body.
            if (!string.IsNullOrEmpty(systemType) && !string.IsNullOrEmpty(filePath) && fileByteArr != null && fileByteArr.Length > 0)
            {
                using (var wc = new WebClient())
                {                    
                    var url = GetUrlFromFileServer(fileUrl, desIv, desKey, md5Key, systemType.ToUpper(), "ADD", filePath);
                    var response = wc.UploadData(url, fileByteArr);
                    // Success means the reply reads SUCCESS, compared case-insensitively after
                    // ASCII decoding.
                    return response != null && System.Text.Encoding.ASCII.GetString(response).ToUpper() == "SUCCESS";
                }
            }
            return false;
        }

        /// <summary>
        /// 删除文件服务器文件(仅限文件服务器)
        /// </summary>
        public static bool DeleteFileFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string filePath)
        {
            if (!string.IsNullOrEmpty(systemType) && !string.IsNullOrEmpty(filePath))
            {
                using (var wc = new WebClient())
                {
                    var url = GetUrlFromFileServer(fileUrl, desIv, desKey, md5Key, systemType.ToUpper(), "DELETE", filePath);
                    // An empty body is posted, since the signed query string carries the whole
                    // request.
                    var response = wc.UploadString(url, string.Empty);
                    // Unlike the upload check, this comparison is exact and case-sensitive.
                    return response == "SUCCESS";
                }
            }
            return false;
        }

        /// <summary>
        /// 获取文件服务器Url
        /// </summary>
        private static string GetUrlFromFileServer(string fileUrl, string desIv, string desKey, string md5Key, string systemType, string operationType, string filePath)
        {
            // Each of the four values is encrypted separately with the same DES iv and key.
            var desHelper = new DESHelper(desIv, desKey);
            var pSystemType = desHelper.Encrypt(systemType);
            var pOperationType = desHelper.Encrypt(operationType);
            var pFilePath = desHelper.Encrypt(filePath);
            // The timestamp comes from the current local time, so each URL is tied to the moment
            // it is built.
            var pTimestamp = DateHelper.DateTimeToUnixTimestamp(DateTime.Now, true).ToString();
            var pTimestampStr = desHelper.Encrypt(pTimestamp);
            // The signature is the keyed MD5 of the four ciphertexts concatenated in the order
            // system type, operation, path, timestamp. Changing that order or any one value
            // changes Sign.
            var md5Str = new MD5Helper(md5Key).Encrypt(pSystemType + pOperationType + pFilePath + pTimestampStr);
            // Every ciphertext and the signature are URL-encoded so that characters special in a
            // query string survive. fileUrl is used as given and has "?" appended, so it must not
            // already carry a query.
            return string.Format("{0}?SystemType={1}&OperationType={2}&FilePath={3}&Sign={4}&TimeStamp={5}", fileUrl, HttpUtility.UrlEncode(pSystemType), HttpUtility.UrlEncode(pOperationType), HttpUtility.UrlEncode(pFilePath), HttpUtility.UrlEncode(md5Str), HttpUtility.UrlEncode(pTimestampStr));
        }

        /// <summary>
        /// 压缩文件(仅限本机)
        /// </summary>
        /// <param name="zipFileName">压缩file路径</param>
        /// <param name="sourceDirectory">被压缩文件夹路径</param>
        /// <param name="recurse">是否递归处理子文件夹</param>
        public static bool CreateZip(string zipFileName, string sourceDirectory, bool recurse)
        {
            // Returns false without creating anything when the source directory is missing.
            if (Directory.Exists(sourceDirectory))
            {
                try
                {
                    var fastZip = new FastZip();
                    // The null file filter includes every file; the result is judged only by
                    // whether the zip file exists afterwards.
                    fastZip.CreateZip(zipFileName, sourceDirectory, recurse, null);
                    return File.Exists(zipFileName);
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// 压缩文件(仅限本机)
        /// </summary>
        /// <param name="dynFileList">object:Object{string FileName, byte[] FileBytes}文件目标集合</param>
        public static byte[] CreateZip(List<object> dynFileList)
        {
            try
            {
                // A null or empty list returns null, the same value as a failure.
                if (dynFileList != null && dynFileList.Count > 0)
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var zos = new ZipOutputStream(ms))
                        {
                            for (var i = 0; i < dynFileList.Count; i++)
                            {
                                // Items are read through dynamic binding, so any object exposing
                                // FileName and FileBytes works. An item lacking either member
                                // throws at runtime, and the method then returns null.
                                dynamic dynFile = dynFileList[i];
                                zos.PutNextEntry(new ZipEntry(dynFile.FileName));
                                zos.Write(dynFile.FileBytes, 0, dynFile.FileBytes.Length);
                            }
                        }
                        // ToArray runs only after the ZipOutputStream is disposed, because
                        // disposal writes the archive's central directory. MemoryStream.ToArray
                        // still works after that disposal has closed the stream.
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 解压文件(仅限本机)
        /// </summary>
        /// <param name="zipFilePath">压缩file路径</param>
        /// <param name="targetDirectory">解压缩目标文件夹</param>
        public static bool ExtractZip(string zipFilePath, string targetDirectory)
        {
            if (File.Exists(zipFilePath))
            {
                try
                {
                    var fastZip = new FastZip();
                    fastZip.ExtractZip(zipFilePath, targetDirectory, null);
                    // True means only that the target directory exists afterwards, which can also
                    // hold when nothing was extracted.
                    return Directory.Exists(targetDirectory);
                }
                catch {
                    
                }
            }
            return false;
        }

        /// <summary>
        /// 解压文件(仅限本机)
        /// </summary>
        /// <param name="zipFileStream">压缩文件流</param>
        /// <param name="targetDirectory">解压缩目标文件夹</param>
        public static bool ExtractZip(Stream zipFileStream, string targetDirectory)
        {
            if (zipFileStream != null)
            {
                try
                {
                    var fastZip = new FastZip();
                    // Existing files are always overwritten, no file or directory filter applies
                    // and timestamps are not restored. The final true makes FastZip the owner of
                    // zipFileStream.
                    fastZip.ExtractZip(zipFileStream, targetDirectory, FastZip.Overwrite.Always, null, null, null, false, true);
                    return Directory.Exists(targetDirectory);
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// 解压文件(仅限本机)
        /// </summary>
        /// <param name="zipFileBytes">压缩文件字节流</param>
        /// <param name="extensionName">解压的文件扩展名（多个以","分割）</param>
        /// <param name="dynFileList">解压后的文件集合（object:Object{string FileName, byte[] FileBytes}）</param>
        public static bool ExtractZip(byte[] zipFileBytes, string extensionName, out List<object> dynFileList)
        {
            // The list starts empty, so null or empty input returns false with an empty list,
            // whereas a failure inside the stream overload returns the list as null.
            dynFileList = new List<object>();
            if (zipFileBytes != null && zipFileBytes.Length > 0)
            {
                using (var ms = new MemoryStream(zipFileBytes))
                {
                    // The MemoryStream lives only for this call; the returned list holds copies of
                    // the entry bytes, not views into zipFileBytes.
                    return ExtractZip(ms, extensionName, out dynFileList);
                }
            }
            return false;
        }

        /// <summary>
        /// 解压文件(仅限本机)
        /// </summary>
        /// <param name="zipFileStream">压缩文件流</param>
        /// <param name="extensionName">解压的文件扩展名（多个以","分割）</param>
        /// <param name="dynFileList">解压后的文件集合（object:Object{string FileName, byte[] FileBytes}）</param>
        public static bool ExtractZip(Stream zipFileStream, string extensionName, out List<object> dynFileList)
        {
            dynFileList = new List<object>();
            try {
                using (var zipInputStream = new ZipInputStream(zipFileStream))
                {
                    ZipEntry zipEntry = null;
                    // The extension list is rebuilt for each entry with the same rules as
                    // GetDirectoryFilePathArr. Here, though, an empty or comma-only extensionName
                    // matches nothing rather than everything, and a null one throws, so the method
                    // returns false.
                    while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                    {
                        // Size is -1 where the archive was written as a stream; empty files are left out below.
                        if (zipEntry.Size != 0 && extensionName.Trim().ToLower().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(Path.GetExtension(zipEntry.Name).ToLower()))
                        {
                            using (var ms = new MemoryStream())
                            {
                                int writeSize = 0;
                                byte[] buffer = new byte[2048];
                                // After GetNextEntry, Read returns only the current entry's
                                // decompressed data and reaches 0 at that entry's end.
                                while ((writeSize = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    ms.Write(buffer, 0, writeSize);
                                }
                                var fileBytes = ms.ToArray();
                                // Entries that decompress to no bytes are dropped, which covers
                                // empty files whose Size was recorded as -1.
                                if (fileBytes != null && fileBytes.Length > 0)
                                {
                                    // Each result is an ExpandoObject whose FileName is the entry
                                    // name inside the archive, folders included. This is the same
                                    // shape that CreateZip(List<object>) reads.
                                    dynamic fileInfo = new ExpandoObject();
                                    fileInfo.FileName = zipEntry.Name;
                                    fileInfo.FileBytes = fileBytes;
                                    dynFileList.Add(fileInfo);    
                                }                                
                            }
                        }
                    }
                }
                // Returns true even when no entry matched, in which case the list is empty.
                return true;
            }
            catch {                
            }
            // On any failure the list is replaced with null, discarding entries already collected.
            dynFileList = null;
            return false;
        }
    }
}
