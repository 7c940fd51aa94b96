/*
 * Static converters between Revit's curve containers (CurveLoop, CurveArray, CurveArrArray) and
 * List<Curve>. Each copies the curve references in order, returns null for null input and returns
 * an empty container for empty input. ConvertToCurveArrArray reuses the CurveLoop overload of
 * ConvertToCurveArray for each loop.
 */
using Autodesk.Revit.DB;

namespace PelvaRex.RevitTools
{
    internal class ObjectConvert
    {
        public static CurveArray ConvertToCurveArray(CurveLoop curveLoop)
        {
            if (curveLoop == null) return null;

            var curveArray = new CurveArray();
            foreach (var curve in curveLoop)
            {
                curveArray.Append(curve);
            }

            return curveArray;
        }

        public static CurveArray ConvertToCurveArray(System.Collections.Generic.List<Curve> curves)
        {
            if(curves == null) return null;

            var curveArray = new CurveArray();
            foreach (var curve in curves)
            {
                curveArray.Append(curve);
            }

            return curveArray;
        }

        public static System.Collections.Generic.List<Curve> ConvertToCurves(CurveLoop curveLoop)
        {
            if (curveLoop == null) return null;
            var curveArray = new System.Collections.Generic.List<Curve>();
            foreach (var curve in curveLoop)
            {
                curveArray.Add(curve);
            }

            return curveArray;
        }

        public static CurveLoop ConvertToCurveLoop(System.Collections.Generic.List<Curve> curves)
        {
            if (curves == null) return null;

            var curveLoop = new CurveLoop();
            foreach (var curve in curves)
            {
                // Unlike the other converters, this one can throw: CurveLoop.Append rejects a
                // curve that does not continue from the end of the previous one.
                curveLoop.Append(curve);
            }

            return curveLoop;
        }

        public static CurveArrArray ConvertToCurveArrArray(System.Collections.Generic.List<CurveLoop> curveLoops)
        {
            if (curveLoops == null) return null;

            var curveArrArray = new CurveArrArray();
            foreach (var curveLoop in curveLoops)
            {
                // Each loop becomes one inner CurveArray, so the result has one entry per loop, in
                // list order.
                curveArrArray.Append(ConvertToCurveArray(curveLoop));
            }

            return curveArrArray;
        }
    }
}
