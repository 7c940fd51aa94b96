/*
 * Maps a Revit element to rows of a quantity template table, using a semicolon-separated
 * classification code read as a text parameter from the element's type. Run checks its inputs and
 * hands off to MatchCode. For each code, MatchCode finds the template rows whose fourth column
 * lists that code. A single row is taken directly. Several rows are narrowed in turn by name
 * containment, then by a unique type-parameter match, then by a unique instance-parameter match,
 * with ApplyMatchRule testing each filter value. Every non-empty code yields one MapResult, which
 * carries either the row's first column or an ErrorInfo from CreateUnsuccessfulItem.
 */
using Autodesk.Revit.DB;
using PelvaRex.RevitTools.SingleDoc;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelvaRex.App.Cost.Quantity.Map
{
    /// <summary>
    /// Holds one template table and matches elements against it. Each Run call is independent, and
    /// the only shared state is the table.
    /// </summary>
    class AutoMap
    {
        /// <summary>
        /// Read by every matching step through fixed column positions: 0 gives the returned row
        /// number, 3 lists codes, 13 holds a name fragment, 14 holds type-parameter filters and 15
        /// holds instance-parameter filters.
        /// </summary>
        private DataTable DtTemplate { get; set; }
        public AutoMap(DataTable dtTemplate)
        {
            this.DtTemplate = dtTemplate;
        }
        /// <summary>
        /// Throws a plain Exception for a null template or element. Otherwise it returns
        /// MatchCode's list, which has one entry per non-empty code.
        /// </summary>
        public List<MapResult> Run(Element el)
        {
            if (DtTemplate == null)
            {
                throw new Exception("template is null");
            }
            if (el == null)
            {
                throw new Exception("element is null");
            }
            return MatchCode(el);
        }
        private List<MapResult> MatchCode(Element el)
        {
            List<MapResult> results = new List<MapResult>();
            if (el == null)
            {
                return results;
            }
            //构件分类编码
            Element elementType = el.Document.GetElement(el.GetTypeId());
            // The code is read from the element's type rather than the instance, with the lookup
            // given the PG_DATA group list. A missing or empty value produces a single error item
            // and stops all further matching.
            string code = _Parameter.GetStringParameter(elementType
               , "构件分类编码"
               , new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_DATA });
            if (string.IsNullOrEmpty(code))
            {
                MapResult ErrorCodeItem = CreateUnsuccessfulItem(el, string.Empty, "无编码");
                results.Add(ErrorCodeItem);
                return results;
            }
            else
            {
                //去前后空格
                code = code.Trim();
                //如果构件分类编码是两个及以上则建模按分号分割然后算量后合并总模型
                string[] codes = code.Split(';').Select(c => c.Trim()).ToArray();
                // Each piece was trimmed before the loop. For example, "A1; B2;" becomes "A1",
                // "B2" and "", and the empty piece is skipped, so two results come back.
                foreach (string inCode in codes)
                {
                    if (string.IsNullOrEmpty(inCode))
                    {
                        continue;
                    }
                    // Returns an empty array when no row lists the code. Null is returned only for
                    // an empty code, and empty codes never reach this call.
                    DataRow[] rows = GetMatchCodeRows(DtTemplate, inCode);
                    if (rows == null || rows.Length == 0)
                    {

                        // An unknown code adds an error item but does not stop the loop, so the
                        // element's other codes are still matched.
                        MapResult ErrorCodeItem = CreateUnsuccessfulItem(el, inCode, "算量模板无对应编码");
                        results.Add(ErrorCodeItem);
                    }
                    else if (rows.Length == 1)
                    {
                        // Success item whose Num is the template row's first column. ErrorInfo
                        // stays null, which is how callers can tell success from failure.
                        MapResult unit = new MapResult();
                        unit.El = el;
                        unit.Code = inCode;
                        unit.Num = rows[0][0].ToString();
                        unit.Name = el.Name;
                        //算量模板名称
                        unit.MapTableName = DtTemplate.TableName;
                        results.Add(unit);
                    }
                    else if (rows.Length > 1)
                    {
                        //筛选属性
                        MapResult unit = MatchName(el, rows);
                        // Null means the name, type and instance stages all failed to single out
                        // one row. When a row is found, the matchers set only El and Num, so Code,
                        // Name and MapTableName are filled in here.
                        if (unit == null)
                        {
                            unit = CreateUnsuccessfulItem(el, inCode, "编码不能唯一映射");
                            results.Add(unit);
                        }
                        else
                        {
                            unit.Code = inCode;
                            unit.Name = el.Name;
                            unit.MapTableName = DtTemplate.TableName;
                            results.Add(unit);
                        }

                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Column 3 may list several codes, one per line. Each line is trimmed, which also drops a
        /// trailing carriage return, and compared to the code exactly and case-sensitively. For
        /// example, a cell "A1\nA2" matches "A2". The break keeps a row from being added twice when
        /// two of its lines match.
        /// </summary>
        private DataRow[] GetMatchCodeRows(DataTable dt, string code)
        {
            if (dt == null || string.IsNullOrEmpty(code))
            {
                return null;
            }
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow dr in dt.Rows)
            {
                string[] codeArray = dr[3].ToString().Trim().Split(new string[] { "\n" }, StringSplitOptions.None);
                foreach (string inCode in codeArray)
                {
                    if (inCode.Trim() == code)
                    {
                        rows.Add(dr);
                        break;
                    }
                }
            }
            return rows.ToArray();
        }
        /// <summary>
        /// 根据构件属性字段映射算量模板行
        /// </summary>
        /// <param name="el">建模元素</param>
        /// <param name="drs">编码匹配行数</param>
        /// <returns></returns>
        private MapResult MatchName(Element el, DataRow[] drs)
        {
            // Rows are tried in order, and the first whose trimmed, non-empty column 13 text
            // occurs inside the element name wins, even if later rows would match too. For
            // example, a name "Wall-C30-200" matches a fragment "C30". Blank fragments are
            // skipped.
            if (el == null || drs == null)
            {
                return null;
            }
            for (int i = 0; i < drs.Length; i++)
            {
                DataRow dr = drs[i];
                //算量模板名称匹配
                if (dr[13] != null)
                {
                    string inName = dr[13].ToString().Trim();
                    if (inName == string.Empty)
                    {
                        continue;
                    }
                    if (el.Name.Contains(inName))
                    {
                        //建模名称包含算量模板名称则返回
                        return new MapResult() { El = el, Num = dr[0].ToString() };
                    }
                }
            }
            // Reached only when no row's name fragment occurs in the element name.
            return MatchTypeParam(el, drs);
        }
        /// <summary>
        /// 匹配类型属性
        /// </summary>
        /// <param name="el"></param>
        /// <param name="drs"></param>
        /// <returns></returns>
        private MapResult MatchTypeParam(Element el, DataRow[] drs)
        {
            if (el == null || drs == null)
            {
                return null;
            }
            //匹配类型属性
            int n = 0;
            // Counts the rows whose type filters pass. A second pass returns null at once, so an
            // ambiguous type stage fails outright and does not fall back to instance parameters.
            MapResult unit = null;
            foreach (DataRow dr in drs)
            {
                //类型属性匹配
                MapResult matched = GetTypeRecordMatchResult(el, dr);
                if (matched != null)
                {
                    //匹配成功+1
                    unit = matched;
                    n += 1;
                }
                if (n > 1)
                {
                    return null;
                }
            }
            if (n == 1)
            {
                return unit;
            }
            // Only when no row passed the type filters are instance parameters tried.
            return MatchInstParam(el, drs);
        }
        /// <summary>
        /// 获取类型属性匹配结果
        /// </summary>
        /// <param name="el"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private MapResult GetTypeRecordMatchResult(Element el, DataRow dr)
        {
            // Column 14 holds one filter per line, written as "name:value" or as a bare value.
            // Every line must pass ApplyMatchRule against the type's parameter. A line containing
            // two or more colons is skipped and neither passes nor fails the row. An empty cell
            // splits into one empty line, which ApplyMatchRule rejects.
            if (dr[14] == null)
            {
                return null;
            }

            // Without an ElementType there is nothing to read the filters from, so the row cannot
            // match.
            ElementType elementType = el.Document.GetElement(el.GetTypeId()) as ElementType;
            if (elementType == null)
            {
                return null;
            }
            bool isPassall = true;
            DataRow defaultRow = null;
            string[] filterParams = dr[14].ToString().Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (string filterLin in filterParams)
            {
                string[] filterArrays = filterLin.Split(':');
                string paramname = null;
                string paramvalue = null;
                // A bare value sends a null parameter name to the lookup.
                if (filterArrays.Length == 1)
                {
                    paramname = null;
                    paramvalue = filterArrays[0].Trim();
                }
                else if (filterArrays.Length == 2)
                {
                    paramname = filterArrays[0].Trim();
                    paramvalue = filterArrays[1].Trim();
                }
                else
                {
                    continue;
                }
                //属性值匹配
                string revitValue = _Parameter.GetStringParameter(elementType, paramname, null);

                // The first failing line ends the loop and rejects the whole row.
                if (!ApplyMatchRule(paramvalue, revitValue))
                {
                    isPassall = false;
                    break;
                }
                // Reached only after the rule passed, so the loop ends early with isPassall still
                // true and the rest of the lines are not checked.
                if (string.Equals(paramvalue, "Default", StringComparison.CurrentCultureIgnoreCase))
                {
                    //添加
                    defaultRow = dr;
                    break;
                }
            }
            if (isPassall || defaultRow != null)
            {
                // Carries only the element and the row number, which MatchCode completes.
                return new MapResult() { El = el, Num = dr[0].ToString() };
            }
            return null;
        }
        /// <summary>
        /// 匹配实例属性
        /// </summary>
        /// <param name="el"></param>
        /// <param name="drs"></param>
        /// <returns></returns>
        private MapResult MatchInstParam(Element el, DataRow[] drs)
        {
            // Uses the same counting as the type stage: exactly one passing row is returned. Both
            // ambiguity and no match return null, which MatchCode turns into an error item.
            if (el == null || drs == null)
            {
                return null;
            }
            //匹配实例属性
            int n = 0;
            MapResult unit = null;
            foreach (DataRow dr in drs)
            {
                //实例属性匹配
                MapResult matched = GetInstRecordMatchResult(el, dr);
                if (matched != null)
                {
                    //匹配成功+1
                    unit = matched;
                    n += 1;
                }
                if (n > 1)
                {
                    return null;
                }
            }
            if (n == 1)
            {
                return unit;
            }
            return null;
        }
        /// <summary>
        /// 获取实例属性匹配结果
        /// </summary>
        /// <param name="el"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private MapResult GetInstRecordMatchResult(Element el, DataRow dr)
        {
            // Same filter format as column 14. Values are read from the element instance, with the
            // lookup given the PG_DATA group list.
            if (dr[15] == null)
            {
                return null;
            }
            bool isPassall = true;
            DataRow defaultRow = null;
            string[] filterParams = dr[15].ToString().Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (string filterLin in filterParams)
            {
                string[] filterArrays = filterLin.Split(':');
                string paramname = null;
                string paramvalue = null;
                if (filterArrays.Length == 1)
                {
                    paramname = null;
                    paramvalue = filterArrays[0].Trim();
                }
                else if (filterArrays.Length == 2)
                {
                    paramname = filterArrays[0].Trim();
                    paramvalue = filterArrays[1].Trim();
                }
                else
                {
                    continue;
                }
                //属性值匹配
                string revitValue = _Parameter.GetStringParameter(el, paramname, new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_DATA });


                if (!ApplyMatchRule(paramvalue, revitValue))
                {
                    isPassall = false;
                    break;
                }
                if (string.Equals(paramvalue, "Default", StringComparison.CurrentCultureIgnoreCase))
                {
                    //添加
                    defaultRow = dr;
                    break;
                }
            }
            if (isPassall || defaultRow != null)
            {
                return new MapResult() { El = el, Num = dr[0].ToString() };
            }
            return null;
        }
        /// <summary>
        /// Supports three forms: numeric comparisons marked with "$", a bracketed substring test,
        /// and exact text equality. An empty value on either side fails. Any exception thrown while
        /// parsing also fails, through the catch.
        /// </summary>
        private bool ApplyMatchRule(string templateValue, string revitValue)
        {
            if (string.IsNullOrEmpty(templateValue) || string.IsNullOrEmpty(revitValue))
            {
                return false;
            }
            bool isPassall = false;
            try
            {
                // Spaces are removed from both sides, and the clauses split on '&' must all hold.
                // For example, "$>=100&$<500" against "250 mm" compares 250 with 100 and with 500,
                // so it passes.
                if (templateValue.Contains("$"))
                {
                    templateValue = templateValue.Replace(" ", string.Empty);
                    revitValue = revitValue.Replace(" ", string.Empty);
                    string[] syntaxs = templateValue.Split('&');
                    isPassall = true;
                    foreach (string syntax in syntaxs)
                    {
                        // The order of the checks matters. IndexOf("$>") would also find "$>=", so
                        // the two-character operators are tested only after the three-character
                        // ones.
                        if (syntax.IndexOf("$>=") >= 0)
                        {
                            // Substring assumes the clause starts with the operator. The regex
                            // deletes every character that is neither a digit nor a dot, so
                            // "300mm" becomes 300.
                            string fg = syntax.Substring(3);
                            fg = Regex.Replace(fg, @"(?=\D)[^\.]", string.Empty);
                            double x = double.Parse(fg);
                            // revitValue is overwritten with its stripped form, and the later
                            // clauses parse that stripped text.
                            revitValue = Regex.Replace(revitValue, @"(?=\D)[^\.]", string.Empty);
                            double y = double.Parse(revitValue);
                            if (!(y >= x))
                            {
                                isPassall = false;
                            }
                        }
                        else if (syntax.IndexOf("$<=") >= 0)
                        {
                            string fg = syntax.Substring(3);
                            fg = Regex.Replace(fg, @"(?=\D)[^\.]", string.Empty);
                            double x = double.Parse(fg);
                            revitValue = Regex.Replace(revitValue, @"(?=\D)[^\.]", string.Empty);
                            double y = double.Parse(revitValue);
                            if (!(y <= x))
                            {
                                isPassall = false;
                            }
                        }
                        else if (syntax.IndexOf("$>") >= 0)
                        {
                            string fg = syntax.Substring(2);
                            fg = Regex.Replace(fg, @"(?=\D)[^\.]", string.Empty);
                            double x = double.Parse(fg);
                            revitValue = Regex.Replace(revitValue, @"(?=\D)[^\.]", string.Empty);
                            double y = double.Parse(revitValue);
                            if (!(y > x))
                            {
                                isPassall = false;
                            }
                        }
                        else if (syntax.IndexOf("$<") >= 0)
                        {
                            string fg = syntax.Substring(2);
                            fg = Regex.Replace(fg, @"(?=\D)[^\.]", string.Empty);
                            double x = double.Parse(fg);
                            revitValue = Regex.Replace(revitValue, @"(?=\D)[^\.]", string.Empty);
                            double y = double.Parse(revitValue);
                            if (!(y < x))
                            {
                                isPassall = false;
                            }
                        }
                        else if (syntax.IndexOf("$=") >= 0)
                        {
                            string fg = syntax.Substring(2);
                            fg = Regex.Replace(fg, @"(?=\D)[^\.]", string.Empty);
                            double x = double.Parse(fg);
                            revitValue = Regex.Replace(revitValue, @"(?=\D)[^\.]", string.Empty);
                            double y = double.Parse(revitValue);
                            if (!(x == y))
                            {
                                isPassall = false;
                            }
                        }
                        else
                        {
                            // A "$" clause with no recognised operator fails the whole rule, but
                            // the remaining clauses are still evaluated.
                            isPassall = false;
                        }
                    }
                }
                else if (Regex.IsMatch(templateValue, @"^\[.+\]$"))
                {
                    // The text between the first "[" and the last "]" must occur,
                    // case-sensitively, in the Revit value. For example, "[C30]" passes for
                    // "Concrete C30".
                    Regex re = new Regex(@"(?i)(?<=\[)(.*)(?=\])");
                    isPassall = revitValue.Contains(re.Match(templateValue).Value);
                }
                else
                {
                    // With neither "$" nor brackets, the values must match exactly, ordinal and
                    // case-sensitive.
                    isPassall = templateValue == revitValue;
                }
            }
            catch
            {
                // This catch is reached, for example, when a Revit value such as "abc" strips to
                // an empty string and double.Parse throws.
                isPassall = false;
            }
            return isPassall;
        }
        /// <summary>
        /// Throws when given a null element. The document name is the file name taken from the
        /// document path. Type fields are set only when the type is an ElementType; otherwise
        /// TypeId stays 0 and the family and type names stay null.
        /// </summary>
        private MapResult CreateUnsuccessfulItem(Element el, string code, string errPrompt)
        {
            if (el == null)
            {
                throw new Exception("找不到指定元素");
            }
            MapResult unit = new MapResult();
            unit.El = el;
            unit.ErrorInfo = new ErrorInfo() { };
            unit.ErrorInfo.Id = el.Id.IntegerValue;
            unit.ErrorInfo.Code = code;
            unit.ErrorInfo.CategoryName = el.Category.Name;
            unit.ErrorInfo.DocName = Path.GetFileName(el.Document.PathName);
            unit.ErrorInfo.ErrMsg = errPrompt;
            ElementType elementType = el.Document.GetElement(el.GetTypeId()) as ElementType;
            if (elementType != null)
            {
                unit.ErrorInfo.TypeId = elementType.Id.IntegerValue;
                unit.ErrorInfo.FamilyName = elementType.FamilyName ?? string.Empty;
                unit.ErrorInfo.TypeName = elementType.Name;
            }

            return unit;
        }
    }
    /// <summary>
    /// On success, Num, Code, Name and MapTableName are set and ErrorInfo is null. On failure, only
    /// El and ErrorInfo are set, and the code is stored inside ErrorInfo.
    /// </summary>
    class MapResult
    {
        public Element El { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 算量模板行号
        /// </summary>
        public string Num { get; set; }
        /// <summary>
        /// 算量模板表名
        /// </summary>
        public string MapTableName { get; set; }
        public ErrorInfo ErrorInfo { get; set; }
    }
    /// <summary>
    /// Id and TypeId hold the integer values of the element's and the type's ids.
    /// </summary>
    public class ErrorInfo
    {
        public int Id { get; set; }
        public int TypeId { get; set; }
        public string Code { get; set; }
        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string DocName { get; set; }
        public string ErrMsg { get; set; }
    }
}
