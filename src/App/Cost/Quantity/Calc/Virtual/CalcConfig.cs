/*
 * Loads calculation configs from DecorationCalc.xml, turning each child element of one named
 * section into a CalcConfig that holds its type, method name and comma-separated codes, in
 * document order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    /// <summary>
    /// 用于存储计算的配置属性，子目编码，计算方法等配置
    /// </summary>
    class CalcConfig
    {
        public string Type { get; set; }
        public string Method { get; set; }
        public List<string> Codes { get; set; }

        public CalcConfig()
        {
            Codes = new List<string>();
        }

        /// <summary>
        /// 读取配置并返回CalcConfig列表
        /// </summary>
        /// <param name="place">表模板中的节点名</param>
        /// <returns></returns>
        public static List<CalcConfig> ReadCalcConfigs(string place)
        {
            List<CalcConfig> cfgs = new List<CalcConfig>();
            var configFile = Path.Combine(GlobalSet.ConfigPath, "DecorationCalc.xml");
            var configDoc = new XmlDocument();
            configDoc.Load(configFile);
            // A place with no matching section makes SelectSingleNode return null, and the loop
            // below then throws. Missing attributes give empty strings or an empty code list, and
            // codes are split on commas without trimming. Entry order matters because
            // BaseCalc.Calc uses the first matching entry and falls back to the first entry.
            var configNode = configDoc.SelectSingleNode("DecorationCalc/" + place);
            // Elements only: a comment or text node has no attributes.
            foreach (XmlNode node in configNode.SelectNodes("*"))
            {
                CalcConfig cfg = new CalcConfig();
                var atr = node.Attributes["type"];
                cfg.Type = atr != null ? atr.Value : string.Empty;
                atr = node.Attributes["method"];
                cfg.Method = atr != null ? atr.Value : string.Empty;
                atr = node.Attributes["code"];
                cfg.Codes = atr != null ? atr.Value.Split(new string[] { "," }, System.StringSplitOptions.None).ToList() : new List<string>();

                cfgs.Add(cfg);
            }
            return cfgs;
        }
    }
}
