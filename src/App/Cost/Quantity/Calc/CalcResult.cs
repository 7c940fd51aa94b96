using PelvaRex.App.Cost.Quantity.Map;
using PelvaRex.RevitTools.SingleDoc;
using Autodesk.Revit.DB;

namespace PelvaRex.App.Cost.Quantity.Calc
{
    /// <summary>
    /// One quantity line for a component: its codes, unit and value, plus fields for display and
    /// the mapping that produced it.
    /// </summary>
    internal class CalcResult
    {
        /// <summary>
        /// 构件
        /// </summary>
        public Element El { set; get; }

        /// <summary>
        /// 顺序
        /// </summary>
        public string Num { get; set; }

        /// <summary>
        /// 工序编码
        /// </summary>
        public string ProjCode { get; set; }

        /// <summary>
        /// 工序名称
        /// </summary>
        public string ProjName { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 映射表名
        /// </summary>
        public string MapTableName { set; get; }

        /// <summary>
        /// 计量单位
        /// </summary>
        public string Unit { set; get; }
 
        /// <summary>
        /// 几何值
        /// </summary>
        public double Quantity { set; get; }

        // 以下属性查看用

        /// <summary>
        /// 空间名称
        /// </summary>
        public string RoomName { set; get; }

        /// <summary>
        /// 构件预设高度
        /// </summary>
        public double Elevation { set; get; }

        /// <summary>
        /// 标高名称
        /// </summary>
        public string LevelName { set; get; }

        /// <summary>
        /// 特征值
        /// </summary>
        public string Features { set; get; }

        /// <summary>
        /// 族类型名称
        /// </summary>
        public string TypeName { set; get; }

        /// <summary>
        /// 几何类型，长度，面积，空间，已经用工程量表示，废弃
        /// </summary>
        public double GeoProperty { set; get; }
        // 以上属性查看用

        /// <summary>
        /// 计算引用，后续可应用至抽筋、布筋等，显示用的构件关联的工序明细
        /// </summary>
        public MapResult MapResult { set; get; }
    }
}
