/*
 * Calculates pipe quantities with the same Start sequence as Generic_Calc: level name, mapping,
 * then Calc. Unlike Generic_Calc, it measures every mapped entry by pipe length instead of by the
 * template's quantity kind. For each connected end, the length adds the distance from that end to
 * the location point of the family instance it joins, so the part of a run inside a fitting is
 * counted with the straight pipe.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using Autodesk.Revit.DB.Plumbing;

namespace PelvaRex.App.Cost.Quantity.Calc.Entity
{
    class Pipe_Calc : Entity_Calc, ICalc
    {
        public Pipe_Calc(Element element, DataTable dtTemplate)
            : base(element, dtTemplate)
        { }

        public List<CalcResult> Start()
        {
            SetLevelName();
            List<MapResult> mrs = Map();
            List<CalcResult> result = Calc(mrs);

            return result;
        }

        protected override List<CalcResult> Calc(List<MapResult> mrs)
        {
            List<CalcResult> results = new List<CalcResult>();

            foreach (MapResult mr in mrs)
            {
                CalcResult result = new CalcResult();
                result.El = this.Element;
                result.MapResult = mr;

                if (mr.ErrorInfo == null) //映射成功
                {
                    DataRow drTemplate = DtTemplate.Select(string.Format("{0} = '{1}'", "序号", string.Format("{0}", mr.Num).Replace("'", "''"))).FirstOrDefault();
                    if (drTemplate == null)
                        return null;
                    // The template's quantity-kind column is not used here. A mapped element that
                    // is not a Pipe gets quantity 0.
                    double quantity = CalcPipeLength(mr.El as Pipe);   

                    result.ProjCode = drTemplate[1].ToString();
                    result.ProjName = drTemplate[2].ToString();
                    result.Code = mr.Code;
                    result.Num = mr.Num; 
                    result.Name = mr.Name;                    
                    result.MapTableName = mr.MapTableName;
                    result.Unit = drTemplate[11].ToString();
                    result.Quantity = quantity;                     
                    result.Features = CalcFeatures.GetFeatures(Element, drTemplate[4].ToString());     
                    result.Elevation = Elevation * CalcSet.UnitFt2Meter;
                    result.LevelName = LevelName;
                }
                results.Add(result);
            }

            return results;
        }

        private double CalcPipeLength(Pipe pipe)
        {
            if (pipe == null)
            {
                return 0;
            }

            ConnectorSet linkedConnectors = pipe.ConnectorManager.Connectors;
            if (linkedConnectors == null)
            {
                return 0;
            }

            // The curve length parameter gives the straight length in feet. Fitting distances are
            // added in feet, and the single conversion happens on return.
            double length = pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
            //初始为直线长度
            //实际长度 = 直线长度 + 弯曲部分水平投影长度
            foreach (Connector connector in linkedConnectors)
            {
                if (!connector.IsConnected)
                {
                    continue;
                }
                // Because of the break, only the first FamilyInstance among a connector's
                // references is counted, and unconnected connectors add nothing. For example, 10
                // ft of straight pipe whose end fittings have location points 0.5 ft beyond each
                // end gives 11 ft before conversion.
                foreach (Connector cnn in connector.AllRefs)
                {
                    if (cnn.Owner as FamilyInstance != null)
                    {
                        length += (connector.Origin.DistanceTo((cnn.Owner.Location as LocationPoint).Point));
                        break;
                    }
                }
            }
            return length * CalcSet.UnitFt2Meter;
        }
    }
}
