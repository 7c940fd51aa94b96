/*
 * Builds the installation quantity table grouped by floor, from calculation results and the
 * template's "安装" table. Run drops unusable results, rewrites item names from template columns 16
 * and 17 and finds each result's category heading in the template. FillData sorts by level,
 * category, code, name and features. It writes a level heading, then category headings, then
 * numbered item rows whose quantities are summed when all keys agree. The table is written into
 * the sheet, the category code column is hidden and the quantity column is formatted. Template
 * rows are always found by matching Num against the 序号 column.
 */
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Report;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Report.AZ
{
    /// <summary>
    /// 实现生成安装分部分项统计表(按楼层)
    /// </summary>
    class ImplGenAz_ByLevel : Generate
    {
        /// <summary>
        /// 生成安装分部分项统计表
        /// </summary>
        /// <param name="templatePath">模板路径</param>
        /// <param name="sheet">统计表</param>
        public ImplGenAz_ByLevel(string templatePath, NPOI.SS.UserModel.ISheet sheet) : base(templatePath, sheet) { }
        /// <summary>
        /// AdjustItemName and SetTypeName must run before FillData because they set the ProjName
        /// and TypeName it sorts and groups on; the width and decimal calls need the cells
        /// CreateReport writes.
        /// </summary>
        public override void Run(List<CalcResult> crs)
        {
            // A null list leaves the sheet untouched; an empty list still runs every step.
            if (crs == null) { return; }
            DataTable dt = CreateDataTable();
            if (dt == null) { return; }
            // 过滤匹配异常的图元和工程量为0的图元
            crs = crs.Where(s => s.MapResult.ErrorInfo == null && s.Quantity != 0).ToList();
            // 修改清单项目名称
            AdjustItemName(crs);
            // 设置构件分类名称
            SetTypeName(crs);
            // 向表格数据源添加数据
            FillData(crs, dt);
            // 创建统计表
            CreateReport(dt);
            // 隐藏构件分类编码列
            Sheet.SetColumnWidth(3, 0);
            // 设置数值保留 2 位小数
            Generic.SetDecimalPlaces(Sheet, 8, 2);
            // 调整样式
            Generic.SetStyle(Sheet);
        }
        private DataTable CreateDataTable()
        {
            // FillData addresses these nine columns by index. Column 3 is hidden by Run and column
            // 8 carries quantities, stored as text because the columns are untyped.
            return new DataTable() { Columns = { new DataColumn("序号"), new DataColumn("项目编码"), new DataColumn("项目名称"), new DataColumn("构件分类编码"), new DataColumn("项目特征"), new DataColumn("工作内容"), new DataColumn("计算规则"), new DataColumn("计量单位"), new DataColumn("工程量") } };
        }
        /// <summary>
        /// 修改清单项目名称
        /// </summary>
        /// <param name="crs">计算结果集合</param>
        private void AdjustItemName(List<CalcResult> crs)
        {
            if (crs == null) { return; }
            foreach (CalcResult q in crs)
            {
                // Doubled apostrophes keep Num a single literal inside the Select filter; only the
                // first matching row is used.
                DataRow row = DsTemplate.Tables["安装"].Select(string.Format("{0} = '{1}'", "序号", q.Num?.Replace("'", "''"))).FirstOrDefault();
                if (row == null) { continue; }
                // 添加后缀
                if (row[16] != null)
                {
                    // The template's suffix in column 16 is appended to the name of the result
                    // object itself, so the change outlives this report.
                    q.ProjName += row[16];
                }
                // 添加参数
                if (row[17] != null)
                {
                    // Column 17 holds parameter names separated by newlines. The first value is
                    // appended as is and each later one after "-", so "A\nB" turns the name into
                    // name + value(A) + "-" + value(B).
                    string[] inArr = row[17].ToString().Split(new string[] { "\n" }, StringSplitOptions.None);
                    if (inArr.Length > 0)
                    {
                        if (inArr.Length == 1)
                        {
                            q.ProjName += _Parameter.GetStringParameterFormat(q.El, inArr[0]);
                        }
                        else
                        {
                            for (int k = 0; k < inArr.Length; k++)
                            {
                                if (k == 0)
                                {
                                    q.ProjName += _Parameter.GetStringParameterFormat(q.El, inArr[k]);
                                    continue;
                                }
                                q.ProjName = q.ProjName + "-" + _Parameter.GetStringParameterFormat(q.El, inArr[k]);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 设置构件分类名称
        /// </summary>
        /// <param name="crs">计算结果集合</param>
        private void SetTypeName(List<CalcResult> crs)
        {
            // Each result is set independently, so the iteration order has no effect; results
            // missing from the template keep their existing TypeName.
            if (crs == null) { return; }
            // 倒序遍历
            for (int i = crs.Count - 1; i >= 0; i--)
            {
                // 模板中找不到对应行则跳过
                int subIndex = FindMatchCodeRowIdx(crs[i].Num);
                if (subIndex == -1) { continue; }
                crs[i].TypeName = GetTypeName(crs[i].Num);
            }
        }
        /// <summary>
        /// 向表格数据源添加数据
        /// </summary>
        /// <param name="crs">计算结果集合</param>
        /// <param name="dt">表格数据源</param>
        private void FillData(List<CalcResult> crs, DataTable dt)
        {
            // Without a list or table nothing is added. The sort below builds a new list with the
            // level as the outermost key, so the caller's order is kept and results of one level
            // stay together.
            if (crs == null || dt == null) { return; }
            // 排序
            crs = crs.OrderBy(q => q.LevelName).ThenBy(q => q.TypeName).ThenBy(q => q.ProjCode).ThenBy(q => q.ProjName).ThenBy(q => q.Features).ToList();
            int num = 1;
            // lName, cName, pCode, pName and fStr hold the keys of the last item written. Each
            // change in an outer key clears those inside it, so the grouping restarts at that
            // level.
            string lName = null;
            string cName = null;
            string pCode = null;
            string pName = null;
            string fStr = null;
            // 最终项目行
            DataRow lastIpRow = null;
            foreach (CalcResult q in crs)
            {
                // 楼层项
                if (lName != q.LevelName)
                {
                    DataRow levelRow = dt.NewRow();
                    // A level heading fills only column 0, with the level name after the
                    // "(bf_Levle)" prefix. It clears cName so that the first category under the
                    // new level gets its own heading.
                    levelRow[0] = "(bf_Levle)" + q.LevelName;
                    dt.Rows.Add(levelRow);
                    lName = q.LevelName;
                    // num is not reset here but by the category heading that follows. If TypeName
                    // is null, cName is already null after this reset, so no category heading is
                    // added and numbering carries on from the previous level.
                    cName = null;
                    pCode = null;
                    pName = null;
                    fStr = null;
                }
                if (cName != q.TypeName)
                {
                    DataRow typeRow = dt.NewRow();
                    // A category heading fills only column 0 with the "(bf_Tpye)" prefix and the
                    // name; item numbering restarts at 1 beneath it.
                    typeRow[0] = "(bf_Tpye)" + q.TypeName;
                    dt.Rows.Add(typeRow);
                    cName = q.TypeName;
                    pCode = null;
                    pName = null;
                    fStr = null;
                    num = 1;
                }
                // 最终行，从模板获取清单项目编码，工作内容，计算规则
                DataRow row = DsTemplate.Tables["安装"].Select(string.Format("{0} = '{1}'", "序号", q.Num?.Replace("'", "''"))).FirstOrDefault();
                // A result with no template row writes no item row, although the level and
                // category headings above it may already be in the table.
                if (row == null) { continue; }
                if (pCode != q.ProjCode)
                {
                    pCode = q.ProjCode;
                    pName = null;
                    fStr = null;
                }
                if (pName != q.ProjName)
                {
                    pName = q.ProjName;
                    fStr = null;
                }
                // 如果项目特征相同，则合并工程量到上一个最终行
                // Missing features count as empty, so they never match the null that a reset leaves.
                if (fStr == (q.Features ?? string.Empty))
                {
                    // The quantity cell holds text, so the total is parsed before adding. Example:
                    // results on one level with equal category, code and name, features "DN25",
                    // "DN25" and "DN32", and quantities 2, 3 and 4 give item 1 with 5 and item 2
                    // with 4.
                    lastIpRow[8] = Convert.ToDouble(lastIpRow[8]) + q.Quantity;
                    continue;
                }
                // 项目特征不同，重新添加新最终行
                lastIpRow = dt.NewRow();
                lastIpRow[0] = num.ToString();
                // Code, work content and calculation rule are taken from template columns 1, 5 and
                // 6; the remaining cells come from the result.
                lastIpRow[1] = row[1];
                lastIpRow[2] = q.ProjName;
                lastIpRow[3] = q.Code;
                lastIpRow[4] = q.Features;
                lastIpRow[5] = row[5];
                lastIpRow[6] = row[6];
                lastIpRow[7] = q.Unit;
                lastIpRow[8] = q.Quantity;
                dt.Rows.Add(lastIpRow);
                // Features are stored as empty when missing, so a following result with null or
                // empty features merges into this row.
                fStr = q.Features ?? string.Empty;
                num++;
            }
        }
        /// <summary>
        /// 创建分部分项统计表
        /// </summary>
        /// <param name="dt">表格数据源</param>
        private void CreateReport(DataTable dt)
        {
            // The table is optimised first, then inserted into the sheet with 2 as the start
            // argument.
            if (dt == null) { return; }
            // 优化表格数据
            Generic.OptimizeTable(dt);
            // 将 dt 数据源写到统计表
            ExcelHelp.InsertDataTable(dt, 2, Sheet);
        }
        /// <summary>
        /// 获取构件分类名称
        /// 从匹配行向上查找除首列外均为空的行，以该行首列作为分类名称
        /// </summary>
        /// <param name="num">序号</param>
        /// <returns>构件分类名</returns>
        private string GetTypeName(string num)
        {
            // 空值
            if (string.IsNullOrEmpty(num)) { return null; }
            // 查找匹配行
            int subIndex = FindMatchCodeRowIdx(num);
            if (subIndex == -1) { return null; }
            DataTable dtTemplate = DsTemplate.Tables["安装"];
            // 向上遍历
            for (int i = subIndex - 1; i >= 0; i--)
            {
                // 判断除首列外是否均为空
                bool isAllEmpty = true;
                // Column 0 is ignored, and DBNull cells give "" through ToString. The nearest row
                // above the match with every other cell empty supplies the category name from its
                // first cell. Example: with rows "给水", "1.1" and "1.2", Num "1.2" returns "给水"; if
                // no such row exists, null is returned.
                for (int j = 0; j < dtTemplate.Columns.Count; j++)
                {
                    if (j == 0) { continue; }
                    if (!string.IsNullOrEmpty(dtTemplate.Rows[i][j].ToString())) { isAllEmpty = false; break; }
                }
                if (isAllEmpty) { return dtTemplate.Rows[i][0].ToString(); }
            }
            return null;
        }
        /// <summary>
        /// 查找匹配的行索引
        /// </summary>
        /// <param name="num">序号</param>
        /// <returns>行索引</returns>
        private int FindMatchCodeRowIdx(string num)
        {
            if (string.IsNullOrEmpty(num)) { return -1; }
            DataTable dt = DsTemplate.Tables["安装"];
            if (dt == null) { return -1; }
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The first row whose column 0 text equals num ordinally wins, so duplicates
                // resolve to the topmost one.
                if (string.Equals(dt.Rows[i][0].ToString(), num)) { return i; }
            }
            return -1;
        }
    }
}
