using Autodesk.Revit.DB;
using PelvaRex.RevitTools.SingleDoc;

namespace PelvaRex.App.Cost.Quantity.Utils
{
    class GeometryAlgorithm
    {
        /// <summary>
        /// 水平投影面积（平方英尺）：实体朝上的平面面积乘以法向的Z分量
        /// </summary>
        public static double GetHProjectionArea(Element el)
        {
            double area = 0;
            foreach (Solid solid in _Geometry.GetSolids(el))
            {
                foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace planarFace && planarFace.FaceNormal.Z > 0)
                    {
                        area += face.Area * planarFace.FaceNormal.Z;
                    }
                }
            }
            return area;
        }
    }
}
