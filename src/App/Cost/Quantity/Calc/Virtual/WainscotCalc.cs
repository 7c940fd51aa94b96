/*
 * Computes a wainscot area for one room, pairing the room's perimeter with a template row found
 * for its code. A lookup error returns one result carrying just the MapResult. A match fills one
 * result from the row, the room and GeoProperty.
 */
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    internal class WainscotCalc : BaseCalc
    {
        static WainscotCalc()
        {
            ReadCalcConfigs();
        }

        public WainscotCalc(DataTable dtTemplate): base(dtTemplate)
        {
            // Reassigns the static CalcConfigs on each construction, after the static constructor
            // has already loaded it once.
            ReadCalcConfigs();
        }

        private static List<CalcConfig> CalcConfigs { get; set; }


        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("Wainscot");
        }

        public override List<CalcResult> CalcArea(CalcParams param)
        {
            List<CalcResult> results = new List<CalcResult>();
            if (param == null)
            {
                return results;
            }

            MapResult mapResult = null;
            DataRow row = this.GetListItem(param, out mapResult);
            // Returning here drops the room entirely; with an error set, the code below still adds
            // a result so the error is reported.
            if(row == null && mapResult.ErrorInfo == null)
            {
                return results;
            }

            CalcResult result = new CalcResult();
            result.MapResult = mapResult;
            if (mapResult.ErrorInfo == null)
            {
                // The template row must have at least twelve columns, since indices 0, 1, 2, 4 and
                // 11 are read and DataRow throws on an index past its last column.
                result.Num = row[0].ToString();
                result.ProjCode = row[1].ToString();
                result.ProjName = row[2].ToString();
                result.Code = param.Code;
                result.El = param.Room;
                result.Name = string.Empty;
                result.RoomName = param.Room.Name;
                result.MapTableName = DtTemplate.TableName;

                result.Unit = row[11].ToString();
                // The area is the perimeter in metres (ft × 0.3048) × the height in metres (mm / 1000).
                // For example, 40 ft × 1200 mm gives 12.192 × 1.2 ≈ 14.63.
                result.Quantity = param.RoomPerimeter * CalcSet.UnitFt2Meter * param.GeoProperty / 1000;
                result.Features = CalcFeatures.GetFeatures(result.El, row[4].ToString());
                result.Elevation = CalcSet.GetElevation(result.El) * CalcSet.UnitFt2Meter;
                result.LevelName = CalcSet.GetLevelName(result.El);
                result.GeoProperty = param.GeoProperty;
            }

            results.Add(result);
            return results;
        }
    }
}
