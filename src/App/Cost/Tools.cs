/*
 * Finds the material settings for a Revit element. GetComponentInfo reads the classification code
 * from the element's type and collects every matching entry in bf_config/MaterialDef.xml beside
 * the assembly. GetMaterialInfo combines those component names with the element's level name and
 * the project id for the document's file name. It then scans the MaterialDef table of the
 * sy_bim.db SQLite file for the first row whose component and floor lists both match.
 * ComponentInfo and MaterialInfo carry the results, and their strings start empty.
 */
using PelvaRex.RevitTools.SingleDoc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using System.Xml;

namespace PelvaRex.App.Cost
{
    class Tools
    {
        /// <summary>
        /// 根据构件获取构件信息
        /// </summary>
        private List<ComponentInfo> GetComponentInfo(Element el)
        {
            var ret = new List<ComponentInfo>();
            if (el == null)
                return ret;

            // The code is read from the element's type, not the element, and only from the PG_DATA
            // group. An empty code returns an empty list without loading the XML.
            var code = _Parameter.GetStringParameter(el.Document.GetElement(el.GetTypeId()), "构件分类编码",
                new List<BuiltInParameterGroup> { BuiltInParameterGroup.PG_DATA });//构件分类编码
            if (string.IsNullOrEmpty(code))
                return ret;

            var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var defPath = Path.Combine(dllDir, "bf_config", "MaterialDef.xml");
            var xmlDoc = new XmlDocument();
            // The file is loaded again on every call. Entries sit two levels below the document's
            // first child node, and several entries may share a code, each adding its own
            // ComponentInfo.
            xmlDoc.Load(defPath);
            foreach (XmlNode nodeChild in xmlDoc.ChildNodes[0].ChildNodes)
            {
                foreach (XmlNode node in nodeChild.ChildNodes)
                {
                    if (node.Attributes["code"].Value == code)
                    {
                        var info = new ComponentInfo();
                        info.Type = node.Attributes["type"].Value;
                        info.Name = node.Attributes["text"].Value;
                        ret.Add(info);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 根据构件和它所属楼层提取材料信息
        /// </summary>
        public MaterialInfo GetMaterialInfo(Element el)
        {
            // A null element yields an object whose fields are all empty strings.
            MaterialInfo ret = new MaterialInfo();
            if (el == null)
                return ret;

            var cis = GetComponentInfo(el);                     //构建信息
            var floorName = CalcSet.GetLevelName(el, double.MinValue);     //楼层名称
            // The project id is looked up from the document's file name alone, without its folder.
            var projId = SqliteHelp.GetRvtProjId(Path.GetFileName(el.Document.PathName));

            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dbPath = Path.Combine(dir, "sy_bim.db");
            var conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            // Open runs before the try block, so the finally block only runs for a connection that
            // opened.
            conn.Open();
            try
            {
                // Level is set before the search, so when no row matches, the returned object has
                // the level name and empty other fields.
                ret.Level = floorName;
                var sql = "select * from MaterialDef where proj_id = @projId";
                using var cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@projId", projId);
                using var reader = cmd.ExecuteReader();
                // Database rows are the outer loop and component names the inner one. The first
                // row in reader order that matches wins, whichever component matched it.
                while (reader.Read())
                {
                    // Split does not trim, so "beam, slab" gives " slab", which fails to match
                    // "slab"; names must match exactly.
                    var mts = reader["components"].ToString().Split(new string[] { "," }, StringSplitOptions.None);
                    foreach (var ci in cis)
                    {
                        if (mts.Where(s => s == ci.Name).FirstOrDefault() != null)
                        {
                            var fls = reader["floor_name"].ToString().Split(new string[] { "," }, StringSplitOptions.None);
                            // A floor list containing 所有楼层 matches an element on any level;
                            // otherwise the element's level name must appear exactly.
                            if (fls.Where(s => s == floorName || s == "所有楼层").FirstOrDefault() != null)
                            {
                                ret.Type = ci.Type;
                                ret.ConcreteType = reader["concrete_type"].ToString();
                                ret.ConcreteGrade = reader["concrete_grade"].ToString();
                                ret.MortarType = reader["mortar_type"].ToString();
                                ret.MortarGrade = reader["mortar_grade"].ToString();
                                reader.Close();
                                return ret;
                            }
                        }
                    }
                }
                return ret;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing the connection does not end an unfinished read, which would keep the database
                // locked against writes, so the reader and command are disposed when the try ends and
                // the early return inside the loop closes the reader first.
                conn.Close();
            }
        }
    }




    class ComponentInfo
    {
        /// <summary>
        /// 类型（ifc,com,steel）
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 构件名称
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Both properties start as empty strings rather than null.
        /// </summary>
        public ComponentInfo()
        {
            Type = string.Empty;
            Name = string.Empty;
        }
    }

    class MaterialInfo
    {
        /// <summary>
        /// 材料类型（ifc,com,steel）
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 楼层
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// 混凝土种类
        /// </summary>
        public string ConcreteType { get; set; }

        /// <summary>
        /// 混凝土标号
        /// </summary>
        public string ConcreteGrade { get; set; }

        /// <summary>
        /// 砂浆种类
        /// </summary>
        public string MortarType { get; set; }

        /// <summary>
        /// 砂浆标号
        /// </summary>
        public string MortarGrade { get; set; }

        /// <summary>
        /// Every property starts as an empty string, which is what GetMaterialInfo returns for any
        /// field it leaves unset.
        /// </summary>
        public MaterialInfo()
        {
            Type = string.Empty;
        Level = string.Empty;
        ConcreteType = string.Empty;
        ConcreteGrade = string.Empty;
        MortarType = string.Empty;
        MortarGrade = string.Empty;
        }
    }
}
