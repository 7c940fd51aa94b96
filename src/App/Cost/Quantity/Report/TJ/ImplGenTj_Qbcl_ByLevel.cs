/*
 * Builds a quantity report split into storey sections. Results without a mapping error and with a
 * nonzero quantity are sorted by level name, then code. Each new level gets a heading row whose
 * first cell is "(bf_Levle)" plus the level name, and equal codes within a level merge into one
 * numbered row. The table passes through Generic.OptimizeTable before ExcelHelp writes it, and Run
 * then hides the code column, formats the quantities and applies Generic.SetStyle.
 */
using PelvaRex.App.Cost.Quantity.Calc;
using PelvaRex.App.Cost.Quantity.Map;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Report.TJ
{
    class ImplGenTj_Qbcl_ByLevel : Generate
    {
        public ImplGenTj_Qbcl_ByLevel(string templatePath, ISheet sheet) : base(templatePath, sheet) { }

        public override void Run(List<CalcResult> crs)
        {
            if (crs == null)
                return;
            var dt = CreateDataTable();
            if (dt == null)
                return;
            crs = crs.Where(s => s.MapResult.ErrorInfo == null && s.Quantity != 0).OrderBy(q => q.Code).ToList();
            FillData(crs, dt);
            CreateReport(dt);
            Sheet.SetColumnWidth(2, 0);
            Generic.SetDecimalPlaces(Sheet, 8, 2);
            Generic.SetStyle(Sheet);
        }



        private DataTable CreateDataTable()
        {
            DataTable dt = new DataTable()
            {
                Columns = { "序号", "构件名称", "构件编码", "规格型号", "品牌/材质", "使用部位", "进场时间", "单位", "工程量" , "理论需求净量" , "施工损耗率" , "排版损耗率" ,
                "理论需求量(含损耗）D" , "上期累计采购A" , "本次采购B" , "累计采购C" , "超量采购E=C-D" , "超量采购原因分析"}
            };
            return dt;
        }

        private void FillData(List<CalcResult> crs, DataTable dt)
        {
            if (crs == null || dt == null)
                return;
            // This sort replaces the code-only order from Run. Level must be the first key so that
            // each level's rows stay together under one heading.
            crs = crs.OrderBy(q => q.LevelName).ThenBy(q => q.Code).ToList();
            var num = 1;
            string level = null;
            string code = null;
            DataRow dr = null;
            DataRow r;
            foreach (var c in crs)
            {
                // The heading is added before the template lookup, so a level whose results all
                // lack a template row still gets a heading. A heading sets only column 0 and takes
                // no number.
                if (level != c.LevelName)
                {
                    r = dt.NewRow();
                    r[0] = "(bf_Levle)" + c.LevelName;
                    dt.Rows.Add(r);
                    level = c.LevelName;
                    // Resetting code stops a code that appears on two levels from merging across
                    // them. Numbering is not reset: L1 with A, A, B and L2 with A gives heading
                    // L1, 1 A, 2 B, heading L2, 3 A.
                    code = null;
                }
                var templateRow = DsTemplate.Tables["土建"].Select(string.Format("{0} = '{1}'", "序号", c.Num)).FirstOrDefault();
                if (templateRow == null)
                    continue;
                if (code == c.Code)
                {
                    dr[8] = Convert.ToDouble(dr[8]) + c.Quantity;
                }
                else
                {
                    dr = dt.NewRow();
                    dr[0] =  num;
                    dr[1] =  templateRow[2];//名称
                    dr[2] =  c.Code;
                    dr[3] =  templateRow[7];//规格型号
                    dr[4] =  templateRow[8];//材质
                    dr[7] =  c.Unit;
                    dr[8] =  c.Quantity;
                    dt.Rows.Add(dr);
                    code = c.Code;
                    num = num + 1;
                }
            }
        }

        private void CreateReport(DataTable dt)
        {
            if (dt == null)
                return;
            Generic.OptimizeTable(dt);
            ExcelHelp.InsertDataTable(dt, 3, Sheet);
        }
    }
}
