/*
 * Derives a wall's length from its straight location line. Its height, thickness, and bottom and
 * top elevations come from the first face of its first solid whose normal nearly equals the line
 * direction. A null wall, a curved or missing location line, or no matching face leaves the
 * affected values at 0.
 */
using Autodesk.Revit.DB;

namespace PelvaRex.RevitTools.Member
{
    internal class _Wall
    {
        // 属性
        private Wall Wall { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double BaseElevation { get; set; }
        public double TopElevation { get; set; }

        // 构造函数
        public _Wall(Wall wall)
        {
            if (wall == null) return;

            Wall = wall;
            CalcWallParameter();
        }

        // 方法
        private void CalcWallParameter() //计算墙的参数
        {
            if (Wall == null) return;

            Line wallCurve = (Wall.Location as LocationCurve)?.Curve as Line;
            // An arc wall's curve is not a Line, so this cast fails and nothing is computed.
            if (wallCurve == null) return;

            Length = wallCurve.Length; //标准长度

            XYZ direction = wallCurve.Direction; //墙方向

            // 获取求解体上所有的面
            var solids = SingleDoc._Geometry.GetSolids(Wall);
            // Only the first returned solid is searched, and the loop stops at the first matching
            // face.
            foreach (Face face in solids[0].Faces)
            {
                XYZ faceNormal = face.ComputeNormal(new UV());
                // The normal is evaluated at UV (0,0), and IsAlmostEqualTo compares within Revit's
                // tolerance. A face facing the opposite way does not match.
                if (faceNormal.IsAlmostEqualTo(direction)) //求平行于直线的面
                {
                    BoundingBoxUV bounding = face.GetBoundingBox();
                    XYZ min = face.Evaluate(bounding.Min);
                    XYZ max = face.Evaluate(bounding.Max);
                    // Abs gives the same height whichever evaluated corner has the larger Z.
                    Height = System.Math.Abs(max.Z - min.Z);
                    // The horizontal distance between opposite corners of the end face: the
                    // thickness, without the height.
                    Width = new XYZ(max.X, max.Y, 0).DistanceTo(new XYZ(min.X, min.Y, 0));
                    BaseElevation = min.Z;
                    TopElevation = max.Z;
                    break;
                }
            }
        }
    }
}
