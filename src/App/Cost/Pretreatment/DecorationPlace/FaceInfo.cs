/*
 * Reads the edge loops of a planar face on a host element and moves them into project coordinates
 * when the host is an unmodified family instance. It then sorts them into a main boundary, which
 * is the first loop containing a given point, and openings, which are the other loops lying inside
 * that boundary. The constructor does all of this work and fills the public lists in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PelvaRex.RevitTools.SingleDoc;

namespace PelvaRex.App.Cost.Pretreatment.DecorationPlace
{
    internal class FaceInfo
    {
        private Element Host { get; set; }
        private PlanarFace Face { get; set; }
        private XYZ PointOnFace { get; set; }
        
        public CurveLoop MainCurveLoop { get; set; }
        public List<CurveLoop> OpeningCurveLoops { get; set; }
        public List<CurveLoop> CurveLoops { get; set; }

        public FaceInfo(Element host, PlanarFace face, XYZ point)
        {
            Host = host;
            Face = face;
            PointOnFace = point;
            // Order matters here: GetMainCurveLoop reads CurveLoops, and GetOpeningCurveLoops
            // reads MainCurveLoop, so reordering these calls would reach null properties.
            CurveLoops = GetCurveLoops();
            MainCurveLoop = GetMainCurveLoop();
            OpeningCurveLoops = GetOpeningCurveLoops();
        }

        /// <summary>
        /// 获取变换参数（如果族没被修改的话，用于将族的实例几何体从族坐标系转换到项目坐标系）
        /// </summary>
        /// <returns>变换参数</returns>
        private Transform GetTransform()
        {
            // A zero translation is the identity, so faces of other hosts, or of family instances
            // with modified geometry, keep their coordinates.
            Transform transform = Transform.CreateTranslation(XYZ.Zero);

            if (Host is FamilyInstance fInstance && !fInstance.HasModifiedGeometry())
            {
                transform = fInstance.GetTransform();
            }

            return transform;
        }

        /// <summary>
        /// 获取面的所有边界线的CurveLoop
        /// </summary>
        /// <returns>边界线列表</returns>
        private List<CurveLoop> GetCurveLoops()
        {
            List<CurveLoop> result = new List<CurveLoop>();
            Transform transform = GetTransform();

            IList<CurveLoop> originCurveLoops = Face.GetEdgesAsCurveLoops();

            foreach (CurveLoop loop in originCurveLoops)
            {
                CurveLoop validLoop = _Geometry.GetValidCurveLoop(loop);
                // Transform changes the loop in place, so each stored loop ends up in project
                // coordinates.
                validLoop.Transform(transform);

                result.Add(validLoop);
            }

            return result;
        }

        /// <summary>
        /// 获取边界线列表中的主边界线(包含给定点的边界)
        /// </summary>
        /// <returns>主边界线CurveLoop类</returns>
        private CurveLoop GetMainCurveLoop()
        {
            foreach (CurveLoop curveLoop in CurveLoops)
            {
                if (_Geometry.GetPointIsInsidePolygon(curveLoop, PointOnFace))
                {
                    return curveLoop;
                }
            }
            // Reached when no loop contains PointOnFace, which makes construction of FaceInfo
            // fail.
            throw new Exception("找不到面的主边界");
        }

        /// <summary>
        /// 取得面上的所有洞口的边界线CurveLoop列表
        /// </summary>
        /// <returns>开洞的边界线CurveLoop列表</returns>
        private List<CurveLoop> GetOpeningCurveLoops()
        {
            List<CurveLoop> result = new List<CurveLoop>();

            foreach (CurveLoop curveLoop in CurveLoops)
            {
                // Skips the main loop itself and keeps only loops inside it, so loops outside the
                // main boundary are neither main nor openings.
                if (!Equals(MainCurveLoop, curveLoop) && _Geometry.GetPolygonIsInsidePolygon(MainCurveLoop, curveLoop))
                {
                    result.Add(curveLoop);
                }
            }
            return result;
        }
    }
}
