/*
 * Places a 10 mm finish layer on one picked planar face. CreateInstance asks for a face and
 * returns an object holding it, or null once the user presses Esc, so a caller can repeat until
 * null. CreateElement turns the face's outer boundary, and optionally its openings, into an
 * extrusion along the face normal. It stores the extrusion as a generic-model DirectShape named
 * after the practice ID and colours it in the active view.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace PelvaRex.App.Cost.Pretreatment.DecorationPlace.Lib
{
    /// <summary>
    /// 在拾取的面上布置做法的装饰面层
    /// </summary>
    internal class BaseDecorate
    {
        /// <summary>
        /// 装饰面层厚度（10mm，单位英尺）
        /// </summary>
        private const double Thickness = 10 / 304.8;

        private UIDocument UiDoc { get; set; }
        private int PracticeId { get; set; }
        private Color Color { get; set; }
        private Reference Reference { get; set; }

        private BaseDecorate(UIDocument uiDoc, int practiceId, Color color, Reference reference)
        {
            UiDoc = uiDoc;
            PracticeId = practiceId;
            Color = color;
            Reference = reference;
        }

        /// <summary>
        /// 让用户拾取一个面；用户取消（Esc）时返回null，布置循环到此结束
        /// </summary>
        public static BaseDecorate CreateInstance(UIDocument uiDoc, int practiceId, Color color)
        {
            try
            {
                var reference = uiDoc.Selection.PickObject(ObjectType.Face, "请拾取要布置做法的面，按Esc结束");
                return new BaseDecorate(uiDoc, practiceId, color, reference);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// 沿面的法向拉伸面的主边界，生成名为 bf_Decorate_做法ID 的常规模型，并在当前视图中显示为做法的颜色
        /// </summary>
        /// <param name="applyCut">扣减洞口：洞口边界作为拉伸轮廓中的洞</param>
        public void CreateElement(bool applyCut)
        {
            var doc = UiDoc.Document;
            var host = doc.GetElement(Reference);
            // Only a planar face has the single FaceNormal needed for the extrusion. Any other
            // face stops here with an exception, before a transaction is opened.
            var face = host.GetGeometryObjectFromReference(Reference) as PlanarFace;
            if (face == null)
            {
                throw new Exception("请拾取平面");
            }
            var faceInfo = new FaceInfo(host, face, Reference.GlobalPoint);
            var loops = new List<CurveLoop> { faceInfo.MainCurveLoop };
            if (applyCut)
            {
                // Opening loops follow the outer loop, so the extrusion profile gets holes where
                // the openings are.
                loops.AddRange(faceInfo.OpeningCurveLoops);
            }
            // 族实例的面在族坐标系中，法向与边界线（FaceInfo）一样转换到项目坐标系
            var normal = face.FaceNormal;
            if (host is FamilyInstance fInstance && !fInstance.HasModifiedGeometry()) normal = fInstance.GetTransform().OfVector(normal);

            using (var trans = new Transaction(doc, "布置做法"))
            {
                trans.Start();
                // The solid grows from the face along its normal by Thickness, which is 10 /
                // 304.8, about 0.0328 feet.
                var solid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, normal, Thickness);
                var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                shape.SetShape(new List<GeometryObject> { solid });
                shape.SetName("bf_Decorate_" + PracticeId);

                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(Color);
                ogs.SetSurfaceForegroundPatternColor(Color);
                // The colour override is set only in the view that is active at creation; other
                // views show the shape with their usual graphics.
                doc.ActiveView.SetElementOverrides(shape.Id, ogs);
                trans.Commit();
            }
        }
    }
}
