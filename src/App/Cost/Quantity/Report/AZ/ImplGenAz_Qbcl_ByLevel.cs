/*
 * Builds the same installation material-cost sheet as the ungrouped version, but groups rows by
 * level. Results are sorted by level and then code. Each time the level changes, a header row
 * whose first cell holds "(bf_Levle)" followed by the level name is inserted before that level's
 * items. Item rows take specification and brand from the template's "安装" table, and consecutive
 * results with the same code and name are merged by summing their quantity. After inserting the
 * table at row 3, Run also applies Generic.SetStyle to the sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NPOI.SS.UserModel;

namespace PelvaRex.App.Cost.Quantity.Report.AZ
{
    /// <summary>
    /// 生成安装清材料费报表
    /// </summary>
    class ImplGenAz_Qbcl_ByLevel : Generate
    {
        public ImplGenAz_Qbcl_ByLevel(string templatePath, ISheet sheet) : base(templatePath, sheet)
        {

        }

        public override void Run(List<Calc.CalcResult> crs)
        {
            if (crs == null)
            {
                return;
            }

            var dt = CreateDataTable();

            if (dt == null)
            {
                return;
            }

            // OrderBy is stable, so after FillData re-sorts by level and code, results within the
            // same level and code keep this relative order.
            crs = crs.Where(s => s.MapResult.ErrorInfo == null && s.Quantity != 0)
                .OrderBy(q => q.Code)
    .ToList();

            FillData(crs, dt);

            CreateReport(dt);

            Sheet.SetColumnWidth(2, 0);

            Generic.SetDecimalPlaces(Sheet, 8, 2);

            Generic.SetStyle(Sheet);
        }
        private DataTable CreateDataTable()
        {
            return new DataTable()
            {
                Columns =
                {
                    "序号",
                    "构件名称",
                    "构件编码",
                    "规格型号",
                    "品牌/材质",
                    "使用部位",
                    "进场时间",
                    "单位",
                    "工程量",
                    "理论需求净量",
                    "施工损耗率",
                    "排版损耗率",
                    "理论需求量(含损耗）D",
                    "上期累计采购A",
                    "本次采购B",
                    "累计采购C",
                    "超量采购E=C-D",
                    "超量采购原因分析",
                }
            };
        }

        /// <summary>
        /// 填充数据
        /// </summary>
        private void FillData(List<Calc.CalcResult> crs, DataTable dt)
        {
            if (crs == null || dt == null)
            {
                return;
            }

            // Unlike the ungrouped report, there is no ThenBy on Name. Same-code, same-name
            // results merge only when they are adjacent. For example, (A, pipe), (A, valve), (A,
            // pipe) in one level yields three rows.
            crs = crs.OrderBy(q => q.LevelName)
                      .ThenBy(q => q.Code)
                      .ToList();

            // num keeps counting across levels, so item numbers continue through the whole sheet,
            // and header rows do not consume a number.
            int num = 1;
            string levelName = null;
            string code = null;
            string name = null;

            DataRow prow = null;

            foreach (var r in crs)
            {
                // The header row is added before the template lookup, so a level whose results all
                // lack template rows still gets a header with no items under it.
                if (levelName != r.LevelName)
                {
                    DataRow levelRow = dt.NewRow();
                    // Only column 0 is filled, and the header rows carry no "序号" value.
                    levelRow[0] = $@"(bf_Levle){r.LevelName}";
                    dt.Rows.Add(levelRow);
                    levelName = r.LevelName;
                    // Resetting code and name means the first item of a new level can never merge
                    // into the previous level's last row, even though prow still points at that
                    // row.
                    code = null;
                    name = null;
                }

                // A result without a matching template row adds nothing and leaves num unchanged.
                var row = DsTemplate.Tables["安装"].Select(string.Format("{0} = '{1}'", "序号", r.Num)).FirstOrDefault();

                if (row != null)
                {
                    if (code != r.Code)
                    {
                        code = r.Code;
                        name = null;
                    }

                    if (prow != null && name == r.Name)
                    {
                        // Index 8 is "工程量". The merged row keeps the unit and template fields of
                        // the first result in the run.
                        prow[8] = Convert.ToDouble(prow[8]) + r.Quantity;
                        continue;
                    }


                    prow = dt.NewRow();

                    prow["序号"] = num;
                    prow["构件名称"] = r.Name;
                    prow["构件编码"] = r.Code;

                    prow["规格型号"] = row[7];
                    prow["品牌/材质"] = row[8];
                    prow["单位"] = r.Unit;
                    prow["工程量"] = r.Quantity;

                    dt.Rows.Add(prow);

                    code = r.Code;
                    name = r.Name;
                    num++;
                }
            }
        }

        /// <summary>
        /// 创建报告
        /// </summary>
        /// <param name="dt"></param>
        private void CreateReport(DataTable dt)
        {
            if (dt == null)
            {
                return;
            }

            ExcelHelp.InsertDataTable(dt, 3, Sheet);
        }

    }
}
