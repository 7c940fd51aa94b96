// A plain stand-in for Revit's API (Autodesk.Revit.ApplicationServices), written for this project:
// Revit, the host, is not here. OpenDocumentFile is the host's part: it loads a model file (JSON:
// levels, element types, elements, rooms, the faces a user would pick and the selected elements)
// into an in-memory document, and fills in the length, area and volume parameters as a host does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    }

    public class Application
    {
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        /// <summary>
        /// Revit's Application.Documents is a DocumentSet; here it is a list that OpenDocumentFile
        /// appends to and a close removes from.
        /// </summary>
        public List<Document> Documents { get; } = new List<Document>();

        internal void RaiseDocumentClosed(Document document)
        {
            Documents.Remove(document);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }

        public Document OpenDocumentFile(string filePath)
        {
            var model = JObject.Parse(File.ReadAllText(filePath));
            var doc = new Document(this, filePath);
            foreach (var l in model["levels"] ?? new JArray())
            {
                doc.Add(new Level { Name = (string)l["name"], Elevation = (double)l["elevation"], Category = new Category(BuiltInCategory.OST_Levels) }, (int)l["id"]);
            }
            foreach (var t in model["types"] ?? new JArray())
            {
                var type = new ElementType { Name = (string)t["name"], FamilyName = (string)t["family"] };
                AddElement(doc, type, t);
            }
            foreach (var e in model["elements"] ?? new JArray())
            {
                var el = (Element)Activator.CreateInstance(FindClass((string)e["class"]));
                if (e["name"] != null) el.Name = (string)e["name"];
                if (e["type"] != null) el.TypeId = new ElementId((int)e["type"]);
                if (e["point"] != null) el.Location = new LocationPoint(Point(e["point"]));
                if (e["curve"] != null)
                {
                    var line = Line.CreateBound(Point(e["curve"][0]), Point(e["curve"][1]));
                    el.Location = new LocationCurve(line);
                    var id = el is Autodesk.Revit.DB.Electrical.CableTray ? BuiltInParameter.RBS_CABLETRAY_LENGTH_PARAM : BuiltInParameter.CURVE_ELEM_LENGTH;
                    el.AddParameter("长度", BuiltInParameterGroup.PG_GEOMETRY, line.Length, UnitType.UT_Length, id);
                }
                if (e["solid"] != null)
                {
                    var loops = e["solid"]["loops"].Select(loop => loop.Select(Point).ToList()).ToList();
                    var solid = new Solid(loops, Point(e["solid"]["direction"]), (double)e["solid"]["depth"]);
                    el.Geometry.Add(solid);
                    el.AddParameter("面积", BuiltInParameterGroup.PG_GEOMETRY, ((PlanarFace)solid.Faces.Items[1]).Area, UnitType.UT_Area);
                    el.AddParameter("体积", BuiltInParameterGroup.PG_GEOMETRY, solid.Volume, UnitType.UT_Volume);
                }
                AddElement(doc, el, e);
            }
            foreach (var e in model["elements"] ?? new JArray())
            {
                foreach (var c in e["connectors"] ?? new JArray())
                {
                    var curve = (MEPCurve)doc.GetElement(new ElementId((int)e["id"]));
                    var end = new Connector(curve, Point(c["origin"]));
                    var other = new Connector(doc.GetElement(new ElementId((int)c["to"])), Point(c["origin"]));
                    end.AllRefs.Items.Add(other);
                    other.AllRefs.Items.Add(end);
                    curve.ConnectorManager.Connectors.Items.Add(end);
                }
            }
            foreach (var r in model["rooms"] ?? new JArray())
            {
                var level = (Level)doc.GetElement(new ElementId((int)r["level"]));
                var points = r["boundary"].Select(p => new XYZ((double)p[0], (double)p[1], level.Elevation)).ToList();
                var room = new Room { Name = (string)r["name"], UnboundedHeight = (double)r["height"], Category = new Category(BuiltInCategory.OST_Rooms) };
                room.Area = Math.Abs(Polygon.Area(points, new XYZ(0, 0, 1)));
                room.Perimeter = CurveLoop.FromPoints(points).GetExactLength();
                room.Location = new LocationPoint(new XYZ(points.Average(p => p.X), points.Average(p => p.Y), level.Elevation));
                room.AddParameter("面积", BuiltInParameterGroup.PG_GEOMETRY, room.Area, UnitType.UT_Area);
                room.AddParameter("周长", BuiltInParameterGroup.PG_GEOMETRY, room.Perimeter, UnitType.UT_Length);
                AddElement(doc, room, r);
            }
            foreach (var p in model["picks"] ?? new JArray())
            {
                var el = doc.GetElement(new ElementId((int)p["element"]));
                var point = Point(p["point"]);
                var face = el.Geometry.OfType<Solid>().SelectMany(s => s.Faces.Items).OfType<PlanarFace>().First(f => f.IsOnPlane(point));
                doc.Picks.Enqueue(new Reference(el, face, point));
            }
            doc.Selected.AddRange((model["selection"] ?? new JArray()).Select(id => new ElementId((int)id)));
            Documents.Add(doc);
            return doc;
        }

        private static void AddElement(Document doc, Element el, JToken json)
        {
            if (json["category"] != null) el.Category = new Category((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)json["category"]));
            if (json["level"] != null) el.LevelId = new ElementId((int)json["level"]);
            foreach (var p in json["parameters"] ?? new JArray())
            {
                var group = p["group"] != null ? (BuiltInParameterGroup)Enum.Parse(typeof(BuiltInParameterGroup), (string)p["group"]) : BuiltInParameterGroup.PG_DATA;
                var value = p["value"].Type == JTokenType.String ? (object)(string)p["value"] : (double)p["value"];
                el.AddParameter((string)p["name"], group, value, value is double ? UnitType.UT_Number : UnitType.UT_Undefined);
            }
            doc.Add(el, (int)json["id"]);
        }

        private static Type FindClass(string name) =>
            typeof(Element).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Element).IsAssignableFrom(t)) ?? typeof(Element);

        private static XYZ Point(JToken p) => new XYZ((double)p[0], (double)p[1], (double)p[2]);
    }
}
