/*
 * Produces a skirting quantity for one room from its perimeter and a template row matched to its
 * code. CalcArea gets the row from the base class. It then fills one result from that row and the
 * room, or returns one result that holds only the map error. A null parameter, or a code with no
 * row and no error, gives an empty list.
 */
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    internal class SkirtingLineCalc: BaseCalc
    {
        static SkirtingLineCalc()
        {
            // The static constructor and every instance constructor both reload the shared list,
            // so each new calculator replaces CalcConfigs for all instances.
            ReadCalcConfigs();
        }

        public SkirtingLineCalc(DataTable dtTemplate): base(dtTemplate)
        {
            ReadCalcConfigs();
        }

        private static List<CalcConfig> CalcConfigs { get; set; }


        private static void ReadCalcConfigs()
        {
            CalcConfigs = CalcConfig.ReadCalcConfigs("SkirtingLine");
        }

        public override List<CalcResult> CalcArea(CalcParams param)
        {
            List<CalcResult> results = new List<CalcResult>();
            if (param == null)
            {
                return results;
            }

            MapResult mapResult = null;
            // A null row without an error (no template) returns nothing; a code with no row or
            // several rows goes on, and the result below carries the error in mapResult.
            DataRow row = this.GetListItem(param, out mapResult);
            if(row == null && mapResult.ErrorInfo == null)
            {
                return results;
            }

            CalcResult result = new CalcResult();
            result.MapResult = mapResult;
            // On error the result keeps only MapResult, so row, which may be null here, is never
            // indexed.
            if (mapResult.ErrorInfo == null)
            {
                result.Num = row[0].ToString();
                result.ProjCode = row[1].ToString();
                result.ProjName = row[2].ToString();
                result.Code = param.Code;
                result.El = param.Room;
                result.Name = string.Empty;
                result.RoomName = param.Room.Name;
                result.MapTableName = DtTemplate.TableName;

                result.Unit = row[11].ToString();
                // Quantity is the perimeter scaled by UnitFt2Meter, times GeoProperty divided by
                // 1000; a perimeter of 40 and a GeoProperty of 100 give 40 × UnitFt2Meter × 0.1.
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
