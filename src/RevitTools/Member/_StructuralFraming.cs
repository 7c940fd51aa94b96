/*
 * Computes a structural framing instance's length from its straight location line. It takes
 * section height, width, and bottom and top elevations from the first face of its first solid
 * whose normal nearly equals the line direction. A null instance or a non-framing category leaves
 * every value at 0.
 */
using Autodesk.Revit.DB;

namespace PelvaRex.RevitTools.Member
{
    internal class _StructuralFraming
    {
        // 属性
        private FamilyInstance Beam { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double BaseElevation { get; set; }
        public double TopElevation { get; set; }

        // 构造函数
        public _StructuralFraming(FamilyInstance familyInstance)
        {
            if (familyInstance == null) return;
            // The category is compared by its integer id against OST_StructuralFraming.
            if (familyInstance.Category.Id.IntegerValue != (int)BuiltInCategory.OST_StructuralFraming) return;

            Beam = familyInstance;
            CalcBeamParameter();
        }

        // 方法
        private void CalcBeamParameter() //计算梁的参数
        {
            if (Beam == null) return;

            // A curved beam, or one with no location curve, fails the Line cast and keeps every
            // value at 0.
            Line beamCurve = (Beam.Location as LocationCurve)?.Curve as Line;
            if (beamCurve == null) return;

            Length = beamCurve.Length; //标准长度

            XYZ direction = beamCurve.Direction; //梁方向

            // 获取求解体上所有的面
            var solids = SingleDoc._Geometry.GetSolids(Beam);
            // Only the first solid is searched. If no face matches, Height, Width and both
            // elevations stay 0.
            foreach (Face face in solids[0].Faces)
            {
                XYZ faceNormal = face.ComputeNormal(new UV());
                // A face whose normal points opposite to the direction does not match, so only the
                // end face on the line's end-point side is used.
                if (faceNormal.IsAlmostEqualTo(direction)) //求平行于直线的面
                {
                    BoundingBoxUV bounding = face.GetBoundingBox();
                    XYZ min = face.Evaluate(bounding.Min);
                    XYZ max = face.Evaluate(bounding.Max);
                    // Abs makes the result independent of which corner is lower: corner Z values
                    // 3.6 and 3.0 give a height of 0.6.
                    Height = System.Math.Abs(max.Z - min.Z);
                    // The horizontal distance between opposite corners, so the height is left out:
                    // a 0.3 by 0.6 section gives 0.3.
                    Width = new XYZ(max.X, max.Y, 0).DistanceTo(new XYZ(min.X, min.Y, 0));
                    BaseElevation = min.Z;
                    TopElevation = max.Z;
                    break;
                }
            }
        }
    }
}
