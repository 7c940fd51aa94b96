/*
 * Computes ceiling decoration quantities. The base item is the ceiling area from CalcParams
 * converted to square metres, followed by extra putty and latex paint items when the element's
 * code is listed for them. Rules come from the Ceiling section of DecorationCalc.xml and are kept
 * in the private static CalcConfigs, which BaseCalc.Calc reads by reflection, so that property's
 * name and modifiers must stay as they are.
 */
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    /// <summary>
    /// 天棚计算类
    /// </summary>
    internal class CeilingCalc : BaseCalc
    {
        /// <summary>
        /// 计算配置
        /// </summary>
        private static List<CalcConfig> CalcConfigs { get; set; }

        /// <summary>
        /// 静态构造函数
        /// </summary>
        static CeilingCalc()
        {
            ReadCalcConfigs();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dtTemplate">算量模板数据</param>
        public CeilingCalc(DataTable dtTemplate) : base(dtTemplate)
        {
            // The file is reread for each new calculator, replacing the shared static list, so
            // edits to the configuration reach instances created afterwards.
            ReadCalcConfigs();
        }

        /// <summary>
        /// 读取配置
        /// </summary>
        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Ceiling");
        }

        /// <summary>
        /// 基础计算项目（按面积）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        public override List<CalcResult> CalcArea(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }

            MapResult mapRes = null;
            DataRow curDr = GetListItem(param, out mapRes);
            // A missing row with no recorded error yields an empty list. With a mapping error, a
            // result still goes out carrying only its MapResult.
            if (curDr == null && mapRes.ErrorInfo == null)
            {
                return crs;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mapRes;
            if (mapRes.ErrorInfo == null)
            {
                cr.Num = curDr[0].ToString();
                cr.ProjCode = curDr[1].ToString();
                cr.ProjName = curDr[2].ToString();
                cr.Code = param.Code;
                cr.El = param.Element;
                cr.Name = param.Element.Name;
                cr.RoomName = string.Empty;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curDr[11].ToString();
                // The area factor converts square feet to square metres; this base quantity is not
                // rounded.
                cr.Quantity = param.RoomCeilingArea * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curDr[4].ToString());
                cr.Elevation = CalcSet.GetElevation(cr.El) * CalcSet.UnitFt2Meter;
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            crs.Add(cr);

            // 腹板---刷次（刮腻子类）
            cr = CalcGenerateItemByBrushPuttyTimes(param, param.RoomCeilingArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            // 腹板---3次刷（乳胶漆类）
            cr = CalcGenerateItemByBrushPaintLatexTimes(param, param.RoomCeilingArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            return crs;
        }
    }
}
