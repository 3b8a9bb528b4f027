/*
 * Reads the first worksheet of an .xls or .xlsx file or stream into a DataTable of strings, and
 * writes a DataTable back out as .xls or .xlsx bytes. The public methods dispatch on ExcelEnum,
 * using NPOI for .xls and EPPlus for .xlsx. The readers take the first row as column names, keep
 * every other value as text and drop rows whose cells are all empty. The writers put headers in
 * the first row, values as strings and byte[] columns as pictures. Failures are swallowed: readers
 * return an empty table and writers return null.
 */
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// Excel导入导出工具类
    /// </summary>
    public sealed class ExcelHelper
    {
        /// <summary>
        /// Excel枚举
        /// </summary>
        public enum ExcelEnum
        {
            Xls,
            Xlsx
        }

        /// <summary>
        /// 读取Excel
        /// </summary>
        /// <param name="filePath">Excel文件路径</param>
        /// <returns></returns>
        public static DataTable ExcelToDataTable(string filePath)
        {
            try
            {
                // The extension is brought to the enum's casing before parsing: "report.XLSX"
                // gives "XLSX", then "xlsx", then "Xlsx". An extension such as ".csv", or no
                // extension at all, makes Enum.Parse throw, and the catch returns an empty table.
                // A numeric extension parses as a number, so ".5" reaches the default branch.
                switch ((ExcelEnum)Enum.Parse(typeof(ExcelEnum), Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(Path.GetExtension(filePath).Replace(".", string.Empty).ToLower())))
                {
                    case ExcelEnum.Xls:
                        return ExcelToDataTableXls(filePath);
                    case ExcelEnum.Xlsx:
                        return ExcelToDataTableXlsx(filePath);
                    default:
                        return new DataTable();
                }
            }
            catch { }
            return new DataTable();
        }

        /// <summary>
        /// 读取Excel
        /// </summary>
        /// <param name="stream">Excel文件流</param>
        /// <param name="excelEnum">Excel枚举</param>
        /// <returns></returns>
        public static DataTable ExcelToDataTable(Stream stream, ExcelEnum excelEnum)
        {
            // Unlike the path overload, this one has no catch of its own, but both readers swallow
            // their errors and return an empty table.
            switch (excelEnum)
            {
                case ExcelEnum.Xls:
                    return ExcelToDataTableXls(stream);
                case ExcelEnum.Xlsx:
                    return ExcelToDataTableXlsx(stream);
                default:
                    return new DataTable();
            }
        }

        /// <summary>
        /// 读取Xls
        /// </summary>
        /// <param name="filePath">Excel文件路径</param>
        /// <returns></returns>
        private static DataTable ExcelToDataTableXls(string filePath)
        {
            try
            {
                // A missing file returns an empty table instead of throwing, and the using closes
                // the file before the table is handed back.
                if (File.Exists(filePath))
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        return ExcelToDataTableXls(stream);
                    }
                }
            }
            catch { }
            return new DataTable();
        }

        /// <summary>
        /// 读取Xls
        /// </summary>
        /// <param name="stream">Excel文件流</param>
        /// <returns></returns>
        private static DataTable ExcelToDataTableXls(Stream stream)
        {
            DataTable dt = new DataTable();
            try
            {
                if (stream != null)
                {
                    // Only the first sheet is read, and its row 0 supplies the column names. If
                    // that row is absent, the null row throws and the result is an empty table.
                    ISheet sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                    IRow firstRow = sheet.GetRow(0);
                    // LastCellNum is one past the last cell index, so the loop bound is exclusive.
                    // For example, a header in cells 2 to 5 has FirstCellNum 2 and LastCellNum 6,
                    // which gives four columns.
                    int cellCount = firstRow.LastCellNum;
                    for (int i = firstRow.FirstCellNum; i < cellCount; i++)
                    {
                        // A missing or non-string header cell throws here, and the catch returns
                        // an empty table.
                        using (DataColumn column = new DataColumn(firstRow.GetCell(i).StringCellValue))
                        {
                            dt.Columns.Add(column);
                        }
                    }
                    // Data starts on the row after the sheet's first row, and LastRowNum is
                    // inclusive. Rows absent from the sheet come back null and are skipped.
                    for (int j = sheet.FirstRowNum + 1; j <= sheet.LastRowNum; j++)
                    {
                        // Set as soon as any cell has non-empty text. Rows with none are dropped,
                        // so blank-looking rows never reach the table.
                        bool hasValue = false;
                        IRow row = sheet.GetRow(j);
                        if (row == null)
                        {
                            continue;
                        }
                        DataRow dataRow = dt.NewRow();
                        // Cells are read under the header's span and written by their offset from
                        // the header's first column.
                        for (int k = firstRow.FirstCellNum; k < cellCount; k++)
                        {
                            if (row.GetCell(k) != null)
                            {
                                if (!string.IsNullOrEmpty(row.GetCell(k).ToString()))
                                {
                                    hasValue = true;
                                }
                                // Values are stored as the cell's ToString text, not as typed
                                // values. A missing cell leaves the field DBNull, while an empty
                                // cell stores an empty string.
                                dataRow[k - firstRow.FirstCellNum] = row.GetCell(k).ToString();
                            }
                        }
                        if (hasValue)
                        {
                            dt.Rows.Add(dataRow);
                        }
                    }
                }
            }
            catch
            {
                // A read that fails partway gives the same empty table as an unreadable file.
                dt = new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// 读取Xlsx
        /// </summary>
        /// <param name="filePath">Excel文件路径</param>
        /// <returns></returns>
        private static DataTable ExcelToDataTableXlsx(string filePath)
        {
            try
            {
                // As in the .xls path, a missing file gives an empty table and the file is closed
                // before returning.
                if (File.Exists(filePath))
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        return ExcelToDataTableXlsx(stream);
                    }
                }
            }
            catch { }
            return new DataTable();
        }

        private static DataTable ExcelToDataTableXlsx(Stream stream)
        {
            DataTable dt = new DataTable();
            try
            {
                if (stream != null)
                {
                    using (ExcelPackage package = new ExcelPackage(stream))
                    using (ExcelWorksheet worksheet = package.Workbook.Worksheets[1])
                    {
                        // The first row, up to the last used column in Dimension, names the
                        // columns. DataTable gives an automatic name to empty header text and
                        // throws on duplicate text; the throw ends in an empty table, as does an
                        // empty worksheet.
                        foreach (ExcelRangeBase cell in worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column])
                        {
                            dt.Columns.Add(cell.Text);
                        }
                        // Row i + 2 is read, so i from 0 to End.Row walks sheet rows 2 through
                        // End.Row + 2. For a sheet used to row 10 that means rows 2 to 12, and
                        // rows 11 and 12 are empty and dropped by hasValue.
                        for (int i = 0; i <= worksheet.Dimension.End.Row; i++)
                        {
                            bool hasValue = false;
                            DataRow dataRow = dt.NewRow();
                            foreach (ExcelRangeBase cell in worksheet.Cells[i + 2, 1, i + 2, worksheet.Dimension.End.Column])
                            {
                                if (!string.IsNullOrEmpty(cell.Text))
                                {
                                    hasValue = true;
                                }
                                // EPPlus columns are 1-based, so sheet column 1 fills field 0.
                                // Text is the cell's displayed text.
                                dataRow[cell.Start.Column - 1] = cell.Text;
                            }
                            if (hasValue)
                            {
                                dt.Rows.Add(dataRow);
                            }
                        }
                    }
                }
            }
            catch
            {
                // A read that fails partway gives the same empty table as an unreadable file.
                dt = new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// DataTable导出Excel
        /// </summary>
        /// <param name="dtExcel">DataTable</param>
        /// <param name="excelEnum">Excel枚举</param>
        /// <returns></returns>
        public static byte[] DataTableToExcel(DataTable dtExcel, ExcelEnum excelEnum, string sheetName = "Sheet1")
        {
            // Any other enum value returns null. Both writers also return null on null input or
            // failure.
            switch (excelEnum)
            {
                case ExcelEnum.Xls:
                    return DataTableToExcelXls(dtExcel, sheetName);
                case ExcelEnum.Xlsx:
                    return DataTableToExcelXlsx(dtExcel, sheetName);
                default:
                    return null;
            }
        }

        private static byte[] DataTableToExcelXls(DataTable dtExcel, string sheetName)
        {
            try
            {
                if (dtExcel != null)
                {
                    var workbook = new HSSFWorkbook();
                    // Tables with fewer than Excel_MaxRow (65535) rows fit on one sheet named
                    // sheetName. An empty table still yields a header-only sheet, because the end
                    // index passed is -1.
                    if (dtExcel.Rows.Count < Excel_MaxRow)
                    {
                        DataTableWriteToSheet(dtExcel, 0, dtExcel.Rows.Count - 1, workbook, sheetName);
                    }
                    else
                    {
                        // Larger tables are split into full chunks plus a remainder, each on its
                        // own sheet named sheetName_n. For 70000 rows, sheetCount is 1: "Sheet1_0"
                        // gets rows 0 to 65534, and the last call starts at 70000 - 4465 = 65535
                        // and writes rows 65535 to 69999 on "Sheet1_1".
                        int sheetCount = dtExcel.Rows.Count / Excel_MaxRow;
                        for (int i = 0; i < sheetCount; i++)
                        {
                            DataTableWriteToSheet(dtExcel, i * Excel_MaxRow, ((i * Excel_MaxRow) + Excel_MaxRow) - 1, workbook, sheetName + "_" + i.ToString());
                        }
                        DataTableWriteToSheet(dtExcel, dtExcel.Rows.Count - (dtExcel.Rows.Count % Excel_MaxRow), dtExcel.Rows.Count - 1, workbook, sheetName + "_" + sheetCount.ToString());
                    }
                    using (MemoryStream s = new MemoryStream())
                    {
                        workbook.Write(s);
                        return s.ToArray();//用此方法可以保证stream关闭后,stream的数据可用
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes table rows startRow to endRow, both inclusive, into a new sheet, with the header
        /// on sheet row 0 and data from row 1. A startRow greater than endRow writes only the
        /// header.
        /// </summary>
        private static void DataTableWriteToSheet(DataTable dtExcel, int startRow, int endRow, IWorkbook iWorkbook, string sheetName)
        {
            ISheet sheet = iWorkbook.CreateSheet(sheetName);
            IRow iRow0 = sheet.CreateRow(0);
            for (int i = 0; i < dtExcel.Columns.Count; i++)
            {
                // Caption is used first. DataColumn returns ColumnName as its caption when none
                // was set, so by default both give the same header.
                iRow0.CreateCell(i).SetCellValue(dtExcel.Columns[i].Caption ?? dtExcel.Columns[i].ColumnName);
            }
            int rows = 1;
            // rows starts at 1 and advances with i, so i - startRow + imgRowIndex equals the sheet
            // row just created, and each picture lands on its own record's row.
            int imgRowIndex = 1;
            for (int i = startRow; i <= endRow; i++)
            {
                IRow iRow = sheet.CreateRow(rows++);
                for (int j = 0; j < dtExcel.Rows[i].ItemArray.Length; j++)
                {
                    // byte[] columns get no cell. A non-empty value becomes a JPEG-typed picture
                    // anchored over that one cell, while DBNull or an empty array leaves the cell
                    // blank.
                    if (dtExcel.Columns[j].DataType == typeof(byte[]))
                    {
                        byte[] photo = dtExcel.Rows[i][j] is DBNull ? null : (byte[])dtExcel.Rows[i][j];
                        if (photo != null && photo.Length > 0)
                        {
                            // Row height is in twentieths of a point, so 1000 makes the row 50
                            // points tall.
                            iRow.Height = 1000;
                            HSSFPatriarch patriarch = sheet.CreateDrawingPatriarch() as HSSFPatriarch;
                            patriarch.CreatePicture(new HSSFClientAnchor(0, 0, 0, 0, j, i - startRow + imgRowIndex, j + 1, i - startRow + imgRowIndex + 1), iWorkbook.AddPicture(photo, PictureType.JPEG));
                        }
                    }
                    else
                    {
                        // Every other value is written as its ToString text, so DBNull becomes an
                        // empty string and numbers and dates lose their type.
                        iRow.CreateCell(j).SetCellValue(dtExcel.Rows[i][j].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the .xls path, all rows go to one sheet with no row split, and headers use
        /// ColumnName rather than Caption.
        /// </summary>
        private static byte[] DataTableToExcelXlsx(DataTable dtExcel, string sheetName)
        {
            try
            {
                if (dtExcel != null)
                {
                    using (ExcelPackage package = new ExcelPackage())
                    {
                        using (ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(sheetName))
                        {
                            for (int i = 0; i < dtExcel.Columns.Count; i++)
                            {
                                worksheet.Cells[1, i + 1].Value = dtExcel.Columns[i].ColumnName;
                            }
                            for (int j = 0; j < dtExcel.Rows.Count; j++)
                            {
                                for (int k = 0; k < dtExcel.Columns.Count; k++)
                                {
                                    if (dtExcel.Columns[k].DataType == typeof(byte[]))
                                    {
                                        byte[] photo = dtExcel.Rows[j][k] is DBNull ? null : (byte[])dtExcel.Rows[j][k];
                                        if (photo != null && photo.Length > 0)
                                        {
                                            // The header is sheet row 1, so table row j is sheet
                                            // row j + 2. EPPlus Row, Column and Cells indices are
                                            // 1-based.
                                            worksheet.Row(j + 2).Height = 50;
                                            worksheet.Column(k + 1).Width = 8.8;
                                            using (Image img = Image.FromStream(new MemoryStream(photo)))
                                            {
                                                // Each picture gets a fresh GUID name so that
                                                // drawing names within the sheet do not collide.
                                                ExcelPicture excelpicture = worksheet.Drawings.AddPicture(Guid.NewGuid().ToString(), img);
                                                excelpicture.SetSize(62, 66);
                                                // SetPosition takes a zero-based row and column, so
                                                // j + 1 and k place the picture on sheet row j + 2,
                                                // column k + 1, the cell it stands in for.
                                                excelpicture.SetPosition(j + 1, 0, k, 0);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        worksheet.Cells[j + 2, k + 1].Value = dtExcel.Rows[j][k].ToString();
                                    }
                                }
                            }
                            // The bytes are taken inside both usings, before the package is
                            // disposed.
                            return package.GetAsByteArray();
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary> 
        /// 判断单元格是否为合并单元格，同时输出被合并的区域（如果单元格是合并单元格）
        /// </summary> 
        /// <param name="iSheet">NPOI Excel表格对象</param> 
        /// <param name="iCell">要空缺的Excel单元格</param> 
        /// <param name="rowSpan">行合并的数量</param> 
        /// <param name="columnSpan">列合并的数量</param> 
        /// <returns></returns> 
        private static bool IsMergeCell(ISheet iSheet, ICell iCell, out int rowSpan, out int columnSpan)
        {
            // Delegates to the index-based overload with the cell's own row and column, and copies
            // out only the spans. A cell outside every merged region gets 1 and 1.
            NpoiDimension result;
            bool isMerge = IsMergeCell(iSheet, iCell.RowIndex, iCell.ColumnIndex, out result);
            rowSpan = result.RowSpan;
            columnSpan = result.ColumnSpan;
            return isMerge;
        }

        /// <summary> 
        /// 判断指定的单元格是否是合并单元格，同时输出被合并的区域（如果单元格是合并单元格）
        /// </summary> 
        /// <param name="iSheet">NPOI Excel表格对象</param> 
        /// <param name="rowIndex">行下标</param> 
        /// <param name="columnIndex">列下标</param> 
        /// <param name="npoiDimension">被合并的区域（如果单元格是合并单元格）</param> 
        /// <returns>true：合并单元格，false：不是合并单元格</returns> 
        private static bool IsMergeCell(ISheet iSheet, int rowIndex, int columnIndex, out NpoiDimension npoiDimension)
        {
            // The defaults describe a 1x1 area at the requested cell, which is what callers get
            // when no merged region contains it.
            npoiDimension = new NpoiDimension
            {
                DataCell = null,
                RowSpan = 1,
                ColumnSpan = 1,
                FirstRowIndex = rowIndex,
                LastRowIndex = rowIndex,
                FirstColumnIndex = columnIndex,
                LastColumnIndex = columnIndex
            };
            // Merged regions are scanned in order, and the first one containing the cell wins. For
            // a region over rows 2 to 4 and columns 1 to 2, any cell in it gets RowSpan 3,
            // ColumnSpan 2, and DataCell set to the cell at row 2, column 1, which holds the
            // merged value.
            for (int i = 0; i < iSheet.NumMergedRegions; i++)
            {
                CellRangeAddress range = iSheet.GetMergedRegion(i);
                if (rowIndex >= range.FirstRow && range.LastRow >= rowIndex && columnIndex >= range.FirstColumn && range.LastColumn >= columnIndex)
                {
                    npoiDimension.DataCell = iSheet.GetRow(range.FirstRow).GetCell(range.FirstColumn);
                    npoiDimension.RowSpan = (range.LastRow - range.FirstRow) + 1;
                    npoiDimension.ColumnSpan = (range.LastColumn - range.FirstColumn) + 1;
                    npoiDimension.FirstRowIndex = range.FirstRow;
                    npoiDimension.LastRowIndex = range.LastRow;
                    npoiDimension.FirstColumnIndex = range.FirstColumn;
                    npoiDimension.LastColumnIndex = range.LastColumn;
                    break;
                }
            }
            bool isMerge = false;
            // The return value comes from the cell's IsMergedCell flag, not from the region scan.
            // It is read only when rowIndex is below LastRowNum and columnIndex is below the row's
            // LastCellNum; otherwise it stays false. DataCell falls back to the cell itself when
            // no region matched.
            if (rowIndex >= 0 && iSheet.LastRowNum > rowIndex)
            {
                IRow iRow = iSheet.GetRow(rowIndex);
                if (columnIndex >= 0 && iRow.LastCellNum > columnIndex)
                {
                    ICell iCell = iRow.GetCell(columnIndex);
                    if (npoiDimension.DataCell == null)
                    {
                        npoiDimension.DataCell = iCell;
                    }
                    isMerge = iCell.IsMergedCell;
                }
            }
            return isMerge;
        }
        /// <summary>
        /// Describes the merged area around a cell, with zero-based indices as given by
        /// CellRangeAddress.
        /// </summary>
        private struct NpoiDimension
        {
            /// <summary> 
            /// 单元格 
            /// </summary> 
            public ICell DataCell { get; set; }
            /// <summary> 
            /// 跨行数量 
            /// </summary> 
            public int RowSpan { get; set; }
            /// <summary> 
            /// 跨列数量 
            /// </summary> 
            public int ColumnSpan { get; set; }
            /// <summary> 
            /// 起始行下标 
            /// </summary> 
            public int FirstRowIndex { get; set; }
            /// <summary> 
            /// 终止行下标 
            /// </summary> 
            public int LastRowIndex { get; set; }
            /// <summary> 
            /// 起始列下标 
            /// </summary> 
            public int FirstColumnIndex { get; set; }
            /// <summary> 
            /// 终止列下标 
            /// </summary> 
            public int LastColumnIndex { get; set; }
        }
        /// <summary>
        /// Excel最大行索引
        /// </summary>
        private const int Excel_MaxRow = 65535;
    }
}
