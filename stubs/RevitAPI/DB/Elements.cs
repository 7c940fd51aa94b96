// A plain stand-in for Revit's API (Autodesk.Revit.DB elements and parameters), written for this
// project: Revit is not here. Only the members the add-in calls, over an in-memory document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Ceilings = -2000038, OST_Roofs = -2000035,
        OST_Columns = -2000100, OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320,
        OST_StructuralFoundation = -2001300, OST_Doors = -2000023, OST_Windows = -2000014,
        OST_Stairs = -2000120, OST_StairsRailing = -2000126, OST_Rooms = -2000160, OST_GenericModel = -2000151,
        OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_PipeAccessory = -2008055,
        OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_DuctAccessory = -2008016, OST_DuctTerminal = -2008013,
        OST_CableTray = -2008130, OST_CableTrayFitting = -2008126, OST_Conduit = -2008132, OST_ConduitFitting = -2008128,
        OST_PlumbingFixtures = -2001160, OST_LightingFixtures = -2001120, OST_ElectricalFixtures = -2001060,
        OST_MechanicalEquipment = -2001140, OST_ElectricalEquipment = -2001040, OST_Sprinklers = -2008099,
        OST_Levels = -2000240,
    }

    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_DATA = -5000123,
        PG_GEOMETRY = -5000107,
        PG_STRUCTURAL = -5000102,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_CABLETRAY_LENGTH_PARAM = -1140102,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum UnitType { UT_Undefined = -2, UT_Number = 11, UT_Length = 0, UT_Area = 1, UT_Volume = 2 }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) { IntegerValue = (int)category; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class Category
    {
        // The names a Chinese Revit shows for the categories this project reads.
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Walls, "墙" }, { BuiltInCategory.OST_Floors, "楼板" }, { BuiltInCategory.OST_Ceilings, "天花板" },
            { BuiltInCategory.OST_Roofs, "屋顶" }, { BuiltInCategory.OST_StructuralColumns, "结构柱" },
            { BuiltInCategory.OST_StructuralFraming, "结构框架" }, { BuiltInCategory.OST_Windows, "窗" }, { BuiltInCategory.OST_Doors, "门" },
            { BuiltInCategory.OST_Rooms, "房间" }, { BuiltInCategory.OST_GenericModel, "常规模型" }, { BuiltInCategory.OST_PipeCurves, "管道" },
            { BuiltInCategory.OST_PipeFitting, "管件" }, { BuiltInCategory.OST_CableTray, "电缆桥架" },
            { BuiltInCategory.OST_CableTrayFitting, "电缆桥架配件" }, { BuiltInCategory.OST_Levels, "标高" },
        };
        internal Category(BuiltInCategory category)
        {
            Id = new ElementId(category);
            Name = Names.TryGetValue(category, out var name) ? name : category.ToString();
        }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class Definition
    {
        internal Definition(string name, BuiltInParameterGroup group, UnitType unitType)
        {
            Name = name; ParameterGroup = group; UnitType = unitType;
        }
        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup { get; }
        public UnitType UnitType { get; }
    }

    public class Parameter
    {
        private object value;
        internal Parameter(Element owner, Definition definition, StorageType storageType, object value, BuiltInParameter id = BuiltInParameter.INVALID)
        {
            Element = owner; Definition = definition; StorageType = storageType; this.value = value; Id = id;
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        internal BuiltInParameter Id { get; }
        public double AsDouble() => value is double d ? d : 0;
        public int AsInteger() => value is int i ? i : 0;
        public string AsString() => value as string;
        public ElementId AsElementId() => value as ElementId;
        /// <summary>
        /// Revit formats the value in the document's display units. This stub gives the raw stored
        /// value as invariant-culture text, so a length comes back as its bare number.
        /// </summary>
        public string AsValueString() => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        public bool Set(int v) => SetValue(v);
        public bool Set(double v) => SetValue(v);
        public bool Set(string v) => SetValue(v);
        public bool Set(ElementId v) => SetValue(v);
        private bool SetValue(object v)
        {
            if (!Element.Document.IsModifiable)
            {
                throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
            }
            value = v;
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public partial class Element
    {
        private string name;
        internal List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location { get; internal set; }
        public ParameterSet Parameters { get; } = new ParameterSet();
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        /// <summary>
        /// An instance without a name of its own shows its type's name, as in Revit.
        /// </summary>
        public virtual string Name
        {
            get => name ?? (Document?.GetElement(TypeId)?.Name ?? string.Empty);
            set => name = value;
        }
        public ElementId GetTypeId() => TypeId;
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.Items.FirstOrDefault(p => p.Id == parameterId);
        /// <summary>
        /// Revit uses the options, for example detail level and view. Here they are ignored, and
        /// the element's stored objects come back as they are.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(Geometry);
        public GeometryObject GetGeometryObjectFromReference(Autodesk.Revit.DB.Reference reference) => reference.Face;
        internal Parameter AddParameter(string name, BuiltInParameterGroup group, object value, UnitType unitType = UnitType.UT_Undefined, BuiltInParameter id = BuiltInParameter.INVALID)
        {
            var storage = value is double ? StorageType.Double : value is int ? StorageType.Integer : value is ElementId ? StorageType.ElementId : StorageType.String;
            Parameters.Items.RemoveAll(p => p.Definition.Name == name);
            var parameter = new Parameter(this, new Definition(name, group, unitType), storage, value, id);
            Parameters.Items.Add(parameter);
            return parameter;
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; }
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public class FamilyInstance : Element
    {
        // The stand-in keeps instance geometry in model coordinates.
        public bool HasModifiedGeometry() => false;
        /// <summary>
        /// Revit returns the instance's placement in the model. Here every instance gets the
        /// identity.
        /// </summary>
        public Transform GetTransform() => Transform.Identity;
    }

    public class Wall : Element { }

    public class Floor : Element { }

    public class DirectShape : Element
    {
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = new DirectShape { Category = new Category((BuiltInCategory)categoryId.IntegerValue) };
            document.Add(shape);
            return shape;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Geometry.Clear();
            Geometry.AddRange(shape);
        }

        public void SetName(string name) => Name = name;
    }

    /// <summary>
    /// No member adds to this set, so it stays empty, whereas Revit's ElementSet can be filled with
    /// Insert.
    /// </summary>
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> elements = new List<Element>();
        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    }

    public class View : Element
    {
        private readonly Dictionary<int, OverrideGraphicSettings> overrides = new Dictionary<int, OverrideGraphicSettings>();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) => overrides[elementId.IntegerValue] = settings;
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId.IntegerValue, out var settings) ? settings : new OverrideGraphicSettings();
    }

    public class Reference
    {
        internal Reference(Element element, PlanarFace face, XYZ point) { ElementId = element.Id; Face = face; GlobalPoint = point; }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        internal PlanarFace Face { get; }
    }

    /// <summary>
    /// Joins live in one static list shared by every document, and the document arguments are
    /// ignored. Revit keeps joins in each document and changes them only inside an open
    /// transaction, which this stub does not check.
    /// </summary>
    public static class JoinGeometryUtils
    {
        // Joined pairs in order (cutting element first).
        private static readonly List<Tuple<Element, Element>> Joins = new List<Tuple<Element, Element>>();
        private static Tuple<Element, Element> Find(Element a, Element b) =>
            Joins.FirstOrDefault(j => (j.Item1 == a && j.Item2 == b) || (j.Item1 == b && j.Item2 == a));
        public static bool AreElementsJoined(Document document, Element first, Element second) => Find(first, second) != null;
        public static void JoinGeometry(Document document, Element first, Element second) => Joins.Add(Tuple.Create(first, second));
        public static bool IsCuttingElementInJoin(Document document, Element first, Element second) => Find(first, second)?.Item1 == first;
        public static void SwitchJoinOrder(Document document, Element first, Element second)
        {
            var join = Find(first, second);
            Joins.Remove(join);
            Joins.Add(Tuple.Create(join.Item2, join.Item1));
        }
    }
}
