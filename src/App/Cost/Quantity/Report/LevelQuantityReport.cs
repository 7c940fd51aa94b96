/*
 * Writes a per-floor quantity workbook. Successful, nonzero results are grouped by floor name and
 * template number, and each group becomes one row whose code, name and unit come from the template
 * row with that number in its first column and whose quantity is the sum of the group. DtTemplate
 * must be set before Create is called.
 */
using PelvaRex.App.Cost.Quantity.Calc;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Report
{
    /// <summary>
    /// 楼层工程量表：每个楼层、每个模板序号一行，工程量汇总
    /// </summary>
    class LevelQuantityReport
    {
        /// <summary>
        /// 算量模板
        /// </summary>
        public static DataTable DtTemplate { get; set; }

        /// <summary>
        /// 在插件目录的 Export 下生成 "模型文件名_楼层工程量.xlsx"
        /// </summary>
        public static void Create(List<CalcResult> crs, string docPath)
        {
            DataTable dt = new DataTable("楼层工程量") { Columns = { "楼层", "序号", "项目编码", "项目名称", "计量单位", "工程量" } };
            // 只统计映射成功且工程量不为0的结果
            var groups = crs.Where(s => s.MapResult != null && s.MapResult.ErrorInfo == null && s.Quantity != 0)
                .GroupBy(s => new { s.LevelName, s.Num })
                .OrderBy(g => g.Key.LevelName)
                .ThenBy(g => TemplateRowIndex(g.Key.Num));
            foreach (var group in groups)
            {
                DataRow templateRow = DtTemplate.Rows[TemplateRowIndex(group.Key.Num)];
                // Template columns 1, 2 and 11 give the item code, item name and unit.
                dt.Rows.Add(group.Key.LevelName, group.Key.Num, templateRow[1], templateRow[2], templateRow[11], group.Sum(s => s.Quantity));
            }
            string exportPath = Path.Combine(GlobalSet.ModulePath, "Export");
            Directory.CreateDirectory(exportPath);
            // The output name keeps the model's extension, so "A.rvt" gives "A.rvt_楼层工程量.xlsx".
            ExcelHelp.CreateExcel(dt, Path.Combine(exportPath, Path.GetFileName(docPath) + "_楼层工程量.xlsx"));
        }

        /// <summary>
        /// Returns the index of the first row whose column 0 equals num, or -1 when no row matches.
        /// </summary>
        private static int TemplateRowIndex(string num)
        {
            for (int i = 0; i < DtTemplate.Rows.Count; i++)
            {
                if (DtTemplate.Rows[i][0].ToString() == num)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
