using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaRex.RevitTools.SingleDoc
{
    internal class _Collector
    {
        /// <summary>
        /// 获取文档中的元素：type 为 null 时取所有非类型元素；categories 不为 null 时只取这些类别
        /// </summary>
        public static List<Element> GetElements(Document doc, Type type, List<BuiltInCategory> categories)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            if (type != null)
            {
                collector.OfClass(type);
            }
            else
            {
                collector.WhereElementIsNotElementType();
            }
            if (categories != null)
            {
                collector.WherePasses(new ElementMulticategoryFilter(categories));
            }
            return collector.ToElements().ToList();
        }
    }
}
