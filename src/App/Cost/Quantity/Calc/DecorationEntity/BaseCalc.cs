/*
 * Provides the shared machinery for decoration quantity calculators: it maps an element's code to
 * a row of a quantity template table and builds results from that row and the row after it. The
 * static setup reads, once per process, the code lists for mortar, putty, latex paint and
 * fine-stone items, plus a table from diameter to weight. Calc picks a method name from the
 * derived class's CalcConfigs by reflection and invokes it. Derived classes override CalcArea,
 * CalcVolumn or CalcWaterproof and call the protected CalcGenerateItem helpers to append extra
 * items. Each helper finds the matched row with GetListItem, steps to the next row with
 * GetNextItem, and fills a CalcResult from that next row.
 */
using Autodesk.Revit.DB;
using PelvaRex.App.Cost.Quantity.Map;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    /// <summary>
    /// 装修算量计算基类
    /// </summary>
    internal class BaseCalc
    {
        /// <summary>
        /// Template of this calculator, given to its constructor; each calculator looks its codes
        /// up in its own table.
        /// </summary>
        protected DataTable DtTemplate { get; set; }

        /// <summary>
        /// 钢丝重量参考表（直径 -> 单位重量）
        /// </summary>
        protected static Dictionary<double, double> SteelWeightReference { get; set; }

        /// <summary>
        /// 抹灰列表
        /// </summary>
        protected static List<string> MortarCodes { get; set; }

        /// <summary>
        /// 刮腻子列表
        /// </summary>
        protected static List<string> PuttyCodes { get; set; }

        /// <summary>
        /// 乳胶漆列表
        /// </summary>
        protected static List<string> PaintLatexCodes { get; set; }

        /// <summary>
        /// 细石混凝土列表
        /// </summary>
        protected static List<string> FineStoneCodes { get; set; }


        /// <summary>
        /// 静态构造函数
        /// </summary>
        static BaseCalc()
        {
            // 根据系统的配置信息，初始化列表
            ReadMortarCodes();
            // If any reader fails (missing file, missing XML node, unparsable number), the
            // exception escapes this static constructor, and every later use of the type throws
            // TypeInitializationException.
            ReadPuttyCodes();
            ReadPaintLatexCodes();
            ReadFineStoneCodes();
            ReadSteelWeightReference();
        }

        /// <summary>
        /// 构造函数：由各个装修计算子类的构造函数方法调用
        /// </summary>
        /// <param name="dtTemplate">算量模板数据</param>
        public BaseCalc(DataTable dtTemplate)
        {
            // GetListItem, GetNextItem and the result builders all read codes, names and units
            // from this table, so each calculator instance works only against its own template.
            DtTemplate = dtTemplate;
        }

        /// <summary>
        /// 读取钢丝重量参考表
        /// </summary>
        private static void ReadSteelWeightReference()
        {
            // The table is rebuilt from scratch, so a line's entry exists only if that line
            // parsed.
            SteelWeightReference = new Dictionary<double, double>();

            // 读取配置信息
            string fileNamePath = Path.Combine(GlobalSet.ConfigPath, "SteelWeightReference.txt");

            // Each line should hold a diameter and a weight separated by a single tab; a line that
            // splits into any other number of fields, including a blank line, is skipped.
            using (StreamReader local = new StreamReader(fileNamePath))
            {
                string strOneLine = null;
                while ((strOneLine = local.ReadLine()) != null)
                {
                    string[] array = strOneLine.Split(new string[] { "\t" }, StringSplitOptions.None);
                    if (array.Length == 2)
                    {
                        // Both values parse with the current culture. A repeated diameter makes
                        // Add throw, which fails type initialization.
                        SteelWeightReference.Add(double.Parse(array[0].Trim()), double.Parse(array[1].Trim()));
                    }
                }
            }
        }

        /// <summary>
        /// 读取抹灰列表
        /// </summary>
        private static void ReadMortarCodes()
        {
            // 配置文件目录名称
            string xmlPath = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");

            // 读取配置文件
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);

            // If the Mortar node is missing, recordNode is null and the next line throws.
            XmlNode recordNode = xmlDoc.SelectSingleNode("ListIncreaseItems/Mortar");

            // The node text is split on commas without trimming or dropping empty entries, so
            // codes must be written exactly as CalcParams.Code carries them, with no spaces around
            // the commas.
            MortarCodes = recordNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// 读取刮腻子列表
        /// </summary>
        private static void ReadPuttyCodes()
        {
            // 配置文件目录名称
            string xmlPath = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");

            // 读取配置文件
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);

            XmlNode recordNode = xmlDoc.SelectSingleNode("ListIncreaseItems/Putty");

            // Same comma rule as the mortar list; these codes gate
            // CalcGenerateItemByBrushPuttyTimes.
            PuttyCodes = recordNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// 读取乳胶漆列表
        /// </summary>
        private static void ReadPaintLatexCodes()
        {
            // 配置文件目录名称
            string xmlPath = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");

            // 读取配置文件
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);

            XmlNode recordNode = xmlDoc.SelectSingleNode("ListIncreaseItems/PaintLatex");

            // Same comma rule; these codes gate CalcGenerateItemByBrushPaintLatexTimes.
            PaintLatexCodes = recordNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// 读取细石混凝土列表
        /// </summary>
        private static void ReadFineStoneCodes()
        {
            // 配置文件目录名称
            string xmlPath = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");

            // 读取配置文件
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);

            XmlNode recordNode = xmlDoc.SelectSingleNode("ListIncreaseItems/FineStone");
            
            // Same comma rule; these codes gate CalcGenerateItemBySteelMesh.
            FineStoneCodes = recordNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// 获取清单项目
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="mr">映射结果（出参）</param>
        /// <returns>清单数据</returns>
        protected DataRow GetListItem(CalcParams param, out MapResult mr)
        {
            // mr is assigned before any return, so every caller gets a MapResult to inspect. The
            // early null return below records no error info here.
            mr = new MapResult();

            if ((DtTemplate == null) || (param == null))
            {
                return null;
            }

            List<DataRow> mapRows = new List<DataRow>();

            string[] codes;
            foreach (DataRow dr in DtTemplate.Rows)
            {
                // Column 3 holds one or more codes separated by newlines, each trimmed before
                // comparison. A row is added once, even if several of its codes match.
                codes = dr[3].ToString().Trim().Split(new string[] { "\n" }, StringSplitOptions.None);
                foreach (string code in codes)
                {
                    if (code.Trim() == param.Code)
                    {
                        mapRows.Add(dr);
                        break;
                    }
                }
            }

            // Only a unique match is usable. A code found in no row gets the first message; a code
            // found in two or more rows gets the second.
            if (mapRows.Count == 1)
            {
                return mapRows[0];
            }
            else
            {
                mr.El = null;
                mr.ErrorInfo = new ErrorInfo();
                mr.ErrorInfo.Id = 0;
                mr.ErrorInfo.Code = param.Code;
                mr.ErrorInfo.CategoryName = "<NULL>";
                // This line needs param.Element and its Document to be non-null. Only the file
                // name, not the full path, goes into the error.
                mr.ErrorInfo.DocName = Path.GetFileName(param.Element.Document.PathName);
                mr.ErrorInfo.ErrMsg = (mapRows.Count == 0) ? "算量模板无对应编码" : "编码不能唯一映射";
            }

            return null;
        }

        /// <summary>
        /// 获取下一个清单项目
        /// </summary>
        /// <param name="curDr">当前清单项目</param>
        /// <returns>下一个清单项目</returns>
        protected DataRow GetNextItem(DataRow curDr)
        {
            if (curDr == null)
            {
                return null;
            }

            // The row directly after the matched one holds the generated item. When the matched
            // row is last, null is returned, so the template must place that item immediately
            // below.
            int curRowIndex = DtTemplate.Rows.IndexOf(curDr);
            if (curRowIndex != (DtTemplate.Rows.Count - 1))
            {
                return DtTemplate.Rows[curRowIndex + 1];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        public List<CalcResult> Calc(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }

            // 确定计算方法
            Type selfType = this.GetType();
            // This looks up the runtime subclass's private static CalcConfigs property. Each
            // calculator must declare one with that exact name and those modifiers; otherwise prop
            // is null and GetValue throws.
            PropertyInfo prop = selfType.GetProperty("CalcConfigs", BindingFlags.Static | BindingFlags.NonPublic);
            List<CalcConfig> configs = prop.GetValue(null) as List<CalcConfig>;

            // The first config's method is the fallback when no config lists the code, so the list
            // must not be empty. For example, if the first entry names CalcArea and the second
            // lists code X with CalcVolumn, code X runs CalcVolumn and every other code runs
            // CalcArea.
            string calcMethod = configs[0].Method;
            foreach (CalcConfig config in configs)
            {
                // Codes are compared exactly, without trimming, and the first config that lists
                // the code wins.
                if (config.Codes.IndexOf(param.Code) >= 0)
                {
                    calcMethod = config.Method;
                    break;
                }
            }

            // 进行计算，计算结果追加到结果中
            if (string.IsNullOrEmpty(calcMethod) == false)
            {
                // GetMethod finds public methods by name, such as the CalcArea, CalcVolumn and
                // CalcWaterproof overrides. The named method must take a single CalcParams
                // argument.
                MethodInfo method = selfType.GetMethod(calcMethod);
                // A null return, as the base virtual methods give, adds nothing, so crs stays
                // empty.
                List<CalcResult> rr = method.Invoke(this, new object[] { param }) as List<CalcResult>;
                if (rr != null)
                {
                    crs.AddRange(rr);
                }
            }

            return crs;
        }

        /// <summary>
        /// 面积计算---基类的虚方法
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        public virtual List<CalcResult> CalcArea(CalcParams param)
        {
            // The base versions return null, which Calc turns into an empty list. Subclasses
            // override only the methods their configs name.
            return null;
        }

        /// <summary>
        /// 体积计算---基类的虚方法
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        public virtual List<CalcResult> CalcVolumn(CalcParams param)
        {
            return null;
        }

        /// <summary>
        /// 防水计算---基类的虚方法
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        public virtual List<CalcResult> CalcWaterproof(CalcParams param)
        {
            return null;
        }

        /// <summary>
        /// 腹板---钢丝网（细石混凝土类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <returns>计算结果</returns>
        protected CalcResult CalcGenerateItemBySteelMesh(CalcParams param)
        {
            // 限定（细石混凝土）
            if ((FineStoneCodes == null) || (param == null))
            {
                return null;
            }

            // The mesh item applies only to codes in the FineStone list, and only when the element
            // reports a mesh.
            if (FineStoneCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            // 限定（钢丝）
            if ((SteelWeightReference == null) || (param.isHasSteelMesh == false))
            {
                return null;
            }

            MapResult mapRes = null;
            DataRow curDr = GetListItem(param, out mapRes);
            if (curDr == null)
            {
                return null;
            }

            // The quantity is booked on the template row right after the matched one.
            curDr = GetNextItem(curDr);
            if (curDr == null)
            {
                return null;
            }


            CalcResult cr = new CalcResult();
            cr.MapResult = mapRes;

            // 计算钢丝参考重量
            double steelvalue = 0.0;
            foreach (KeyValuePair<double, double> pair in SteelWeightReference)
            {
                // The diameter must equal a table key exactly as a double. With no match, the
                // weight stays 0 and the quantity comes out 0.
                if (pair.Key == param.SteelDiameter)
                {
                    steelvalue = pair.Value;
                    break;
                }
            }

            // If mapping failed, the result carries only its MapResult, with no quantity fields
            // set.
            if (mapRes.ErrorInfo == null)
            {
                cr.Num = curDr[0].ToString();
                cr.ProjCode = curDr[1].ToString();
                cr.ProjName = curDr[2].ToString();
                cr.Code = param.Code;
                cr.El = param.Element;
                cr.Name = param.Element.Name;
                cr.RoomName = string.Empty;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curDr[11].ToString();
                // The area factor converts square feet to square metres. The rounded term counts
                // wires across a 1000 span at the given spacing, doubled for two directions, and
                // is then weighted and divided by 1000. Example: 100 ft² gives 9.290304; spacing
                // 150 gives Math.Round(925/150 + 1) = 7; weight 0.1 gives 9.290304 × 7 × 2 × 0.1 /
                // 1000 = 0.0130 after rounding. Spacing 200 gives 5.5, which Math.Round takes to
                // the even 6.
                cr.Quantity = Math.Round(param.RoomGroundArea * 0.09290304 * Math.Round((1000 - param.SteelSpace / 2.0) / param.SteelSpace + 1.0) * 2.0 * steelvalue / 1000.0, 4);
                cr.Features = CalcFeatures.GetFeatures(cr.El, curDr[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }

        /// <summary>
        /// 腹板---15mm（抹灰类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <returns>计算结果</returns>
        protected CalcResult CalcGenerateItemByMortarThickness15(CalcParams param, double baseValue)
        {
            // 限定（抹灰类型）
            if ((MortarCodes == null) || (param == null))
            {
                return null;
            }

            if (MortarCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            // 15 is the base thickness; only the part of GeoProperty above it counts.
            return CalcGenerateItemByMortarThickness(param, baseValue, 15);
        }

        /// <summary>
        /// 腹板---20mm（抹灰类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <returns>计算结果</returns>
        protected CalcResult CalcGenerateItemByMortarThickness20(CalcParams param, double baseValue)
        {
            // 限定（抹灰类型）
            if ((MortarCodes == null) || (param == null))
            {
                return null;
            }

            if (MortarCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            // Same as the 15 case, with a base thickness of 20.
            return CalcGenerateItemByMortarThickness(param, baseValue, 20);
        }

        /// <summary>
        /// 腹板---mm（抹灰类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <param name="y">初始厚度</param>
        /// <returns>计算结果</returns>
        private CalcResult CalcGenerateItemByMortarThickness(CalcParams param, double baseValue, int y)
        {
            if (param == null)
            {
                return null;
            }

            MapResult mapRes = null;
            DataRow curDr = GetListItem(param, out mapRes);
            if (curDr == null)
            {
                return null;
            }

            curDr = GetNextItem(curDr);
            if (curDr == null)
            {
                return null;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mapRes;
            if (mapRes.ErrorInfo == null)
            {
                // This counts whole 5-unit steps of GeoProperty above base y, and the cast
                // truncates toward zero. Example: GeoProperty 27 with y 20 gives (int)(7 / 5.0) =
                // 1, while GeoProperty 24 gives 0 and so a zero quantity.
                double num = (int)((param.GeoProperty - y) / 5.0);

                cr.Num = curDr[0].ToString();
                cr.ProjCode = curDr[1].ToString();
                cr.ProjName = curDr[2].ToString();
                // The code comes from the generated row's code cell, not from param.Code as in the
                // mesh item.
                cr.Code = curDr[3].ToString();
                cr.El = param.Element;
                cr.Name = param.Element.Name;
                cr.RoomName = string.Empty;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curDr[11].ToString();
                // The area is converted from square feet to square metres, multiplied by the step
                // count, and rounded to 4 decimals.
                cr.Quantity = Math.Round(baseValue * num * 0.09290304, 4);
                cr.Features = CalcFeatures.GetFeatures(cr.El, curDr[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }

        /// <summary>
        /// 腹板---刷次（刮腻子类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <returns>计算结果</returns>
        protected CalcResult CalcGenerateItemByBrushPuttyTimes(CalcParams param, double baseValue)
        {
            // 限定（刮腻子类型）
            if ((PuttyCodes == null) || (param == null))
            {
                return null;
            }

            if (PuttyCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            // Putty has a base of 2 coats; latex paint has 3.
            return CalcGenerateItemByBrushTimes(param, baseValue, 2);
        }

        /// <summary>
        /// 腹板---3次刷（乳胶漆类）
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <returns>计算结果</returns>
        protected CalcResult CalcGenerateItemByBrushPaintLatexTimes(CalcParams param, double baseValue)
        {
            // 限定（乳胶漆类型）
            if ((PaintLatexCodes == null) || (param == null))
            {
                return null;
            }

            if (PaintLatexCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            return CalcGenerateItemByBrushTimes(param, baseValue, 3);
        }

        /// <summary>
        /// 腹板---刷次
        /// </summary>
        /// <param name="param">计算参数</param>
        /// <param name="baseValue">面积</param>
        /// <param name="times">遍数</param>
        /// <returns>计算结果</returns>
        private CalcResult CalcGenerateItemByBrushTimes(CalcParams param, double baseValue, int times)
        {
            if (param == null)
            {
                return null;
            }

            MapResult mapRes = null;
            DataRow curDr = GetListItem(param, out mapRes);
            if (curDr == null)
            {
                return null;
            }

            curDr = GetNextItem(curDr);
            if (curDr == null)
            {
                return null;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mapRes;
            if (mapRes.ErrorInfo == null)
            {
                // This is the count of coats beyond the base. Example: GeoProperty 4 with times 3
                // gives 1, so the quantity equals the area in square metres; GeoProperty equal to
                // the base gives 0.
                double num = param.GeoProperty - times;

                cr.Num = curDr[0].ToString();
                cr.ProjCode = curDr[1].ToString();
                cr.ProjName = curDr[2].ToString();
                cr.Code = curDr[3].ToString();
                cr.El = param.Element;
                cr.Name = param.Element.Name;
                cr.RoomName = string.Empty;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curDr[11].ToString();
                // Unlike the mortar and mesh items, this quantity is not rounded.
                cr.Quantity = baseValue * num * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curDr[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }
    }
}
