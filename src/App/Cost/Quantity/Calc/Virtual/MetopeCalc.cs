/*
 * Computes wall rows for a room from the Metope config section. CalcArea adds the main wall-area
 * row and then up to three extra rows from BaseCalc for 15 mm mortar thickness, putty coats and
 * latex-paint coats, each only for codes in its list. CalcWaterproof adds a single row that uses
 * the ground area plus perimeter times GeoProperty, the same formula the floor and roof
 * calculators use.
 */
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    class MetopeCalc : BaseCalc
    {
        /// <summary>
        /// 配置属性，墙面的计算配置，子目编码和方法
        /// </summary>
        private static List<CalcConfig> CalcConfigs { get; set; }

        static MetopeCalc()
        {
            ReadCalcConfigs();
        }

        public MetopeCalc(DataTable dtTemplate)
            :base(dtTemplate)
        {
            // Each construction reloads the static config list from the file and replaces the one
            // shared by all MetopeCalc instances.
            ReadCalcConfigs();
        }

        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Metope");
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
            // Only a missing template returns an empty list. A mapping error still adds a row with
            // the error, and the three helpers then add nothing, because their own lookups fail
            // the same way.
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
                // Wall area in ft² is converted to m², and the same RoomMetopeArea serves as the
                // base for each of the three extra rows below.
                cr.Quantity = param.RoomMetopeArea * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.Elevation = CalcSet.GetElevation(cr.El) * CalcSet.UnitFt2Meter;
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

            // Extra rows are appended in the order of these calls: mortar, then putty, then paint.
            cr = CalcGenerateItemByMortarThickness15(param, param.RoomMetopeArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            cr = CalcGenerateItemByBrushPuttyTimes(param, param.RoomMetopeArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            cr = CalcGenerateItemByBrushPaintLatexTimes(param, param.RoomMetopeArea);
            if (cr != null)
            {
                crs.Add(cr);
            }

            return crs;
        }

        public override List<CalcResult> CalcWaterproof(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }
            MapResult mr;
            var curRow = GetListItem(param, out mr);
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
                // Example: 50 ft² of ground, 30 ft of perimeter and GeoProperty 1800 give 50 + 30
                // × 1800 / 304.8 ≈ 227.17 ft², about 21.104 m²; the value is not rounded.
                cr.Quantity = (param.RoomGroundArea + param.RoomPerimeter * param.GeoProperty / 304.8) * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

            return crs;
        }
    }
}
