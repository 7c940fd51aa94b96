/*
 * Carries one room and one code, with the room's measured areas and perimeter, into the
 * calculators, where GeoProperty serves as a thickness, a coat count or a height in mm depending
 * on the calculator.
 */
using Autodesk.Revit.DB.Architecture;

namespace PelvaRex.App.Cost.Quantity.Calc.Virtual
{
    class CalcParams
    {
        public Room Room { get; set; }
        public string Code { get; set; }
        public double RoomMetopeArea { get; set; }
        public double RoomCeilingArea { get; set; }
        public double RoomGroundArea { get; set; }
        public double RoomPerimeter { get; set; }
        public double GeoProperty { get; set; }
        public bool isHasSteelMesh { get; set; }
        public double SteelDiameter { get; set; }
        public double SteelSpace { get; set; }
        
    }
}
