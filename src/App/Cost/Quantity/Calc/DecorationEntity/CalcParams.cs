/*
 * Carries one element's code, room measurements and steel mesh settings into the decoration
 * calculators.
 */
using Autodesk.Revit.DB;

namespace PelvaRex.App.Cost.Quantity.Calc.DecorationEntity
{
    /// <summary>
    /// 装修计算依赖参数
    /// </summary>
    internal class CalcParams
    {
        public Element Element { get; set; }
        public string Code { get; set; }
        public double RoomMetopeArea { get; set; }
        public double RoomCeilingArea { get; set; }
        /// <summary>
        /// 地面面积
        /// </summary>
        public double RoomGroundArea { get; set; }
        public double RoomPerimeter { get; set; }
        /// <summary>
        /// The mortar items read this as a thickness and the brush items as a coat count; it is
        /// also copied into every result.
        /// </summary>
        public double GeoProperty { get; set; }
        /// <summary>
        /// 是否有钢丝
        /// </summary>
        public bool isHasSteelMesh { get; set; }
        /// <summary>
        /// 钢丝直径
        /// </summary>
        public double SteelDiameter { get; set; }
        /// <summary>
        /// 钢丝间距
        /// </summary>
        public double SteelSpace { get; set; }

        public CalcParams()
        {
        }
    }
}
