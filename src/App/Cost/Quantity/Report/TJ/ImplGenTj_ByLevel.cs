/*
 * Builds the same civil-works quantity report, but first grouped by level and then by type. Run
 * filters the results, extends each ProjName from the "土建" template table, sets each TypeName from
 * the template's heading rows, and then FillData emits level headings, type headings and merged
 * quantity rows. The finished table is written into the sheet from row 2, and two columns are
 * hidden. The CalcResult objects are changed in place, so the step order in Run matters.
 */
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.RevitTools.SingleDoc;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Data;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Report.TJ
{
    class ImplGenTj_ByLevel : Generate
    {
        public ImplGenTj_ByLevel(string templatePath, ISheet sheet) : base(templatePath, sheet)
        {
        }

        /// <summary>
        /// Order matters: names and types must be set on the items before FillData sorts and groups
        /// by them.
        /// </summary>
        public override void Run(System.Collections.Generic.List<CalcResult> crs)
        {
            if (crs == null) { return; }
            var dt = CreateDataTable();
            if (dt == null) return;

            //过滤错误对象
            crs = crs.Where(s => s.MapResult.ErrorInfo == null && s.Quantity != 0).ToList();

            //调整项目名称
            AdjustItemName(crs);

            //设置构件类别
            SetTypeName(crs);

            //添加每条数据
            FillData(crs, dt);

            //生成报表
            CreateReport(dt);

            //设置列宽行隐藏
            this.Sheet.SetColumnWidth(3, 0);
            // Column 3 above and column 9 here get a width of 0, which hides them.
            this.Sheet.SetColumnWidth(9, 0);
            // Column 8 is the summed quantity, shown with 2 decimal places.
            Generic.SetDecimalPlaces(this.Sheet, 8, 2);
            Generic.SetStyle(this.Sheet);
        }

        private DataTable CreateDataTable()
        {
            var dt = new DataTable()
            {
                Columns = { "序号", "项目编码", "项目名称", "构件分类编码", "项目特征", "工作内容", "计算规则", "计量单位", "工程量" }
            };
            return dt;
        }

        /// <summary>
        /// Extends ProjName with the text in template column 16, then with the element parameters
        /// listed line by line in column 17, joined by "-". For example, "A\nB" appends the format
        /// of A, then "-", then the format of B.
        /// </summary>
        private void AdjustItemName(System.Collections.Generic.List<CalcResult> crs)
        {
            if (crs == null) { return; }
            foreach (var item in crs)
            {
                // Quotes in Num are doubled so that the filter expression stays valid.
                var row_tpl = DsTemplate.Tables["土建"].Select($"序号 = '{item.Num?.Replace("'", "''")}'").FirstOrDefault();
                if (row_tpl == null) continue;
                if (row_tpl[16] != null)
                {
                    item.ProjName += row_tpl[16];
                }
                if (row_tpl[17] != null)
                {
                    string[] param_s = row_tpl[17].ToString().Split(new string[] { "\n" }, StringSplitOptions.None);
                    if (param_s.Length == 0)
                    {
                        continue;
                    }
                    if (param_s.Length == 1)
                    {
                        item.ProjName += _Parameter.GetStringParameterFormat(item.El, param_s[0]);
                        continue;
                    }
                    for (int j = 0; j < param_s.Length; j++)
                    {
                        if (j == 0)
                        {
                            item.ProjName += _Parameter.GetStringParameterFormat(item.El, param_s[j]);
                        }
                        else
                        {
                            item.ProjName = item.ProjName + "-" + _Parameter.GetStringParameterFormat(item.El, param_s[j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Results whose Num is not found in the template keep their existing TypeName.
        /// </summary>
        private void SetTypeName(System.Collections.Generic.List<CalcResult> crs)
        {
            if (crs == null) { return; }
            for (int i = crs.Count - 1; i >= 0; i--)
            {
                var matchCodeRowIdx = FindMatchCodeRowIdx(crs[i].Num);
                if (matchCodeRowIdx != -1)
                {
                    crs[i].TypeName = GetTypeName(crs[i].Num);
                }
                
            }
        }

        private void FillData(System.Collections.Generic.List<CalcResult> crs, DataTable dt)
        {
            if (crs == null || dt == null) { return; }
            // Sorting by level, then type, Num, code and features makes equal keys adjacent, which
            // the single merging pass below depends on.
            crs = crs.OrderBy(q => q.LevelName).ThenBy(q => q.TypeName).ThenBy(q => q.Num).ThenBy(q => q.ProjCode).ThenBy(q => q.Features).ToList();
            int num = 1;
            string currLevel = null, currType = null, tempProjCode = null, tempProjName = null, tempFeatures = null;
            DataRow newRow = null;
            foreach (var item in crs)
            {
                // A new level writes a heading row and clears the current type, so the next item
                // with a non-null type also gets a type heading.
                if (currLevel != item.LevelName)
                {
                    DataRow levelRow = dt.NewRow();
                    levelRow[0] = $"(bf_Levle){item.LevelName}";
                    dt.Rows.Add(levelRow);
                    currLevel = item.LevelName;
                    currType = null; tempProjName = null; tempFeatures = null; tempProjCode = null;
                }

                // 构件类别分组
                if (currType != item.TypeName)
                {
                    DataRow row_type = dt.NewRow();
                    row_type[0] = $"(bf_Tpye){item.TypeName}";
                    dt.Rows.Add(row_type);
                    currType = item.TypeName;
                    // The row number restarts at 1 under each type heading, and the merge keys are
                    // cleared.
                    tempProjName = null; tempFeatures = null; tempProjCode = null; num = 1;
                }

                // 获取定额匹配行
                DataRow row = DsTemplate.Tables["土建"].Select($"序号 = '{item.Num?.Replace("'", "''")}'").FirstOrDefault();
                // Items with no template row are skipped after any headings they triggered have
                // been written.
                if (row == null) continue;
                // 工程量合并
                if (tempProjCode != item.ProjCode)
                {
                    // A new code clears the name and features kept from the last row, and a new
                    // name clears the features. Either change forces a fresh row.
                    tempProjCode = item.ProjCode; tempProjName = null; tempFeatures = null;
                }
                if (tempProjName != item.ProjName)
                {
                    tempProjName = item.ProjName; tempFeatures = null;
                }
                // Missing features count as empty, so they never match the null that a reset leaves.
                if (tempFeatures == (item.Features ?? string.Empty))
                {
                    // Merges into the previous row. For example, quantities 1.5 and 2 with the
                    // same code, name and features give 3.5.
                    newRow[8] = Convert.ToDouble(newRow[8]) + item.Quantity;
                }
                else
                {
                    newRow = dt.NewRow();
                    newRow[0] = num.ToString();
                    newRow[1] = row[1];
                    // The name column takes the template's column 2, while the adjusted ProjName
                    // still decides merging. Items with different adjusted names can therefore
                    // show the same name on separate rows.
                    newRow[2] = row[2];
                    newRow[3] = item.Code;
                    newRow[4] = item.Features;
                    newRow[5] = row[5];
                    newRow[6] = row[6];
                    newRow[7] = item.Unit;
                    newRow[8] = item.Quantity;
                    dt.Rows.Add(newRow);
                    // Null features are stored as empty text, so a later item with null features
                    // can still merge into this row.
                    tempFeatures = item.Features ?? string.Empty;
                    num++;
                }
            }
        }

        private bool CreateReport(DataTable dt)
        {
            if (dt == null) { return false; }
            Generic.OptimizeTable(dt);
            // Inserts the grouped table into the sheet starting at row 2.
            ExcelHelp.InsertDataTable(dt, 2, this.Sheet);
            return true;
        }

        /// <summary>
        /// 获取构件类别
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        private string GetTypeName(string num)
        {
            if (string.IsNullOrEmpty(num)) { return null; }
            var matchCodeRowIdx = FindMatchCodeRowIdx(num);
            if (matchCodeRowIdx == -1) { return null; }
            var tj_table = DsTemplate.Tables["土建"];
            // Scans upward for the closest row in which every column but the first is empty, and
            // treats that row's first cell as the type heading.
            for (int i =matchCodeRowIdx-1 ; i >=0; i--)
            {
                var isOnlyFirstColumn = true;


                for (int j = 0; j < tj_table.Columns.Count; j++)
                {
                    if (j != 0 && !string.IsNullOrEmpty(tj_table.Rows[i][j].ToString()))
                    {
                        isOnlyFirstColumn = false;
                        break;
                    }
                }
                if (isOnlyFirstColumn)
                {
                    return tj_table.Rows[i][0].ToString();
                }
            }
            // Returns null when the match has no heading row above it.
            return null;
        }

        private int FindMatchCodeRowIdx(string num)
        {
            if (string.IsNullOrEmpty(num)) { return -1; }
            var dtTable = DsTemplate.Tables["土建"];
            if (dtTable == null) { return -1; }
            for (int i = 0; i < dtTable.Rows.Count; i++)
            {
                string codeInTable = dtTable.Rows[i][0].ToString();
                // The comparison is exact and ordinal, and the first matching row's index is
                // returned.
                if (!string.Equals(codeInTable, num)) continue;
                return i;
            }
            return -1;
        }

    }

}
