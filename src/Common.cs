using System.Xml;

namespace PelvaRex
{
    /// <summary>
    /// 公共方法
    /// </summary>
    internal class Common
    {
        /// <summary>
        /// 提示异常信息
        /// </summary>
        public static void ShowExceptionMsg(string msg)
        {
            Autodesk.Revit.UI.TaskDialog.Show("提示", msg);
        }

        /// <summary>
        /// 颜色值转颜色（ARGB）
        /// </summary>
        public static System.Drawing.Color GetColor(int colorNumber)
        {
            return System.Drawing.Color.FromArgb(colorNumber);
        }

        /// <summary>
        /// 读取xml节点的内容
        /// </summary>
        public static string GetXmlNodeInnerText(string xmlPath, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlPath);
            return doc.SelectSingleNode(xpath).InnerText;
        }
    }
}
