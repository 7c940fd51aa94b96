/*
 * Computes quantities for one placed decoration element, using a practice id parsed from the end
 * of its name and treating the element's largest planar face as the room. That face's area fills
 * every area field and its outer boundary length fills the perimeter. Each item of the practice
 * goes to the calculator class named after its place, and the results of all items are
 * concatenated. A name without a numeric tail, or an element with no planar face, yields an empty
 * list.
 */
using Autodesk.Revit.DB;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    /// <summary>
    /// 布置的装修构件算量：构件名"bf_Decorate_做法id"，做法的每个子目交给做法部位对应的计算类，
    /// 几何值取构件最大的平面
    /// </summary>
    internal class DecorationEntity_Calc : ICalc
    {
        /// <summary>
        /// 装修构件
        /// </summary>
        private Element Element { get; set; }

        /// <summary>
        /// 算量模板
        /// </summary>
        private DataTable DtTemplate { get; set; }

        public DecorationEntity_Calc(Element element, DataTable dtTemplate)
        {
            Element = element;
            DtTemplate = dtTemplate;
        }

        public List<CalcResult> Start()
        {
            List<CalcResult> crs = new List<CalcResult>();

            // 做法id在构件名的末尾
            int practiceId;
            // Takes the text after the last underscore, so "bf_Decorate_12" gives 12; with no
            // underscore LastIndexOf returns -1 and the whole name is parsed.
            if (!int.TryParse(Element.Name.Substring(Element.Name.LastIndexOf('_') + 1), out practiceId))
            {
                return crs;
            }

            // 最大的平面：其面积作为各面积，外边界长度作为周长
            PlanarFace face = _Geometry.GetSolids(Element).SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>().OrderByDescending(f => f.Area).FirstOrDefault();
            // Faces from all solids are pooled, only the planar ones are kept and the largest is
            // chosen, so null here means no planar face was found.
            if (face == null)
            {
                return crs;
            }
            IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
            // The outer loop is the loop l for which GetPolygonIsInsidePolygon(l, o) holds against
            // every loop o, itself included; First throws if no loop qualifies.
            CurveLoop outerLoop = loops.First(l => loops.All(o => _Geometry.GetPolygonIsInsidePolygon(l, o)));

            foreach (DataRow dr in Virtual.Virtual_Calc.GetPracticeItems(Element.Document, "id", practiceId).Rows)
            {
                // 部位对应的计算类，如Ceiling -> CeilingCalc；没有计算类的部位不计算
                Type type = Type.GetType(GetType().Namespace + "." + dr["place"] + "Calc");
                // The lookup uses this class's namespace, so place "Ceiling" resolves to the
                // DecorationEntity CeilingCalc and never to the Virtual one.
                if (type == null || !type.IsSubclassOf(typeof(BaseCalc)))
                {
                    continue;
                }

                CalcParams param = new CalcParams();
                param.Element = Element;
                param.Code = dr["code"].ToString();
                param.RoomGroundArea = face.Area;
                param.RoomCeilingArea = face.Area;
                param.RoomMetopeArea = face.Area;
                param.RoomPerimeter = outerLoop.GetExactLength();
                param.GeoProperty = Convert.ToDouble(dr["geo_property"]);
                param.isHasSteelMesh = Convert.ToInt32(dr["has_steel_mesh"]) != 0;
                param.SteelDiameter = Convert.ToDouble(dr["steel_diameter"]);
                param.SteelSpace = Convert.ToDouble(dr["steel_space"]);

                // The calculator type needs a public constructor that takes the template
                // DataTable, because Activator chooses the constructor by that argument.
                BaseCalc calc = Activator.CreateInstance(type, DtTemplate) as BaseCalc;
                crs.AddRange(calc.Calc(param));
            }

            return crs;
        }
    }
}
