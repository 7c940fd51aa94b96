/*
 * Computes quantity results for an element through the base Entity_Calc steps: Start sets the
 * level name, maps the element to template entries, then Calc turns each map result into a
 * CalcResult. For each mapped entry, Calc finds its template row by number, and that row's
 * quantity-kind column picks which ExtractQuantity routine measures the mapped element. The
 * measuring helpers read Revit parameters or solid geometry in internal feet-based units and
 * convert them to metric. Tonnes and kilograms come from volume at a fixed steel density.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.App.Cost.Quantity.Utils;

namespace PelvaRex.App.Cost.Quantity.Calc.Entity
{
    /// <summary>
    /// CalcFactory falls back to this class when no Entity class matches the element's runtime
    /// type.
    /// </summary>
    class Generic_Calc : Entity_Calc, ICalc
    {
        public Generic_Calc(Element element, DataTable dtTemplate)
            : base(element, dtTemplate)
        { }

        public List<CalcResult> Start()
        {
            SetLevelName();
            // SetLevelName is called before Calc, which copies LevelName into each result.
            List<MapResult> mrs = Map();
            List<CalcResult> result = Calc(mrs);

            return result;
        }  

        protected override List<CalcResult> Calc(List<MapResult> mrs)
        {
            List<CalcResult> results = new List<CalcResult>();
            
            foreach (MapResult mr in mrs)
            {
                // Results whose mapping failed are still added, carrying only the element and the
                // MapResult with its ErrorInfo.
                CalcResult result = new CalcResult();
                result.El = this.Element;
                result.MapResult = mr;
                
                if (mr.ErrorInfo == null) //映射成功
                {
                    // Looks up the template row whose 序号 column equals mr.Num. Single quotes are
                    // doubled so the value stays a valid DataTable filter literal.
                    DataRow drTemplate = DtTemplate.Select(string.Format("{0} = '{1}'", "序号", string.Format("{0}", mr.Num).Replace("'", "''"))).FirstOrDefault();
                    // A missing row makes the whole method return null, which drops the results
                    // already gathered for earlier map results.
                    if (drTemplate == null)
                        return null;
                    // Column 10 holds the quantity-kind key, such as area or ton, that chooses the
                    // measurement. Column 11 is the unit text stored on the result.
                    string unit = drTemplate[10].ToString();
                    // The quantity is measured on mr.El, the mapped element, while features are
                    // read from this.Element.
                    double quantity = ExtractQuantity(mr.El,unit);   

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

        /// <summary>
        /// Keys are matched exactly and case-sensitively, and volumn is the volume key as spelled.
        /// number and any unrecognised key count the element as 1, while a null element or an empty
        /// key yields 0.
        /// </summary>
        public static double ExtractQuantity(Element el, string unit)
        {
            if (el == null || string.IsNullOrEmpty(unit))
                return 0;
            else
            {
                double value = 0;
                
                switch (unit)
                {
                    case "length":
                        value = GetLength(el);
                        break;
                    case "area":
                        value = GetArea(el);
                        break;
                    case "volumn":
                        value = GetVolume(el);
                        break;
                    case "h_area":
                        value = GetHProjectionArea(el);
                        break;
                    case "v_area":
                        value = GetVProjectionArea(el);
                        break;
                    case "hv_area":
                        value = GetHVProjectionArea(el);
                        break;
                    case "ton":
                        value = GetTon(el);
                        break;
                    case "kilogram":
                        value = GetKilogram(el);
                        break;
                    case "number":
                        value = 1;
                        break;

                    default:
                        value = 1;
                        break;
                }

                return value;
            }           
        }

        static double GetLength(Element el)
        {
            if (el == null)
                return 0;
            else
            {
                // Reads the length parameter from the geometry group, which is in Revit's internal
                // feet before conversion.
                double value = PelvaRex.RevitTools.SingleDoc._Parameter.GetDoubleParameter(el, "长度",new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_GEOMETRY });

                //Feet换算为米 这里进行了换算（所有几何计算换算）
                value *= CalcSet.UnitFt2Meter;

                return value;
            }
        }
                
        static double GetArea(Element el)
        {
            if (el == null)
                return 0;
            else
            {
                // Reads the area parameter in square feet. The factor below converts it to square
                // metres, so 10 ft² becomes 0.9290304 m².
                double value = PelvaRex.RevitTools.SingleDoc._Parameter.GetDoubleParameter(el, "面积",new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_GEOMETRY });

                //Feet换算为米 这里进行了换算（所有几何计算换算）
                value *=  0.09290304;

                return value;
            }
        }

        static double GetVolume(Element el)
        {
            if (el == null)            
                return 0;            
            else
            {
                double value = PelvaRex.RevitTools.SingleDoc._Parameter.GetDoubleParameter(el, "体积",new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_GEOMETRY });

                if (value == 0) //如果Volume参数得不到数据 则用Geometry算
                {
                    // Solid volumes are summed in cubic feet and then converted with the
                    // cubic-foot factor, so 100 ft³ becomes about 2.83 m³.
                    List<Solid> solids = PelvaRex.RevitTools.SingleDoc._Geometry.GetSolids(el);

                    foreach (var solid in solids)
                    {
                        value = value + solid.Volume;
                    }
                }
                //Feet换算为米 这里进行了换算（所有几何计算换算）
                value *= 0.028316846592;

                return value;
            }

        }

        static double GetHProjectionArea(Element el)
        {
            if (el == null)
                return 0;            
            else
            {
                // The horizontal projection comes from GeometryAlgorithm in square feet and is
                // converted the same way as in GetArea.
                double value = GeometryAlgorithm.GetHProjectionArea(el);

                //Feet换算为米 这里进行了换算（所有几何计算换算）
                value *= 0.09290304;
                
                return value;
            }
        }

        static double GetVProjectionArea(Element el)
        {            
            if (el == null)
                return 0;
            else
            {
                double value = 0;

                List<Solid> solids = PelvaRex.RevitTools.SingleDoc._Geometry.GetSolids(el);
                foreach (var solid in solids)
                {
                    List<Face> faces = PelvaRex.RevitTools.SingleDoc._Geometry.GetBottomFace(solid);
                    foreach (var face in faces)
                    {
                        value += face.Area;
                    }
                }
                // Bottom-face areas of all solids are summed and halved. Faces of 4 ft² and 6 ft²
                // give 5 ft², about 0.4645 m² after conversion.
                value /= 2;

                //Feet换算为米 这里进行了换算（所有几何计算换算）
                value *= 0.09290304;
                return value;
            }
        }

        static double GetHVProjectionArea(Element el)
        {
            //水平投影面积
            double hProjArea = GetHProjectionArea(el);

            //垂直投影面积
            double vProjArea = GetVProjectionArea(el);

            // Both parts are already in square metres, so they add directly. A null element gives
            // 0 from each part.
            double value = hProjArea + vProjArea;

            return value;
        }

        static double GetTon(Element el)
        {
            if (el == null)
                return 0;            
            else
            {
                //暂时统一以钢铁密度
                double value = GetVolume(el);
                // Cubic metres times 7.85 gives tonnes at steel density, so 2 m³ gives 15.7.
                value *= 7.85;

                // GetVolume already returns cubic metres, so the density factor gives tonnes
                // directly.
                return value;
            }
        }

        //计算千克 -> 在Revit默认1t = 1000kg的情况下得到正确的值
        static double GetKilogram(Element el)
        {
            if (el == null)
                return 0;
            else
            {
                //暂时统一以钢铁密度
                double value = GetVolume(el);
                // The same tonne figure is scaled by 1000, so 2 m³ gives 15700 kg.
                value *= 7.85;

                //KiloGram 与Ton换算
                value *= 1000;

                return value;
            }
        }
    }
}
