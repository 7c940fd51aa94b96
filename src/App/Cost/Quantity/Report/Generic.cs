/*
 * Tidies report tables and sheets using two text markers at the start of a row's first cell: one
 * marks floor heading rows and the other marks category heading rows. OptimizeTable works on a
 * DataTable before it is written, while SetDecimalPlaces and SetStyle work on the written sheet.
 * SetStyle strips the markers, so it has to run after any step that looks for them.
 */
using NPOI.SS.UserModel;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Report
{
    /// <summary>
    /// 统计表的通用处理
    /// </summary>
    class Generic
    {
        /// <summary>
        /// The markers are matched as exact prefixes, so they must equal the text that the
        /// generators write into first cells.
        /// </summary>
        private const string LevelMark = "(bf_Levle)";
        private const string TypeMark = "(bf_Tpye)";

        /// <summary>
        /// 删除其后到下一个标题行（或表尾）之间没有项目行的分类标题行
        /// </summary>
        public static void OptimizeTable(DataTable dt)
        {
            // Walking backwards makes empty categories cascade: in rows [L1, T1, T2, L2], T2 goes
            // first because L2 follows it, and then T1 goes because L2 now follows it too. Floor
            // rows are never removed.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                if (!dt.Rows[i][0].ToString().StartsWith(TypeMark))
                {
                    continue;
                }
                // A category heading in the last row has nothing under it, so it is removed.
                bool hasItem = i + 1 < dt.Rows.Count && !IsHeading(dt.Rows[i + 1][0].ToString());
                if (!hasItem)
                {
                    dt.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// 设置列中数值单元格的小数位数（文本形式的数值转为数值）
        /// </summary>
        public static void SetDecimalPlaces(ISheet sheet, int column, int places)
        {
            // places 2 gives the format "0.00", and places 0 gives "0".
            short format = sheet.Workbook.CreateDataFormat().GetFormat(places > 0 ? "0." + new string('0', places) : "0");
            // 每种原样式只新建一个样式
            Dictionary<short, ICellStyle> styles = new Dictionary<short, ICellStyle>();
            for (int i = sheet.FirstRowNum; i <= sheet.LastRowNum; i++)
            {
                ICell cell = sheet.GetRow(i)?.GetCell(column);
                if (cell == null)
                {
                    continue;
                }
                // Parsing uses the current culture, so "12.5" becomes the number 12.5 and then
                // receives the format like any numeric cell.
                if (cell.CellType == CellType.String && double.TryParse(cell.StringCellValue, out double value))
                {
                    cell.SetCellValue(value);
                }
                if (cell.CellType != CellType.Numeric)
                {
                    continue;
                }
                // The clone keeps the original font, borders and fill, and only the number format
                // changes.
                if (!styles.TryGetValue(cell.CellStyle.Index, out ICellStyle style))
                {
                    style = sheet.Workbook.CreateCellStyle();
                    style.CloneStyleFrom(cell.CellStyle);
                    style.DataFormat = format;
                    styles.Add(cell.CellStyle.Index, style);
                }
                cell.CellStyle = style;
            }
        }

        /// <summary>
        /// 楼层行、分类行设置样式，并去掉标记
        /// </summary>
        public static void SetStyle(ISheet sheet)
        {
            ICellStyle levelStyle = null;
            ICellStyle typeStyle = null;
            for (int i = sheet.FirstRowNum; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                ICell first = row?.GetCell(0);
                if (first == null || first.CellType != CellType.String)
                {
                    continue;
                }
                string text = first.StringCellValue;
                ICellStyle style;
                if (text.StartsWith(LevelMark))
                {
                    // Each style is created once per call, on first use, and then shared by every
                    // row of its kind.
                    style = levelStyle ?? (levelStyle = ReportCellStyle.GetRoomRowStyle(sheet));
                    first.SetCellValue(text.Substring(LevelMark.Length));
                }
                else if (text.StartsWith(TypeMark))
                {
                    style = typeStyle ?? (typeStyle = ReportCellStyle.GetTypeRowStyle(sheet));
                    first.SetCellValue(text.Substring(TypeMark.Length));
                }
                else
                {
                    continue;
                }
                // row.Cells holds only the cells that exist, and each of them, not only the first,
                // gets the heading style.
                foreach (ICell cell in row.Cells)
                {
                    cell.CellStyle = style;
                }
            }
        }

        private static bool IsHeading(string text)
        {
            return text.StartsWith(LevelMark) || text.StartsWith(TypeMark);
        }
    }
}
