/*
 * Holds one calculation rule for a decoration part and loads all the rules for a part from
 * DecorationCalc.xml in the configuration folder. ReadCalcConfigs takes a part name, such as
 * "Ceiling", selects that section and turns each child element into a CalcConfig from its type,
 * method and code attributes. BaseCalc.Calc then runs the method of the first rule whose codes
 * contain the element's code.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    internal class CalcConfig
    {
        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 计算方法
        /// 为空表示不进行计算
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// 对应映射编码
        /// </summary>
        public List<string> Codes { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CalcConfig()
        {
            Codes = new List<string>();
        }

        /// <summary>
        /// 读取计算配置信息
        /// </summary>
        /// <param name="place">部位</param>
        /// <returns>读取的配置信息</returns>
        public static List<CalcConfig> ReadCalcConfigs(string place)
        {
            List<CalcConfig> configs = new List<CalcConfig>();

            // 配置文件目录名称
            string xmlPath = Path.Combine(GlobalSet.ConfigPath, "DecorationCalc.xml");

            // 读取配置文件
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlPath);
            // If the section is missing, calcNode is null and the loop throws.
            XmlNode calcNode = xmlDoc.SelectSingleNode("DecorationCalc/" + place);
            // Elements only: a comment or text node has no attributes.
            foreach (XmlNode nodeItem in calcNode.SelectNodes("*"))
            {
                CalcConfig config = new CalcConfig();
                XmlAttribute xa = nodeItem.Attributes["type"];
                config.Type = xa != null ? xa.Value : string.Empty;
                xa = nodeItem.Attributes["method"];
                config.Method = xa != null ? xa.Value : string.Empty;
                xa = nodeItem.Attributes["code"];
                // A missing attribute becomes an empty string or an empty list. A rule without a
                // method therefore means no calculation, and a rule without a code matches nothing
                // except as the first-entry fallback.
                config.Codes = (xa != null) ? xa.Value.Split(new string[] { "," }, StringSplitOptions.None).ToList() : new List<string>();

                configs.Add(config);
            }

            return configs;
        }
    }
}
