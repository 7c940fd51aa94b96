/*
 * Holds the quantity-takeoff settings as static state shared by all callers. LoadLevels replaces a
 * level list sorted by elevation, and GetLevelName reads that list, so LoadLevels must run first
 * or lookups that need the list return an empty string. GetElevation and GetLevelName together
 * place an element on a floor by height. The two category lists choose which elements are gathered
 * from the host document and from chosen linked documents. GetOutPutTemplate maps a quantity
 * template name to an output template through config.xml.
 */
using Autodesk.Revit.DB;
using PelvaRex.RevitTools.SingleDoc;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelvaRex.App.Cost
{
    /// <summary>
    /// 算量设置：单位换算、楼层缓存、参与计算的构件和输出模板
    /// </summary>
    class CalcSet
    {
        /// <summary>
        /// 英尺换算为米
        /// </summary>
        public const double UnitFt2Meter = 0.3048;

        /// <summary>
        /// 按标高排序的楼层
        /// </summary>
        private static List<Level> Levels { get; set; } = new List<Level>();

        /// <summary>
        /// 安装算量的类别
        /// </summary>
        private static readonly List<BuiltInCategory> AzCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_Sprinklers,
        };

        /// <summary>
        /// 土建算量的类别（常规模型中放有布置的装饰）
        /// </summary>
        private static readonly List<BuiltInCategory> TjCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_Rooms, BuiltInCategory.OST_GenericModel,
        };

        public static void LoadLevels(Document doc)
        {
            // Sorting by ascending elevation lets GetLevelName take the last level at or below a
            // height as the element's floor.
            Levels = _Collector.GetElements(doc, typeof(Level), null).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        }

        /// <summary>
        /// 构件的标高（英尺）：定位点的Z，定位线较低端的Z，否则所属楼层的标高，否则0
        /// </summary>
        public static double GetElevation(Element el)
        {
            if (el.Location is LocationPoint point)
            {
                return point.Point.Z;
            }
            if (el.Location is LocationCurve curve)
            {
                // The lower endpoint is used, so a sloped pipe running from Z 3.0 to Z 10.0 is
                // reported at 3.0 feet.
                return System.Math.Min(curve.Curve.GetEndPoint(0).Z, curve.Curve.GetEndPoint(1).Z);
            }
            // This is reached only by elements without a point or curve location; if LevelId does
            // not resolve to a Level, the result is 0.
            if (el.Document.GetElement(el.LevelId) is Level level)
            {
                return level.Elevation;
            }
            return 0;
        }

        /// <summary>
        /// 楼层名称：未给标高时取构件自身的楼层；否则取不高于该标高的最高楼层（低于所有楼层时取最低楼层）
        /// </summary>
        public static string GetLevelName(Element el, double elevation = double.MinValue)
        {
            // MinValue means no elevation was given. If the element then has no own level, the
            // search below runs with MinValue, matches no level and falls back to the lowest one.
            if (elevation == double.MinValue && el.Document.GetElement(el.LevelId) is Level own)
            {
                return own.Name;
            }
            if (Levels.Count == 0)
            {
                return string.Empty;
            }
            // Example: levels at 0, 12 and 24 feet with an elevation of 15 give the 12-foot level,
            // while -3 matches none and takes the lowest level.
            Level level = Levels.LastOrDefault(l => l.Elevation <= elevation) ?? Levels[0];
            return level.Name;
        }

        public static List<Element> GetAzCalcInstance(Document doc, bool withLinks)
        {
            return GetCalcInstance(doc, withLinks, AzCategories);
        }

        public static List<Element> GetTjCalcInstance(Document doc, bool withLinks)
        {
            return GetCalcInstance(doc, withLinks, TjCategories);
        }

        private static List<Element> GetCalcInstance(Document doc, bool withLinks, List<BuiltInCategory> categories)
        {
            List<Element> elements = _Collector.GetElements(doc, null, categories);
            // Documents open in the application are used only when they are links whose Title is
            // in GlobalSet's list; their elements of the same categories are appended after the
            // host's.
            if (withLinks)
            {
                List<string> linkDocs = GlobalSet.GetLinkDocsForCalc();
                foreach (Document linkDoc in doc.Application.Documents)
                {
                    if (linkDoc.IsLinked && linkDocs.Contains(linkDoc.Title))
                    {
                        elements.AddRange(_Collector.GetElements(linkDoc, null, categories));
                    }
                }
            }
            return elements;
        }

        /// <summary>
        /// 算量模板对应的输出模板文件名（config.xml 的 Config/OutPutTemplate）
        /// </summary>
        public static string GetOutPutTemplate(string quantityTemplateName)
        {
            XmlDocument doc = new XmlDocument();
            // config.xml is read again on every call. The first child whose name attribute equals
            // the template name wins, and children without attributes are skipped by the
            // null-conditional checks.
            doc.Load(Path.Combine(GlobalSet.ConfigPath, "config.xml"));
            foreach (XmlNode node in doc.SelectSingleNode("Config/OutPutTemplate").ChildNodes)
            {
                if (node.Attributes?["name"]?.Value == quantityTemplateName)
                {
                    return node.InnerText;
                }
            }
            throw new System.Exception("找不到算量模板对应的输出模板：" + quantityTemplateName);
        }
    }
}
