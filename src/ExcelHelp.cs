/*
 * Moves data between Excel workbooks and DataTables using NPOI. Import copies the source to a
 * GUID-named file beside it, loads the workbook from that copy through Workbook.GetWorkbook, and
 * deletes the copy before any sheet is read. Each sheet then becomes a table: columns come from
 * row 0, data from the rows after it, and trailing blank rows are dropped. Export either builds a
 * workbook whose format follows the file extension and saves it through Workbook.SaveAs, or writes
 * rows into an existing sheet below a template row. Both export paths set cell values through
 * InsertData.
 */
using System;
using System.Data;
using System.IO;

using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace PelvaRex
{
    class ExcelHelp
    {
        #region Excel -> DataTable | DataSet

        /// <summary>
        /// Returns null for an empty argument, a missing file, an extension other than .xls or
        /// .xlsx, or an unknown sheet name. Columns span the header cells from FirstCellNum up to
        /// LastCellNum, which is one past the last cell. For example, a header in columns C to E (2
        /// and 5) gives three columns, and sheet column j goes to table column j - 2.
        /// </summary>
        public static DataTable ImportToDataTable(string xlsFile, string sheetName)
        {
            if (string.IsNullOrEmpty(xlsFile) || string.IsNullOrEmpty(sheetName))
                return null;

            if (!File.Exists(xlsFile))
                return null;

            DataTable table = new DataTable();

            string copyFile = GuidFile.CreateGuidFile(xlsFile);

            IWorkbook workbook = Workbook.GetWorkbook(copyFile);

            if (workbook == null)
            {
                GuidFile.DeleteGuidFile(copyFile);
                return null;
            }

            // Deleting here is possible because everything read below comes from the loaded
            // workbook object, not from the file.
            GuidFile.DeleteGuidFile(copyFile);

            ISheet sheet = workbook.GetSheet(sheetName);

            if (sheet == null)
                return null;

            // An empty sheet has no header row; it gives an empty table.
            IRow headerRow = sheet.GetRow(0) ?? sheet.CreateRow(0);

            int cellCount = headerRow.LastCellNum;

            for (int j = headerRow.FirstCellNum; j < cellCount; j++)
            {
                ICell cell = headerRow.GetCell(j);

                string colName = String.Empty;

                // A repeated heading is left to the table to name, as an empty one is.
                if (cell != null && !table.Columns.Contains(cell.ToString()))
                    colName = cell.ToString();

                table.Columns.Add(new DataColumn(colName));
            }

            // Rows missing from the sheet (GetRow null) add no table row, so gaps between sheet
            // rows close up in the table.
            for (int i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);

                if (row != null)
                {
                    DataRow dataRow = table.NewRow();

                    // Starting at the row's own FirstCellNum leaves earlier columns as DBNull, not
                    // "", which the blank-row check below treats as empty too. Cells are placed
                    // from the header's first cell on, and a row without cells (FirstCellNum -1)
                    // gives an empty row.
                    for (int j = Math.Max(row.FirstCellNum, headerRow.FirstCellNum); j < cellCount; j++)
                    {
                        ICell cell = row.GetCell(j);

                        if (cell == null)
                            dataRow[j - headerRow.FirstCellNum] = "";
                        else
                            dataRow[j - headerRow.FirstCellNum] = cell.ToString().Trim();

                    }

                    table.Rows.Add(dataRow);
                }
            }

            // Rows are checked from the end backwards, down to index 1. Delete on a row that was
            // added and not yet accepted takes it straight out of the collection, so walking down
            // keeps the indices still to visit valid.
            for (int rowCount = table.Rows.Count - 1; rowCount > 0; rowCount--)
            {
                // Stays true only while every column holds null, DBNull or empty text.
                bool isNotEmpty = true;
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    if (table.Rows[rowCount][i] != null && table.Rows[rowCount][i].ToString() != "")
                    {
                        isNotEmpty = false;
                        break;
                    }
                }

                if (isNotEmpty)
                    table.Rows[rowCount].Delete();
            }


            // Naming the table after the sheet lets CreateExcel write it back under the same sheet
            // name.
            table.TableName = sheet.SheetName;

            return table;
        }

        /// <summary>
        /// Applies the ImportToDataTable rules to every sheet in workbook order, one table per
        /// sheet. Returns null for an empty path, a missing file or an unsupported extension.
        /// </summary>
        public static DataSet ImportToDataSet(string xlsFile)
        {
            if (string.IsNullOrEmpty(xlsFile))
                return null;

            if (!File.Exists(xlsFile))
                return null;

            DataSet dataSet = new DataSet();

            string copyFile = GuidFile.CreateGuidFile(xlsFile);
            IWorkbook workbook = Workbook.GetWorkbook(copyFile);

            if (workbook == null)
            {
                GuidFile.DeleteGuidFile(copyFile);
                return null;
            }

            GuidFile.DeleteGuidFile(copyFile);

            for (int sheetIdx = 0; sheetIdx < workbook.NumberOfSheets; sheetIdx++)
            {
                DataTable table = new DataTable();

                ISheet sheet = workbook.GetSheetAt(sheetIdx);
                IRow headerRow = sheet.GetRow(0) ?? sheet.CreateRow(0);
                int cellCount = headerRow.LastCellNum;

                for (int j = headerRow.FirstCellNum; j < cellCount; j++)
                {
                    ICell cell = headerRow.GetCell(j);

                    string colName = String.Empty;

                    if (cell != null && !table.Columns.Contains(cell.ToString()))
                        colName = cell.ToString();

                    table.Columns.Add(new DataColumn(colName));
                }

                for (int i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);

                    if (row != null)
                    {
                        DataRow dataRow = table.NewRow();

                        for (int j = Math.Max(row.FirstCellNum, headerRow.FirstCellNum); j < cellCount; j++)
                        {
                            ICell cell = row.GetCell(j);

                            if (cell == null)
                                dataRow[j - headerRow.FirstCellNum] = "";
                            else
                                dataRow[j - headerRow.FirstCellNum] = cell.ToString().Trim();

                        }

                        table.Rows.Add(dataRow);
                    }
                }

                for (int rowCount = table.Rows.Count - 1; rowCount > 0; rowCount--)
                {
                    bool isNotEmpty = true;
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        if (table.Rows[rowCount][i] != null && table.Rows[rowCount][i].ToString() != "")
                        {
                            isNotEmpty = false;
                            break;
                        }
                    }

                    if (isNotEmpty)
                        table.Rows[rowCount].Delete();
                }

                table.TableName = sheet.SheetName;

                dataSet.Tables.Add(table);
            }         

            return dataSet;
        }
        #endregion

        #region DataTable -> Excel | DataRowCollection
        
        /// <summary>
        /// The format follows the lowercased extension: "Report.XLS" gives ".xls" and the 2003
        /// format, and anything else gives the 2007 one. Row 0 holds the column names, and table
        /// row r goes to sheet row r + 1. Returns false for a null table, an empty path, or a
        /// workbook or sheet that could not be made; otherwise it returns true after SaveAs.
        /// </summary>
        public static bool CreateExcel(DataTable dt, string xlsFile)
        {
            if (dt == null || string.IsNullOrEmpty(xlsFile))
                return false;

            string xlsFileExtension = Path.GetExtension(xlsFile).ToLower();

            WorkbookVersion workbookVer = GetWorkbookVersion(xlsFileExtension);

            IWorkbook workbook = Workbook.CreateWorkbook(workbookVer);

            if (workbook == null)
                return false;

            // A table without a name goes to a sheet of the workbook's default name.
            ISheet sheet = string.IsNullOrEmpty(dt.TableName) ? workbook.CreateSheet() : workbook.CreateSheet(dt.TableName);

            if (sheet == null)
                return false;

            IRow headerRow = sheet.CreateRow(0);

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                ICell cell = headerRow.CreateCell(i);
                cell.SetCellValue(dt.Columns[i].ColumnName);
            }

            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = sheet.CreateRow(r + 1);

                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    ICell cell = row.CreateCell(c);

                    InsertData(cell, dt.Rows[r][c]);
                }

            }

            Workbook.SaveAs(workbook, xlsFile);
            return true;
        }

        /// <summary>
        /// Treats the existing row at startIdx as the template and fills rows downward from it.
        /// Rows after the first are made with CreateRow, so any rows already at those indices are
        /// replaced, not pushed down.
        /// </summary>
        public static bool InsertDataTable(DataTable dt, int startIdx, ISheet sheet)
        {
            if (dt == null || (startIdx < 0) || sheet == null)
                return false;
            IRow ro = sheet.GetRow(startIdx);
            // The first data row is written into the template row itself, so its height and cell
            // styles stay readable: CreateRow on its index or setting its RowStyle clears them (XSSF).
            ICellStyle style = ro.RowStyle;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                IRow row = i == 0 ? ro : sheet.CreateRow(startIdx + i);
                if (row != ro)
                    row.RowStyle = style;
                row.Height = ro.Height;

                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // The template cell's style is read before CreateCell, because for the first
                    // data row CreateCell replaces that very cell.
                    ICell roCell = ro.GetCell(j);
                    ICellStyle cs = roCell == null ? null : roCell.CellStyle;
                    ICell cell = row.CreateCell(j);
                    if (cs != null)
                    {
                        cell.CellStyle = cs;
                        // WrapText is set on the shared style object, so every cell using that
                        // style wraps, template cells included.
                        cs.WrapText = true;
                    }
                    InsertData(cell, dt.Rows[i][j]);
                }
            }
            return true;
        }

        /// <summary>
        /// Leaves the cell blank when the cell or the data is null. Only int, double and bool keep
        /// a typed value; long, decimal or DateTime values become their ToString text, and DBNull
        /// becomes an empty string.
        /// </summary>
        private static void InsertData(ICell cell, object data)
        {
            if (cell == null || data == null)
                return;

            if (data is int)
                cell.SetCellValue((int)data);
            else if (data is double)
                cell.SetCellValue((double)data);
            else if (data is bool)
                cell.SetCellValue((bool)data);
            else
                cell.SetCellValue(data.ToString());
        }

        /// <summary>
        /// Expects a lowercased extension with its dot. Only ".xls" gives the 2003 format; an empty
        /// value, ".xlsx" or anything else gives 2007.
        /// </summary>
        private static WorkbookVersion GetWorkbookVersion(string xlsFileExtension)
        {
            WorkbookVersion workbookVer = WorkbookVersion.ver_2007;
            if (string.IsNullOrEmpty(xlsFileExtension))
                return workbookVer;

            if (xlsFileExtension == ".xls")
                workbookVer = WorkbookVersion.ver_2003;
            
            return workbookVer;
        }

        #endregion

        private class GuidFile
        {
            public static string CreateGuidFile(string file)
            {
                if (string.IsNullOrEmpty(file))
                    return null;

                if (!File.Exists(file))
                    return null;

                string directory = Path.GetDirectoryName(file);

                // The copy keeps the source's directory and extension, so GetWorkbook still picks
                // the format from it; the name is the GUID written as 32 hex digits.
                string copyFile = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(file));

                File.Copy(file, copyFile);

                return copyFile;
            }

            /// <summary>
            /// Returns false without deleting anything when the path is empty or no file is there,
            /// so a null from CreateGuidFile just gives false.
            /// </summary>
            public static bool DeleteGuidFile(string file)
            {
                if (string.IsNullOrEmpty(file))
                    return false;

                if (!File.Exists(file))
                    return false;

                File.Delete(file);

                return true;
            }
        }
    }
}
