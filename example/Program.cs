/*
 * Runs four demos and prints their results: an AES round trip with two fixed 16-character strings,
 * a two-row DataTable written to xlsx bytes and read back, a set, get and delete cookie sequence
 * through Browser and CookieHost, and field reads from a parsed JSON object.
 */
using System;
using System.Data;
using System.IO;
using FENRODOR.XF.Core.Utility;

namespace Example
{
    /// <summary>
    /// 示例：调用几个帮助类并打印计算结果。
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var aes = new AESHelper("fedcba9876543210", "0123456789abcdef");
            string cipher = aes.Encrypt("订单 20261214-001");
            Console.WriteLine("AES encrypted: " + cipher);
            Console.WriteLine("AES decrypted: " + aes.Decrypt(cipher));

            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Amount");
            table.Rows.Add("张三", "12.50");
            table.Rows.Add("Li Si", "8.00");
            byte[] xlsx = ExcelHelper.DataTableToExcel(table, ExcelHelper.ExcelEnum.Xlsx);
            // Reads a new stream over the same bytes in the same format, so the printed rows show
            // what survived the round trip.
            DataTable read = ExcelHelper.ExcelToDataTable(new MemoryStream(xlsx), ExcelHelper.ExcelEnum.Xlsx);
            Console.WriteLine("Excel: " + xlsx.Length + " bytes written, " + read.Rows.Count + " rows read back");
            foreach (DataRow row in read.Rows)
            {
                Console.WriteLine("  " + row["Name"] + " = " + row["Amount"]);
            }

            // Parsed here but printed only on the last line, after the cookie demo.
            dynamic json = JsonHelper.Deserialize<dynamic>("{\"code\":0,\"data\":{\"Jkm\":\"green\",\"time\":\"2026-12-14 08:00:00\"}}");
            var browser = new Browser(CookieHost.Create());
            // Each Get sends the cookies stored by earlier calls, so the get on the next line sees
            // the value only through the browser's jar.
            Console.WriteLine("Cookie set: " + browser.Get("action=set&name=user&value=zhangsan"));
            Console.WriteLine("Cookie read on the next request: " + browser.Get("action=get&name=user"));
            browser.Get("action=delete&name=user");
            // The quotes make an empty value visible after the delete.
            Console.WriteLine("Cookie after delete: '" + browser.Get("action=get&name=user") + "'");

            // The data object is looked up twice, once for each of its fields.
            Console.WriteLine("JSON: code " + JsonHelper.GetInt(json, "code", -1) + ", colour " + JsonHelper.GetString(JsonHelper.GetDynamic(json, "data"), "Jkm") + ", at " + JsonHelper.GetDateTime(JsonHelper.GetDynamic(json, "data"), "time"));
        }
    }
}
