/*
 * Computes ceiling rows for a room from the Ceiling config section. CalcArea emits the main area
 * row and then, where the code qualifies, extra putty and latex-paint coat rows built by BaseCalc.
 */
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    class CeilingCalc:BaseCalc
    {
        /// <summary>
        /// 配置属性，天棚吊顶的计算配置，子目编码和方法
        /// </summary>
        private static List<CalcConfig> CalcConfigs { get; set; }

        static CeilingCalc()
        {
            ReadCalcConfigs();
        }

        public CeilingCalc(DataTable dtTemplate)
            :base(dtTemplate)
        {
            // Each new instance reloads the shared static list from the file, replacing what the
            // static constructor loaded, so every CeilingCalc reads the latest config.
            ReadCalcConfigs();
        }

        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Ceiling");
        }

        public override List<CalcResult> CalcArea(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }
            MapResult mr;
            var curRow = GetListItem(param, out mr);
            // The method returns early only when the template is missing. On a mapping error, a
            // row carrying the error is still added, and the helpers below find no row and add
            // nothing.
            if (curRow == null && mr.ErrorInfo == null)
            {
                return crs;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                cr.Num = curRow[0].ToString();
                cr.ProjCode = curRow[1].ToString();
                cr.ProjName = curRow[2].ToString();
                cr.Code = param.Code;
                cr.El = param.Room;
                cr.Name = string.Empty;
                cr.RoomName = param.Room.Name;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curRow[11].ToString();
                // Ceiling area in ft² times 0.09290304 gives m²; for example, 100 ft² becomes
                // 9.290304.
                cr.Quantity = param.RoomCeilingArea * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.Elevation = CalcSet.GetElevation(cr.El) * CalcSet.UnitFt2Meter;
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

            // Putty is added before latex paint, and each helper returns null unless the code is
            // in its list, so at most two extra rows follow.
            cr = CalcGenerateItemByBrushPuttyTimes(param, param.RoomCeilingArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            cr = CalcGenerateItemByBrushPaintLatexTimes(param, param.RoomCeilingArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            return crs;
        }
    }
}
