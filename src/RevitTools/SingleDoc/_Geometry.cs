using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaRex.RevitTools.SingleDoc
{
    internal class _Geometry
    {
        /// <summary>
        /// 获取元素中有体积的实体（包括实例几何）
        /// </summary>
        public static List<Solid> GetSolids(Element el)
        {
            List<Solid> solids = new List<Solid>();
            GeometryElement geometry = el?.get_Geometry(new Options());
            if (geometry == null)
            {
                return solids;
            }
            foreach (GeometryObject obj in geometry)
            {
                if (obj is Solid solid && solid.Volume > 0)
                {
                    solids.Add(solid);
                }
                else if (obj is GeometryInstance instance)
                {
                    solids.AddRange(instance.GetInstanceGeometry().OfType<Solid>().Where(s => s.Volume > 0));
                }
            }
            return solids;
        }

        /// <summary>
        /// 获取实体朝下的平面
        /// </summary>
        public static List<Face> GetBottomFace(Solid solid)
        {
            List<Face> faces = new List<Face>();
            foreach (Face face in solid.Faces)
            {
                if (face is PlanarFace planarFace && planarFace.FaceNormal.IsAlmostEqualTo(new XYZ(0, 0, -1)))
                {
                    faces.Add(face);
                }
            }
            return faces;
        }

        /// <summary>
        /// 复制边界线，调用者可以对副本进行变换
        /// </summary>
        public static CurveLoop GetValidCurveLoop(CurveLoop loop)
        {
            return CurveLoop.CreateViaCopy(loop);
        }

        /// <summary>
        /// 点是否在边界线围成的多边形内（在边界线所在平面内判断，边界上算在内）
        /// </summary>
        public static bool GetPointIsInsidePolygon(CurveLoop loop, XYZ point)
        {
            List<XYZ> points = loop.Select(c => c.GetEndPoint(0)).ToList();
            // 多边形平面的法向（Newell 法）及平面内的两个方向
            XYZ normal = XYZ.Zero;
            for (int i = 0; i < points.Count; i++)
            {
                normal = normal + points[i].CrossProduct(points[(i + 1) % points.Count]);
            }
            normal = normal.Normalize();
            XYZ xDir = (points[1] - points[0]).Normalize();
            XYZ yDir = normal.CrossProduct(xDir);
            Func<XYZ, double> u = p => (p - points[0]).DotProduct(xDir);
            Func<XYZ, double> v = p => (p - points[0]).DotProduct(yDir);
            double pu = u(point), pv = v(point);
            const double tolerance = 1e-9;
            bool inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                double ui = u(points[i]), vi = v(points[i]), uj = u(points[j]), vj = v(points[j]);
                // 在边上
                double cross = (uj - ui) * (pv - vi) - (vj - vi) * (pu - ui);
                if (Math.Abs(cross) < tolerance && pu >= Math.Min(ui, uj) - tolerance && pu <= Math.Max(ui, uj) + tolerance
                    && pv >= Math.Min(vi, vj) - tolerance && pv <= Math.Max(vi, vj) + tolerance)
                {
                    return true;
                }
                if ((vi > pv) != (vj > pv) && pu < (uj - ui) * (pv - vi) / (vj - vi) + ui)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// 内多边形的所有顶点是否都在外多边形内
        /// </summary>
        public static bool GetPolygonIsInsidePolygon(CurveLoop outer, CurveLoop inner)
        {
            return inner.All(c => GetPointIsInsidePolygon(outer, c.GetEndPoint(0)));
        }
    }
}
