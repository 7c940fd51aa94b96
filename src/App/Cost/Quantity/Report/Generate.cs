/*
 * Base for writers that fill one output sheet with calculation results: the constructor keeps the
 * target sheet and loads every sheet of the quantity template as a table, and subclasses implement
 * Run.
 */
using NPOI.SS.UserModel;
using PelvaRex.App.Cost.Quantity.Calc;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Report
{
    /// <summary>
    /// 统计表生成基类：读取算量模板，向统计表写入计算结果
    /// </summary>
    abstract class Generate
    {
        /// <summary>
        /// 统计表
        /// </summary>
        protected ISheet Sheet { get; set; }

        /// <summary>
        /// 算量模板（每个sheet一个表）
        /// </summary>
        protected DataSet DsTemplate { get; set; }

        public Generate(string templatePath, ISheet sheet)
        {
            Sheet = sheet;
            // Each instance reads the template file again.
            DsTemplate = ExcelHelp.ImportToDataSet(templatePath);
        }

        public abstract void Run(List<CalcResult> crs);
    }
}
