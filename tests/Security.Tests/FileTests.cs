/*
 * Round-trips tables through ExcelHelper in both workbook formats, checks where pictures are
 * anchored, and exercises FileHelper's file, folder and zip operations on disk. Each test instance
 * gets its own folder under the system temp path, named with a fresh GUID. Because xUnit builds a
 * new instance per test, tests never share files, and Dispose deletes the folder with everything
 * in it. The folder isn't created up front: saving helpers must create missing directories, and
 * the Excel theory creates it only when it writes a file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using FENRODOR.XF.Core.Utility;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using OfficeOpenXml;
using Xunit;

namespace Security.Tests
{
    public class FileTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Some facts never create the folder, so deletion is guarded by the existence check.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        // A JPEG that carries a DPI, as camera photos do.
        internal static byte[] Photo(Color color)
        {
            using (var bitmap = new Bitmap(31, 33))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(color);
                bitmap.Save(stream, ImageFormat.Jpeg);
                byte[] jpeg = stream.ToArray();
                // libgdiplus writes no density into the JFIF header: set 96 dots per inch.
                jpeg[13] = 1;
                jpeg[15] = jpeg[17] = 96;
                return jpeg;
            }
        }

        /// <summary>
        /// Two rows, with a Chinese first header. With a photo column, the second row holds DBNull,
        /// so exactly one picture should reach the workbook.
        /// </summary>
        private static DataTable Table(bool withPhoto)
        {
            var table = new DataTable();
            table.Columns.Add("编号");
            table.Columns.Add("Name");
            if (withPhoto)
            {
                table.Columns.Add("Photo", typeof(byte[]));
            }
            table.Rows.Add(withPhoto ? new object[] { "1", "张三", Photo(Color.Red) } : new object[] { "1", "张三" });
            table.Rows.Add(withPhoto ? new object[] { "2", "Li", DBNull.Value } : new object[] { "2", "Li" });
            return table;
        }

        [Theory]
        [InlineData(ExcelHelper.ExcelEnum.Xls, ".xls")]
        [InlineData(ExcelHelper.ExcelEnum.Xlsx, ".xlsx")]
        public void Excel_WritesAndReadsBackByStreamAndPath(ExcelHelper.ExcelEnum format, string extension)
        {
            // Both formats come back with the header row as column names and every cell as a
            // string.
            byte[] bytes = ExcelHelper.DataTableToExcel(Table(false), format);
            DataTable read = ExcelHelper.ExcelToDataTable(new MemoryStream(bytes), format);
            Assert.Equal(new[] { "编号", "Name" }, read.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1", "张三", "2", "Li" }, read.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).Cast<string>());
            if (format == ExcelHelper.ExcelEnum.Xls)
            {
                // Exactly the workbook: as long as what HSSFWorkbook writes for it, no trailing buffer.
                var written = new MemoryStream();
                // Reading the bytes and writing them again gives the reference length to compare
                // against.
                new HSSFWorkbook(new MemoryStream(bytes)).Write(written);
                Assert.Equal(written.Length, bytes.Length);

                // A header row that begins in column B: each value lands under its own header.
                var book = new HSSFWorkbook();
                var sheet = book.CreateSheet();
                // Row 0 holds the headers and row 1 the values, both starting at column index 1
                // and leaving column A empty.
                for (int r = 0; r < 2; r++)
                {
                    var row = sheet.CreateRow(r);
                    row.CreateCell(1).SetCellValue(r == 0 ? "编号" : "1");
                    row.CreateCell(2).SetCellValue(r == 0 ? "Name" : "张三");
                }
                var shifted = new MemoryStream();
                book.Write(shifted);
                // The empty column A must produce neither an extra column nor shifted values.
                read = ExcelHelper.ExcelToDataTable(new MemoryStream(shifted.ToArray()), format);
                Assert.Equal(new[] { "编号", "Name" }, read.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new[] { "1", "张三" }, read.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).Cast<string>());
            }

            Directory.CreateDirectory(root);
            // Upper-casing the extension checks that the path overload recognises the format
            // whatever the case.
            string path = Path.Combine(root, "book" + extension.ToUpper());
            File.WriteAllBytes(path, bytes);
            // The header row becomes column names, which leaves two data rows.
            Assert.Equal(2, ExcelHelper.ExcelToDataTable(path).Rows.Count);
        }

        [Fact]
        public void Excel_PlacesPicturesInBothFormats()
        {
            // The third argument names the sheet.
            var xls = new HSSFWorkbook(new MemoryStream(ExcelHelper.DataTableToExcel(Table(true), ExcelHelper.ExcelEnum.Xls, "照片")));
            Assert.Equal("照片", xls.GetSheetName(0));
            // Only the first row has a photo, so the workbook holds one picture. Row 1, cell 1 is
            // the first data row's Name, just below the header row.
            Assert.Single(xls.GetAllPictures());
            Assert.Equal("张三", xls.GetSheetAt(0).GetRow(1).GetCell(1).StringCellValue);
            using (var xlsx = new ExcelPackage(new MemoryStream(ExcelHelper.DataTableToExcel(Table(true), ExcelHelper.ExcelEnum.Xlsx))))
            {
                // EPPlus numbers worksheets and cells from 1 but drawing anchors from 0. From.Row
                // 1 and From.Column 2 are the first data row and the Photo column, and Cells[3, 2]
                // is the second data row's Name.
                var sheet = xlsx.Workbook.Worksheets[1];
                Assert.Equal(1, sheet.Drawings.Count);
                Assert.Equal(1, sheet.Drawings[0].From.Row);
                Assert.Equal(2, sheet.Drawings[0].From.Column);
                Assert.Equal("Li", sheet.Cells[3, 2].Text);
            }
        }

        [Fact]
        public void Excel_ReadingAMissingOrUnknownFileGivesAnEmptyTable()
        {
            // A missing file and an unknown extension both give a table with no columns instead of
            // throwing; a null table gives null bytes.
            Assert.Equal(0, ExcelHelper.ExcelToDataTable(Path.Combine(root, "none.xlsx")).Columns.Count);
            Assert.Equal(0, ExcelHelper.ExcelToDataTable(Path.Combine(root, "book.csv")).Columns.Count);
            Assert.Null(ExcelHelper.DataTableToExcel(null, ExcelHelper.ExcelEnum.Xlsx));
        }

        [Fact]
        public void FileHelper_SavesReadsListsMovesAndDeletes()
        {
            // SaveFile creates the missing folders on the way. Empty content is refused and
            // nothing is written, so the folder ends up with two files.
            string a = Path.Combine(root, "in", "a.TXT");
            Assert.True(FileHelper.SaveFile(Encoding.UTF8.GetBytes("a"), a));
            Assert.True(FileHelper.SaveFile(Encoding.UTF8.GetBytes("b"), Path.Combine(root, "in", "b.jpg")));
            Assert.False(FileHelper.SaveFile(new byte[0], Path.Combine(root, "in", "c.txt")));
            Assert.Equal("a", Encoding.UTF8.GetString(FileHelper.ReadFile(a)));
            // A missing file reads as null.
            Assert.Null(FileHelper.ReadFile(Path.Combine(root, "none")));

            // The filter is a comma-separated list whose leading space is ignored, and matching
            // ignores case: a.TXT matches .txt while b.jpg is left out. An empty filter lists
            // every file.
            Assert.Equal(new[] { "a.TXT" }, FileHelper.GetDirectoryFilePathArr(Path.Combine(root, "in"), " .txt,.png").Select(Path.GetFileName));
            Assert.Equal(2, FileHelper.GetDirectoryFilePathArr(Path.Combine(root, "in"), "").Length);
            Assert.Equal(new[] { "in" }, FileHelper.GetDirectoryDirectoryArr(root).Select(Path.GetFileName));
            // A missing folder gives an empty array, not null or an exception.
            Assert.Empty(FileHelper.GetDirectoryDirectoryArr(Path.Combine(root, "none")));

            string moved = Path.Combine(root, "out", "a.txt");
            // The target folder out doesn't exist yet, so MoveFile creates it.
            Assert.True(FileHelper.MoveFile(a, moved));
            // Moving onto an existing file, or moving a source that is already gone, returns
            // false.
            Assert.False(FileHelper.MoveFile(Path.Combine(root, "in", "b.jpg"), moved), "target exists");
            Assert.False(FileHelper.MoveFile(a, Path.Combine(root, "out", "x.txt")), "source gone");

            Assert.True(FileHelper.DeleteFile(moved));
            // The folder still holds b.jpg, so the deletion removes its contents too.
            Assert.True(FileHelper.DeleteDirectory(Path.Combine(root, "in")));
            Assert.False(Directory.Exists(Path.Combine(root, "in")));
        }

        [Fact]
        public void FileHelper_ZipsFoldersAndFileLists()
        {
            FileHelper.SaveFile(Encoding.UTF8.GetBytes("one"), Path.Combine(root, "src", "one.txt"));
            FileHelper.SaveFile(Encoding.UTF8.GetBytes("two"), Path.Combine(root, "src", "sub", "two.txt"));
            string zip = Path.Combine(root, "folder.zip");
            // The archive keeps subfolder paths, so sub/two.txt comes back under dst/sub; the
            // stream overload extracts the same archive.
            Assert.True(FileHelper.CreateZip(zip, Path.Combine(root, "src"), true));
            Assert.True(FileHelper.ExtractZip(zip, Path.Combine(root, "dst")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(root, "dst", "sub", "two.txt")));
            using (var stream = File.OpenRead(zip))
            {
                Assert.True(FileHelper.ExtractZip(stream, Path.Combine(root, "dst2")));
            }
            Assert.Equal("one", File.ReadAllText(Path.Combine(root, "dst2", "one.txt")));
            // A source folder that doesn't exist gives false.
            Assert.False(FileHelper.CreateZip(zip, Path.Combine(root, "none"), true));

            // CreateZip reads each item's FileName and FileBytes, so ExpandoObjects with those two
            // members serve as entries.
            dynamic text = new ExpandoObject();
            text.FileName = "note.txt";
            text.FileBytes = Encoding.UTF8.GetBytes("note");
            dynamic image = new ExpandoObject();
            image.FileName = "pic.jpg";
            image.FileBytes = new byte[] { 1, 2, 3 };
            byte[] bytes = FileHelper.CreateZip(new List<object> { text, image });

            // Only entries whose names end in .txt are returned, as objects with the same two
            // members.
            Assert.True(FileHelper.ExtractZip(bytes, ".txt", out List<object> files));
            dynamic file = Assert.Single(files);
            Assert.Equal("note.txt", (string)file.FileName);
            Assert.Equal("note", Encoding.UTF8.GetString((byte[])file.FileBytes));

            // An archive written to a stream that can't seek: its local headers carry no sizes.
            var streamed = new ForwardOnly();
            using (var writer = new ZipOutputStream(streamed))
            {
                writer.PutNextEntry(new ZipEntry("late.txt"));
                writer.Write(Encoding.UTF8.GetBytes("late"), 0, 4);
            }
            // Extraction still yields the full content, even though each entry's sizes come after
            // its data.
            Assert.True(FileHelper.ExtractZip(streamed.ToArray(), ".txt", out files));
            file = Assert.Single(files);
            Assert.Equal("late", Encoding.UTF8.GetString((byte[])file.FileBytes));

            // An empty list gives null. Empty or non-zip bytes give false, and files is null after
            // a failure.
            Assert.Null(FileHelper.CreateZip(new List<object>()));
            Assert.False(FileHelper.ExtractZip(new byte[0], ".txt", out files));
            Assert.False(FileHelper.ExtractZip(new MemoryStream(new byte[] { 1, 2, 3, 4 }), ".txt", out files));
            Assert.Null(files);
        }

        /// <summary>
        /// Reports CanSeek as false, so ZipOutputStream can't go back to fill in header sizes,
        /// while ToArray still returns everything written.
        /// </summary>
        private class ForwardOnly : MemoryStream
        {
            public override bool CanSeek => false;
        }
    }
}
