/*
 * Static helpers with no shared state. The SQL helpers rewrite command text around @name
 * parameters, and PrepareCommand binds such parameters to a DbCommand. The card-number helpers all
 * start from CardNoToBytes' trimmed byte array and pass bytes to ByteHelper. IsIDCard picks one of
 * two private validators by length. The remaining helpers cover GZip round-tripping, DataTable
 * chunking and merging, rounding, delimited-string parsing and exact-length TCP reads. Several
 * methods catch every exception and return null, 0 or an empty string instead of throwing, so
 * callers must check for those values.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 自定义的工具包
    /// </summary>
    public sealed class ToolHelper
    {
        /// <summary>
        /// 正则替换SQL(将命名参数(@name)替换成具体值)
        /// </summary>
        /// <param name="strSql">SQL命令语句</param>
        /// <param name="dicQueryPar">参数</param>
        /// <returns>SQL命令语句</returns>
        public static string GetReportSQL(string strSql, Dictionary<string, string> dicQueryPar,out int parCount)
        {
            string strValue = string.Empty;
            int count = 0;
            // Matches are taken once from the original text, so a name used twice gives two
            // matches here even though the first replacement already rewrites both occurrences.
            MatchCollection mc = new Regex(@"@\w+").Matches(strSql);
            for (int i = 0; i < mc.Count; i++)
            {
                // A repeated name whose value exists is counted once per occurrence, so count and
                // mc.Count stay comparable. For example, "a=@id OR b=@id" with id known gives
                // count 2 and parCount 0.
                if (dicQueryPar.TryGetValue(mc[i].Value.Replace("@", string.Empty), out strValue))
                {
                    // The negative lookahead stops @id from also replacing the start of @idx. The
                    // lambda inserts the value literally, so a "$" in the value is not read as a
                    // regex substitution.
                    strSql = Regex.Replace(strSql, mc[i].Value + @"(?!\w)", match => strValue);
                    count++;
                }
            }
            // The result is the number of @tokens left without a value. For example, "a=@id AND
            // b=@name" with only id supplied gives "a=5 AND b=@name" and parCount 1.
            parCount = mc.Count - count;
            return strSql;
        }
        /// <summary>
        /// 创建添加新数据时的SQL
        /// </summary>
        /// <param name="strSql">SQL命令</param>
        /// <param name="nameValueCollection">数据</param>
        /// <returns></returns>
        public static string CreateInsertSQL(string strSql, NameValueCollection nameValueCollection)
        {
            // The first pattern matches a parenthesised list of bare identifiers such as "(a, b)".
            // It cannot match "(@a,@b)", because "@" is not a word character, so it finds the
            // column list while the second pattern finds the @-parameter list.
            string field_guize = @"\(\s*(\w+\s*,?\s*)+\)";
            string value_guize = @"\(\s*(@\w+\s*,?\s*)+\)";
            string strFields = Regex.Match(strSql, field_guize).Value;
            string strValues = Regex.Match(strSql, value_guize).Value;
            if (!string.IsNullOrEmpty(strFields) && !string.IsNullOrEmpty(strValues))
            {
                if (nameValueCollection != null && nameValueCollection.Count > 0)
                {
                    // Each matched list can only end in one ")", so stripping it reopens the list
                    // for the extra names appended below.
                    string fieldsResult = strFields.Replace(")", string.Empty);
                    string valuesResult = strValues.Replace(")", string.Empty);
                    foreach (string s in nameValueCollection.Keys)
                    {
                        fieldsResult += "," + s;
                        valuesResult += ",@" + s;
                    }
                    fieldsResult += ")";
                    valuesResult += ")";
                    // For example, "INSERT INTO T (a,b) VALUES (@a,@b)" with key c becomes "INSERT
                    // INTO T (a,b,c) VALUES (@a,@b,@c)". The caller must still supply a parameter
                    // value for each added key.
                    strSql = strSql.Replace(strFields, fieldsResult).Replace(strValues, valuesResult);
                }
            }
            return strSql;
        }
        /// <summary>
        /// 创建更新数据时的SQL
        /// </summary>
        /// <param name="strSql">SQL命令</param>
        /// <param name="nameValueCollection">参数</param>
        /// <returns>SQL命令</returns>
        public static string CreateUpdateSQL(string strSql, NameValueCollection nameValueCollection)
        {
            // The match is case-sensitive and includes the whitespace on both sides. Because ".+"
            // is greedy and stops at a line break, it runs to the last " WHERE " on the same line
            // as SET.
            string update_guize = @"\sSET\s+.+\s+WHERE\s";
            string strFieldOld = Regex.Match(strSql, update_guize).Value;
            if (!string.IsNullOrEmpty(strFieldOld))
            {
                if (nameValueCollection != null && nameValueCollection.Count > 0)
                {
                    // For example, " SET a=@a WHERE " becomes " SET a=@a" here, then " SET
                    // a=@a,b=@b WHERE " after the loop, giving "UPDATE T SET a=@a,b=@b WHERE
                    // id=@id".
                    string strFieldNew = strFieldOld.Replace(" where ", string.Empty).Replace(" WHERE ", string.Empty);
                    foreach (string s in nameValueCollection.Keys)
                    {
                        strFieldNew += "," + s + "=@" + s;
                    }
                    strFieldNew += " WHERE ";
                    strSql = strSql.Replace(strFieldOld, strFieldNew);
                }
            }
            return strSql;
        }

        /// <summary>
        /// 压缩指定的字节数组
        /// </summary>
        /// <param name="byteArr">字节数组</param>
        /// <returns></returns>
        public static Byte[] CompressBytes(Byte[] byteArr)
        {
            try
            {
                if (byteArr != null)
                {
                    using (MemoryStream msComp = new MemoryStream())
                    {
                        // The GZipStream must be disposed before ToArray so its final block and
                        // footer are written. MemoryStream.ToArray still works after the
                        // GZipStream has closed msComp.
                        using (System.IO.Compression.GZipStream gzs = new System.IO.Compression.GZipStream(msComp, System.IO.Compression.CompressionMode.Compress))
                        {
                            gzs.Write(byteArr, 0, byteArr.Length);
                        }
                        return msComp.ToArray();
                    }
                }
            }
            catch
            {
            }
            // Null input and any compression error both end here with null.
            return null;
        }

        /// <summary>
        /// 解压指定的字节数组
        /// </summary>
        /// <param name="byteArr">字节数组</param>
        /// <returns></returns>
        public static Byte[] DecompressBytes(Byte[] byteArr)
        {
            try
            {
                if (byteArr != null)
                {
                    using (MemoryStream msComp = new MemoryStream(byteArr))
                    {
                        using (System.IO.Compression.GZipStream gzs = new System.IO.Compression.GZipStream(msComp, System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // CopyTo reads until the end of the GZip data, so the output size
                                // need not be known in advance. Data that is not valid GZip throws
                                // and is turned into a null result.
                                gzs.CopyTo(ms);
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 分割数据表
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="rowsNum"></param>
        /// <returns></returns>
        public static DataSet SplitDataTable(DataTable dt, int rowsNum)
        {
            DataSet ds = new DataSet();
            if (dt != null && rowsNum > 0)
            {
                // dttimes is the ceiling of rows divided by rowsNum. For example, 10 rows with
                // rowsNum 4 gives 2 with remainder 2, so 3 tables.
                int dttimes = dt.Rows.Count / rowsNum;
                int remainder = dt.Rows.Count % rowsNum;
                dttimes = remainder != 0 ? dttimes + 1 : dttimes;
                DataTable[] tableArr = new DataTable[dttimes];
                for (int i = 0; i < dttimes; i++)
                {
                    // Clone copies only the schema. Each clone is renamed Table0, Table1 and so on
                    // because a DataSet rejects two tables with the same name.
                    tableArr[i] = dt.Clone();
                    tableArr[i].TableName = string.Format("Table{0}", i.ToString());
                }
                for (int i = 0; i < dttimes; i++)
                {
                    if (i != dttimes - 1)
                    {
                        for (int rows = i * rowsNum; rows < (i + 1) * rowsNum; rows++)
                        {
                            tableArr[i].ImportRow(dt.Rows[rows]);
                        }
                    }
                    else
                    {
                        // When remainder is 2 and i is 2, the bound is 2*4+2=10, so the last table
                        // gets rows 8 and 9. When remainder is 0, the bound becomes (i+1)*rowsNum,
                        // a full chunk. An empty source gives dttimes 0 and an empty DataSet.
                        for (int rows = i * rowsNum; rows < (remainder != 0 ? i : i + 1) * rowsNum + remainder; rows++)
                        {
                            tableArr[i].ImportRow(dt.Rows[rows]);
                        }
                    }
                }
                foreach (DataTable tab in tableArr)
                {
                    ds.Tables.Add(tab);
                }
            }
            return ds;
        }

        /// <summary>
        /// 合并数据集
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public static DataTable UnionDataTable(DataSet ds)
        {
            DataTable dt = new DataTable();
            if (ds != null && ds.Tables.Count > 0)
            {
                for (int d = 0; d < ds.Tables.Count; d++)
                {
                    if (d == 0)
                    {
                        // The schema comes from the first table only, and rows from every table
                        // are imported into it. A null or empty input returns a new DataTable with
                        // no columns.
                        dt = ds.Tables[d].Clone();
                    }
                    for (int r = 0; r < ds.Tables[d].Rows.Count; r++)
                    {
                        dt.ImportRow(ds.Tables[d].Rows[r]);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 合并数据集
        /// </summary>
        /// <param name="dtArr"></param>
        /// <returns></returns>
        public static DataTable UnionDataTable(DataTable[] dtArr)
        {
            DataTable dt = new DataTable();
            if (dtArr != null && dtArr.Length > 0)
            {
                for (int d = 0; d < dtArr.Length; d++)
                {
                    if (d == 0)
                    {
                        // This does the same merge as the DataSet overload but reads from an
                        // array, so the first array element supplies the schema.
                        dt = dtArr[d].Clone();
                    }
                    for (int r = 0; r < dtArr[d].Rows.Count; r++)
                    {
                        dt.ImportRow(dtArr[d].Rows[r]);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 正则验证身份证
        /// </summary>
        /// <param name="idCard"></param>
        /// <returns></returns>
        public static bool IsIDCard(string idCard)
        {
            // Only lengths 18 and 15 are checked further; any other length is rejected.
            if (idCard.Length == 18)
            {
                return IsIDCard18(idCard);
            }
            if (idCard.Length == 15)
            {
                return IsIDCard15(idCard);
            }
            return false;
        }
        /// <summary>
        /// 18位身份证
        /// </summary>
        /// <param name="idCard"></param>
        /// <returns></returns>
        private static Boolean IsIDCard18(string idCard)
        {
            Int64 n = 0;
            // The first 17 characters must form a number of at least 10^16, which rules out a
            // leading zero. The whole string, with x or X read as 0, must also parse, so only the
            // last position may hold an x.
            if (Int64.TryParse(idCard.Remove(17), out n) == false || n < Math.Pow(10, 16) || Int64.TryParse(idCard.Replace('x', '0').Replace('X', '0'), out n) == false)
            {
                return false;//数字验证
            }
            // The "x" separators keep a two-digit prefix from matching across the boundary of two
            // neighbouring codes.
            string address = "11x22x35x44x53x12x23x36x45x54x13x31x37x46x61x14x32x41x50x62x15x33x42x51x63x21x34x43x52x64x65x71x81x82x91";
            if (address.IndexOf(idCard.Remove(2)) == -1)
            {
                return false;//省份验证
            }
            // Inserting at index 6 before index 4 keeps the earlier index valid. For example,
            // "19900307" becomes "199003-07" and then "1990-03-07".
            string birth = idCard.Substring(6, 8).Insert(6, "-").Insert(4, "-");
            DateTime time = new DateTime();
            if (DateTime.TryParse(birth, out time) == false)
            {
                return false;//生日验证
            }
            string[] arrVarifyCode = ("1,0,x,9,8,7,6,5,4,3,2").Split(',');
            string[] Wi = ("7,9,10,5,8,4,2,1,6,3,7,9,10,5,8,4,2").Split(',');
            char[] Ai = idCard.Remove(17).ToCharArray();
            int sum = 0;
            for (int i = 0; i < 17; i++)
            {
                sum += int.Parse(Wi[i]) * int.Parse(Ai[i].ToString());
            }
            int y = -1;
            // The weighted sum mod 11 selects the expected check character. For example, a sum of
            // 100 leaves 1, which selects "0". The last character is lowercased so "X" and "x"
            // compare equal.
            Math.DivRem(sum, 11, out y);
            if (arrVarifyCode[y] != idCard.Substring(17, 1).ToLower())
            {
                return false;//校验码验证
            }
            return true;//符合GB11643-1999标准
        }
        /// <summary>
        /// 15位身份证
        /// </summary>
        /// <param name="idCard"></param>
        /// <returns></returns>
        private static Boolean IsIDCard15(string idCard)
        {
            Int64 n = 0;
            // The whole 15-character string must be a number of at least 10^14. This format has no
            // check digit, so only the number, region and date are tested.
            if (Int64.TryParse(idCard, out n) == false || n < Math.Pow(10, 14))
            {
                return false;//数字验证
            }
            string address = "11x22x35x44x53x12x23x36x45x54x13x31x37x46x61x14x32x41x50x62x15x33x42x51x63x21x34x43x52x64x65x71x81x82x91";
            if (address.IndexOf(idCard.Remove(2)) == -1)
            {
                return false;//省份验证
            }
            // The six date digits are read as yyMMdd. For example, "900307" becomes "90-03-07",
            // and the two-digit year is left to DateTime.TryParse.
            string birth = idCard.Substring(6, 6).Insert(4, "-").Insert(2, "-");
            DateTime time = new DateTime();
            if (DateTime.TryParse(birth, out time) == false)
            {
                return false;//生日验证
            }
            return true;//符合15位身份证标准
        }

        /// <summary>
        /// 将卡号做字节转换
        /// </summary>
        /// <param name="cardNo"></param>
        /// <param name="isReverse"></param>
        /// <returns></returns>
        public static byte[] CardNoToBytes(ulong cardNo, bool isReverse)
        {
            // BitConverter returns 8 bytes in machine order, which is least significant first on
            // little-endian hardware.
            byte[] bytesCardNo = BitConverter.GetBytes(cardNo);
            int length = bytesCardNo.Length;
            // Trailing zero bytes are the high-order bytes, so trimming them gives the shortest
            // array. For example, 0x1234 gives {0x34,0x12}, and 0 gives an empty array.
            for (int i = bytesCardNo.Length - 1; i >= 0; i--)
            {
                if (bytesCardNo[i] == 0)
                {
                    length--;
                    continue;
                }
                break;
            }
            byte[] bytesResult = new byte[length];
            Array.Copy(bytesCardNo, 0, bytesResult, 0, length);
            if (isReverse)
            {
                Array.Reverse(bytesResult);
            }
            return bytesResult;
        }

        /// <summary>
        /// 将16进制字符串表示的卡号转换成整数（正常情况下卡号最大字节数为8字节）
        /// </summary>
        /// <param name="hexCardNo"></param>
        /// <param name="isReverse">为True时需要将结果的字节数组反转一次</param>
        /// <returns></returns>
        public static UInt64 HexStringToCardNo(string hexCardNo, bool isReverse = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(hexCardNo))
                {
                    // An odd-length string gets a leading "0", so "ABC" is converted as "0ABC".
                    // Empty input, more than 8 bytes or any conversion error all return 0.
                    byte[] bytesCardNo = ByteHelper.HexStringToBytes(hexCardNo.Length % 2 != 0 ? string.Format("0{0}", hexCardNo) : hexCardNo);
                    if (bytesCardNo != null)
                    {
                        if (bytesCardNo.Length <= 8)
                        {
                            if (isReverse)
                            {
                                Array.Reverse(bytesCardNo);
                            }
                            return ByteHelper.BytesToULong(bytesCardNo, bytesCardNo.Length);
                        }
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// 将卡号（正常情况下卡号最大字节数为8字节）转换成16进制字符串表示
        /// </summary>
        /// <param name="cardNo"></param>
        /// <param name="isReverse">为True时需要将结果的字节数组反转一次</param>
        /// <returns></returns>
        public static string CardNoToHexString(UInt64 cardNo, bool isReverse = false)
        {
            try
            {
                // The flag is passed inverted. With the default false, the bytes are reversed, so
                // 0x1234 reaches BytesToHexString as {0x12,0x34}.
                return ByteHelper.BytesToHexString(CardNoToBytes(cardNo, isReverse == false));
            }
            catch
            {
            }
            return string.Empty;
        }
        /// <summary>
        /// 修正伟康的卡号整数值
        /// </summary>
        /// <param name="cardNo"></param>
        /// <param name="repairZero">为True时高位少于4位，补充0</param>
        /// <returns></returns>
        public static UInt64 ChangeC6CardNo(UInt64 cardNo, bool repairZero)
        {
            byte[] bytesResult = null;
            byte[] bytesCardNo = CardNoToBytes(cardNo, false);
            // With repairZero set, a short array is padded with zero bytes at the end, the
            // high-order positions, to exactly 4 bytes. For example, {0x34,0x12} becomes
            // {0x34,0x12,0x00,0x00}.
            if (repairZero && bytesCardNo.Length < 4)
            {
                bytesResult = new byte[4];
                Array.Copy(bytesCardNo, 0, bytesResult, 0, bytesCardNo.Length);
            }
            else
            {
                bytesResult = bytesCardNo;
            }
            return ByteHelper.BytesToULong(bytesResult, bytesResult.Length);
        }
        /// <summary>
        /// 伟康与明景门禁卡号相互转换
        /// </summary>
        /// <param name="cardNo"></param>
        /// <returns></returns>
        public static UInt64 ChangeMJCardNo(UInt64 cardNo)
        {
            byte[] bytesCardNo = CardNoToBytes(cardNo, false);
            // A 4-byte number drops its first, lowest-order byte. For example, 0x11223344 gives
            // {0x44,0x33,0x22,0x11}, which becomes {0x33,0x22,0x11}. A 3-byte number is passed
            // through unchanged, and any other length yields 0.
            if (bytesCardNo.Length == 4)
            {
                byte[] bytesResult = new byte[bytesCardNo.Length - 1];
                Array.Copy(bytesCardNo, 1, bytesResult, 0, bytesCardNo.Length - 1);
                return ByteHelper.BytesToULong(bytesResult, bytesCardNo.Length - 1);
            }
            else if (bytesCardNo.Length == 3)
            {
                byte[] bytesResult = new byte[bytesCardNo.Length];
                Array.Copy(bytesCardNo, 0, bytesResult, 0, bytesCardNo.Length);
                return ByteHelper.BytesToULong(bytesResult, bytesCardNo.Length);
            }
            return 0;
        }

        /// <summary>
        /// 根据四舍五入返回decimal值
        /// </summary>
        /// <param name="originalDecimal"></param>
        /// <param name="decimals"></param>
        /// <returns></returns>
        public static Decimal DecimalRound(Decimal originalDecimal, int decimals)
        {
            // AwayFromZero rounds 2.345 to 2.35 at two decimals, where the default to-even rule
            // would give 2.34.
            return Math.Round(originalDecimal, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 将设备列表转换成字典（设备IP，设备用途）
        /// </summary>
        /// <param name="myStr"></param>
        /// <param name="mySign1"></param>
        /// <param name="mySign2"></param>
        /// <returns></returns>
        public static Dictionary<string, string> StringToDic(string myStr, char mySign1, char mySign2)
        {
            Dictionary<string, string> dicResult = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(myStr))
            {
                // Each item must split into at least two parts with a non-empty first part. Parts
                // after the second are ignored, and the first occurrence of a key wins. For
                // example, "a:1;b:2;a:3" with ';' and ':' gives {a:1, b:2}.
                string[] arrItems = myStr.Split(mySign1);
                string[] arrItem = null;
                for (int i = 0; i < arrItems.Length; i++)
                {
                    arrItem = arrItems[i].Split(mySign2);
                    if (arrItem.Length > 1 && !string.IsNullOrEmpty(arrItem[0]) && !dicResult.ContainsKey(arrItem[0]))
                    {
                        dicResult.Add(arrItem[0], arrItem[1]);
                    }
                }
            }
            return dicResult;
        }

        /// <summary>
        /// 准备SQL Command
        /// </summary>
        /// <param name="dbCommand"></param>
        /// <param name="dbConnection"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="dbCommandText"></param>
        /// <param name="dbParameter"></param>
        /// <param name="dbTransaction"></param>
        /// <param name="commandType"></param>
        public static void PrepareCommand(DbCommand dbCommand, DbConnection dbConnection, int commandTimeout, string dbCommandText,
            DbParameter[] dbParameter, DbTransaction dbTransaction = null, CommandType commandType = CommandType.Text)
        {
            // Any state other than Open causes an Open call here. The connection is then left open
            // for the caller to close.
            if (dbConnection.State != ConnectionState.Open)
            {
                dbConnection.Open();
            }
            dbCommand.Connection = dbConnection;
            dbCommand.CommandTimeout = commandTimeout;
            dbCommand.CommandText = dbCommandText;
            if (dbTransaction != null)
            {
                dbCommand.Transaction = dbTransaction;
            }
            dbCommand.CommandType = commandType;
            if (dbParameter != null && dbParameter.Length > 0)
            {
                foreach (DbParameter parameter in dbParameter)
                {
                    // ADO.NET treats a null Value as no value supplied, while DBNull.Value sends
                    // SQL NULL. Output and return-value parameters are left alone.
                    if ((parameter.Direction == ParameterDirection.InputOutput || parameter.Direction == ParameterDirection.Input) && (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    dbCommand.Parameters.Add(parameter);
                }
            }
        }


        /// <summary>
        /// 接收TCP数据（针对ZK软件AccTCPReceiveData函数的严重缺陷使用的一个代用函数）
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="dataLen"></param>
        /// <returns></returns>
        public static byte[] ReceiveTcpData(TcpClient tcpClient, int dataLen)
        {
            int intReadCount = 0, intRealCount = 0;
            byte[] bytesRecive = new byte[dataLen];
            byte[] bytesBuffer = new byte[dataLen];
            try
            {
                while (intReadCount < dataLen)
                {
                    // A single Receive may return fewer bytes than asked for. Each call asks only
                    // for what is still missing, and the chunk is then appended at offset
                    // intReadCount. With a dataLen of 0, the loop is skipped and an empty array is
                    // returned.
                    intRealCount = tcpClient.Client.Receive(bytesBuffer, dataLen - intReadCount, SocketFlags.None);
                    if (intRealCount > 0)
                    {
                        Array.Copy(bytesBuffer, 0, bytesRecive, intReadCount, intRealCount);
                        intReadCount = intReadCount + intRealCount;
                    }
                    else
                    {
                        // A Receive result of 0 means the peer closed the connection, so a partial
                        // message is discarded and null is returned. A socket error or timeout
                        // also ends in null.
                        return null;
                    }
                }
                return bytesRecive;
            }
            catch
            {
            }
            return null;
        }
    }
}
