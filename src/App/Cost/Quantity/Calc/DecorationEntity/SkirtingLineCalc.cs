/*
 * Turns a skirting-line room parameter set into one cost-quantity result. The base class's
 * GetListItem picks the matching template row and its MapResult. CalcArea copies that row's
 * columns and the element's data into a CalcResult, and derives the quantity from the room
 * perimeter and the GeoProperty height. Settings read under the "SkirtingLine" key sit in a static
 * list that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Utils;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    internal class SkirtingLineCalc : BaseCalc
    {
        private static List<CalcConfig> CalcConfigs { get; set; }
        /// <summary>
        /// Runs once before the type is first used, so the shared settings list is filled before
        /// any instance exists.
        /// </summary>
        static SkirtingLineCalc()
        {
            //读取配置信息，静态
            ReadCalcConfigs();
        }

        /// <summary>
        /// Reads the settings again on every construction, replacing the static list that all other
        /// instances see.
        /// </summary>
        public SkirtingLineCalc(System.Data.DataTable dtTemplate) : base(dtTemplate)
        {
            //读取配置信息，静态
            ReadCalcConfigs();


        }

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

            MapResult mr = null;
            DataRow drItem = GetListItem(param, out mr);
            // No row and no error means the template has no match, so an empty list is returned.
            // When there is an error, a result holding only the MapResult is still added, and its
            // other fields stay unset.
            if (drItem == null && mr.ErrorInfo == null)
            {
                return results;
            }

            CalcResult calcResult = new CalcResult();
            calcResult.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                calcResult.Num = drItem[0].ToString();
                calcResult.ProjCode = drItem[1].ToString();
                calcResult.ProjName = drItem[2].ToString();

                calcResult.Code = param.Code;
                calcResult.El = param.Element;
                calcResult.Name = param.Element.Name;
                
 
                //表名
                calcResult.RoomName = string.Empty;
                calcResult.MapTableName = DtTemplate.TableName;
                // Column 11 of the template row supplies the unit. Column 4 below is the feature
                // text passed to CalcFeatures along with the element.
                calcResult.Unit = drItem[11].ToString();

            
                // The length in metres (ft × 0.3048) × the height in metres (mm / 1000), e.g. 100 ft ×
                // 150 mm gives 30.48 × 0.15 = 4.572.
                calcResult.Quantity = param.RoomPerimeter * CalcSet.UnitFt2Meter * param.GeoProperty / 1000;
                calcResult.Features = CalcFeatures.GetFeatures( calcResult.El , drItem[4].ToString());
                calcResult.Elevation = CalcSet.GetElevation(calcResult.El) * CalcSet.UnitFt2Meter;
                // Passes Double.MinValue as the elevation argument rather than the elevation
                // computed on the line above.
                calcResult.LevelName = CalcSet.GetLevelName(calcResult.El, Double.MinValue);
                calcResult.GeoProperty = param.GeoProperty;
            }

            results.Add(calcResult);
            return results;
        }
    }
}
