/*
 * Base class for per-element quantity calculators. It holds the Revit element, the template table,
 * and the element's elevation and level name. It also supplies the AutoMap step whose results
 * subclasses pass into their Calc override.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Utils;
using System;
using System.Collections.Generic;
using System.Data;

namespace PelvaRex.App.Cost.Quantity.Calc.Entity
{
    internal class Entity_Calc
    {  //Revit图元
        protected Element Element { get; set; }

        //工程量计算模板
        protected DataTable DtTemplate { get; set; }

        //立面高度
        protected double Elevation { get; set; }

        protected string LevelName { get; set; }

        public Entity_Calc (Element element, DataTable dtTemplate)
        {
            // Both arguments are required; a null throws rather than leaving the calculator
            // without data.
            if (null == element)
            {
                throw new Exception("element is null");
            }

            if (dtTemplate == null)
            {
                throw new Exception("template datatable is null");
            }

            Element = element;
            DtTemplate = dtTemplate;


        }


        protected List<MapResult> Map()
        {
            AutoMap map = new AutoMap(this.DtTemplate);
            return map.Run(this.Element);
        }

        /// <summary>
        /// Returns null unless overridden; subclasses such as CableTray_Calc supply the real
        /// calculation.
        /// </summary>
        protected virtual List<CalcResult> Calc(List<MapResult> mrs)
        {
            return null;
           
        }

        protected void SetLevelName()
        {
            // Elevation is stored unconverted; CableTray_Calc multiplies it by UnitFt2Meter when
            // it reports it.
            Elevation = CalcSet.GetElevation(Element);
            LevelName = CalcSet.GetLevelName(this.Element, this.Elevation);
        }
    }
}
