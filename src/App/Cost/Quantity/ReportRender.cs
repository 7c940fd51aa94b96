/*
 * Displays a generated Excel report read-only in a ReoGrid control. Show loads the file into the
 * control, and SetGridRange re-reads the same file to trim each worksheet to the rows and columns
 * actually used and to draw black borders. Show then disables the sheet tab context menu and, for
 * the two cost-estimate sheets, autofits row heights from row 2 down. The worksheets are matched
 * between the two reads by sheet name.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using unvell.ReoGrid;
using unvell.ReoGrid.Events;
using unvell.ReoGrid.Graphics;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace PelvaRex.App.Cost.Quantity
{
    /// <summary>
    /// 报告渲染
    /// </summary>
    class ReportRender
    {
        private ReoGridControl WorkBook { get; set; }

        public ReportRender(ReoGridControl workBook)
        {
            WorkBook = workBook;
        }

        public void Show(string xlsFile)
        {
            if (string.IsNullOrEmpty(xlsFile))
            {
                return;
            }

            // Only the directory is checked here. SetGridRange later checks that the file itself
            // exists and silently skips resizing if it does not.
            if (!Directory.Exists(Path.GetDirectoryName(xlsFile)))
            {
                return;
            }

            if (WorkBook == null) { return; }

            // The control must load the file before SetGridRange runs, because SetGridRange looks
            // worksheets up by name in the loaded control.
            WorkBook.Load(xlsFile);

            SetGridRange(xlsFile);

            WorkBook.Readonly = true;
            // Assigning an empty strip replaces the default tab menu, so users get no sheet tab
            // commands.
            WorkBook.SheetTabContextMenuStrip = new ContextMenuStrip();

            //为每个sheet label 设置样式
            foreach (Worksheet worksheet in WorkBook.Worksheets)
            {
                SetSheetStyle(worksheet);
            }
        }
        /// <summary>
        /// 设置表格范围
        /// </summary>
        /// <param name="inputFile"></param>
        private void SetGridRange(string inputFile)
        {
            if (string.IsNullOrEmpty(inputFile))
            {
                return;
            }

            if (!File.Exists(inputFile))
            {
                return;
            }

            var workBook = Workbook.GetWorkbook(inputFile);

            if (workBook == null)
            {
                return;
            }

            for (var i = 0; i < workBook.NumberOfSheets; i++)
            {
                var sheet = workBook.GetSheetAt(i);
                var workSheet = WorkBook.GetWorksheetByName(sheet.SheetName);

                // LastRowNum is a zero-based index, so adding one gives the row count. For
                // example, LastRowNum 9 gives 10 rows.
                workSheet.SetRows(sheet.LastRowNum + 1);

                // The column count comes from row 0 alone, and LastCellNum is already one past the
                // last cell. If row 0 is absent, the control's column count is left unchanged.
                if (sheet.GetRow(0) != null)
                    workSheet.SetCols(sheet.GetRow(0).LastCellNum);

                // The border spans every remaining cell after resizing, so it outlines exactly the
                // trimmed grid.
                workSheet.SetRangeBorders(new RangePosition(0, 0, workSheet.Rows, workSheet.Columns), BorderPositions.All, new RangeBorderStyle() { Color = SolidColor.Black, Style = BorderLineStyle.Solid });

            }

        }


        /// <summary>
        /// 设置表格的样式
        /// </summary>
        /// <param name="workSheet"></param>
        private void SetSheetStyle(Worksheet workSheet)
        {
            if (workSheet == null)
            {
                return;
            }

            switch (workSheet.Name)
            {
                case "国标土建成本测算清单表":
                    {
                        // Starting at row 2 leaves rows 0 and 1 at their loaded heights.
                        this.SetAutoFitRowHeight(workSheet, 2);
                        break;
                    }
                case "国标安装成本测算清单表":
                    {
                        this.SetAutoFitRowHeight(workSheet, 2);
                        break;
                    }
            }
        }

        /// <summary>
        /// 自动设置行高
        /// </summary>
        /// <param name="workSheet"></param>
        /// <param name="startRow"></param>
        private void SetAutoFitRowHeight(Worksheet workSheet, int startRow)
        {
            if (workSheet == null)
            {
                return;
            }

            // An out-of-range start, including on a sheet with no rows, makes this a no-op.
            if (startRow < 0 || startRow > workSheet.Rows - 1)
            {
                return;
            }

            for (var i = startRow; i < workSheet.Rows; i++)
            {
                workSheet.AutoFitRowHeight(i, false);
            }
        }
    }
}
