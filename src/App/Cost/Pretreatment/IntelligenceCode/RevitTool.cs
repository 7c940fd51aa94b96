/*
 * Helpers for Revit element types. The first collects the distinct types used by a list of
 * elements, matched by integer id. The second moves each type whose family and type name contain a
 * keyword out of the caller's list into a new one, so later calls with other keywords never return
 * it again.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;

namespace PelvaRex.App.Cost.Pretreatment.IntelligenceCode
{
    class RevitTool
    {
        #region

        public static List<ElementType> GetElementTypes(List<Element> els)
        {
            List<ElementType> _elTypes = new List<ElementType>();

            foreach (Element el in els)
            {
                // The cast yields null when the type id resolves to no ElementType, and such
                // elements are skipped.
                ElementType elType = el.Document.GetElement(el.GetTypeId()) as ElementType;
                if (elType != null)
                {
                    // This is a linear search per element, and it keeps the first type seen for
                    // each id.
                    if (_elTypes.FindIndex(delegate (ElementType s) { return s.Id.IntegerValue == elType.Id.IntegerValue; }) < 0)
                    {
                        _elTypes.Add(elType);
                    }
                }
            }

            return _elTypes;
        }

        /// <summary>
        /// 找出含有字符串的类型
        /// </summary>
        public static List<ElementType> GetElementTypes(List<ElementType> elTypes, string keyword)
        {
            List<ElementType> _elTypes = new List<ElementType>();

            if (elTypes == null || elTypes.Count == 0)
            {
                return _elTypes;
            }

            // Walking backwards lets RemoveAt shrink the list without skipping entries, and
            // results come out in reverse input order.
            for (int i = elTypes.Count - 1; i >= 0; i--)
            {
                // A keyword containing a double quote can match across the family and type
                // boundary.
                string sfamilyTN = elTypes[i].FamilyName + "\"" + elTypes[i].Name;// 族名+类型名
                if (sfamilyTN.Contains(keyword))
                {// 若是包含符合的族类型，加到集合中，解决了重复问题
                    _elTypes.Add(elTypes[i]);
                    elTypes.RemoveAt(i);
                }
            }

            return _elTypes;
        }

        #endregion
    }
}
