/*
 * Converts between byte arrays and strings, numbers, dates, Base64, hex, DataTable XML and streams
 * through independent static methods. BytesToDateTime and DateTimeToBytes share one 7-byte date
 * layout, and BytesToDataTable reads the schema-bearing XML that DataTableToBytes writes. Null
 * input mostly gives String.Empty or null, but the numeric, date, hex-parsing and stream methods
 * throw on it.
 */
using System;
using System.Text;
using System.Data;
using System.IO;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：通用
    /// 说明：字节/字符串相关通用方法。
    /// </summary>
    public sealed class ByteHelper
    {
        #region 字节/字符串通用方法

        /// <summary>
        /// 字节转为字符串。
        /// </summary>
        /// <param name="bytes">被操作字节。</param>
        /// <param name="length">长度。</param>
        /// <returns>返回值。</returns>
        public static string BytesToString(byte[] bytes, int? length = null)
        {
            // Decodes UTF-8 from index 0. With no length the whole array is used, and a length
            // beyond the array makes GetString throw.
            return (bytes != null && bytes.Length > 0) ? Encoding.UTF8.GetString(bytes, 0, (!length.HasValue) ? bytes.Length : length.Value) : string.Empty;
        }

        /// <summary>
        /// Reads the first length bytes as a little-endian number: {0x01, 0x02} with length 2 gives
        /// 1 + 2*256 = 513. With four bytes and a top byte of 128 or more, the sum wraps past int's
        /// range in the default unchecked context.
        /// </summary>
        public static int BytesToInt(byte[] bytes, int length)
        {
            int result = 0;
            for (int i = 0; i < length; i++)
            {
                result += bytes[i] * (int)Math.Pow(256, i);
            }
            return result;
        }
        /// <summary>
        /// Reads the bytes big-endian, the reverse order of BytesToInt: {0x01, 0x02} with length 2
        /// gives 1*256 + 2 = 258.
        /// </summary>
        public static ulong BytesToULong(byte[] bytes, int length)
        {
            ulong result = 0;
            for (int i = 0; i < length; i++)
            {
                result += bytes[i] * (ulong)Math.Pow(256, length - i - 1);
            }
            return result;
        }

        /// <summary>
        /// Treats the little-endian integer as hundredths: 12345 becomes 123.45, rounded to two
        /// places with midpoints rounded away from zero.
        /// </summary>
        public static decimal BytesToDecimal(byte[] bytes, int length)
        {
            return Math.Round(Convert.ToDecimal(BytesToInt(bytes, length) / 100.00), 2, MidpointRounding.AwayFromZero);
        }

        public static DateTime BytesToDateTime(byte[] bytes)
        {
            // The year is stored as two base-100 digits counted from 1900, matching
            // DateTimeToBytes: bytes {24, 1} give 24 + 100 + 1900 = 2024.
            int year = bytes[0] + bytes[1] * 100 + 1900;
            int month = bytes[2];
            int day = bytes[3];
            int hour = bytes[4];
            int minute = bytes[5];
            int second = bytes[6];
            // Out-of-range parts, such as a month byte of 0, make the DateTime constructor throw.
            return new DateTime(year, month, day, hour, minute, second);
        }

        public static string BytesToBase64String(byte[] bytes)
        {
            try
            {
                if (bytes != null && bytes.Length > 0)
                {
                    return Convert.ToBase64String(bytes);
                }
            }
            catch
            {
            }
            // A null or empty array, or any conversion failure, gives String.Empty.
            return string.Empty;
        }

        public static string BytesToHexString(byte[] bytes)
        {
            string result = string.Empty;
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte becomes two upper-case hex digits, so {0x0A, 0xFF} gives "0AFF". A
                    // null array gives String.Empty.
                    result += bytes[i].ToString("X2");
                }
            }
            return result;
        }

        public static DataTable BytesToDataTable(byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    DataTable dataTable = new DataTable();
                    // DataTable.ReadXml does not infer a schema, so the bytes must carry one, as
                    // DataTableToBytes writes with WriteSchema.
                    dataTable.ReadXml(ms);
                    return dataTable;
                }
            }
            return null;
        }

        public static byte[] DateTimeToBytes(DateTime dateTime)
        {
            byte[] bytesWhole = new byte[7];
            // Each part goes into one byte by copying the first byte of its four-byte BitConverter
            // result, which is the low-order byte on little-endian machines. For example, year
            // 2024 gives 124, stored as 24 and 1.
            byte[] bytesYear1 = BitConverter.GetBytes((dateTime.Year - 1900) % 100);
            byte[] bytesYear2 = BitConverter.GetBytes((dateTime.Year - 1900) / 100);
            byte[] bytesMonth = BitConverter.GetBytes(dateTime.Month);
            byte[] bytesDay = BitConverter.GetBytes(dateTime.Day);
            byte[] bytesHour = BitConverter.GetBytes(dateTime.Hour);
            byte[] bytesMinute = BitConverter.GetBytes(dateTime.Minute);
            byte[] bytesSecond = BitConverter.GetBytes(dateTime.Second);
            Array.Copy(bytesYear1, 0, bytesWhole, 0, 1);
            Array.Copy(bytesYear2, 0, bytesWhole, 1, 1);
            Array.Copy(bytesMonth, 0, bytesWhole, 2, 1);
            Array.Copy(bytesDay, 0, bytesWhole, 3, 1);
            Array.Copy(bytesHour, 0, bytesWhole, 4, 1);
            Array.Copy(bytesMinute, 0, bytesWhole, 5, 1);
            Array.Copy(bytesSecond, 0, bytesWhole, 6, 1);
            // The layout is year low, year high, month, day, hour, minute, second; milliseconds
            // are dropped.
            return bytesWhole;
        }

        public static byte[] Base64StringToBytes(string base64String)
        {
            try
            {
                if (!string.IsNullOrEmpty(base64String))
                {
                    return Convert.FromBase64String(base64String);
                }
            }
            catch
            {
            }
            // Null, empty or malformed Base64 all end here and give null.
            return null;
        }

        public static byte[] HexStringToBytes(string hexString)
        {
            // Spaces are removed first, so "0A FF" becomes "0AFF" and decodes to {0x0A, 0xFF}. A
            // null hexString throws here.
            hexString = hexString.Replace(" ", string.Empty);
            // An odd length gets one space appended, so the halved length also counts the last
            // lone digit.
            hexString += (hexString.Length % 2 != 0) ? " " : string.Empty;
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return returnBytes;
        }

        public static byte[] DataTableToBytes(DataTable dataTable)
        {
            if (dataTable != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    DataTable table = dataTable;
                    // WriteXml needs a table name, so an unnamed table is copied and the copy is
                    // named. This leaves the caller's table unchanged.
                    if (string.IsNullOrEmpty(table.TableName))
                    {
                        table = dataTable.Copy();
                        table.TableName = "Table";
                    }
                    // WriteSchema puts the column definitions into the output so that
                    // BytesToDataTable can rebuild the table.
                    table.WriteXml(ms, XmlWriteMode.WriteSchema);
                    return ms.ToArray();
                }
            }
            return null;
        }

        public static byte[] StreamToBytes(Stream stream, bool isBegin)
        {
            // With isBegin the array covers the whole stream, otherwise only what lies after
            // Position. The stream must support Length, and also Seek when isBegin is set.
            byte[] result = new byte[isBegin ? stream.Length : stream.Length - stream.Position];
            if (isBegin)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }
            // A read may hand out fewer bytes than asked, so it is repeated until the array is full.
            int read = 0, count;
            // If the stream ends before the array is full, the loop stops and the remaining bytes
            // stay zero.
            while (read < result.Length && (count = stream.Read(result, read, result.Length - read)) > 0)
            {
                read += count;
            }
            return result;
        }

        #endregion
    }
}
