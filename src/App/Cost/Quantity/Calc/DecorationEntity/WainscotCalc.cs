/*
 * Turns a wainscot room parameter set into one cost-quantity result. The base class's GetListItem
 * finds the template row and its MapResult. CalcArea fills a CalcResult from that row and the
 * element, taking the quantity from the room perimeter and the GeoProperty height. Settings read
 * under the "Wainscot" key are kept in a static list that all instances share.
 */
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Utils;
using System;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    internal class WainscotCalc : BaseCalc
    {
        private static List<CalcConfig> CalcConfigs { get; set; }
        /// <summary>
        /// Runs once before the type is first used, so the settings list is filled before any
        /// instance is made.
        /// </summary>
        static WainscotCalc()
        {
            //读取配置信息，静态
            ReadCalcConfigs();
        }

        /// <summary>
        /// Each new instance reloads the settings and replaces the shared static list.
        /// </summary>
        public WainscotCalc(System.Data.DataTable dtTemplate) : base(dtTemplate)
        {
            //读取配置信息，静态
            ReadCalcConfigs();


        }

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

            MapResult mr = null;
            DataRow drItem = GetListItem(param, out mr);
            // Without a row or an error there is nothing to report, so an empty list is returned.
            // When mr carries an error, a result holding only that MapResult is returned.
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
                // The template row gives the number, project code and name (columns 0–2) and the
                // unit (column 11). Column 4 feeds CalcFeatures below.
                calcResult.Unit = drItem[11].ToString();


                // The length in metres (ft × 0.3048) × the height in metres (mm / 1000), e.g. 84 ft ×
                // 1200 mm gives 25.6032 × 1.2 ≈ 30.72.
                calcResult.Quantity = param.RoomPerimeter * CalcSet.UnitFt2Meter * param.GeoProperty / 1000;
                calcResult.Features = CalcFeatures.GetFeatures(calcResult.El, drItem[4].ToString());
                calcResult.Elevation = CalcSet.GetElevation(calcResult.El) * CalcSet.UnitFt2Meter;
                // Double.MinValue is passed as the elevation argument, not the value computed
                // above.
                calcResult.LevelName = CalcSet.GetLevelName(calcResult.El, Double.MinValue);
                calcResult.GeoProperty = param.GeoProperty;
            }

            results.Add(calcResult);
            return results;
        }
    }
}
