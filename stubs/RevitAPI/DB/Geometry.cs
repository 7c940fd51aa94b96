// A plain stand-in for Revit's API (Autodesk.Revit.DB geometry), written for this project: Revit is
// not here. Only the members the add-in calls; geometry is kept as given, with the little
// arithmetic its callers read (points, lines, planar polygons, extrusions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this * (1 / GetLength());
        public XYZ Negate() => this * -1;
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    /// <summary>
    /// Only a translation is kept: OfPoint adds Origin and OfVector returns the vector unchanged.
    /// Revit's Transform also carries a basis, so this matches Revit only when no rotation or
    /// scaling is involved.
    /// </summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public XYZ OfPoint(XYZ p) => p + Origin;
        public XYZ OfVector(XYZ v) => v;
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        /// <summary>
        /// Length is the straight distance between the two ends. That equals Revit's curve length
        /// only for lines, the one curve kind in this stub.
        /// </summary>
        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public abstract Curve CreateTransformed(Transform transform);
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public XYZ Direction => (end - start).Normalize();
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private List<Curve> curves = new List<Curve>();
        public void Append(Curve curve)
        {
            if (curves.Count > 0 && !curves.Last().GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0)))
            {
                throw new ArgumentException("The curve does not start where the loop ends.");
            }
            curves.Add(curve);
        }
        public static CurveLoop CreateViaCopy(CurveLoop loop) => new CurveLoop { curves = loop.curves.ToList() };
        public void Transform(Transform transform) { curves = curves.Select(c => c.CreateTransformed(transform)).ToList(); }
        public double GetExactLength() => curves.Sum(c => c.Length);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal List<XYZ> Points => curves.Select(c => c.GetEndPoint(0)).ToList();
        internal static CurveLoop FromPoints(IList<XYZ> points)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < points.Count; i++) loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
            return loop;
        }
    }

    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public IEnumerator GetEnumerator() => curves.GetEnumerator();
    }

    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> arrays = new List<CurveArray>();
        public void Append(CurveArray array) => arrays.Add(array);
        public IEnumerator GetEnumerator() => arrays.GetEnumerator();
    }

    public class Edge
    {
        private readonly Curve curve;
        internal Edge(Curve curve) { this.curve = curve; }
        public Curve AsCurve() => curve;
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> edges = new List<Edge>();
        public void Append(Edge edge) => edges.Add(edge);
        public IEnumerator GetEnumerator() => edges.GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract XYZ ComputeNormal(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract XYZ Evaluate(UV point);
        public abstract IList<CurveLoop> GetEdgesAsCurveLoops();
    }

    /// <summary>
    /// A planar polygon: the first loop is the outer boundary, the others are holes.
    /// </summary>
    public class PlanarFace : Face
    {
        private readonly List<List<XYZ>> loops;
        internal PlanarFace(List<List<XYZ>> loops, XYZ normal)
        {
            this.loops = loops;
            FaceNormal = normal.Normalize();
            Origin = loops[0][0];
            XVector = (loops[0][1] - loops[0][0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => Math.Abs(Polygon.Area(loops[0], FaceNormal)) - loops.Skip(1).Sum(l => Math.Abs(Polygon.Area(l, FaceNormal)));
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override BoundingBoxUV GetBoundingBox()
        {
            var us = loops[0].Select(p => (p - Origin).DotProduct(XVector)).ToList();
            var vs = loops[0].Select(p => (p - Origin).DotProduct(YVector)).ToList();
            return new BoundingBoxUV { Min = new UV(us.Min(), vs.Min()), Max = new UV(us.Max(), vs.Max()) };
        }
        public override IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(CurveLoop.FromPoints).ToList();
        internal bool IsOnPlane(XYZ point) => Math.Abs((point - Origin).DotProduct(FaceNormal)) < 1e-6;
    }

    public class FaceArray : IEnumerable
    {
        internal readonly List<Face> Items = new List<Face>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>
    /// A straight extrusion of a planar profile (outer loop and holes).
    /// </summary>
    public class Solid : GeometryObject
    {
        internal Solid(List<List<XYZ>> loops, XYZ direction, double depth)
        {
            var dir = direction.Normalize();
            // Outer loop counter-clockwise about the direction, holes clockwise, so every side
            // face's normal (edge × direction) points out of the body.
            loops = loops.Select((l, i) => (Polygon.Area(l, dir) > 0) == (i == 0) ? l : Enumerable.Reverse(l).ToList()).ToList();
            var top = loops.Select(l => l.Select(p => p + dir * depth).ToList()).ToList();
            Faces.Items.Add(new PlanarFace(loops.Select(l => Enumerable.Reverse(l).ToList()).ToList(), dir.Negate()));
            Faces.Items.Add(new PlanarFace(top, dir));
            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    var side = new List<XYZ> { a, b, b + dir * depth, a + dir * depth };
                    Faces.Items.Add(new PlanarFace(new List<List<XYZ>> { side }, (b - a).CrossProduct(dir)));
                }
            }
            Volume = ((PlanarFace)Faces.Items[1]).Area * depth;
        }
        public FaceArray Faces { get; } = new FaceArray();
        public double Volume { get; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            new Solid(profileLoops.Select(l => l.Points).ToList(), extrusionDir, extrusionDist);
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly List<GeometryObject> objects;
        internal GeometryInstance(List<GeometryObject> objects) { this.objects = objects; }
        /// <summary>
        /// The objects come back as stored, with no instance transform applied, whereas Revit
        /// returns them placed in model coordinates.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => new GeometryElement(objects);
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;
        internal GeometryElement(List<GeometryObject> objects) { this.objects = objects; }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options { }

    internal static class Polygon
    {
        /// <summary>
        /// Signed area of a planar polygon about the normal (positive when counter-clockwise).
        /// </summary>
        public static double Area(IList<XYZ> points, XYZ normal)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < points.Count; i++) sum = sum + points[i].CrossProduct(points[(i + 1) % points.Count]);
            return sum.DotProduct(normal.Normalize()) / 2;
        }
    }
}
