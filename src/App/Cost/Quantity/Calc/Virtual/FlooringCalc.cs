/*
 * Computes floor rows for a room from the Flooring config section. CalcArea adds the main
 * ground-area row, whose features carry GeoProperty as a thickness. It then adds a steel-mesh row
 * and a 20 mm mortar-thickness row when the code and room qualify. CalcWaterproof adds a single
 * row for the ground area plus a band along the perimeter.
 */
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    class FlooringCalc : BaseCalc
    {
        /// <summary>
        /// 配置属性，楼面的计算配置，子目编码和方法
        /// </summary>
        private static List<CalcConfig> CalcConfigs { get; set; }

        static FlooringCalc()
        {
            ReadCalcConfigs();
        }

        public FlooringCalc(DataTable dtTemplate)
            :base(dtTemplate)
        {
            // Reloads the shared config on every construction, replacing the list that all
            // FlooringCalc instances read through Calc.
            ReadCalcConfigs();
        }

        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Flooring");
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
            // A null template is the only case that returns an empty list here. A code that maps
            // to no row or to several rows still yields a row that holds the error in its
            // MapResult.
            if (curRow == null && mr.ErrorInfo == null)
            {
                return crs;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                // Features are built from a virtual feature named 厚度 that carries GeoProperty,
                // rather than from the room element as in the waterproof row below.
                VirtualFeature feature = new VirtualFeature();
                feature.Name = "厚度";
                feature.Value = param.GeoProperty.ToString();
                cr.Num = curRow[0].ToString();
                cr.ProjCode = curRow[1].ToString();
                cr.ProjName = curRow[2].ToString();
                cr.Code = param.Code;
                cr.El = param.Room;
                cr.Name = string.Empty;
                cr.RoomName = param.Room.Name;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curRow[11].ToString();
                cr.Quantity = param.RoomGroundArea * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(feature, curRow[4].ToString());
                // Elevation is converted from feet with CalcSet.UnitFt2Meter; the waterproof row
                // and the generated rows leave it unset.
                cr.Elevation = CalcSet.GetElevation(cr.El) * CalcSet.UnitFt2Meter;
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

            // The mesh and mortar helpers each return a single row or null, so at most two extra
            // rows follow the main one, in this order.
            cr = CalcGenerateItemBySteelMesh(param);
            if (cr != null)
            {
                crs.Add(cr);
            }
            cr = CalcGenerateItemByMortarThickness20(param, param.RoomGroundArea);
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
            // Example: 100 ft² of ground, 40 ft of perimeter and GeoProperty 300 give 100 + 40 ×
            // 300 / 304.8 ≈ 139.37 ft², about 12.948 m².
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
                // Adds the upturn along the walls: perimeter (ft) × height (mm / 304.8, in ft) is in
                // ft², like the ground area; the other waterproof calculators use the same formula.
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
