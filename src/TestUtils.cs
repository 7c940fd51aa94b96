/*
 * Writes the start and end points of curves to System.Diagnostics.Trace, with one overload each
 * for a single Curve, a list of curves, a CurveArray, a CurveLoop and an EdgeArray. Each overload
 * writes a start marker, then one line per curve, then an end marker. The output shows only where
 * a Trace listener is attached, such as a debugger's output window.
 */
namespace PelvaRex
{
    internal class TestUtils
    {
        /// <summary>
        /// GetEndPoint needs a bound curve, so passing an unbound curve throws.
        /// </summary>
        public static void ShowCurvePointInfo(Autodesk.Revit.DB.Curve curve)
        {
            System.Diagnostics.Trace.WriteLine("==========start==========");
            Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0);
            Autodesk.Revit.DB.XYZ end = curve.GetEndPoint(1);
            // Rounding to 10 decimals hides floating-point noise: an X of 2.99999999999 prints as
            // 3.
            System.Diagnostics.Trace.WriteLine(string.Format("start({0},{1},{2})   end({3},{4},{5})", System.Math.Round(start.X, 10), System.Math.Round(start.Y, 10), System.Math.Round(start.Z, 10), System.Math.Round(end.X, 10), System.Math.Round(end.Y, 10), System.Math.Round(end.Z, 10)));
            System.Diagnostics.Trace.WriteLine("==========end==========");
        }

        public static void ShowCurvesPointInfo(System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> curves)
        {
            System.Diagnostics.Trace.WriteLine("==========start==========");
            // An empty list writes only the two marker lines.
            foreach (var curve in curves)
            {
                Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ end = curve.GetEndPoint(1);
                System.Diagnostics.Trace.WriteLine(string.Format("start({0},{1},{2})   end({3},{4},{5})", System.Math.Round(start.X, 10), System.Math.Round(start.Y, 10), System.Math.Round(start.Z, 10), System.Math.Round(end.X, 10), System.Math.Round(end.Y, 10), System.Math.Round(end.Z, 10)));
            }

            System.Diagnostics.Trace.WriteLine("==========end==========");
        }

        public static void ShowCurvesPointInfo(Autodesk.Revit.DB.CurveArray curveArray)
        {
            System.Diagnostics.Trace.WriteLine("==========start==========");
            // CurveArray enumerates items as object, which is why each item is cast to Curve
            // before reading its end points.
            foreach (var curve in curveArray)
            {
                Autodesk.Revit.DB.XYZ start = ((Autodesk.Revit.DB.Curve)curve).GetEndPoint(0);
                Autodesk.Revit.DB.XYZ end = ((Autodesk.Revit.DB.Curve)curve).GetEndPoint(1);
                System.Diagnostics.Trace.WriteLine(string.Format("start({0},{1},{2})   end({3},{4},{5})", System.Math.Round(start.X, 10), System.Math.Round(start.Y, 10), System.Math.Round(start.Z, 10), System.Math.Round(end.X, 10), System.Math.Round(end.Y, 10), System.Math.Round(end.Z, 10)));
            }

            System.Diagnostics.Trace.WriteLine("==========end==========");
        }

        public static void ShowCurvesPointInfo(Autodesk.Revit.DB.CurveLoop curveLoop)
        {
            System.Diagnostics.Trace.WriteLine("==========start==========");
            // CurveLoop enumerates Curve directly, so no cast is needed.
            foreach (var curve in curveLoop)
            {
                Autodesk.Revit.DB.XYZ start = curve.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ end = curve.GetEndPoint(1);
                System.Diagnostics.Trace.WriteLine(string.Format("start({0},{1},{2})   end({3},{4},{5})", System.Math.Round(start.X, 10), System.Math.Round(start.Y, 10), System.Math.Round(start.Z, 10), System.Math.Round(end.X, 10), System.Math.Round(end.Y, 10), System.Math.Round(end.Z, 10)));
            }

            System.Diagnostics.Trace.WriteLine("==========end==========");
        }

        public static void ShowCurvesPointInfo(Autodesk.Revit.DB.EdgeArray edgeArray)
        {
            System.Diagnostics.Trace.WriteLine("==========start==========");
            foreach (var edge in edgeArray)
            {
                // An Edge is not a Curve. AsCurve gives the edge's curve, and the end points
                // printed are read from that curve.
                Autodesk.Revit.DB.XYZ start = ((Autodesk.Revit.DB.Edge)edge).AsCurve().GetEndPoint(0);
                Autodesk.Revit.DB.XYZ end = ((Autodesk.Revit.DB.Edge)edge).AsCurve().GetEndPoint(1);
                System.Diagnostics.Trace.WriteLine(string.Format("start({0},{1},{2})   end({3},{4},{5})", System.Math.Round(start.X, 10), System.Math.Round(start.Y, 10), System.Math.Round(start.Z, 10), System.Math.Round(end.X, 10), System.Math.Round(end.Y, 10), System.Math.Round(end.Z, 10)));
            }

            System.Diagnostics.Trace.WriteLine("==========end==========");
        }
    }
}
