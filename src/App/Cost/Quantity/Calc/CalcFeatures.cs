/*
 * Builds numbered feature descriptions for building elements, filling in values from Revit type
 * and instance parameters or from concrete and mortar grades stored per project. LoadComponentInfo
 * reads the component classification from an XML file into a static list, and LoadMaterialDef
 * loads the current project's grade rows from a SQLite database into a static table. Both must
 * have run before the grade lookups can give anything but an empty string, because GetMaterialInfo
 * returns null while either is unset. GetFeatures walks a newline-separated template and appends a
 * value after each line that ends in a colon. The overload taking a VirtualFeature does the same
 * with one fixed name/value pair in place of element lookups.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelvaRex.App.Cost.Quantity.Calc
{
    class CalcFeatures
    {
        /// <summary>
        /// 构件分类
        /// </summary>
        private static List<ComponentInfo> Cis
        {
            // Replaced, not appended to, on each LoadComponentInfo call, and null until the first
            // call.
            get;
            set;
        }
        /// <summary>
        /// 工程构件标号
        /// </summary>
        private static DataTable DtMaterialDef
        {
            // GetMaterialInfo reads these rows by column position: 1 is the level list, 2 the
            // component name list, and 3 to 6 are concrete type, concrete grade, mortar type and
            // mortar grade.
            get;
            set;
        }
        /// <summary>
        /// 读取构件分类
        /// xml：构件分类码,代码,清单编码
        /// database： 构件分类码，名称，清单编号
        /// </summary>
        public static void LoadComponentInfo()
        {
            // The list is replaced before the file is read, so if Load throws, an empty list is
            // left in place of the earlier entries.
            Cis = new List<ComponentInfo>();

            string path = Path.Combine(GlobalSet.ConfigPath, "MaterialDef.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // Only two levels are read: children of the root element are groups, and their
            // children are components. A node lacking text, code or type makes the attribute
            // indexer return null, and reading Value then throws.
            foreach (XmlNode n1 in doc.ChildNodes[0].ChildNodes)
            {
                foreach (XmlNode n2 in n1.ChildNodes)
                {
                    ComponentInfo ci = new ComponentInfo();
                    ci.Name = n2.Attributes["text"].Value;
                    ci.Code = n2.Attributes["code"].Value;
                    ci.Type = n2.Attributes["type"].Value;
                    Cis.Add(ci);
                }
            }
        }

        /// <summary>
        /// 读取构件对应的材料
        /// </summary>
        public static void LoadMaterialDef(string docName)
        {
            // The project id chosen by document name is the only filter on the rows loaded.
            int proj_id = SqliteHelp.GetRvtProjId(docName);
            string dbPath = Path.Combine(GlobalSet.ModulePath, "sy_bim.db");
            SQLiteConnection cn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            SQLiteCommand cmd = null;
            SQLiteDataReader rd = null;
            try
            {
                cn.Open();
                string sql = @"select * from MaterialDef where proj_id = {0}";
                sql = (string.Format(sql, proj_id));   //根据项目ID获取MaterialDef的数据
                cmd = new SQLiteCommand(sql, cn);
                rd = cmd.ExecuteReader();
                // A new table on each call, so a project without grades gets an empty one and not the
                // table of an earlier project.
                DtMaterialDef = new DataTable();
                // With no rows the new table stays empty, so GetMaterialInfo matches nothing and
                // both grades come back as empty strings.
                if (rd.HasRows)
                {
                    DtMaterialDef.Load(rd);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing here also runs when Open or the query throws; the reader and command are
                // disposed first, so no statement keeps the database open.
                rd?.Dispose();
                cmd?.Dispose();
                cn.Close();
            }
        }

        /// <summary>
        /// 获取构件的特征值，如强度等级，导热系数等
        /// </summary>
        public static string GetFeatures(Element el, string features)
        {
            // An empty template gives an empty description, without touching the element.
            if (String.IsNullOrEmpty(features)) return string.Empty;

            // Splitting is on "\n" only, so a template with "\r\n" keeps a trailing '\r' and its
            // lines no longer end in ':'. A full-width '：' is not treated as a colon either.
            string[] feas = features.Split(new string[] { "\n" }, StringSplitOptions.None);
            string fes = string.Empty;
            for (int i = 0; i < feas.Length; i++)
            {
                // 没有冒号的，则按原始值传递
                if (feas[i].Length == 0 || feas[i][feas[i].Length - 1] != ':')
                {
                    // Lines without a trailing colon, including empty ones, are copied after their
                    // number, so an empty line becomes just "2.".
                    fes += (i + 1).ToString() + "." + feas[i];
                }
                else
                {
                    // The text before the colon is the parameter name to look up.
                    string fe = feas[i].Substring(0, feas[i].Length - 1);

                    // 砼强度等级，读取采用表格
                    string value = string.Empty;
                    // The table grade is only a default; a parameter found below replaces it.
                    if (fe == "砼强度等级")
                    {
                        value = GetConcreteProperty(el);
                    }
                    else if (fe == "砂浆标号")
                    {
                        value = GetMortarProperty(el);
                    }

                    // 1. 从族类型中读取参数
                    string v = string.Empty;
                    // The type parameter is tried first and the instance parameter only if that is
                    // empty, so a type value wins over an instance value of the same name.
                    ElementType et = el.Document.GetElement(el.GetTypeId()) as ElementType;
                    if (et != null)
                        v = PelvaRex.RevitTools.SingleDoc._Parameter.GetStringParameterFormat(et, fe);

                    // 2. 从实例参数中读取
                    if (string.IsNullOrEmpty(v))
                        v = PelvaRex.RevitTools.SingleDoc._Parameter.GetStringParameterFormat(el, fe);

                    if (!string.IsNullOrEmpty(v))
                        value = v;

                    if (string.IsNullOrEmpty(value))
                        fes += (i + 1).ToString() + "." + feas[i];
                    else
                        fes += (i + 1).ToString() + "." + feas[i] + value;
                }
                // Example: template "砼强度等级:\n说明" with grade "C30" gives "1.砼强度等级:C30；\n2.说明。". If
                // no value is found, the first line still ends in ':', so it gets only "\n". A
                // last line ending in ':' gets no closing period.
                if (i != feas.Length - 1)
                {
                    // Each pass has appended at least the number and a dot, so fes is never empty
                    // here.
                    if (fes[fes.Length - 1] == ':')
                        fes += "\n";
                    else
                        fes += "；\n";
                }
                else
                {
                    if (fes[fes.Length - 1] != ':')
                        fes += "。";
                }
            }
            return fes;
        }

        /// <summary>
        /// 根据自定义虚拟特征值生成特征描述
        /// </summary>
        public static string GetFeatures(VirtualFeature vf, string features)
        {
            if (String.IsNullOrEmpty(features)) return string.Empty;
            // A missing name or value yields an empty description, not the template text.
            if (vf == null || vf.Name == null || vf.Value == null) return string.Empty;

            string[] feas = features.Split(new string[] { "\n" }, StringSplitOptions.None);
            string fes = string.Empty;
            for (int i = 0; i < feas.Length; i++)
            {
                // 没有冒号的，则按原始值传递
                if (feas[i].Length == 0 || feas[i][feas[i].Length - 1] != ':')
                {
                    fes += (i + 1).ToString() + "." + feas[i];
                }
                else
                {
                    string fe = feas[i].Substring(0, feas[i].Length - 1);

                    string value = string.Empty;
                    // Only the line whose name equals vf.Name gets a value; every other colon line
                    // keeps its bare label.
                    if (fe == vf.Name)
                    {
                        value = vf.Value;
                    }

                    if (string.IsNullOrEmpty(value))
                        fes += (i + 1).ToString() + "." + feas[i];
                    else
                        fes += (i + 1).ToString() + "." + feas[i] + value;
                }

                // Same separator rules as the element overload: "\n" after an unfilled colon line,
                // "；\n" otherwise, and "。" at the end unless the text ends in ':'.
                if (i != feas.Length - 1)
                {
                    if (fes[fes.Length - 1] == ':')
                        fes += "\n";
                    else
                        fes += "；\n";
                }
                else
                {
                    if (fes[fes.Length - 1] != ':')
                        fes += "。";
                }
            }
            return fes;
        }

        /// <summary>
        /// 获取构件的砼类型及强度等级
        /// </summary>
        public static string GetConcreteProperty(Element el)
        {
            // A null element gives null, while an unclassified element gives an empty string.
            if (el == null) return null;

            // 非混凝土项，不参与计算
            MaterialInfo mi = GetMaterialInfo(el);
            if (mi == null) return string.Empty;

            // Type and grade are joined with no separator; with no matching row both are empty and
            // so is the result.
            return mi.ConcreteType + mi.ConcreteGrade;
        }

        /// <summary>
        /// 获取构件的砂浆类型及标号
        /// </summary>
        public static string GetMortarProperty(Element el)
        {
            // Mirrors GetConcreteProperty, reading the mortar columns of the same matched row.
            if (el == null) return null;

            MaterialInfo mi = GetMaterialInfo(el);
            if (mi == null) return string.Empty;

            // 砂浆
            return mi.MortarType + mi.MortarGrade;
        }

        /// <summary>
        /// 获取构件对应的材料信息
        /// </summary>
        private static MaterialInfo GetMaterialInfo(Element el)
        {
            if (el == null) return null;
            // Without LoadComponentInfo the element cannot be classified.
            if (Cis == null) return null;                                 // 设置过滤项
            // Without LoadMaterialDef there are no grade rows to match against.
            if (DtMaterialDef == null) return null;                       // 确定材料

            // 获取构件的分类
            string code = PelvaRex.RevitTools.SingleDoc._Parameter.GetStringParameter(el.Document.GetElement(el.GetTypeId()), "构件分类编码", new List<BuiltInParameterGroup>() { BuiltInParameterGroup.PG_DATA });
            // The classification code comes from the element's type, in the data parameter group
            // only.
            if (string.IsNullOrEmpty(code)) return null;

            // If the XML repeats a code, the first entry found is used.
            ComponentInfo ci = Cis.Find(s => { return s.Code == code; });
            if (ci == null) return null;

            MaterialInfo mi = new MaterialInfo();
            // The element's level name is matched against each row's level list below.
            mi.Level = CalcSet.GetLevelName(el);
            // 取得构件的sql表格中的构件信息
            foreach (DataRow dr in DtMaterialDef.Rows)
            {
                // 判断构件具体是什么类型 M_MaterialDef:品类:构件1,构件2,构件3
                string[] types = dr[2].ToString().Split(new string[] { "," }, StringSplitOptions.None);
                // Names are compared exactly with no trimming, so in a row listing "梁, 柱", " 柱"
                // with its leading space will not match "柱".
                if (types.Where(s => { return s == ci.Name; }).FirstOrDefault() != null)
                {
                    // 判断该构件在表格中对应的标高
                    string[] levels = dr[1].ToString().Split(new string[] { "," }, StringSplitOptions.None);
                    // A row applies if it lists the element's level or "所有楼层". Rows are checked in
                    // table order and the first one matching both name and level wins.
                    if (levels.Where(s => { return s == mi.Level || s == "所有楼层"; }).FirstOrDefault() != null)  //对应所有楼层则为所有楼层
                    {
                        mi.Type = ci.Type;
                        mi.ConcreteType = dr[3].ToString();
                        mi.ConcreteGrade = dr[4].ToString();
                        mi.MortarType = dr[5].ToString();
                        mi.MortarGrade = dr[6].ToString();

                        break;
                    }
                }
            }
            // When no row matches, an object with empty fields is still returned, so callers get
            // "" rather than null.
            return mi;
        }
    }

    /// <summary>
    /// 构件分类信息
    /// </summary>
    class ComponentInfo
    {
        /// <summary>
        /// 构件名称
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 构件分类码
        /// </summary>
        public string Code
        {
            get;
            set;
        }

        /// <summary>
        /// 工程类型
        /// </summary>
        public string Type
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 构件材料信息
    /// </summary>
    class MaterialInfo
    {
        /// <summary>
        /// 工程类型
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// 标高名
        /// </summary>
        public string Level
        {
            get;
            set;
        }

        /// <summary>
        /// 砼种类
        /// </summary>
        public string ConcreteType
        {
            get;
            set;
        }

        /// <summary>
        /// 砼标号
        /// </summary>
        public string ConcreteGrade
        {
            get;
            set;
        }

        /// <summary>
        /// 砂浆种类
        /// </summary>
        public string MortarType
        {
            get;
            set;
        }

        /// <summary>
        /// 砂浆标号
        /// </summary>
        public string MortarGrade
        {
            get;
            set;
        }

        /// <summary>
        /// Empty defaults let the property methods concatenate fields without null checks.
        /// </summary>
        public MaterialInfo()
        {
            this.Type = string.Empty;
            this.Level = string.Empty;
            this.ConcreteType = string.Empty;
            this.ConcreteGrade = string.Empty;
            this.MortarType = string.Empty;
            this.MortarGrade = string.Empty;
        }
    }

    /// <summary>
    /// 自定义虚拟特征值对象
    /// </summary>
    class VirtualFeature
    {
        /// <summary>
        /// GetFeatures returns an empty string if this or Value is null.
        /// </summary>
        public string Name
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
    }
}
