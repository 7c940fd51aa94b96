/*
 * Measures cable trays for cost estimating. Start fills the element's elevation and level name
 * through the base class and maps the element with AutoMap. Calc then turns each MapResult into a
 * CalcResult whose quantity is the tray length in metres, extended at each connected end to the
 * fitting it meets.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Utils;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Calc.Entity
{
    internal class CableTray_Calc : Entity_Calc,ICalc
    {
        public CableTray_Calc(Element element, DataTable dtTemplate) : base(element, dtTemplate)
        {
        }

        public List<CalcResult> Start()
        {
            // Must run before Calc, which copies Elevation and LevelName into every result.
            SetLevelName();//获取楼层
            List<MapResult> mrs = this.Map();
            List<CalcResult> results = this.Calc(mrs);
            return results;
        }


        protected override List<CalcResult> Calc(List<MapResult> mrs)
        {
            List<CalcResult> results = new List<CalcResult>();
            foreach (MapResult mr in mrs)
            {
                CalcResult cr = new CalcResult();
                cr.El = Element;
                cr.MapResult = mr;
                if (mr.ErrorInfo == null)
                {
                    //构件配置项参数
                    DataRow drItem = DtTemplate.Select(string.Format("{0} = '{1}'", "序号", mr.Num)).FirstOrDefault();
                    if (drItem == null)
                    {
                        // A missing row ends the whole call with null, which drops any results
                        // already built for earlier MapResults.
                        return null;
                    }

                    //计算
                    double l = CalcCableTrayLength(mr.El as CableTray);

                    cr.ProjCode = drItem[1].ToString();
                    cr.ProjName = drItem[2].ToString();

                    cr.Code = mr.Code;
                    cr.Num = mr.Num;
                    cr.Name = mr.Name;
                    cr.MapTableName = mr.MapTableName;
                    cr.Unit = drItem[11].ToString();
                    cr.Quantity = l;
                    cr.Features = CalcFeatures.GetFeatures(this.Element, drItem[4].ToString());
                    cr.Elevation = this.Elevation * CalcSet.UnitFt2Meter;
                    cr.LevelName = this.LevelName;
                }
                results.Add(cr);
            }
            return results;
        }

        private double CalcCableTrayLength(CableTray cabletray)
        {
            // The length is 0 when the mapped element is not a CableTray or has no connector set.
            if (cabletray == null) { return 0.0; }
            //get connector segment length 
            ConnectorSet cs = cabletray.ConnectorManager.Connectors;
            if (cs == null) { return 0.0; }
            // Starts from the tray's own length parameter, which is in Revit's internal feet.
            double totalLength = cabletray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_LENGTH_PARAM).AsDouble();

            // For each connected end, adds the distance from the connector to the location point
            // of the first FamilyInstance it references; the break limits this to one distance per
            // connector. For example, 10 ft with fittings 0.5 ft beyond both ends gives 11 ft ×
            // 0.3048 = 3.3528 m.
            foreach (Connector c in cs)
            {
                if (c.IsConnected)
                {
                    foreach (Connector otherRefConn in c.AllRefs)
                    {
                        if (otherRefConn.Owner is FamilyInstance)
                        {
                            totalLength += c.Origin.DistanceTo(((otherRefConn.Owner).Location as LocationPoint).Point);
                            break;
                        }
                    }
                }
            }
            return totalLength * CalcSet.UnitFt2Meter;
        }
    }
}
