/*
 * Tests the geometry helpers behind decoration placing and member sizes. They cover point and
 * polygon containment on a vertical L-shaped outline, the loops of a picked face that has an
 * opening, and the width and height that _Wall and _StructuralFraming take from a member's
 * section. They also cover joining a structural wall to a beam. Models come from JSON through
 * TestModel.Load, with all values in feet.
 */
using System.Linq;
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Pretreatment.DecorationPlace;
using PelvaRex.RevitTools.Member;
using PelvaRex.RevitTools.SingleDoc;
using Xunit;

namespace PelvaRex.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Joins each point to the next, and the modulo joins the last back to the first, so the
        /// loop closes without repeating a point.
        /// </summary>
        private static CurveLoop Loop(params double[][] points)
        {
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < points.Length; i++)
            {
                double[] a = points[i], b = points[(i + 1) % points.Length];
                loop.Append(Line.CreateBound(new XYZ(a[0], a[1], a[2]), new XYZ(b[0], b[1], b[2])));
            }
            return loop;
        }

        // An L-shaped outline in the vertical plane y = 2, with its notch at x 5..10, z 5..10.
        private static readonly CurveLoop LShape = Loop(new double[] { 0, 2, 0 }, new double[] { 10, 2, 0 }, new double[] { 10, 2, 5 },
            new double[] { 5, 2, 5 }, new double[] { 5, 2, 10 }, new double[] { 0, 2, 10 });

        /// <summary>
        /// (2, 8) lies in the upper leg, (8, 8) in the notch and (11, 2) right of the outline. (7,
        /// 5) sits on the notch's bottom edge at z 5, which counts as inside.
        /// </summary>
        [Theory]
        [InlineData(2, 8, true)]
        [InlineData(8, 8, false)]
        [InlineData(11, 2, false)]
        [InlineData(7, 5, true)]
        public void GetPointIsInsidePolygon_CountsTheBoundary(double x, double z, bool inside)
        {
            Assert.Equal(inside, _Geometry.GetPointIsInsidePolygon(LShape, new XYZ(x, 2, z)));
        }

        [Fact]
        public void GetPolygonIsInsidePolygon_NeedsEveryVertexInside()
        {
            // inLeg's right side runs along the notch edge at x 5, so those vertices lie on the
            // boundary and still count. overNotch reaches x 6, inside the notch.
            CurveLoop inLeg = Loop(new double[] { 1, 2, 6 }, new double[] { 5, 2, 6 }, new double[] { 5, 2, 9 }, new double[] { 1, 2, 9 });
            CurveLoop overNotch = Loop(new double[] { 1, 2, 6 }, new double[] { 6, 2, 6 }, new double[] { 6, 2, 9 }, new double[] { 1, 2, 9 });

            Assert.True(_Geometry.GetPolygonIsInsidePolygon(LShape, inLeg));
            Assert.False(_Geometry.GetPolygonIsInsidePolygon(LShape, overNotch));
        }

        [Fact]
        public void FaceInfo_FindsTheMainLoopAndItsOpening()
        {
            // A 10×10 ft slab, 1 ft thick, with a 2×2 ft hole; the top face is picked.
            Document doc = TestModel.Load(@"{ 'elements': [ { 'id': 1, 'class': 'Floor', 'category': 'OST_Floors',
  'solid': { 'loops': [ [ [0, 0, 0], [10, 0, 0], [10, 10, 0], [0, 10, 0] ], [ [3, 3, 0], [5, 3, 0], [5, 5, 0], [3, 5, 0] ] ],
   'direction': [0, 0, 1], 'depth': 1 } } ] }");
            Element floor = doc.GetElement(new ElementId(1));
            // Picks the face whose normal points up, the slab's top.
            PlanarFace top = _Geometry.GetSolids(floor)[0].Faces.OfType<PlanarFace>().Single(f => f.FaceNormal.Z > 0.5);

            FaceInfo info = new FaceInfo(floor, top, new XYZ(1, 1, 1));

            // The outer loop is 4 × 10 = 40 ft long and the hole's loop 4 × 2 = 8 ft.
            Assert.Equal(2, info.CurveLoops.Count);
            Assert.Equal(40, info.MainCurveLoop.GetExactLength(), 9);
            Assert.Equal(8, Assert.Single(info.OpeningCurveLoops).GetExactLength(), 9);
        }

        [Fact]
        public void WallAndBeam_TakeTheWidthOfTheirSection()
        {
            // Along x: a wall 0.5 ft thick and 3 ft high, a beam 1 ft wide and 2 ft deep.
            Document doc = TestModel.Load(@"{ 'elements': [
  { 'id': 1, 'class': 'Wall', 'category': 'OST_Walls', 'curve': [ [0, 0, 0], [10, 0, 0] ],
    'solid': { 'loops': [ [ [0, -0.25, 0], [10, -0.25, 0], [10, 0.25, 0], [0, 0.25, 0] ] ], 'direction': [0, 0, 1], 'depth': 3 } },
  { 'id': 2, 'class': 'FamilyInstance', 'category': 'OST_StructuralFraming', 'curve': [ [0, 5, 10], [10, 5, 10] ],
    'solid': { 'loops': [ [ [0, 4.5, 8], [10, 4.5, 8], [10, 5.5, 8], [0, 5.5, 8] ] ], 'direction': [0, 0, 1], 'depth': 2 } } ] }");

            var wall = new _Wall((Wall)doc.GetElement(new ElementId(1)));
            var beam = new _StructuralFraming((FamilyInstance)doc.GetElement(new ElementId(2)));

            // Width is the section's cross dimension: 0.25 − (−0.25) = 0.5 for the wall and 5.5 −
            // 4.5 = 1 for the beam. Height is the extrusion depth.
            Assert.Equal(0.5, wall.Width, 9);
            Assert.Equal(3, wall.Height, 9);
            Assert.Equal(1, beam.Width, 9);
            Assert.Equal(2, beam.Height, 9);
        }

        [Fact]
        public void SetJoin_LetsAStructuralWallCutABeam()
        {
            // The wall's 结构 is a yes/no, which reads 1.
            Document doc = TestModel.Load(@"{ 'elements': [
  { 'id': 1, 'class': 'Wall', 'category': 'OST_Walls', 'parameters': [ { 'name': '结构', 'group': 'PG_STRUCTURAL', 'value': 1 } ] },
  { 'id': 2, 'class': 'FamilyInstance', 'category': 'OST_StructuralFraming' } ] }");
            Element wall = doc.GetElement(new ElementId(1)), beam = doc.GetElement(new ElementId(2));

            // The beam is passed first and the wall second; the wall ends up as the cutting
            // element.
            _Join.SetJoin(beam, wall);

            Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, wall, beam));
        }
    }
}
