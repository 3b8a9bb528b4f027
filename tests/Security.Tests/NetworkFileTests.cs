using System;
using System.IO;
using System.Text;
using Example;
using FENRODOR.XF.Core.Utility;
using Xunit;

namespace Security.Tests
{
    // The file-server stand-in of stubs/Gateways, vsftpd as stubs/start.sh starts it, and cookies in
    // the example's in-process ASP.NET host.
    public class NetworkFileTests
    {
        private const string Url = "http://127.0.0.1:5080/file";
        private const string Iv = "fs-iv-01";
        private const string Key = "fs-key01";
        private const string Md5Key = "fs-md5-key";
        private static readonly string Generated = Path.Combine(SystemTests.RepoRoot(), "stubs", ".generated");

        [Fact]
        public void FileServer_AddsListsReadsAndDeletesFiles()
        {
            // A GUID folder keeps the directory listings below limited to what this test added.
            string folder = "orders/" + Guid.NewGuid().ToString("N");
            byte[] content = Encoding.UTF8.GetBytes("订单内容");
            Assert.True(FileHelper.AddFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/2026/a.txt", content));
            Assert.True(FileHelper.AddFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/b.jpg", new byte[] { 1, 2 }));
            // The store name "shop" is stored upper-cased as the top folder on disk, under SHOP.
            Assert.True(File.Exists(Path.Combine(Generated, "files", "SHOP", folder, "2026", "a.txt")));

            // The folder now holds the subfolder 2026 and the file b.jpg, and each query returns
            // only its own kind of direct child.
            Assert.Equal(new[] { "2026" }, FileHelper.QueryDirectoryFromFileServer(Url, Iv, Key, Md5Key, "shop", folder));
            Assert.Equal(new[] { "b.jpg" }, FileHelper.QueryFileNameArrFromFileServer(Url, Iv, Key, Md5Key, "shop", folder));
            Assert.Equal(content, FileHelper.QueryFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/2026/a.txt"));
            // Chinese names come back as they are.
            Assert.True(FileHelper.AddFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/收据/发票.txt", content));
            Assert.Contains("收据", FileHelper.QueryDirectoryFromFileServer(Url, Iv, Key, Md5Key, "shop", folder));
            Assert.Equal(new[] { "发票.txt" }, FileHelper.QueryFileNameArrFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/收据"));

            Assert.True(FileHelper.DeleteFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/2026/a.txt"));
            // A second delete of the same path gives false, and reading a missing file gives an
            // empty array rather than null.
            Assert.False(FileHelper.DeleteFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/2026/a.txt"));
            Assert.Empty(FileHelper.QueryFileFromFileServer(Url, Iv, Key, Md5Key, "shop", folder + "/2026/a.txt"));
        }

        [Fact]
        public void FileServer_RefusesAWrongMd5Key()
        {
            string path = "orders/" + Guid.NewGuid().ToString("N") + ".txt";
            // With a wrong MD5 key every call is refused: adds and deletes give false, reads and
            // listings give empty results.
            Assert.False(FileHelper.AddFileFromFileServer(Url, Iv, Key, "wrong", "shop", path, new byte[] { 1 }));
            Assert.True(FileHelper.AddFileFromFileServer(Url, Iv, Key, Md5Key, "shop", path, new byte[] { 1 }));
            Assert.Empty(FileHelper.QueryFileFromFileServer(Url, Iv, Key, "wrong", "shop", path));
            Assert.Empty(FileHelper.QueryDirectoryFromFileServer(Url, Iv, Key, "wrong", "shop", "orders"));
            Assert.False(FileHelper.DeleteFileFromFileServer(Url, Iv, Key, "wrong", "shop", path));
            // An empty store name is refused the same way, with an empty result.
            Assert.Empty(FileHelper.QueryFileFromFileServer(Url, Iv, Key, Md5Key, "", path));
        }

        [Fact]
        public void Ftp_DownloadsAFile_AndGivesNullForAMissingOne()
        {
            string name = Guid.NewGuid().ToString("N") + ".bin";
            // Writing straight into the FTP root lets the download be compared byte for byte,
            // including the edge values 0 and 255.
            File.WriteAllBytes(Path.Combine(Generated, "ftp", name), new byte[] { 0, 1, 2, 255 });
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, FtpHelper.QueryFile("ftp://127.0.0.1/" + name));
            Assert.Null(FtpHelper.QueryFile("ftp://127.0.0.1/missing-" + name));
        }

        [Fact]
        public void Cookies_AreSetReadOnTheNextRequestAndDeleted()
        {
            // Browser carries cookies between requests, so later gets can see the value only
            // through the cookie that the first response set.
            var browser = new Browser(CookieHost.Create());
            Assert.Equal("zhangsan", browser.Get("action=set&name=user&value=zhangsan"));
            Assert.Equal("", browser.Get("action=get&name=other"));
            Assert.Equal("zhangsan", browser.Get("action=get&name=user"));
            // Deleting answers with an empty body, and the following get no longer finds the
            // cookie.
            Assert.Equal("", browser.Get("action=delete&name=user"));
            Assert.Equal("", browser.Get("action=get&name=user"));
        }
    }
}
