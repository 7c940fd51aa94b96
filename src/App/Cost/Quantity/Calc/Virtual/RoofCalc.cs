/*
 * Computes roof rows for a room from the Roof config section, through whichever of three overrides
 * the config names for the code. CalcArea follows the floor calculation: a main ground-area row
 * with a thickness feature, then optional steel-mesh and 20 mm mortar rows. CalcVolumn turns the
 * ground area and a GeoProperty thickness in millimetres into cubic metres, and CalcWaterproof
 * adds the ground area plus a perimeter band.
 */
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    class RoofCalc : BaseCalc
    {
        /// <summary>
        /// 配置属性，屋面的计算配置，子目编码和方法
        /// </summary>
        private static List<CalcConfig> CalcConfigs { get; set; }

        static RoofCalc()
        {
            ReadCalcConfigs();
        }

        public RoofCalc(DataTable dtTemplate)
            :base(dtTemplate)
        {
            // Every new RoofCalc reloads the shared config list from the file and replaces the
            // list that the static constructor first loaded.
            ReadCalcConfigs();
        }

        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Roof");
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
            // An empty list comes back only when the template is missing. A code with no matching
            // row or several matching rows still produces a row that carries the error.
            if (curRow == null && mr.ErrorInfo == null)
            {
                return crs;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                // Features here come from a virtual feature named 厚度 that holds GeoProperty, not
                // from the room element.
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
                // Only this area row sets Elevation, converted from feet; the volume, waterproof
                // and generated rows leave it unset.
                cr.Elevation = CalcSet.GetElevation(cr.El) * CalcSet.UnitFt2Meter;
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

            // Each helper returns one row or null, so at most a mesh row and then a mortar row
            // follow the main one.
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

        public override List<CalcResult> CalcVolumn(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }
            MapResult mr;
            var curRow = GetListItem(param, out mr);
            // Same rule as in CalcArea: an empty list only for a missing template, otherwise a row
            // is added even when it carries a mapping error.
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
                // GeoProperty / 1000 turns millimetres into metres and 0.09290304 turns ft² into
                // m², giving m³. Example: 100 ft² at 50 mm gives 9.290304 × 0.05 = 0.4645 m³, and
                // the value is not rounded.
                cr.Quantity = param.RoomGroundArea * (param.GeoProperty / 1000.0) * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }
            crs.Add(cr);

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
            // Example: 200 ft² of roof, 60 ft of perimeter and GeoProperty 250 give 200 + 60 × 250
            // / 304.8 ≈ 249.21 ft², about 23.153 m².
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
                // Same formula as the floor waterproofing: ground area plus perimeter ×
                // GeoProperty / 304.8 (the upturn in ft), converted from ft².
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
