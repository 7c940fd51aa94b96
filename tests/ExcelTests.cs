/*
 * Exercises the Excel helpers and report generators on workbooks built in code with NPOI and
 * written to temporary files. The import tests show which rows and headings become a DataTable,
 * and the export tests write tables and read them back through the same helpers. The report tests
 * run the generators against the configured output template, then check the finishing passes:
 * level and type headings, number formats and styles.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Report;
using PelvaRex.App.Cost.Quantity.Report.AZ;
using PelvaRex.App.Cost.Quantity.Report.TJ;
using Xunit;

namespace PelvaRex.Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// A fresh GUID name per call keeps files of different tests apart. The extension is passed
        /// on so that .xls and .xlsx can both be tried.
        /// </summary>
        private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        /// <summary>
        /// Builds an XLSX sheet named 表 with each row's strings in cells from column 0; callers
        /// reach the workbook through sheet.Workbook.
        /// </summary>
        private static ISheet Sheet(params string[][] rows)
        {
            ISheet sheet = new XSSFWorkbook().CreateSheet("表");
            for (int i = 0; i < rows.Length; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < rows[i].Length; j++)
                {
                    row.CreateCell(j).SetCellValue(rows[i][j]);
                }
            }
            return sheet;
        }

        [Fact]
        public void ImportToDataTable_DropsBlankRows()
        {
            // The third row holds only an empty cell and a blank one, and the last row a single
            // space. So of five rows, one is the heading and two are items.
            ISheet sheet = Sheet(new[] { "序号", "项目编码", "项目名称" }, new[] { "1", "A", "甲" }, new[] { "", " " }, new[] { "2", "B", "乙" }, new[] { " " });
            string path = TempFile(".xlsx");
            using (FileStream fs = File.Create(path))
            {
                sheet.Workbook.Write(fs);
            }

            DataTable dt = ExcelHelp.ImportToDataTable(path, "表");

            Assert.Equal("表", dt.TableName);
            Assert.Equal(2, dt.Rows.Count);
            // The kept rows close up: 乙, from sheet row 3, is table row 1.
            Assert.Equal("乙", dt.Rows[1]["项目名称"]);
        }

        [Fact]
        public void ImportToDataTable_TakesHeadingsFromTheirFirstCellAndRowsWithoutCells()
        {
            // Headings in columns 1 and 2, an item, a row without cells; an empty second sheet.
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("表");
            string[][] rows = { new[] { "项目编码", "项目名称" }, new[] { "A", "甲" } };
            for (int i = 0; i < rows.Length; i++)
            {
                // Cells start at column 1, leaving column 0 without a cell.
                sheet.CreateRow(i).CreateCell(1).SetCellValue(rows[i][0]);
                sheet.GetRow(i).CreateCell(2).SetCellValue(rows[i][1]);
            }
            // Row 2 exists but has no cells.
            sheet.CreateRow(2);
            workbook.CreateSheet("空");
            string path = TempFile(".xlsx");
            using (FileStream fs = File.Create(path))
            {
                workbook.Write(fs);
            }

            DataTable dt = ExcelHelp.ImportToDataTable(path, "表");

            // Columns are named from the cells that exist, starting at column 1, with no column
            // for the empty column 0.
            Assert.Equal(new[] { "项目编码", "项目名称" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "A", "甲" }, dt.Rows[0].ItemArray);
            // A sheet name that isn't in the workbook gives null rather than an exception.
            Assert.Null(ExcelHelp.ImportToDataTable(path, "缺少的表"));
            DataTable empty = ExcelHelp.ImportToDataSet(path).Tables["空"];
            // The empty sheet still appears in the DataSet, as a table with no columns and no
            // rows.
            Assert.Equal(0, empty.Columns.Count + empty.Rows.Count);
        }

        [Fact]
        public void CreateExcel_WritesATableWithoutAName()
        {
            // No TableName is set, so the read-back takes Tables[0] and the sheet name goes
            // unchecked.
            DataTable dt = new DataTable { Columns = { "楼层" } };
            dt.Rows.Add("1F");
            string path = TempFile(".xlsx");

            Assert.True(ExcelHelp.CreateExcel(dt, path));
            Assert.Equal("1F", ExcelHelp.ImportToDataSet(path).Tables[0].Rows[0]["楼层"]);
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void CreateExcel_WritesATableThatReadsBack(string extension)
        {
            // Columns of string, double and int.
            DataTable dt = new DataTable("楼层工程量") { Columns = { "楼层", { "工程量", typeof(double) }, { "数量", typeof(int) } } };
            dt.Rows.Add("1F", 2.5, 3);
            string path = TempFile(extension);

            Assert.True(ExcelHelp.CreateExcel(dt, path));
            DataTable back = ExcelHelp.ImportToDataTable(path, "楼层工程量");

            // Every value reads back as text, so 2.5 and 3 compare as strings.
            Assert.Equal(new object[] { "1F", "2.5", "3" }, back.Rows[0].ItemArray);
            Assert.Equal("工程量", back.Columns[1].ColumnName);
        }

        [Fact]
        public void InsertDataTable_CopiesTheTemplateRowsStyle()
        {
            // Row 1 is the template row: empty cells, a thin bottom border on column 1 and a
            // height of 600.
            ISheet sheet = Sheet(new[] { "序号", "项目名称" }, new[] { "", "" });
            ICellStyle style = sheet.Workbook.CreateCellStyle();
            style.BorderBottom = BorderStyle.Thin;
            sheet.GetRow(1).GetCell(1).CellStyle = style;
            sheet.GetRow(1).Height = 600;
            DataTable dt = new DataTable { Columns = { "序号", "项目名称" } };
            dt.Rows.Add("1", "给水塑料管");
            dt.Rows.Add("2", "桥架");

            // Inserting at row 1 puts the two data rows on rows 1 and 2.
            Assert.True(ExcelHelp.InsertDataTable(dt, 1, sheet));

            Assert.Equal("桥架", sheet.GetRow(2).GetCell(1).StringCellValue);
            foreach (IRow row in new[] { sheet.GetRow(1), sheet.GetRow(2) })
            {
                Assert.Equal(600, row.Height);
                Assert.Equal(BorderStyle.Thin, row.GetCell(1).CellStyle.BorderBottom);
                // Wrap text is on in both rows, although the template style never set it.
                Assert.True(row.GetCell(1).CellStyle.WrapText);
            }
        }

        /// <summary>
        /// Each generator is built by reflection from the quantity template's path and the output
        /// sheet, then run on the same two results. The results share Num and ProjCode but have the
        /// names 甲 and 乙, quantities 1 and 2, an empty MapResult and no features.
        /// </summary>
        [Theory]
        [InlineData(typeof(ImplGenAz), "国标安装成本测算清单表", "1")]
        [InlineData(typeof(ImplGenAz_ByLevel), "国标安装成本测算清单表", "1")]
        [InlineData(typeof(ImplGenTj), "国标土建成本测算清单表", "2")]
        [InlineData(typeof(ImplGenTj_ByLevel), "国标土建成本测算清单表", "2")]
        public void Generators_KeepItemsWithoutFeaturesApart(Type generator, string sheetName, string num)
        {
            // Two items of one template row under other names, neither with features.
            var crs = new[] { "甲", "乙" }.Select((name, i) => new CalcResult { Num = num, ProjCode = "C", ProjName = name, Quantity = i + 1, MapResult = new MapResult(), LevelName = "1F" }).ToList();
            ISheet sheet = Workbook.GetWorkbook(Path.Combine(GlobalSet.ConfigPath, "输出模板", "国标清单输出模板.xlsx")).GetSheet(sheetName);

            ((Generate)Activator.CreateInstance(generator, Path.Combine(GlobalSet.ConfigPath, "算量模板", "国标清单算量模板.xlsx"), sheet)).Run(crs);

            // Scans rows 2 to LastRowNum for non-empty text in column 8, the quantity column.
            // Exactly 1 and 2 means the items stayed on separate rows instead of being summed to
            // 3.
            Assert.Equal(new[] { "1", "2" }, Enumerable.Range(2, sheet.LastRowNum - 1).Select(i => sheet.GetRow(i)?.GetCell(8)?.ToString()).Where(q => !string.IsNullOrEmpty(q)).OrderBy(q => q));
        }

        [Fact]
        public void OptimizeTable_DropsTypeHeadingsWithoutItems()
        {
            DataTable dt = new DataTable { Columns = { "序号" } };
            // (bf_Levle) marks a level heading and (bf_Tpye) a type heading, spelled as the code
            // uses them.
            foreach (string text in new[] { "(bf_Levle)1F", "(bf_Tpye)给排水", "1", "(bf_Tpye)电气", "(bf_Levle)2F", "(bf_Tpye)砌筑" })
            {
                dt.Rows.Add(text);
            }

            Generic.OptimizeTable(dt);

            // 电气 goes because a level heading follows it, and 砌筑 because nothing does. 2F stays
            // although no item follows it.
            Assert.Equal(new[] { "(bf_Levle)1F", "(bf_Tpye)给排水", "1", "(bf_Levle)2F" }, dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }

        [Fact]
        public void SetDecimalPlaces_FormatsTheColumnsNumbers()
        {
            ISheet sheet = Sheet(new[] { "工程量" }, new[] { "2.5" });
            // Row 2 holds a real number; row 1 holds a number written as text.
            sheet.CreateRow(2).CreateCell(0).SetCellValue(1.23456);

            // Column 0, two decimals.
            Generic.SetDecimalPlaces(sheet, 0, 2);

            ICell text = sheet.GetRow(1).GetCell(0), number = sheet.GetRow(2).GetCell(0);
            Assert.Equal(CellType.String, sheet.GetRow(0).GetCell(0).CellType);
            // The heading stays text while the text 2.5 becomes numeric. Both numbers end up
            // sharing one style with the format 0.00.
            Assert.Equal(2.5, text.NumericCellValue);
            Assert.Equal("0.00", number.CellStyle.GetDataFormatString());
            Assert.Equal(text.CellStyle.Index, number.CellStyle.Index);
        }

        [Fact]
        public void SetStyle_StylesMarkedRowsAndCutsTheMarker()
        {
            // Row 0 is a level heading, row 1 a type heading and row 2 a plain item.
            ISheet sheet = Sheet(new[] { "(bf_Levle)1F", "" }, new[] { "(bf_Tpye)给排水", "" }, new[] { "1", "给水塑料管" });

            Generic.SetStyle(sheet);

            Assert.Equal("1F", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(9, sheet.GetRow(0).GetCell(0).CellStyle.GetFont(sheet.Workbook).FontHeightInPoints);
            Assert.Equal(9, sheet.GetRow(1).GetCell(0).CellStyle.GetFont(sheet.Workbook).FontHeightInPoints);
            Assert.Equal(HorizontalAlignment.Left, sheet.GetRow(0).GetCell(1).CellStyle.Alignment);
            Assert.Equal("给排水", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal(HorizontalAlignment.Center, sheet.GetRow(1).GetCell(1).CellStyle.Alignment);
            // The plain row's cells keep the default style, index 0.
            Assert.Equal(0, sheet.GetRow(2).GetCell(1).CellStyle.Index);
        }
    }
}
