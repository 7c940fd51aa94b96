/*
 * Reads and writes Revit element parameters by their display name. A lookup first tries a priority
 * list of parameter groups, if one is given, and then falls back to the first parameter on the
 * element with that name. Read values come from GetParameterValue, which converts by unit type and
 * storage type. The string and double wrappers turn a null result into an empty string or 0 and
 * reduce purely numeric text. SetParameter uses the same lookup, and SetParameterValue converts
 * the given value to the parameter's storage type.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelvaRex.RevitTools.SingleDoc
{
    class _Parameter
    {
        /// <summary>
        /// 获取Revit元素上参数的值
        /// 操作Revit的api都应该是线程安全的
        /// </summary>
        /// <param name="el">要获取参数的Revit的Element对象</param>
        /// <param name="pName">要获取参数的名称</param>
        /// <param name="groupPriority">如果优先级比较高的参数组中能够获取到，优先从该参数组中获取值</param>
        /// <returns></returns>
        public static object GetParameter(Element el, string pName, List<BuiltInParameterGroup> groupPriority = null)
        {
            if (el == null)
            {
                return null;
            }
            Parameter mypara = null;
            // Groups are tried in list order, and the first group holding a parameter with this
            // name wins; a null list goes straight to the fallback.
            if (groupPriority != null)
            {
                foreach (BuiltInParameterGroup group in groupPriority)
                {
                    // Because group is a BuiltInParameterGroup, this call binds to the private
                    // group-filtered overload that returns a Parameter, not recursively to this
                    // method.
                    mypara = GetParameter(el, pName, group);
                    if (mypara != null)
                    {
                        break;
                    }
                }
            }
            if (mypara == null)
            {
                // The fallback runs when no group matched or no list was given, and takes the
                // first parameter whose name equals pName exactly, which is ordinal and
                // case-sensitive.
                mypara = el.Parameters.Cast<Parameter>()
                     .ToList()
                     .FirstOrDefault(p => string.Equals(p.Definition.Name, pName));
            }
            // A missing parameter reaches here as null, and GetParameterValue then returns null.
            return GetParameterValue(mypara);
        }

        /// <summary>
        /// 获取参数值并转成字符串形式
        /// </summary>
        /// <param name="el">要获取参数的Revit的Element对象</param>
        /// <param name="pName">要获取参数的名称</param>
        /// <param name="groupPriority">如果优先级比较高的参数组中能够获取到，优先从该参数组中获取值</param>
        /// <returns></returns>
        public static string GetStringParameter(Element el, string pName, List<BuiltInParameterGroup> groupPriority = null)
        {
            object oResult = GetParameter(el, pName, groupPriority);
            if (oResult == null)
            {
                // A null element, a missing parameter or a parameter with no storage all give an
                // empty string.
                return string.Empty;
            }
            return oResult.ToString();
        }

        /// <summary>
        /// 获取参数值并转成字符串形式
        /// 如果是字符串且全是数字，除去小数点后位数为0的尾数
        /// </summary>
        /// <param name="el">要获取参数的Revit的Element对象</param>
        /// <param name="pName">要获取参数的名称</param>
        /// <param name="groupPriority">如果优先级比较高的参数组中能够获取到，优先从该参数组中获取值</param>
        /// <returns></returns>
        public static string GetStringParameterFormat(Element el, string pName, List<BuiltInParameterGroup> groupPriority = null)
        {
            object oResult = GetParameter(el, pName, groupPriority);
            if (oResult == null)
            {
                return string.Empty;
            }
            string strResult = oResult.ToString();
            // Only unsigned digits, with at most one fractional part, pass the check, and they are
            // re-rendered through double to drop trailing zeros. For example "12.50" becomes
            // "12.5" and "7.0" becomes "7", while "-3" or "1e5" come back unchanged.
            if (Regex.IsMatch(strResult, @"^((\d+)|(\d+\.\d+))$"))
            {
                return Convert.ToDouble(oResult).ToString();
            }
            return strResult;
        }

        /// <summary>
        /// 获取参数值并转成浮点类型
        /// </summary>
        /// <param name="el">要获取参数的Revit的Element对象</param>
        /// <param name="pName">要获取参数的名称</param>
        /// <param name="groupPriority">如果优先级比较高的参数组中能够获取到，优先从该参数组中获取值</param>
        /// <returns></returns>
        public static double GetDoubleParameter(Element el, string pName, List<BuiltInParameterGroup> groupPriority = null)
        {
            object oResult = GetParameter(el, pName, groupPriority);
            if (oResult == null)
            {
                return 0;
            }
            // Only non-negative plain decimal text converts; negative numbers and non-numeric
            // values give 0, the same as a missing parameter.
            if (Regex.IsMatch(oResult.ToString(), @"^((\d+)|(\d+\.\d+))$"))
            {
                return Convert.ToDouble(oResult);
            }
            return 0;
        }

        /// <summary>
        /// 为Revit元素上参数设置值
        /// 操作Revit的api都应该是线程安全的
        /// </summary>
        /// <param name="el">要获取参数的Revit的Element对象</param>
        /// <param name="pName">要获取参数的名称</param>
        /// <param name="pValue">要设置的值</param>
        /// <param name="groupPriority">如果优先级比较高的参数组中能够设置到，优先从该参数组中设置值</param>
        public static void SetParameter(Element el, string pName, object pValue, List<BuiltInParameterGroup> groupPriority = null)
        {
            // A null element, an empty name or a null value makes the call do nothing, with no
            // error.
            if (el == null || string.IsNullOrEmpty(pName) || pValue == null)
            {
                return;
            }
            Parameter mypara = null;
            if (groupPriority != null)
            {
                foreach (BuiltInParameterGroup group in groupPriority)
                {
                    mypara = GetParameter(el, pName, group);
                    if (mypara != null)
                    {
                        break;
                    }
                }
            }
            if (mypara == null)
            {
                mypara = el.Parameters.Cast<Parameter>()
                     .ToList()
                     .FirstOrDefault(p => string.Equals(p.Definition.Name, pName));
            }
            // If no parameter was found, mypara is null and SetParameterValue leaves the element
            // unchanged.
            SetParameterValue(mypara, pValue);
        }
        /// <summary>
        /// 按名称获取参数
        /// 操作Revit的api都应该是线程安全的
        /// </summary>
        /// <param name="el"></param>
        /// <param name="pName"></param>
        /// <returns></returns>
        public static Parameter GetParameter(Element el, string pName)
        {
            if (el == null)
            {
                return null;
            }
            foreach (Parameter para in el.Parameters)
            {
                if ((string.Equals(para.Definition.Name, pName)))
                {
                    return para;
                }
            }
            return null;
        }

        /// <summary>
        /// 按参数分组设置的优先级获取参数
        /// </summary>
        /// <param name="el"></param>
        /// <param name="pName"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        private static Parameter GetParameter(Element el, string pName, BuiltInParameterGroup group)
        {
            if (el == null)
            {
                return null;
            }
            foreach (Parameter para in el.Parameters)
            {
                // Both the group and the name must match, so a same-named parameter in another
                // group is skipped here and left to the caller's fallback.
                if (para.Definition.ParameterGroup == group && (string.Equals(para.Definition.Name, pName)))
                {
                    return para;
                }
            }
            return null;
        }
        /// <summary>
        /// 获取参数对象上的值
        /// 操作Revit的api都应该是线程安全的
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private static object GetParameterValue(Parameter p)
        {
            if (p == null)
            {
                return null;
            }
            // Parameters of the plain number unit type come back as their formatted text, not as a
            // double, falling back to AsString when the formatted text is empty.
            if (p.Definition.UnitType == Autodesk.Revit.DB.UnitType.UT_Number)
            {
                return string.IsNullOrEmpty(p.AsValueString()) ? p.AsString() : p.AsValueString();
            }
            else
            {
                // Other parameters return raw storage values, and AsDouble gives Revit internal
                // units rather than display units.
                switch (p.StorageType)
                {
                    case StorageType.Integer:
                        return p.AsInteger();
                    case StorageType.Double:
                        return p.AsDouble();
                    case StorageType.ElementId:
                        return p.AsElementId();
                    case StorageType.String:
                        // String storage prefers the stored text and falls back to the formatted
                        // value when that text is empty.
                        return string.IsNullOrEmpty(p.AsString()) ? p.AsValueString() : p.AsString();
                    case StorageType.None:
                        return null;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// 为参数对象设置上的值
        /// </summary>
        /// <param name="p"></param>
        /// <param name="pValue"></param>
        private static void SetParameterValue(Parameter p, object pValue)
        {
            if (p == null || pValue == null)
            {
                return;
            }
            // The value is converted to the parameter's storage type. Convert.ToInt32 rounds a
            // double to the nearest even integer on a tie, so 2.5 becomes 2, and it throws on
            // non-numeric text. Parameter.Set needs an open transaction on the document.
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    p.Set(Convert.ToInt32(pValue));
                    break;
                case StorageType.Double:
                    p.Set(Convert.ToDouble(pValue));
                    break;
                case StorageType.ElementId:
                    p.Set(pValue as ElementId);
                    break;
                case StorageType.String:
                    p.Set(pValue?.ToString()); break;
                case StorageType.None:
                    break;
                default:
                    break;
            }
        }
    }
}
