/*
 * Builds a quantity report with one numbered row per component code. Run drops results that carry
 * a mapping error or a zero quantity and sorts the rest by code. FillData finds each result's
 * template row and merges equal codes into one row. CreateReport writes the table into Sheet, and
 * Run then gives the code column zero width and formats the quantities.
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
    class ImplGenTj_Qbcl : Generate
    {
        public ImplGenTj_Qbcl(string templatePath, ISheet sheet) : base(templatePath, sheet) { }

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
            // Width 0 hides column 2, the component code, in the written sheet.
            Sheet.SetColumnWidth(2, 0);
            Generic.SetDecimalPlaces(Sheet, 8, 2);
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
            crs = crs.OrderBy(q => q.Code).ToList();
            var num = 1;
            string code = null;
            DataRow dr = null;
            foreach (var c in crs)
            {
                // The filter compares the 序号 column of the 土建 table with c.Num as text. A result
                // with no template row is skipped, so its quantity is not added even when its code
                // matches the open row.
                var templateRow = DsTemplate.Tables["土建"].Select(string.Format("{0} = '{1}'", "序号", c.Num)).FirstOrDefault();
                if (templateRow == null)
                    continue;
                // Merging relies on the code sort, which makes equal codes adjacent. For example,
                // A 2.0, A 3.5 and B 1.0 give row 1 for A with 5.5 and row 2 for B with 1.0.
                if (code == c.Code)
                {
                    dr[8] = Convert.ToDouble(dr[8]) + c.Quantity;
                }
                else
                {
                    dr = dt.NewRow();
                    dr[0] =  num;
                    // Only columns 0–4, 7 and 8 are filled; name, spec and material come from
                    // template columns 2, 7 and 8, and the purchase and loss columns stay empty.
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
            ExcelHelp.InsertDataTable(dt, 3, Sheet);
        }
    }
}
