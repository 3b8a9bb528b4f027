/*
 * Exercises the static helpers of FENRODOR.XF.Core.Utility on in-memory data: byte, stream and
 * JSON conversion, keyed distinct, string similarity, SQL text building, gzip, DataTable splitting
 * and joining, ID-card and card-number checks, and command preparation against an in-memory SQLite
 * database. Each fact stands alone. Table builds a fresh table on every call. The only shared
 * state touched is the thread culture, which the ID-card fact changes inside a try/finally that
 * restores it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FENRODOR.XF.Core.Utility;
using Mono.Data.Sqlite;
using Xunit;

namespace Security.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Builds an Id/Name table named People whose row i holds (i, "name" + i), so with rows = 3
        /// the last row is (2, "name2"); zero rows gives an empty table that still has both
        /// columns.
        /// </summary>
        private static DataTable Table(int rows)
        {
            var table = new DataTable("People");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            for (int i = 0; i < rows; i++)
            {
                table.Rows.Add(i, "name" + i);
            }
            return table;
        }

        [Fact]
        public void ByteHelper_ConvertsDatesNumbersTextAndTables()
        {
            var date = new DateTime(2026, 12, 14, 8, 30, 15);
            // Only the round trip is checked: reading DateTimeToBytes back gives the same value to
            // the second, whatever the byte layout.
            Assert.Equal(date, ByteHelper.BytesToDateTime(ByteHelper.DateTimeToBytes(date)));
            // The same two bytes are read two ways: BytesToInt takes the first byte as the low
            // byte (0x0201 = 513), BytesToULong takes it as the high byte (0x0102 = 258).
            Assert.Equal(0x0201, ByteHelper.BytesToInt(new byte[] { 1, 2 }, 2));
            Assert.Equal(0x0102UL, ByteHelper.BytesToULong(new byte[] { 1, 2 }, 2));
            // 0xD2, 0x04 read low byte first is 0x04D2 = 1234, which comes back as 12.34, that is,
            // divided by 100.
            Assert.Equal(12.34m, ByteHelper.BytesToDecimal(new byte[] { 0xD2, 0x04 }, 2));
            // The space is skipped, lower-case digits are accepted, and the output is upper-case
            // with no separators.
            Assert.Equal("0AFF", ByteHelper.BytesToHexString(ByteHelper.HexStringToBytes("0a ff")));
            Assert.Equal(new byte[] { 1, 2, 3 }, ByteHelper.Base64StringToBytes(ByteHelper.BytesToBase64String(new byte[] { 1, 2, 3 })));
            // Text that isn't Base64 gives null rather than an exception, and an empty array gives
            // an empty string, not null.
            Assert.Null(ByteHelper.Base64StringToBytes("***"));
            Assert.Equal(string.Empty, ByteHelper.BytesToBase64String(new byte[0]));

            // The serialize and read-back round trip keeps row order and values, so row 2 of a
            // three-row table is "name2".
            DataTable copy = ByteHelper.BytesToDataTable(ByteHelper.DataTableToBytes(Table(3)));
            Assert.Equal(3, copy.Rows.Count);
            Assert.Equal("name2", copy.Rows[2]["Name"]);
            // A table with no TableName must still serialize, so the helper can't depend on the
            // caller naming it.
            var unnamed = new DataTable();
            unnamed.Columns.Add("A");
            Assert.NotNull(ByteHelper.DataTableToBytes(unnamed));

            var stream = new MemoryStream(new byte[] { 5, 6, 7 });
            // The position is at the end, so with rewind set the helper must go back to 0 to
            // return all three bytes.
            stream.Position = 3;
            Assert.Equal(new byte[] { 5, 6, 7 }, ByteHelper.StreamToBytes(stream, true));
            // Without rewinding, only what is left; a stream that hands out two bytes a read is read to its end.
            stream.Position = 1;
            Assert.Equal(new byte[] { 6, 7 }, ByteHelper.StreamToBytes(stream, false));
            Assert.Equal(new byte[] { 5, 6, 7 }, ByteHelper.StreamToBytes(new TwoBytesAtATime(new byte[] { 5, 6, 7 }), true));
        }

        /// <summary>
        /// A MemoryStream whose Read hands back at most two bytes per call, so a helper that stops
        /// after one Read would return only { 5, 6 }.
        /// </summary>
        private class TwoBytesAtATime : MemoryStream
        {
            public TwoBytesAtATime(byte[] bytes) : base(bytes) { }

            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 2));
        }

        [Fact]
        public void HexStringToBytes_OddLengthIsRefused()
        {
            // ThrowsAny accepts FormatException or any subclass: three hex digits can't form whole
            // bytes.
            Assert.ThrowsAny<FormatException>(() => ByteHelper.HexStringToBytes("ABC"));
        }

        private class Person
        {
            public string Name { get; set; }
            public DateTime Born { get; set; }
        }

        [Fact]
        public void JsonHelper_SerializesDatesInItsFormat_AndReadsValuesWithDefaults()
        {
            string json = JsonHelper.Serialize(new Person { Name = "张三", Born = new DateTime(2000, 1, 2, 3, 4, 5, 600) });
            Assert.Equal("{\"Name\":\"张三\",\"Born\":\"2000-01-02 03:04:05\"}", json);
            Assert.Equal("张三", JsonHelper.Deserialize<Person>(json).Name);
            // Malformed JSON gives null instead of throwing.
            Assert.Null(JsonHelper.Deserialize<Person>("{not json"));

            // One object covers each getter: "i" is an empty string, "l" is too large for an int,
            // "d" is a number inside a string, "t" is a date in the serializer's pattern, "o" is a
            // nested object and "a" is an array of objects.
            dynamic data = JsonHelper.Deserialize<dynamic>("{\"s\":\"x\",\"b\":true,\"i\":\"\",\"l\":12345678901,\"d\":\"1.5\",\"t\":\"2020-01-02 03:04:05\",\"o\":{\"k\":\"v\"},\"a\":[{\"n\":1},{\"n\":2}]}");
            Assert.Equal("x", JsonHelper.GetString(data, "s"));
            Assert.Equal("none", JsonHelper.GetString(data, "missing", "none"));
            Assert.True(JsonHelper.GetBool(data, "b"));
            // An empty string isn't read as 0; the supplied default 7 comes back instead.
            Assert.Equal(7, JsonHelper.GetInt(data, "i", 7));
            Assert.Equal(12345678901L, JsonHelper.GetLong(data, "l"));
            Assert.Equal(1.5m, JsonHelper.GetDecimal(data, "d"));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), JsonHelper.GetDateTime(data, "t"));
            // GetDynamic returns the nested object, and the same getters then read it.
            Assert.Equal("v", JsonHelper.GetString(JsonHelper.GetDynamic(data, "o"), "k"));
            List<dynamic> list = JsonHelper.GetDynamicList(data, "a");
            Assert.Equal(2, JsonHelper.GetInt(list[1], "n"));
        }

        [Fact]
        public void Distinct_KeepsTheFirstItemOfEachKey()
        {
            var people = new[] { new Person { Name = "a" }, new Person { Name = "b" }, new Person { Name = "a" } };
            // With keys a, b, a the third item is dropped, and the result keeps the order in which
            // keys were first seen.
            Assert.Equal(new[] { "a", "b" }, people.Distinct(p => p.Name).Select(p => p.Name));
        }

        [Fact]
        public void Similarity_ScoresCosineAndLevenshtein()
        {
            // Character counts are a=2, b=1 for "aab" and a=1, b=1 for "ab". The dot product is 3
            // and the norms are √5 and √2, so the cosine is 3/√10 ≈ 0.9487, compared to 6 decimal
            // places.
            Assert.Equal(3 / Math.Sqrt(10), SimilarityHelper.StringSimilarity("aab", "ab", SimilarityHelper.SimilarityEnum.Cosine), 6);
            // A string of only spaces scores 0 against any text here.
            Assert.Equal(0, SimilarityHelper.StringSimilarity("  ", "ab", SimilarityHelper.SimilarityEnum.Cosine));
            // kitten → sitting takes 3 edits, and 1 − 3/7, with 7 the longer length, gives 4/7 ≈
            // 0.5714.
            Assert.Equal(4 / 7.0, SimilarityHelper.StringSimilarity("kitten", "sitting", SimilarityHelper.SimilarityEnum.Levenshtein), 6);
            // Against an empty string all 3 of 3 characters are edits, so the score is 0.
            Assert.Equal(0, SimilarityHelper.StringSimilarity("", "abc", SimilarityHelper.SimilarityEnum.Levenshtein));
        }

        [Fact]
        public void ToolHelper_BuildsReportInsertAndUpdateSql()
        {
            // Only @a has a value, and it is replaced by the text as given, quotes included. @b is
            // left in place and counted in missing.
            string report = ToolHelper.GetReportSQL("SELECT * FROM t WHERE a=@a AND b=@b", new Dictionary<string, string> { { "a", "'1'" } }, out int missing);
            Assert.Equal("SELECT * FROM t WHERE a='1' AND b=@b", report);
            Assert.Equal(1, missing);
            // A name that begins another one replaces only itself.
            Assert.Equal("SELECT * FROM t WHERE id=7 AND idx=@idx", ToolHelper.GetReportSQL("SELECT * FROM t WHERE id=@id AND idx=@idx", new Dictionary<string, string> { { "id", "7" } }, out missing));
            Assert.Equal(1, missing);

            var extra = new NameValueCollection { { "c", "3" }, { "d", "4" } };
            // Each extra name is appended to both the column list and the VALUES list as @name, in
            // the collection's order.
            Assert.Equal("INSERT INTO t (a,b,c,d) VALUES (@a,@b,@c,@d)", ToolHelper.CreateInsertSQL("INSERT INTO t (a,b) VALUES (@a,@b)", extra));
            // Extra assignments go at the end of the SET list, before WHERE; a statement with no
            // SET comes back unchanged.
            Assert.Equal("UPDATE t SET a=@a,c=@c,d=@d WHERE id=@id", ToolHelper.CreateUpdateSQL("UPDATE t SET a=@a WHERE id=@id", extra));
            Assert.Equal("DELETE FROM t", ToolHelper.CreateUpdateSQL("DELETE FROM t", extra));
        }

        [Fact]
        public void ToolHelper_GzipRoundTrips_AndRejectsGarbage()
        {
            byte[] data = Encoding.UTF8.GetBytes(new string('x', 1000));
            byte[] packed = ToolHelper.CompressBytes(data);
            // 1000 identical characters compress well, so the packed bytes are shorter.
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, ToolHelper.DecompressBytes(packed));
            // Bytes that aren't gzip give null, and so does null input to CompressBytes.
            Assert.Null(ToolHelper.DecompressBytes(new byte[] { 1, 2, 3 }));
            Assert.Null(ToolHelper.CompressBytes(null));
        }

        [Fact]
        public void ToolHelper_SplitsWithRemainder_AndUnionsBack()
        {
            // Five rows in chunks of 2 give tables of 2, 2 and 1 rows, and the last table holds
            // row index 4.
            DataSet split = ToolHelper.SplitDataTable(Table(5), 2);
            Assert.Equal(new[] { 2, 2, 1 }, split.Tables.Cast<DataTable>().Select(t => t.Rows.Count));
            Assert.Equal("name4", split.Tables[2].Rows[0]["Name"]);
            // When the count divides evenly, no empty trailing table is added.
            Assert.Equal(new[] { 2, 2 }, ToolHelper.SplitDataTable(Table(4), 2).Tables.Cast<DataTable>().Select(t => t.Rows.Count));

            // Tables are concatenated in order, so the Ids come back as 0..4; the array overload
            // gives the same count.
            DataTable union = ToolHelper.UnionDataTable(split);
            Assert.Equal(Enumerable.Range(0, 5), union.Rows.Cast<DataRow>().Select(r => (int)r["Id"]));
            Assert.Equal(5, ToolHelper.UnionDataTable(split.Tables.Cast<DataTable>().ToArray()).Rows.Count);
        }

        [Fact]
        public void ToolHelper_ChecksIdCards()
        {
            // An 18-character number ends in a check character, and lower-case x is accepted as
            // well as X.
            Assert.True(ToolHelper.IsIDCard("11010519491231002X"));
            Assert.True(ToolHelper.IsIDCard("11010519491231002x"));
            // A 15-digit number has a two-digit year, which the callers' Chinese culture reads.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is changed on the current thread only and restored in finally, so later
            // facts on that thread keep their culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            try
            {
                Assert.True(ToolHelper.IsIDCard("110105491231002"));
                // Month 13 in the embedded birth date is rejected.
                Assert.False(ToolHelper.IsIDCard("110105491331002"), "birth date");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Each failing case changes one thing from the valid number: the last character, the
            // first two digits, the month, or the length, one character short.
            Assert.False(ToolHelper.IsIDCard("110105194912310021"), "check digit");
            Assert.False(ToolHelper.IsIDCard("99010519491231002X"), "province");
            Assert.False(ToolHelper.IsIDCard("11010519491331002X"), "birth date");
            Assert.False(ToolHelper.IsIDCard("1101051949123100"), "length");
        }

        [Fact]
        public void ToolHelper_ConvertsCardNumbersRoundsAndSplitsPairs()
        {
            // The value prints as eight hex digits. With true its four bytes are reversed: 12 34
            // 56 78 → 78 56 34 12.
            Assert.Equal("12345678", ToolHelper.CardNoToHexString(0x12345678));
            Assert.Equal("78563412", ToolHelper.CardNoToHexString(0x12345678, true));
            Assert.Equal(0x12345678UL, ToolHelper.HexStringToCardNo("12345678"));
            Assert.Equal(0x12345678UL, ToolHelper.HexStringToCardNo("78563412", true));
            // Fewer than eight digits are accepted, but 18 digits (nine bytes) overflow a ulong
            // and give 0.
            Assert.Equal(0xABCUL, ToolHelper.HexStringToCardNo("ABC"));
            Assert.Equal(0UL, ToolHelper.HexStringToCardNo("112233445566778899"));
            // Bytes 12 34 56 reversed give 0x563412; with true the result is shifted one byte left
            // and ends in 00.
            Assert.Equal(0x563412UL, ToolHelper.ChangeC6CardNo(0x123456, false));
            Assert.Equal(0x56341200UL, ToolHelper.ChangeC6CardNo(0x123456, true));
            // From 0x12345678 the result is the upper three bytes reversed, with the low byte 78
            // dropped. A two-byte value gives 0.
            Assert.Equal(0x563412UL, ToolHelper.ChangeMJCardNo(0x12345678));
            Assert.Equal(0UL, ToolHelper.ChangeMJCardNo(0x1234));

            // Midpoints round away from zero: 2.345 → 2.35, where banker's rounding would give
            // 2.34, and −2.5 → −3.
            Assert.Equal(2.35m, ToolHelper.DecimalRound(2.345m, 2));
            Assert.Equal(-3m, ToolHelper.DecimalRound(-2.5m, 0));

            // Pairs are split on ';' and '='. The repeated key a keeps its first value 1, and the
            // pair with an empty key is left out.
            var dic = ToolHelper.StringToDic("a=1;b=2;a=3;=4", ';', '=');
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }, dic);
        }

        [Fact]
        public void ToolHelper_PrepareCommandOpensTheConnectionAndBindsNullAsDbNull()
        {
            // An in-memory SQLite database exists only while its connection is open, so every
            // command here shares this one using block.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                var create = new SqliteCommand();
                // The connection starts closed, and PrepareCommand opens it, as the next line
                // checks; the parameter array here is null.
                ToolHelper.PrepareCommand(create, connection, 30, "CREATE TABLE t (a TEXT, b TEXT)", null);
                Assert.Equal(ConnectionState.Open, connection.State);
                create.ExecuteNonQuery();

                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    var insert = new SqliteCommand();
                    ToolHelper.PrepareCommand(insert, connection, 30, "INSERT INTO t (a, b) VALUES (@a, @b)",
                        new DbParameter[] { new SqliteParameter("@a", "x"), new SqliteParameter("@b", null) }, transaction);
                    // The timeout argument ends up on the command, and the passed transaction is
                    // attached, so the insert commits with it.
                    Assert.Equal(30, insert.CommandTimeout);
                    Assert.Equal(1, insert.ExecuteNonQuery());
                    transaction.Commit();
                }

                // Finding the row with b IS NULL shows that the null-valued @b was stored as SQL
                // NULL.
                var select = new SqliteCommand();
                ToolHelper.PrepareCommand(select, connection, 30, "SELECT COUNT(*) FROM t WHERE a = @a AND b IS NULL", new DbParameter[] { new SqliteParameter("@a", "x") });
                // SQLite returns COUNT(*) as a 64-bit integer, hence 1L.
                Assert.Equal(1L, select.ExecuteScalar());
            }
        }
    }
}
