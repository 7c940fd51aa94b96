/*
 * Joins two elements' geometry so that the higher-ranked element cuts the other. Each element's
 * rank comes from its category, and for walls and floors also from the "结构" parameter. SetPriority
 * orders the pair by that rank or reports that either element is unranked. SetJoin then joins the
 * pair in its own transaction and switches join order when needed. Every exception is swallowed,
 * so a failed join leaves no trace for the caller.
 */
using System;
using System.Collections.Generic;

namespace PelvaRex.RevitTools.SingleDoc
{
    internal class _Join
    {
        // 枚举
        private enum CategoryPriority
        {
            /// <summary>
            /// Declaration order is the ranking that SetPriority uses: an earlier member cuts a
            /// later one. 其他 marks elements that are never joined.
            /// </summary>
            结构柱,
            结构墙,
            梁,
            结构板,
            建筑墙,
            建筑板,
            其他
        }

        // 静态方法（对外）
        /// <summary>
        /// 自动连接
        /// </summary>
        /// <param name="firstElement"></param>
        /// <param name="secondElement"></param>
        public static void SetJoin(Autodesk.Revit.DB.Element firstElement, Autodesk.Revit.DB.Element secondElement)
        {
            try
            {
                // SetPriority may swap the two references through ref. From here on, firstElement
                // is the higher-ranked one. For example, a beam passed first and a column passed
                // second are swapped, so the column cuts the beam.
                if (!SetPriority(ref firstElement, ref secondElement)) return;

                var doc = secondElement.Document;

                // If anything throws after Start, disposing the uncommitted transaction rolls it
                // back before the catch below runs.
                using (var trans = new Autodesk.Revit.DB.Transaction(doc, "set join geometry"))
                {
                    var failureHandler = new FailureHandler();
                    Autodesk.Revit.DB.FailureHandlingOptions failOpt = trans.GetFailureHandlingOptions();
                    // Warnings and errors raised while joining are passed to FailureHandler before
                    // the commit.
                    failOpt.SetFailuresPreprocessor(failureHandler);
                    trans.SetFailureHandlingOptions(failOpt);

                    trans.Start();

                    // Only an unjoined pair is joined. An existing join is kept, and only its
                    // order is checked.
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, firstElement, secondElement))
                    {
                        Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, firstElement, secondElement);
                    }

                    // When firstElement is not the cutting element, the order is switched, so the
                    // higher-ranked element ends up as the cutter in either case.
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, firstElement, secondElement))
                    {
                        Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, firstElement, secondElement);
                    }

                    trans.Commit();
                }
            }
            catch
            {
                // ignored
            }
        }

        // 静态方法（对内）
        private static CategoryPriority GetElementCategoryPriority(Autodesk.Revit.DB.Element element)
        {
            // The rank starts at 其他. A null, deleted or uncategorised element, and any category
            // without a case below, therefore stays unranked.
            CategoryPriority priority = CategoryPriority.其他;

            if (element == null || !element.IsValidObject || element.Category == null)
            {
                return priority;
            }

            string value = null;
            Autodesk.Revit.DB.BuiltInCategory category = (Autodesk.Revit.DB.BuiltInCategory)element.Category.Id.IntegerValue;

            switch (category)
            {
                case Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns:
                    priority = CategoryPriority.结构柱;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Walls:
                    // The "结构" parameter reads "是" as text, or 1 where it is a yes/no stored as an
                    // integer. If the parameter lookup returns null, ToString throws, and SetJoin's
                    // catch swallows the exception.
                    value = _Parameter.GetParameter(element, "结构", new List<Autodesk.Revit.DB.BuiltInParameterGroup> { Autodesk.Revit.DB.BuiltInParameterGroup.PG_STRUCTURAL }).ToString();
                    priority = value == "是" || value == "1" ? CategoryPriority.结构墙 : CategoryPriority.建筑墙;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming:
                    priority = CategoryPriority.梁;
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Floors:
                    value = _Parameter.GetParameter(element, "结构", new List<Autodesk.Revit.DB.BuiltInParameterGroup> { Autodesk.Revit.DB.BuiltInParameterGroup.PG_STRUCTURAL }).ToString();
                    priority = value == "是" || value == "1" ? CategoryPriority.结构板 : CategoryPriority.建筑板;
                    break;
            }

            return priority;
        }

        private static bool SetPriority(ref Autodesk.Revit.DB.Element firstElement, ref Autodesk.Revit.DB.Element secondElement)
        {
            CategoryPriority firstPriority = GetElementCategoryPriority(firstElement);
            CategoryPriority secondPriority = GetElementCategoryPriority(secondElement);

            if (firstPriority == CategoryPriority.其他 || secondPriority == CategoryPriority.其他)
            {
                return false;
            }

            // Enum.GetValues is sorted by value, and these members have the default values 0 to 6,
            // so the index equals declaration order. For example, 梁 gives 2 and 结构柱 gives 0.
            int firstValue = Array.IndexOf(Enum.GetValues(firstPriority.GetType()), firstPriority);
            int secondValue = Array.IndexOf(Enum.GetValues(secondPriority.GetType()), secondPriority);

            // The swap happens only when the second element ranks strictly higher. With equal
            // ranks, such as two beams, the caller's order is kept.
            if (secondValue < firstValue)
            {
                var tmp = firstElement;
                firstElement = secondElement;
                secondElement = tmp;
            }

            return true;
        }
    }
}
