/*
 * Turns a room's code and measurements into cost result rows for room finishes, using a template
 * DataTable that supplies, for each code, an item number, project code and name, feature text and
 * unit. Calc reads the calling subclass's static CalcConfigs by reflection, picks a method name by
 * code and invokes that public method, which subclasses override. The static constructor loads
 * four code lists and a steel diameter-to-weight table once, and every instance shares them. The
 * protected CalcGenerateItem helpers add extra rows for mesh, thicker mortar or extra coats: each
 * finds the code's template row with GetListItem, then takes the row directly below it through
 * GetNextItem.
 */
using Autodesk.Revit.DB.Architecture;
using PelvaRex.App.Cost.Quantity.Map;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    /// <summary>
    /// Shared base for the room finish calculators. The code lists and steel reference are static,
    /// so every instance and subclass sees the same values; the template table is each one's own.
    /// </summary>
    class BaseCalc
    {
        // 根据模板表获取明细子目
        protected DataTable DtTemplate { get; set; }
        // 钢丝网重量参照表
        protected static Dictionary<double, double> SteelWeightReference { get; set; }
        // 属性修正项目
        protected static List<string> MortarCodes { get; set; }
        protected static List<string> PuttyCodes { get; set; }
        protected static List<string> PaintLatexCodes { get; set; }
        protected static List<string> FineStoneCodes { get; set; }

        /// <summary>
        /// Runs once, before BaseCalc or any subclass is first used. If a config file or XML node
        /// is missing, the exception escapes the type initializer and the runtime reports it as a
        /// TypeInitializationException, which leaves these types unusable.
        /// </summary>
        static BaseCalc()
        {
            // 获取ListIncreaseItems.xml的修正项目
            ReadMortarCodes();
            ReadPuttyCodes();
            ReadPaintLatexCodes();
            ReadFineStoneCodes();
            // 获取SteelWeightReference.txt
            ReadSteelWeightReference();
        }

        /// <summary>
        /// The helpers read the template by column index: 0 goes to Num, 1 to ProjCode, 2 to
        /// ProjName, 3 holds newline-separated codes, 4 holds the feature text and 11 goes to Unit.
        /// </summary>
        public BaseCalc(DataTable dtTemplate)
        {
            DtTemplate = dtTemplate;
        }

        /// <summary>
        /// 读取钢丝网重量参照表
        /// </summary>
        private static void ReadSteelWeightReference()
        {
            // A new dictionary replaces the shared one. Its keys are diameters and its values are
            // weights, and CalcGenerateItemBySteelMesh matches keys by exact double equality.
            SteelWeightReference = new Dictionary<double, double>();
            var configFile = Path.Combine(GlobalSet.ConfigPath, "SteelWeightReference.txt");
            using (var reader = new StreamReader(configFile))
            {
                string line = null;
                while ((line = reader.ReadLine()) != null)
                {
                    var parms = line.Split(new string[] { "\t" }, StringSplitOptions.None);
                    // Only lines with exactly one tab, and so two fields, are kept; blank or
                    // malformed lines are skipped without error.
                    if (parms.Length == 2)
                    {
                        // double.Parse follows the current culture and throws on non-numeric text.
                        // Add throws if a diameter appears twice, so each key must be unique in
                        // the file.
                        SteelWeightReference.Add(double.Parse(parms[0].Trim()), double.Parse(parms[1].Trim()));
                    }
                }
            }
        }

        /// <summary>
        /// 读取ListIncreaseItems.xml
        /// </summary>
        private static void ReadMortarCodes()
        {
            // Each of these four readers loads ListIncreaseItems.xml on its own and takes the text
            // of one child of the root. If that node is missing, SelectSingleNode returns null and
            // the next line throws.
            var configFile = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");
            var configDoc = new XmlDocument();
            configDoc.Load(configFile);
            var configNode = configDoc.SelectSingleNode("ListIncreaseItems/Mortar");
            // Splitting on commas without trimming keeps spaces and empty entries, so "A, B"
            // yields " B", which never equals a code in the exact IndexOf checks below.
            MortarCodes = configNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        private static void ReadPuttyCodes()
        {
            var configFile = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");
            var configDoc = new XmlDocument();
            configDoc.Load(configFile);
            var configNode = configDoc.SelectSingleNode("ListIncreaseItems/Putty");
            PuttyCodes = configNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        private static void ReadPaintLatexCodes()
        {
            var configFile = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");
            var configDoc = new XmlDocument();
            configDoc.Load(configFile);
            var configNode = configDoc.SelectSingleNode("ListIncreaseItems/PaintLatex");
            PaintLatexCodes = configNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        private static void ReadFineStoneCodes()
        {
            var configFile = Path.Combine(GlobalSet.ConfigPath, "ListIncreaseItems.xml");
            var configDoc = new XmlDocument();
            configDoc.Load(configFile);
            var configNode = configDoc.SelectSingleNode("ListIncreaseItems/FineStone");
            FineStoneCodes = configNode.InnerText.Split(new string[] { "," }, StringSplitOptions.None).ToList();
        }

        /// <summary>
        /// Finds the single template row whose column 3 lists param.Code. On success it returns
        /// that row and leaves mr.ErrorInfo null. With zero or several matching rows it returns
        /// null and fills mr.ErrorInfo with the code, the document file name and a message that
        /// tells the two cases apart. A null template or null param returns null with no ErrorInfo,
        /// and callers treat that as nothing to report.
        /// </summary>
        protected DataRow GetListItem(CalcParams param, out MapResult mr)
        {
            mr = new MapResult();
            if (DtTemplate == null || param == null)
            {
                return null;
            }

            List<DataRow> drs = new List<DataRow>();
            foreach (DataRow item in DtTemplate.Rows)
            {
                // Column 3 may hold several codes, one per line. Each is trimmed before an exact,
                // case-sensitive comparison, and the break keeps a row from being counted twice
                // when it lists the same code more than once.
                var codes = item[3].ToString().Trim().Split(new string[] { "\n" }, StringSplitOptions.None);
                foreach (var code in codes)
                {
                    if (code.Trim() == param.Code)
                    {
                        drs.Add(item);
                        break;
                    }
                }
            }

            if (drs.Count == 1)
            {
                return drs[0];
            }
            else
            {
                mr.El = null;
                mr.ErrorInfo = new ErrorInfo();
                mr.ErrorInfo.Id = 0;
                mr.ErrorInfo.Code = param.Code;
                mr.ErrorInfo.CategoryName = "<NULL>";
                // param.Room and its Document must be non-null here, because they are dereferenced
                // to name the file in the error.
                mr.ErrorInfo.DocName = Path.GetFileName(param.Room.Document.PathName);
                mr.ErrorInfo.ErrMsg = drs.Count == 0 ? "算量模板无对应编码" : "编码不能唯一映射";

                return null;
            }
        }

        /// <summary>
        /// Returns the template row directly below curDr, or null for the last row; the
        /// generated-item helpers read their extra item from that following row.
        /// </summary>
        protected DataRow GetNextItem(DataRow curDr)
        {
            if (curDr == null)
            {
                return null;
            }

            // IndexOf scans the rows, so curDr must belong to DtTemplate. A row from another table
            // gives -1, and the method then returns row 0.
            int rowIndex = DtTemplate.Rows.IndexOf(curDr);
            if (rowIndex != DtTemplate.Rows.Count - 1)
            {
                // 模板表下一行
                return DtTemplate.Rows[rowIndex + 1];
            }

            return null;
        }

        /// <summary>
        /// Dispatches param to the subclass method named in its config. Example: an entry with
        /// method CalcWaterproof and codes A,B sends code B to CalcWaterproof, and a code found in
        /// no entry falls back to the first entry's method. An empty method name gives an empty
        /// list, and so does a method that returns null.
        /// </summary>
        public List<CalcResult> Calc(CalcParams param)
        {
            List<CalcResult> crs = new List<CalcResult>();
            if (param == null)
            {
                return crs;
            }

            var type = this.GetType();
            // The lookup runs on the runtime type, so each subclass must declare its own static
            // non-public CalcConfigs with at least one entry. On a plain BaseCalc the property is
            // null and GetValue throws.
            PropertyInfo property = type.GetProperty("CalcConfigs", BindingFlags.Static | BindingFlags.NonPublic);
            var configs = property.GetValue(null) as List<CalcConfig>;
            var method = configs[0].Method;
            foreach (var cfg in configs)
            {
                if (cfg.Codes.IndexOf(param.Code) >= 0)
                {
                    method = cfg.Method;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(method))
            {
                // GetMethod finds only public methods with this exact name. The invoked method
                // must take a single CalcParams, and any exception it throws arrives wrapped in
                // TargetInvocationException.
                var info = type.GetMethod(method);
                var lstCr = info.Invoke(this, new object[] { param }) as List<CalcResult>;
                if (lstCr != null)
                {
                    crs.AddRange(lstCr);
                }
            }

            return crs;
        }

        /// <summary>
        /// These defaults return null, which Calc turns into an empty list, so a config naming a
        /// method that a subclass does not override produces no rows.
        /// </summary>
        public virtual List<CalcResult> CalcArea(CalcParams param)
        {
            return null;
        }

        public virtual List<CalcResult> CalcVolumn(CalcParams param)
        {
            return null;
        }

        public virtual List<CalcResult> CalcWaterproof(CalcParams param)
        {
            return null;
        }


        /// <summary>
        /// 钢丝网根据地面面积及钢筋直径、间距计算重量
        /// </summary>
        /// <param name="param"></param>
        protected CalcResult CalcGenerateItemBySteelMesh(CalcParams param)
        {
            // Produces the mesh row only for codes in FineStoneCodes when the room has a mesh. A
            // failed gate, a missing template row or a matched row with no row after it returns
            // null and adds nothing.
            if (FineStoneCodes == null || param == null)
            {
                return null;
            }

            if (FineStoneCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            if (SteelWeightReference == null || !param.isHasSteelMesh)
            {
                return null;
            }

            MapResult mr;
            var curRow = GetListItem(param, out mr);
            if (curRow == null)
            {
                return null;
            }

            curRow = GetNextItem(curRow);
            if (curRow == null)
            {
                return null;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            var weight = 0.0;
            // A diameter absent from the table leaves weight at 0, so the row is still produced,
            // with quantity 0.
            foreach (var item in SteelWeightReference)
            {
                if (item.Key == param.SteelDiameter)
                {
                    weight = item.Value;
                    break;
                }
            }

            if (mr.ErrorInfo == null)
            {
                cr.Num = curRow[0].ToString();
                cr.ProjCode = curRow[1].ToString();
                cr.ProjName = curRow[2].ToString();
                // Unlike the mortar and brush helpers, which copy column 3 of the next row, this
                // keeps param.Code as the row's code.
                cr.Code = param.Code;
                cr.El = param.Room;
                cr.Name = string.Empty;
                cr.RoomName = param.Room.Name;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curRow[11].ToString();
                // Area in ft² times 0.09290304 gives m², which is multiplied by the rounded
                // spacing count, by 2 and by the table weight, then divided by 1000. Example: 100
                // ft², spacing 200 and weight 1.0 give (1000 - 100) / 200 + 1 = 5.5. Math.Round
                // takes 5.5 to 6 (it rounds to even, so 4.5 would become 4), and 9.290304 × 6 × 2
                // × 1.0 / 1000 = 0.11148, which rounds to 0.1115.
                cr.Quantity = Math.Round(param.RoomGroundArea * 0.09290304 * Math.Round((1000.0 - param.SteelSpace / 2.0) / param.SteelSpace + 1.0) * 2 * weight / 1000.0, 4);
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }

        /// <summary>
        /// 厚度增加15mm的
        /// </summary>
        /// <param name="param"></param>
        /// <param name="baseValue"></param>
        protected CalcResult CalcGenerateItemByMortarThickness15(CalcParams param, double baseValue)
        {
            // Only codes listed under Mortar get this 15 mm variant, and the 20 mm variant below
            // uses the same gate. Walls use 15, while floors and roofs use 20.
            if (MortarCodes == null || param == null)
            {
                return null;
            }

            if (MortarCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            return CalcGenerateItemByMortarThickness(param, baseValue, 15);
        }

        /// <summary>
        /// 厚度增加20mm的
        /// </summary>
        /// <param name="param"></param>
        /// <param name="baseValue"></param>
        protected CalcResult CalcGenerateItemByMortarThickness20(CalcParams param, double baseValue)
        {
            if (MortarCodes == null || param == null)
            {
                return null;
            }

            if (MortarCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            return CalcGenerateItemByMortarThickness(param, baseValue, 20);
        }

        /// <summary>
        /// Builds the extra mortar row from the row that follows the code's template row. The
        /// quantity is scaled by the number of whole 5 mm steps by which GeoProperty exceeds y.
        /// </summary>
        private CalcResult CalcGenerateItemByMortarThickness(CalcParams param, double baseValue, int y)
        {
            if (param == null)
            {
                return null;
            }

            MapResult mr;
            var curRow = GetListItem(param, out mr);
            if (curRow == null)
            {
                return null;
            }

            curRow = GetNextItem(curRow);
            if (curRow == null)
            {
                return null;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                // 此处乘以0.09290304默认参照属性是英尺平方，比例因子=（厚度属性-y）/5
                var scaleFactor = (int)((param.GeoProperty - y) / 5.0);
                cr.Num = curRow[0].ToString();
                cr.ProjCode = curRow[1].ToString();
                cr.ProjName = curRow[2].ToString();
                // Column 3 is copied as raw text, so a row listing several codes keeps all of
                // them, newline-separated.
                cr.Code = curRow[3].ToString();
                cr.El = param.Room;
                cr.Name = string.Empty;
                cr.RoomName = param.Room.Name;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curRow[11].ToString();
                // The cast truncates toward zero. Example with y = 20 and a base of 100 ft²:
                // GeoProperty 30 gives (30 - 20) / 5 = 2 and 100 × 2 × 0.09290304 = 18.5806.
                // GeoProperty 27 gives 1.4, which is cut to 1. GeoProperty 18 gives 0 and a zero
                // quantity, and 10 gives -2, a negative quantity.
                cr.Quantity = Math.Round(baseValue * scaleFactor * 0.09290304, 4);
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }


        /// <summary>
        /// Only codes listed under Putty qualify, and the amount by which GeoProperty exceeds 2
        /// becomes the multiplier.
        /// </summary>
        protected CalcResult CalcGenerateItemByBrushPuttyTimes(CalcParams param, double baseValue)
        {
            if (PuttyCodes == null || param == null)
            {
                return null;
            }

            if (PuttyCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            return CalcGenerateItemByBrushTimes(param, baseValue, 2);
        }

        /// <summary>
        /// Works like the putty helper, but for PaintLatex codes and with 3 as the subtracted
        /// count.
        /// </summary>
        protected CalcResult CalcGenerateItemByBrushPaintLatexTimes(CalcParams param, double baseValue)
        {
            if (PaintLatexCodes == null || param == null)
            {
                return null;
            }

            if (PaintLatexCodes.IndexOf(param.Code) < 0)
            {
                return null;
            }

            return CalcGenerateItemByBrushTimes(param, baseValue, 3);
        }

        private CalcResult CalcGenerateItemByBrushTimes(CalcParams param, double baseValue, int times)
        {
            if (param == null)
            {
                return null;
            }

            MapResult mr;
            var curRow = GetListItem(param, out mr);
            if (curRow == null)
            {
                return null;
            }

            curRow = GetNextItem(curRow);
            if (curRow == null)
            {
                return null;
            }

            CalcResult cr = new CalcResult();
            cr.MapResult = mr;
            if (mr.ErrorInfo == null)
            {
                // 此处乘以0.09290304默认参照属性是英尺平方，阴角修正次数=0.09290304*腻子遍数;刷乳胶漆遍数=0.09290304*几底三度
                var scaleFactor = param.GeoProperty - times;
                cr.Num = curRow[0].ToString();
                cr.ProjCode = curRow[1].ToString();
                cr.ProjName = curRow[2].ToString();
                cr.Code = curRow[3].ToString();
                cr.El = param.Room;
                cr.Name = string.Empty;
                cr.RoomName = param.Room.Name;
                cr.MapTableName = DtTemplate.TableName;
                cr.Unit = curRow[11].ToString();
                // Unlike the mortar helper, this factor is not truncated and the quantity is not
                // rounded. Example: putty with GeoProperty 3 on 100 ft² gives (3 - 2) × 100 ×
                // 0.09290304 = 9.290304. GeoProperty 2 gives 0, and 1 gives a negative quantity.
                cr.Quantity = (baseValue * scaleFactor) * 0.09290304;
                cr.Features = CalcFeatures.GetFeatures(cr.El, curRow[4].ToString());
                cr.LevelName = CalcSet.GetLevelName(cr.El, double.MinValue);
                cr.GeoProperty = param.GeoProperty;
            }

            return cr;
        }
    }
}
